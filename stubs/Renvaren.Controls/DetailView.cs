// Replacement for the detail view of the Renvaren.Controls library, the maker's controls for
// Pocket PC forms, which is not to be had. It holds only what FieldForms calls: pages of items,
// one page shown at a time (a tab each), items bound to the columns of DataSource through the
// form's BindingContext, and the ItemGotFocus and ItemLostFocus events.
//
// The items bind as the device's data binding did: an editor shows the current row, and a value
// the user changes goes into that row at once, inside an edit begun for it, so the form's
// CurrencyManager commits it (EndCurrentEdit, moving) or takes it back (CancelCurrentEdit).
//
// LoadXml reads a detail form's template from a file of this shape:
//   <DetailView>
//     <Page Text="Order">
//       <ItemTextBox Name="Customer" Label="Customer" Column="Customer" />
//       <ItemComboBox Name="Status" Label="Status" Column="Status" DisplayMember="Name" ValueMember="Code" />
//     </Page>
//   </DetailView>
// A combo box lists the rows of its DataSource by DisplayMember and writes their ValueMember
// into its column.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Xml;

namespace Renvaren.Controls
{
	public delegate void ItemEventHandler(object sender, ItemEventArgs e);

	public class ItemEventArgs : EventArgs
	{
		public Item item;
		public int Index;

		public ItemEventArgs(Item item, int index)
		{
			this.item = item;
			Index = index;
		}
	}

	/// <summary>
	/// A labelled editor bound to one column.
	/// </summary>
	public abstract class Item : Control
	{
		private Label m_label = new Label();
		internal Control Editor;
		internal string Column;

		protected Item(Control editor)
		{
			Editor = editor;
			Height = 22;
			m_label.SetBounds(0, 2, 80, 20);
			Controls.Add(m_label);
			Controls.Add(editor);
		}

		internal string Label
		{
			set { m_label.Text = value; }
		}

		/// <summary>
		/// The column's value as the editor holds it.
		/// </summary>
		internal abstract object Value { get; set; }

		/// <summary>
		/// A value as a text box shows it: its type's invariant text, "" for none.
		/// </summary>
		internal static string Format(object value)
		{
			return value == null ? "" : TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Editor.SetBounds(82, 0, Math.Max(0, Width - 82), Height);
		}
	}

	public class ItemTextBox : Item
	{
		public ItemTextBox() : base(new TextBox())
		{
		}

		internal override object Value
		{
			get { return Editor.Text; }
			set { Editor.Text = Format(value); }
		}
	}

	public class ItemComboBox : Item
	{
		public ItemComboBox() : base(new ComboBox())
		{
			Combo.DropDownStyle = ComboBoxStyle.DropDownList;
		}

		private ComboBox Combo
		{
			get { return (ComboBox)Editor; }
		}

		public object DataSource
		{
			get { return Combo.DataSource; }
			set { Combo.DataSource = value; }
		}

		public string DisplayMember
		{
			get { return Combo.DisplayMember; }
			set { Combo.DisplayMember = value; }
		}

		internal string ValueMember
		{
			set { Combo.ValueMember = value; }
		}

		internal override object Value
		{
			get { return Combo.SelectedValue; }
			set
			{
				Combo.SelectedValue = value;
				// A value that the list does not hold (DBNull included) shows nothing.
				if (!object.Equals(Combo.SelectedValue, value))
					Combo.SelectedIndex = -1;
			}
		}
	}

	public class ItemCollection
	{
		private List<Item> m_items = new List<Item>();

		public int Count
		{
			get { return m_items.Count; }
		}

		public Item this[int index]
		{
			get { return m_items[index]; }
		}

		/// <summary>
		/// Null when no item has the name.
		/// </summary>
		public Item this[string name]
		{
			get { return m_items.Find(delegate(Item item) { return item.Name == name; }); }
		}

		internal List<Item> List
		{
			get { return m_items; }
		}
	}

	public class DetailView : Control
	{
		/// <summary>
		/// When set, Up and Down keys that the item and the KeyDown handlers leave move to the
		/// previous or next item, and past the first or last item back to the view.
		/// </summary>
		public static bool KeyNavigation;

		private TabControl m_pages = new TabControl();
		private ItemCollection m_items = new ItemCollection();
		private object m_dataSource;
		private CurrencyManager m_manager;
		private bool m_showing;

		public event ItemEventHandler ItemGotFocus;
		public event ItemEventHandler ItemLostFocus;

		public DetailView()
		{
			SetStyle(ControlStyles.Selectable, true);
			m_pages.Dock = DockStyle.Fill;
			Controls.Add(m_pages);
		}

		public TabControl.TabPageCollection Pages
		{
			get { return m_pages.TabPages; }
		}

		public TabPage CurrentPage
		{
			get { return m_pages.SelectedTab; }
			set { m_pages.SelectedTab = value; }
		}

		public ItemCollection Items
		{
			get { return m_items; }
		}

