// Replacement for the list control of the Renvaren.Controls library, the maker's controls for
// Pocket PC forms, which is not to be had. It holds only what FieldForms calls: rows drawn by
// row templates of cells (text, image, link, separator), a header row, grid lines, scrolling,
// rows bound to a DataTable or DataView, and the ValidateData, LinkClick and CellClick events.
//
// LoadXml reads a list form's templates from a file of this shape; the first RowTemplate draws
// the rows, the second (when there is one) the selected row:
//   <AdvancedList>
//     <RowTemplate Name="Row" Height="18" BackColor="White" ForeColor="Black">
//       <TextCell Name="Customer" Bounds="0,0,120,18" Column="Customer" />
//       <TextCell Bounds="120,0,-1,18" Column="Date" FormatString="{0:d}" Alignment="Right" />
//     </RowTemplate>
//   </AdvancedList>
// A TextCell takes its text from Column (a column name) or Data (a constant); a width of -1
// reaches the right edge.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Renvaren.Controls
{
	public enum Alignment { Left, Center, Right }

	public enum SelectionMode { None, One }

	public enum SeparatorType { None, Line }

	public delegate void CellEventHandler(object sender, CellEventArgs e);
	public delegate void LinkEventHandler(object sender, LinkEventArgs e);
	public delegate void ValidateDataEventHandler(object sender, ValidateDataArgs e);

	public class CellEventArgs : EventArgs
	{
		private Row m_row;

		public CellEventArgs(Row row)
		{
			m_row = row;
		}

		public Row DataRow
		{
			get { return m_row; }
		}
	}

	public class LinkEventArgs : CellEventArgs
	{
		private string m_target;

		public LinkEventArgs(Row row, string target) : base(row)
		{
			m_target = target;
		}

		public string Target
		{
			get { return m_target; }
		}
	}

	/// <summary>
	/// Carries a copy of a bound row's values just before it is drawn; what a handler sets is
	/// what the row shows, while the data source keeps its own value.
	/// </summary>
	public class ValidateDataArgs : CellEventArgs
	{
		public ValidateDataArgs(Row row) : base(row)
		{
		}
	}

	/// <summary>
	/// Names the columns of a row, so that a row can be read and written by column name.
	/// </summary>
	public class Mapping
	{
		private string[] m_names;

		public Mapping(string[] names)
		{
			m_names = names;
		}

		internal int Count
		{
			get { return m_names.Length; }
		}

		internal int IndexOf(string name)
		{
			return Array.IndexOf(m_names, name);
		}
	}

	public class Row
	{
		protected internal object[] m_data;
		private Mapping m_mapping;
		internal int Template;
		internal int SelectedTemplate;

		/// <summary>
		/// Set when the row is drawn with its selected template.
		/// </summary>
		public bool Selected;

		public Row(int template, int selectedTemplate, string[] data) : this(template, selectedTemplate, data.Length)
		{
			data.CopyTo(m_data, 0);
		}

		public Row(int template, int selectedTemplate, int count)
		{
			Template = template;
			SelectedTemplate = selectedTemplate;
			m_data = new object[count];
		}

		public Row(int template, int selectedTemplate, Mapping mapping) : this(template, selectedTemplate, mapping.Count)
		{
			m_mapping = mapping;
		}

		/// <summary>
		/// An index past the row's columns reads as no data.
		/// </summary>
		public virtual object this[int index]
		{
			get { return index >= 0 && index < m_data.Length ? m_data[index] : null; }
			set { m_data[index] = value; }
		}

		/// <summary>
		/// A name the row's mapping does not hold reads as null, and setting it is ignored.
		/// </summary>
		public virtual object this[string name]
		{
			get { return this[m_mapping == null ? -1 : m_mapping.IndexOf(name)]; }
			set
			{
				int index = m_mapping == null ? -1 : m_mapping.IndexOf(name);
				if (index >= 0)
					m_data[index] = value;
			}
		}
	}

	public class HeaderRow : Row
	{
		public HeaderRow(int template, string[] data) : base(template, template, data)
		{
		}

		public string[] StringData
		{
			get { return Array.ConvertAll(m_data, Convert.ToString); }
			set { m_data = value; }
		}
	}

	/// <summary>
	/// A row over a row of the list's data source; it reads the data row's columns.
	/// </summary>
	public class BoundRow : Row
	{
		private DataRow m_row;

		public BoundRow(int template, int selectedTemplate, DataRow row) : base(template, selectedTemplate, 0)
		{
			m_row = row;
		}

		public DataRow DataRow
		{
			get { return m_row; }
		}

		public override object this[int index]
		{
			get { return index >= 0 && index < m_row.Table.Columns.Count ? m_row[index] : null; }
			set { m_row[index] = value; }
		}

		public override object this[string name]
		{
			get { return m_row.Table.Columns.Contains(name) ? m_row[name] : null; }
			set { m_row[name] = value; }
		}

		internal Row Copy()
		{
			DataColumnCollection columns = m_row.Table.Columns;
			string[] names = new string[columns.Count];
			for (int i = 0; i < names.Length; i++)
				names[i] = columns[i].ColumnName;
			Row copy = new Row(Template, SelectedTemplate, new Mapping(names));
			m_row.ItemArray.CopyTo(copy.m_data, 0);
			return copy;
		}
	}

	public class RowTemplate
	{
		public List<CellTemplate> CellTemplates = new List<CellTemplate>();
		public int Height = 16;
		public string Name;
		public Color BackColor = Color.Empty;
		public Color ForeColor = Color.Empty;

		public CellTemplate this[int index]
		{
			get { return CellTemplates[index]; }
			set { CellTemplates[index] = value; }
		}
	}

	/// <summary>
	/// Where a cell's data comes from: a constant, else a column name, else a column index.
	/// </summary>
	public class CellSource
	{
		public string ConstantData;
		public string ColumnName;
		public int ColumnIndex = -1;

		internal object GetData(Row row)
		{
			if (ConstantData != null)
				return ConstantData;
			if (ColumnName != null)
				return row[ColumnName];
			return row[ColumnIndex];
		}
	}

	public abstract class CellTemplate
	{
		/// <summary>
		/// Relative to the row; a width of -1 reaches the right edge.
		/// </summary>
		public Rectangle Bounds;
		public string Name;
		public Alignment Alignment;
		public string FormatString;
		public Font TextFont;
		public CellSource CellSource = new CellSource();

		internal string GetText(object data)
		{
			return FormatString == null ? Convert.ToString(data) : string.Format(FormatString, data);
		}

		internal abstract void Draw(Graphics g, Rectangle bounds, object data, AdvancedList list, Color foreColor);

		internal static StringFormat GetFormat(Alignment alignment)
		{
			StringFormat format = new StringFormat();
			format.Alignment = alignment == Alignment.Left ? StringAlignment.Near
				: alignment == Alignment.Center ? StringAlignment.Center : StringAlignment.Far;
			format.LineAlignment = StringAlignment.Center;
			format.Trimming = StringTrimming.EllipsisCharacter;
			return format;
		}
	}

	public class TextCell : CellTemplate
	{
		internal override void Draw(Graphics g, Rectangle bounds, object data, AdvancedList list, Color foreColor)
		{
			using (Brush brush = new SolidBrush(foreColor))
			using (StringFormat format = GetFormat(Alignment))
				g.DrawString(GetText(data), TextFont == null ? list.Font : TextFont, brush, bounds, format);
		}
	}

	public class ImageCell : CellTemplate
	{
		public ImageList ImageList;
		public int ImageIndex = -1;
		/// <summary>
		/// Draws the colour of the image's bottom left pixel as transparent.
		/// </summary>
		public bool AutoTransparent;

		public ImageCell()
		{
		}

		public ImageCell(ImageCell cell)
		{
			Bounds = cell.Bounds;
			Name = cell.Name;
			Alignment = cell.Alignment;
			FormatString = cell.FormatString;
			TextFont = cell.TextFont;
			CellSource = cell.CellSource;
			ImageList = cell.ImageList;
			ImageIndex = cell.ImageIndex;
			AutoTransparent = cell.AutoTransparent;
		}

		/// <summary>
		/// The data, when it is a number, is the index into ImageList; else ImageIndex is. An index
		/// that names no image draws nothing.
		/// </summary>
		protected virtual Image GetImage(object data)
		{
			int index;
			if (!int.TryParse(Convert.ToString(data), out index))
				index = ImageIndex;
			if (ImageList == null || index < 0 || index >= ImageList.Images.Count)
				return null;
			return ImageList.Images[index];
		}

		internal override void Draw(Graphics g, Rectangle bounds, object data, AdvancedList list, Color foreColor)
		{
			Image image = GetImage(data);
			if (image == null)
				return;
			if (AutoTransparent)
			{
				Bitmap bitmap = new Bitmap(image);
				bitmap.MakeTransparent();
				image = bitmap;
			}
			int x = bounds.X;
			if (Alignment == Alignment.Center)
				x += (bounds.Width - image.Width) / 2;
			else if (Alignment == Alignment.Right)
				x = bounds.Right - image.Width;
			g.DrawImage(image, x, bounds.Y + (bounds.Height - image.Height) / 2, image.Width, image.Height);
		}
	}

	/// <summary>
	/// Shows its text (FormatString, else the data) as a link; a click raises LinkClick with the
	/// target (UrlFormatString, else the data). A link with no text cannot be clicked.
	/// </summary>
	public class LinkCell : CellTemplate
	{
		public string UrlFormatString;
		public Color ActiveColor = Color.Blue;
		public Color VisitedColor = Color.Empty;
		private List<string> m_visited = new List<string>();

		internal string GetTarget(object data)
		{
			return UrlFormatString == null ? Convert.ToString(data) : string.Format(UrlFormatString, data);
		}

		internal void Visit(object data)
		{
			m_visited.Add(GetTarget(data));
		}

		internal override void Draw(Graphics g, Rectangle bounds, object data, AdvancedList list, Color foreColor)
		{
			Color color = VisitedColor != Color.Empty && m_visited.Contains(GetTarget(data)) ? VisitedColor : ActiveColor;
			using (Font underlined = new Font(list.Font, FontStyle.Underline))
			using (Brush brush = new SolidBrush(color))
			using (StringFormat format = GetFormat(Alignment))
				g.DrawString(GetText(data), TextFont == null ? underlined : TextFont, brush, bounds, format);
		}
	}

	public class SeparatorCell : CellTemplate
	{
		public SeparatorType SeparatorType;

		internal override void Draw(Graphics g, Rectangle bounds, object data, AdvancedList list, Color foreColor)
		{
			if (SeparatorType == SeparatorType.Line)
				g.DrawLine(SystemPens.ControlDark, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
		}
	}

	/// <summary>
	/// The template indexes of the rows that DataSource makes.
	/// </summary>
	public class DbConnector
	{
		public int TemplateIndex;
		public int SelectedTemplateIndex;
	}

	public class RowCollection
	{
		private List<Row> m_rows = new List<Row>();
		private AdvancedList m_owner;

		internal RowCollection(AdvancedList owner)
		{
			m_owner = owner;
		}

		public int Count
		{
			get { return m_rows.Count; }
		}

		public Row this[int index]
		{
			get { return m_rows[index]; }
		}

		public void Add(Row row)
		{
			m_rows.Add(row);
			m_owner.OnRowsChanged();
		}

		public void Clear()
		{
			m_rows.Clear();
			m_owner.ActiveRowIndex = -1;
		}
	}

	public class AdvancedList : Control, ISupportInitialize
	{
		public List<RowTemplate> Templates = new List<RowTemplate>();
		public DbConnector DbConnector = new DbConnector();
		private RowCollection m_rows;
		private HeaderRow m_header;
		private bool m_showHeader;
		private bool m_gridLines = true;
		private SelectionMode m_selectionMode = SelectionMode.One;
		private int m_active = -1;
		private object m_dataSource;
		private int m_initCount;
		private VScrollBar m_scroll = new VScrollBar();

		public event ValidateDataEventHandler ValidateData;
		public event LinkEventHandler LinkClick;
		public event CellEventHandler CellClick;

		public AdvancedList()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
			m_rows = new RowCollection(this);
			m_scroll.Dock = DockStyle.Right;
			m_scroll.Visible = false;
			m_scroll.SmallChange = 16;
			m_scroll.ValueChanged += delegate { Invalidate(); };
			Controls.Add(m_scroll);
		}

		public RowCollection DataRows
		{
			get { return m_rows; }
		}

		public HeaderRow HeaderRow
		{
			get { return m_header; }
			set { m_header = value; OnRowsChanged(); }
		}

		public bool ShowHeader
		{
			get { return m_showHeader; }
			set { m_showHeader = value; OnRowsChanged(); }
		}

		public bool GridLines
		{
			get { return m_gridLines; }
			set { m_gridLines = value; Invalidate(); }
		}

		public SelectionMode SelectionMode
		{
			get { return m_selectionMode; }
			set { m_selectionMode = value; Invalidate(); }
		}

		public int TemplateIndex
		{
			get { return DbConnector.TemplateIndex; }
			set { DbConnector.TemplateIndex = value; }
		}

		public int SelectedTemplateIndex
		{
			get { return DbConnector.SelectedTemplateIndex; }
			set { DbConnector.SelectedTemplateIndex = value; }
		}

		/// <summary>
		/// The row the keys move; -1 when there is none, and so is any index that names no row. With
		/// SelectionMode.One the active row is the one selected row.
		/// </summary>
		public int ActiveRowIndex
		{
			get { return m_active; }
			set
			{
				m_active = value >= 0 && value < m_rows.Count ? value : -1;
				if (m_selectionMode == SelectionMode.One)
				{
					for (int i = 0; i < m_rows.Count; i++)
						m_rows[i].Selected = i == m_active;
				}
				OnRowsChanged();
				EnsureVisible();
			}
		}

		public Row SelectedRow
		{
			get { return m_active >= 0 ? m_rows[m_active] : null; }
		}

		/// <summary>
		/// A DataTable or a DataView; its rows replace the list's rows as BoundRows drawn by the
		/// templates of DbConnector.
		/// </summary>
		public object DataSource
		{
			get { return m_dataSource; }
			set
			{
				m_dataSource = value;
				BeginInit();
				m_rows.Clear();
				DataView view = value is DataTable ? ((DataTable)value).DefaultView : (DataView)value;
				if (view != null)
				{
					foreach (DataRowView rowView in view)
						m_rows.Add(new BoundRow(DbConnector.TemplateIndex, DbConnector.SelectedTemplateIndex, rowView.Row));
				}
				EndInit();
			}
		}

		public void BeginInit()
		{
			m_initCount++;
		}

		public void EndInit()
		{
			if (m_initCount > 0)
				m_initCount--;
			OnRowsChanged();
		}

		/// <summary>
		/// Replaces the templates with those of a template file (see the top of this file).
		/// </summary>
		public void LoadXml(string file)
		{
			XmlDocument document = new XmlDocument();
			document.Load(file);
			Templates.Clear();
			foreach (XmlElement element in document.DocumentElement.SelectNodes("RowTemplate"))
			{
				RowTemplate template = new RowTemplate();
				template.Name = element.GetAttribute("Name");
				if (element.HasAttribute("Height"))
					template.Height = int.Parse(element.GetAttribute("Height"));
				if (element.HasAttribute("BackColor"))
					template.BackColor = Color.FromName(element.GetAttribute("BackColor"));
				if (element.HasAttribute("ForeColor"))
					template.ForeColor = Color.FromName(element.GetAttribute("ForeColor"));
				foreach (XmlElement cellElement in element.SelectNodes("TextCell"))
				{
					TextCell cell = new TextCell();
					cell.Name = cellElement.GetAttribute("Name");
					string[] bounds = cellElement.GetAttribute("Bounds").Split(',');
					cell.Bounds = new Rectangle(int.Parse(bounds[0]), int.Parse(bounds[1]), int.Parse(bounds[2]), int.Parse(bounds[3]));
					if (cellElement.HasAttribute("Column"))
						cell.CellSource.ColumnName = cellElement.GetAttribute("Column");
					if (cellElement.HasAttribute("Data"))
						cell.CellSource.ConstantData = cellElement.GetAttribute("Data");
					if (cellElement.HasAttribute("FormatString"))
						cell.FormatString = cellElement.GetAttribute("FormatString");
					if (cellElement.HasAttribute("Alignment"))
						cell.Alignment = (Alignment)Enum.Parse(typeof(Alignment), cellElement.GetAttribute("Alignment"));
					template.CellTemplates.Add(cell);
				}
				Templates.Add(template);
			}
			TemplateIndex = 0;
			SelectedTemplateIndex = Templates.Count > 1 ? 1 : 0;
		}

		/// <summary>
		/// Lays the rows out again once the control has a window; until then the templates may
		/// still be coming.
		/// </summary>
		internal void OnRowsChanged()
		{
			if (m_initCount > 0 || !IsHandleCreated)
				return;
			int height = 0;
			for (int i = 0; i < m_rows.Count; i++)
				height += GetTemplate(i).Height;
			int room = ClientSize.Height - HeaderHeight;
			m_scroll.Visible = height > room && room > 0;
			if (m_scroll.Visible)
			{
				m_scroll.LargeChange = room;
				m_scroll.Maximum = height - 1;
				m_scroll.Value = Math.Min(m_scroll.Value, height - room);
			}
			else
				m_scroll.Value = 0;
			Invalidate();
		}

		private int HeaderHeight
		{
			get { return m_showHeader && m_header != null ? Templates[m_header.Template].Height : 0; }
		}

		private RowTemplate GetTemplate(int index)
		{
			Row row = m_rows[index];
			return Templates[row.Selected || index == m_active ? row.SelectedTemplate : row.Template];
		}

		private int RowTop(int index)
		{
			int top = HeaderHeight - m_scroll.Value;
			for (int i = 0; i < index; i++)
				top += GetTemplate(i).Height;
			return top;
		}

		private void EnsureVisible()
		{
			if (m_active < 0 || !m_scroll.Visible || m_initCount > 0)
				return;
			int top = RowTop(m_active);
			int bottom = top + GetTemplate(m_active).Height;
			if (top < HeaderHeight)
				m_scroll.Value += top - HeaderHeight;
			else if (bottom > ClientSize.Height)
				m_scroll.Value = Math.Min(m_scroll.Value + bottom - ClientSize.Height, m_scroll.Maximum - m_scroll.LargeChange + 1);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			OnRowsChanged();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			OnRowsChanged();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (m_initCount > 0)
				return;
			Graphics g = e.Graphics;
			g.Clear(BackColor);
			int width = ClientSize.Width - (m_scroll.Visible ? m_scroll.Width : 0);
			int top = HeaderHeight;
			g.SetClip(new Rectangle(0, top, width, ClientSize.Height - top));
			top -= m_scroll.Value;
			for (int i = 0; i < m_rows.Count && top < ClientSize.Height; i++)
			{
				RowTemplate template = GetTemplate(i);
				if (top + template.Height > 0)
				{
					Row row = m_rows[i];
					if (row is BoundRow && ValidateData != null)
					{
						row = ((BoundRow)row).Copy();
						ValidateData(this, new ValidateDataArgs(row));
					}
					DrawRow(g, template, row, top, width);
					if (m_gridLines)
						g.DrawLine(SystemPens.ControlDark, 0, top + template.Height - 1, width, top + template.Height - 1);
				}
				top += template.Height;
			}
			g.ResetClip();
			if (HeaderHeight > 0)
				DrawRow(g, Templates[m_header.Template], m_header, 0, width);
			base.OnPaint(e);
		}

		private void DrawRow(Graphics g, RowTemplate template, Row row, int top, int width)
		{
			if (template.BackColor != Color.Empty)
			{
				using (Brush brush = new SolidBrush(template.BackColor))
					g.FillRectangle(brush, 0, top, width, template.Height);
			}
			Color foreColor = template.ForeColor != Color.Empty ? template.ForeColor : ForeColor;
			foreach (CellTemplate cell in template.CellTemplates)
				cell.Draw(g, CellBounds(cell, top, width), cell.CellSource.GetData(row), this, foreColor);
		}

		private static Rectangle CellBounds(CellTemplate cell, int top, int width)
		{
			Rectangle bounds = cell.Bounds;
			if (bounds.Width < 0)
				bounds.Width = width - bounds.X;
			bounds.Offset(0, top);
			return bounds;
		}

		/// <summary>
		/// The keys that reach KeyDown instead of moving the focus.
		/// </summary>
		internal static bool IsNavigationKey(Keys keyData)
		{
			return keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Enter;
		}

		protected override bool IsInputKey(Keys keyData)
		{
			return IsNavigationKey(keyData) || base.IsInputKey(keyData);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (m_scroll.Visible)
				m_scroll.Value = Math.Max(0, Math.Min(m_scroll.Value - e.Delta / 4, m_scroll.Maximum - m_scroll.LargeChange + 1));
			base.OnMouseWheel(e);
		}

		/// <summary>
		/// A click on a row's cell selects the row (SelectionMode.One), then raises LinkClick for a
		/// link with text and CellClick for any other cell.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			int width = ClientSize.Width - (m_scroll.Visible ? m_scroll.Width : 0);
			if (e.Button != MouseButtons.Left || e.Y < HeaderHeight || e.X >= width)
				return;
			int top = HeaderHeight - m_scroll.Value;
			for (int i = 0; i < m_rows.Count; i++)
			{
				RowTemplate template = GetTemplate(i);
				if (e.Y < top + template.Height)
				{
					Row row = m_rows[i];
					CellTemplate hit = null;
					foreach (CellTemplate cell in template.CellTemplates)
					{
						if (CellBounds(cell, top, width).Contains(e.X, e.Y))
							hit = cell is LinkCell && GetLinkText(cell, row) == "" ? hit : cell;
					}
					if (m_selectionMode == SelectionMode.One)
						ActiveRowIndex = i;
					LinkCell link = hit as LinkCell;
					if (link != null)
					{
						object data = link.CellSource.GetData(row);
						link.Visit(data);
						Invalidate();
						if (LinkClick != null)
							LinkClick(this, new LinkEventArgs(row, link.GetTarget(data)));
					}
					else if (hit != null && CellClick != null)
						CellClick(this, new CellEventArgs(row));
					return;
				}
				top += template.Height;
			}
		}

		private static string GetLinkText(CellTemplate cell, Row row)
		{
			return cell.GetText(cell.CellSource.GetData(row));
		}
	}
}
