/*
 * Drives the start data's list and detail forms through simulated keys, clicks, menu items and
 * dialog answers, and checks titles, editors, bound rows and the saved data file. Each test first
 * makes a Forms instance. Activate or Detail then opens the main window, picks a row of the form
 * list and runs the test body on the form it shows, closing both windows afterwards. Saved rereads
 * the data file from disk, so checks made after Detail returns see only what the form wrote.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Renvaren.Controls;
using Renvaren.FieldForms;
using Xunit;

namespace FieldForms.Tests
{
	public class FormTests
	{
		/// <summary>
		/// Opens row `row` of the start data's form list with the keys and runs act on the form
		/// that it shows; closes the form after act when act leaves it open.
		/// </summary>
		static void Activate<T>(int row, Action<T> act) where T : Form
		{
			// The main window is left on the database's form list. Its rows are the detail form
			// (0), the order list (1) and the stored query (2).
			MainForm2 main = MainFormTests.OpenFormList();
			AdvancedList list = MainFormTests.List(main);
			// Takes row + 1 Down presses, so row 0 needs one: the first press selects the first
			// row.
			for (int i = 0; i <= row; i++)
				Ui.Key(list, Keys.Down);
			// Enter opens the chosen form, and act runs inside the Ui.Window handler on that form
			// while the Enter press is under way.
			Ui.Run(() => Ui.Key(list, Keys.Enter), Ui.Window<T>(form =>
			{
				act(form);
				// A plain Close, unlike btnCancel, saves pending edits (see the closing test), so
				// a body that only types still writes the data file.
				if (form.Visible)
					form.Close();
			}));
			main.Close();
		}

		static void Detail(Action<DVForm> act)
		{
			// Row 0 of the form list opens the detail form, a DVForm.
			Activate(0, act);
		}

		static Control Editor(DVForm form, string item)
		{
			// Each DetailView item keeps its input control in a member named Editor, read by name
			// through Ui.Get.
			return Ui.Get<Control>(Ui.Get<DetailView>(form, "detailView1").Items[item], "Editor");
		}

		/// <summary>
		/// Taps the item, which shows its page and focuses its editor.
		/// </summary>
		static Control Focus(DVForm form, string item)
		{
			DetailView view = Ui.Get<DetailView>(form, "detailView1");
			// Selecting the item moves the view to its page and should focus its editor; the
			// assertion fails the test when that focus does not follow.
			view.SelectedItem = view.Items[item];
			Assert.True(Editor(form, item).Focused);
			return Editor(form, item);
		}

		/// <summary>
		/// Types the text into the item, which keeps the focus.
		/// </summary>
		static void Type(DVForm form, string item, string text)
		{
			// The text is set without leaving the field, so the edit is still pending in the
			// editor; the save and close tests rely on this to show that pending text still
			// reaches the row.
			Focus(form, item).Text = text;
		}

		static DataRow Current(DVForm form)
		{
			// ListManager tracks the shown record, and its Current is a DataRowView over the bound
			// table.
			return ((DataRowView)Ui.Get<CurrencyManager>(form, "ListManager").Current).Row;
		}

		static DataTable Saved(Forms forms)
		{
			// Orders.xsd is read before Orders.xml so columns get their schema types, which lets
			// Qty compare with the integer 12 rather than a string.
			DataSet data = new DataSet();
			data.ReadXmlSchema(forms.InDb("Orders.xsd"));
			data.ReadXml(forms.InDb("Orders.xml"));
			return data.Tables[0];
		}

		[Fact]
		public void ListForm_ShowsDataFileRowsAndKeysStopAtEnds()
		{
			using (new Forms())
			{
				Activate<ALForm>(1, form =>
				{
					AdvancedList list = Ui.Get<AdvancedList>(form, "advancedList1");
					Assert.Equal("Orders", form.Text);
					// The list holds the 16 rows of Orders.xml. Seventeen presses each way show it
					// stops at index 15 and at 0 without wrapping, unlike the main window's list.
					Assert.Equal(16, list.DataRows.Count);
					for (int i = 0; i < 17; i++)
						Ui.Key(list, Keys.Down);
					Assert.Equal(15, list.ActiveRowIndex);
					for (int i = 0; i < 17; i++)
						Ui.Key(list, Keys.Up);
					Assert.Equal(0, list.ActiveRowIndex);
					Ui.Press(form, "btnCancel");
					Assert.Equal(DialogResult.Cancel, form.DialogResult);
				});
			}
		}

		[Fact]
		public void ListForm_OfStoredQuery_ShowsKeptRowsInQueryOrder()
		{
			using (new Forms())
			{
				Activate<ALForm>(2, form =>
				{
					RowCollection rows = Ui.Get<AdvancedList>(form, "advancedList1").DataRows;
					// The stored query keeps 7 of the 16 orders, and its sort puts Northgate first
					// and Alder Farm, the first record of the data file, last.
					Assert.Equal(7, rows.Count);
					Assert.Equal("Northgate", rows[0]["Customer"]);
					Assert.Equal("Alder Farm", rows[6]["Customer"]);
				});
			}
		}

		[Fact]
		public void DetailForm_OpensOnFirstRecordAndMovesBetweenRecords()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					Assert.Equal("1/16 Order", form.Text);
					Assert.Equal("Alder Farm", Editor(form, "Customer").Text);
					// The next button and the Right key each advance one record, so two steps from
					// 1 reach 3/16.
					Ui.Press(form, "btnRight");
					Ui.Key(Ui.Get<DetailView>(form, "detailView1"), Keys.Right);
					Assert.Equal("3/16 Order", form.Text);
					Assert.Equal("Cedar Mill", Editor(form, "Customer").Text);
					Ui.Press(form, "btnLeft");
					Assert.Equal("2/16 Order", form.Text);
					Ui.Menu(form, "menuLast");
					Assert.Equal("16/16 Order", form.Text);
					Ui.Menu(form, "menuFirst");
					Assert.Equal("1/16 Order", form.Text);
					// GoTo opens its own dialog; setting 5 and pressing OK jumps to the fifth
					// record.
					Ui.Run(() => Ui.Menu(form, "menuGoTo"), Ui.Window<GoToForm>(goTo =>
					{
						Ui.Get<NumericUpDown>(goTo, "numericUpDown1").Value = 5;
						Ui.Get<Button>(goTo, "btnOK").PerformClick();
					}));
					Assert.Equal("5/16 Order", form.Text);
				});
			}
		}

		[Fact]
		public void DetailForm_EditMarksTitleAndSaveWritesDataFileWithFieldStillBeingEdited()
		{
			using (Forms forms = new Forms())
			{
				Detail(form =>
				{
					// Moving off an edited record marks the title with *.
					Type(form, "Customer", "Zed");
					Ui.Press(form, "btnRight");
					Assert.Equal("2/16 Order*", form.Text);
					Type(form, "Customer", "Birch Menu");
					// Save writes both edits, including the text still in the focused editor, and
					// clears the *.
					Ui.Menu(form, "menuSave");
					Assert.Equal("2/16 Order", form.Text);
				});
				// Both rows hold the typed text, the second one typed but never left.
				Assert.Equal("Zed", Saved(forms).Rows[0]["Customer"]);
				Assert.Equal("Birch Menu", Saved(forms).Rows[1]["Customer"]);
			}
		}

		[Fact]
		public void DetailForm_FocusWithoutChangeIsNoEdit()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					// Customer comes twice, so leaving and re-entering an unchanged field is
					// covered; none of these focus moves may mark the record changed.
					foreach (string item in new[] { "Customer", "Date", "Status", "Qty", "Customer" })
						Focus(form, item);
					Ui.Press(form, "btnRight");
					Assert.Equal("2/16 Order", form.Text);
					// With no change, Cancel closes at once with no question to answer.
					Ui.Press(form, "btnCancel");
					Assert.Equal(DialogResult.Cancel, form.DialogResult);
				});
			}
		}

		[Fact]
		public void DetailForm_UndoDropsPendingEdit()
		{
			using (Forms forms = new Forms())
			{
				Detail(form =>
				{
					// Two rounds check that Undo works more than once: each restores the stored 12
					// and leaves no *.
					foreach (string quantity in new[] { "99", "55" })
					{
						Type(form, "Qty", quantity);
						Ui.Press(form, "btnUndo");
						Assert.Equal("12", Editor(form, "Qty").Text);
						Assert.Equal("1/16 Order", form.Text);
					}
				});
				// The data file keeps Qty 12.
				Assert.Equal(12, Saved(forms).Rows[0]["Qty"]);
			}
		}

		[Fact]
		public void DetailForm_NewAddsRecordWithGuidKey()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					// New appends a record after the 16 and moves to it, giving it a non-empty
					// Guid Id.
					Ui.Press(form, "btnNew");
					Assert.Equal("17/17 Order", form.Text);
					Assert.NotEqual(Guid.Empty, Current(form)["Id"]);
					Ui.Press(form, "btnLeft");
					// Leaving the new record marks the form changed even though no field was typed
					// into.
					Assert.Equal("16/17 Order*", form.Text);
					Ui.Press(form, "btnNew");
					// Index 16 is the first new record, and the second New must get a different
					// Guid.
					Assert.NotEqual(Current(form)["Id"], ((DataRowView)Ui.Get<CurrencyManager>(form, "ListManager").List[16]).Row["Id"]);
				});
			}
		}

		[Fact]
		public void DetailForm_NewRecordShowsNoStatusUntilOneIsPicked()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					Ui.Press(form, "btnNew");
					// A new record has no Status, so the combo shows no entry and empty text.
					ComboBox combo = (ComboBox)Focus(form, "Status");
					Assert.Equal(-1, combo.SelectedIndex);
					Assert.Equal("", combo.Text);
					// The combo shows names but writes code values to the row: the first entry
					// writes X.
					combo.SelectedIndex = 0;
					Assert.Equal("X", Current(form)["Status"]);
				});
			}
		}

		[Fact]
		public void DetailForm_DeleteAsksAndRemovesRecord()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					// Ui.Answer picks a button on the Confirmation box; Cancel leaves the record
					// count and title unchanged.
					Ui.Run(() => Ui.Press(form, "btnDelete"), Ui.Answer("Confirmation", "Cancel"));
					Assert.Equal("1/16 Order", form.Text);
					Ui.Run(() => Ui.Press(form, "btnDelete"), Ui.Answer("Confirmation", "OK"));
					// OK removes the first record, marks the form changed and shows the record
					// that was second.
					Assert.Equal("1/15 Order*", form.Text);
					Assert.Equal("Birch Hall", Editor(form, "Customer").Text);
				});
			}
		}

		[Fact]
		public void DetailForm_RestoreAsksAndRereadsDataFile()
		{
			using (new Forms())
			{
				Detail(form =>
				{
					Type(form, "Customer", "Zed");
					Ui.Press(form, "btnRight");
					// Restore asks first. Yes rereads the file, dropping the edit and the *, and
					// returns to the first record.
					Ui.Run(() => Ui.Menu(form, "menuRestore"), Ui.Answer("Are you sure ?", "Yes"));
					Assert.Equal("1/16 Order", form.Text);
					Assert.Equal("Alder Farm", Editor(form, "Customer").Text);
				});
			}
		}

		[Fact]
		public void DetailForm_BackAsksWhenChangedAndClosingSaves()
		{
			using (Forms forms = new Forms())
			{
				Detail(form =>
				{
					Type(form, "Customer", "Zed");
					// Cancel with a pending change asks Are you sure ?, and No keeps the form
					// open.
					Ui.Run(() => Ui.Press(form, "btnCancel"), Ui.Answer("Are you sure ?", "No"));
					Assert.True(form.Visible);
					// Yes closes without saving, so the file still holds Alder Farm.
					Ui.Run(() => Ui.Press(form, "btnCancel"), Ui.Answer("Are you sure ?", "Yes"));
				});
				Assert.Equal("Alder Farm", Saved(forms).Rows[0]["Customer"]);

				// This body leaves the form open, so Activate's plain Close ends it, and that
				// close writes Zed.
				Detail(form => Type(form, "Customer", "Zed"));
				Assert.Equal("Zed", Saved(forms).Rows[0]["Customer"]);
			}
		}

		[Fact]
		public void DetailForm_FailedSaveKeepsFormOpen()
		{
			using (Forms forms = new Forms())
			{
				Detail(form =>
				{
					string saved = File.ReadAllText(forms.InDb("Orders.xml"));
					// A folder in place of Orders.xml makes the save on close fail.
					File.Delete(forms.InDb("Orders.xml"));
					Directory.CreateDirectory(forms.InDb("Orders.xml"));
					Type(form, "Customer", "Zed");
					// The failed save shows a message with an empty caption; after OK the form
					// stays open.
					Ui.Run(() => form.Close(), Ui.Answer("", "OK"));
					Assert.True(form.Visible);
					// Cancel then discards the edit, and the data file is put back in place of the
					// folder.
					Ui.Run(() => Ui.Press(form, "btnCancel"), Ui.Answer("Are you sure ?", "Yes"));
					Directory.Delete(forms.InDb("Orders.xml"));
					File.WriteAllText(forms.InDb("Orders.xml"), saved);
				});
			}
		}

		[Fact]
		public void DetailForm_DeletingLastRecordMakesNewOne()
		{
			using (Forms forms = new Forms())
			{
				DataTable orders = Saved(forms);
				// Removing index 1 until one row is left keeps only the first order, which is
				// written back before the form opens.
				while (orders.Rows.Count > 1)
					orders.Rows.RemoveAt(1);
				orders.DataSet.WriteXml(forms.InDb("Orders.xml"));
				Detail(form =>
				{
					object id = Current(form)["Id"];
					Ui.Run(() => Ui.Press(form, "btnDelete"), Ui.Answer("Confirmation", "OK"));
					Assert.Equal("1/1 Order*", form.Text);
					// Deleting the only record leaves one fresh record with a new Id, marked as
					// changed, rather than an empty form.
					Assert.NotEqual(id, Current(form)["Id"]);
				});
			}
		}

		[Theory]
		[InlineData(2, "Statuses", new[] { "Cancelled", "Open", "Shipped" })]
		[InlineData(0, "Statuses", new[] { "Cancelled", "Open", "Shipped" })]
		[InlineData(2, "OpenStatuses", new[] { "Open", "Shipped" })]
		public void ComboBoxProperties_ListTableFileOrStoredQuery_FoundByIndexThenName(int index, string source, string[] names)
		{
			using (Forms forms = new Forms())
			{
				// The definition file holds these settings as escaped XML text, so plain
				// replacement swaps the list's Index and source name: with index 0,
				// &lt;Index&gt;2&lt; becomes &lt;Index&gt;0&lt;.
				string definition = File.ReadAllText(forms.InDb("1 Orders.xrf"));
				definition = definition.Replace("&lt;Index&gt;2&lt;", "&lt;Index&gt;" + index + "&lt;").Replace("&gt;Statuses&lt;", "&gt;" + source + "&lt;");
				File.WriteAllText(forms.InDb("1 Orders.xrf"), definition);
				Detail(form =>
				{
					ComboBox combo = (ComboBox)Editor(form, "Status");
					string[] listed = new string[combo.Items.Count];
					for (int i = 0; i < listed.Length; i++)
						listed[i] = combo.GetItemText(combo.Items[i]);
					// Statuses gives all three names whether Index is 2 or 0, and the stored query
					// OpenStatuses gives only Open and Shipped.
					Assert.Equal(names, listed);
					// The first record's Status code O selects the Open entry in every case.
					Assert.Equal("O", combo.SelectedValue);
				});
			}
		}
	}
}