		/// <summary>
		/// The item whose editor has the focus, else null. Setting an item shows its page and
		/// focuses it; setting null focuses the view.
		/// </summary>
		public Item SelectedItem
		{
			get { return m_items.List.Find(delegate(Item item) { return item.ContainsFocus; }); }
			set
			{
				if (value == null)
				{
					Focus();
					return;
				}
				CurrentPage = (TabPage)value.Parent;
				value.Editor.Focus();
			}
		}

		/// <summary>
		/// A DataTable whose columns the items are bound to, through the BindingContext of the
		/// form, so the form's CurrencyManager for it moves them.
		/// </summary>
		public object DataSource
		{
			get { return m_dataSource; }
			set
			{
				m_dataSource = value;
				m_manager = (CurrencyManager)BindingContext[value];
				m_manager.CurrentChanged += new EventHandler(Manager_Changed);
				m_manager.ItemChanged += new ItemChangedEventHandler(Manager_Changed);
				Manager_Changed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Shows the current row in the items.
		/// </summary>
		private void Manager_Changed(object sender, EventArgs e)
		{
			if (m_manager.Position < 0)
				return;
			DataRowView row = (DataRowView)m_manager.Current;
			m_showing = true;
			foreach (Item item in m_items.List)
			{
				if (item.Column != null)
					item.Value = row[item.Column];
			}
			m_showing = false;
		}

		/// <summary>
		/// Puts a value that the user changed into the current row, inside an edit.
		/// </summary>
		private void Editor_ValueChanged(object sender, EventArgs e)
		{
			Item item = (Item)((Control)sender).Parent;
			if (m_showing || m_manager == null || m_manager.Position < 0 || item.Column == null)
				return;
			DataRowView row = (DataRowView)m_manager.Current;
			if (Item.Format(row[item.Column]) == Item.Format(item.Value))
				return;
			row.BeginEdit();
			try
			{
				row[item.Column] = item.Value;
			}
			catch (ArgumentException)
			{
				// Text that is not (yet) a value of the column's type leaves the row as it is.
			}
		}

		/// <summary>
		/// Replaces the pages and items with those of a template file (see the top of this file).
		/// </summary>
		public void LoadXml(string file)
		{
			XmlDocument document = new XmlDocument();
			document.Load(file);
			m_pages.TabPages.Clear();
			m_items.List.Clear();
			foreach (XmlElement pageElement in document.DocumentElement.SelectNodes("Page"))
			{
				TabPage page = new TabPage(pageElement.GetAttribute("Text"));
				page.AutoScroll = true;
				foreach (XmlNode node in pageElement.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					if (element == null)
						continue;
					Item item = element.Name == "ItemComboBox" ? (Item)new ItemComboBox() : new ItemTextBox();
					item.Name = element.GetAttribute("Name");
					item.Label = element.GetAttribute("Label");
					item.Column = element.HasAttribute("Column") ? element.GetAttribute("Column") : null;
					if (item is ItemComboBox)
					{
						((ItemComboBox)item).DisplayMember = element.GetAttribute("DisplayMember");
						((ItemComboBox)item).ValueMember = element.GetAttribute("ValueMember");
						((ComboBox)item.Editor).SelectedValueChanged += new EventHandler(Editor_ValueChanged);
					}
					else
						item.Editor.TextChanged += new EventHandler(Editor_ValueChanged);
					// Docked items stack from the top in the order they are brought to the front.
					item.Dock = DockStyle.Top;
					item.Editor.GotFocus += new EventHandler(Editor_GotFocus);
					item.Editor.LostFocus += new EventHandler(Editor_LostFocus);
					item.Editor.KeyDown += new KeyEventHandler(Editor_KeyDown);
					page.Controls.Add(item);
					item.BringToFront();
					m_items.List.Add(item);
				}
				m_pages.TabPages.Add(page);
			}
		}

		private void Editor_GotFocus(object sender, EventArgs e)
		{
			Item item = (Item)((Control)sender).Parent;
			if (ItemGotFocus != null)
				ItemGotFocus(this, new ItemEventArgs(item, m_items.List.IndexOf(item)));
		}

		private void Editor_LostFocus(object sender, EventArgs e)
		{
			Item item = (Item)((Control)sender).Parent;
			if (ItemLostFocus != null)
				ItemLostFocus(this, new ItemEventArgs(item, m_items.List.IndexOf(item)));
		}

		/// <summary>
		/// An item's keys reach the view's KeyDown handlers first.
		/// </summary>
		private void Editor_KeyDown(object sender, KeyEventArgs e)
		{
			OnKeyDown(e);
			if (e.Handled || !KeyNavigation || (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down))
				return;
			int index = m_items.List.IndexOf((Item)((Control)sender).Parent) + (e.KeyCode == Keys.Up ? -1 : 1);
			SelectedItem = index >= 0 && index < m_items.Count ? m_items[index] : null;
			e.Handled = true;
		}

		protected override bool IsInputKey(Keys keyData)
		{
			return AdvancedList.IsNavigationKey(keyData) || base.IsInputKey(keyData);
		}
	}
}
