/*
 * Drives the main window through its states (splash screen, database list, form list) with clicks
 * and keys. It checks start-up settings, the recent-database list, the folder properties file and
 * opening a definition file given as an argument. Start-up settings come from a registry text file
 * named by FIELDFORMS_REGISTRY, which Registry writes before the app starts. Private members such
 * as State, RecentFileCells and RecentFileList are reached by name through Ui helpers.
 * OpenFormList is shared with the form tests as their way into a database's forms.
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
	public class MainFormTests
	{
		static string Registry(string text)
		{
			// Each call writes a new temporary file and points FIELDFORMS_REGISTRY at it, so the
			// setting holds for every later start in the process.
			string file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			Environment.SetEnvironmentVariable("FIELDFORMS_REGISTRY", file);
			return file;
		}

		internal static AdvancedList List(MainForm2 form)
		{
			return Ui.Get<AdvancedList>(form, "advancedList1");
		}

		static string State(MainForm2 form)
		{
			// State is read by name and compared as text: SplashScreen, ChooseDb or ChooseForm.
			return Ui.Get(form, "State").ToString();
		}

		static MainForm2 Open()
		{
			MainForm2 form = new MainForm2();
			// Show does not block, so the test keeps control and must close the form itself.
			form.Show();
			return form;
		}

		/// <summary>
		/// Opens the form list of the start data's database through More... and its row.
		/// </summary>
		internal static MainForm2 OpenFormList()
		{
			MainForm2 form = Open();
			// The first click hits the splash screen's first link cell, which is More... when no
			// database is recent. The second hits the first row of the database list, which opens
			// its form list.
			Ui.Click(List(form), 120, 90);
			Ui.Click(List(form), 100, 10);
			return form;
		}

		[Fact]
		public void Start_ReadsFormsFolderFromRegistryAndShowsSplashScreen()
		{
			// The folder does not exist yet, and starting must create it.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Forms");
			Registry("[HKEY_CURRENT_USER\\Software\\Renvaren\\FieldForms Sync]\nFormsPath=" + folder + "\n");

			Ui.Run(() => Ui.Main(), Ui.Window<MainForm2>(form =>
			{
				Assert.Equal("SplashScreen", State(form));
				Assert.Equal("More...", Ui.Get<LinkCell[]>(form, "RecentFileCells")[0].FormatString);
				Ui.Menu(form, "menuExit");
			}));

			Assert.True(Directory.Exists(folder));
			// FormsFolder is kept with a trailing separator.
			Assert.Equal(folder + Path.DirectorySeparatorChar, MainForm2Folder());
			Assert.True(File.Exists(Path.Combine(folder, "recent.lst")));
		}

		static string MainForm2Folder()
		{
			return Ui.Get<string>(Ui.Application, "FormsFolder");
		}

		[Fact]
		public void Start_WithoutRegistryKey_ShowsErrorAndEnds()
		{
			// Only an unrelated key is present, so start-up shows Error reading registry, and Main
			// returns once OK is pressed.
			Registry("[HKEY_CURRENT_USER\\Software\\Other]\nFormsPath=/nowhere\n");
			Ui.Run(() => Ui.Main(), Ui.Answer("Error reading registry", "OK"));
		}

		[Fact]
		public void More_ListsFoldersWithPropertiesDb()
		{
			using (Forms forms = new Forms())
			{
				// A folder without properties.db is left out of the database list.
				Directory.CreateDirectory(forms.Folder + "Empty");
				MainForm2 form = Open();
				Ui.Click(List(form), 120, 90);

				Assert.Equal("ChooseDb", State(form));
				Assert.Equal(1, List(form).DataRows.Count);
				Assert.Equal("Orders", List(form).DataRows[0]["DATABASE"]);
				form.Close();
			}
		}

		[Fact]
		public void Database_ListsItsFormsAndJoinsRecentList()
		{
			using (Forms forms = new Forms())
			{
				MainForm2 form = OpenFormList();
				AdvancedList list = List(form);
				string[] descriptions = new string[list.DataRows.Count];
				// Rows are validated as they are painted. Array.IndexOf finds the first null slot,
				// so the array fills in paint order.
				list.ValidateData += (sender, e) => descriptions[Array.IndexOf(descriptions, null)] = (string)e.DataRow["Description"];
				Ui.Paint(list);

				Assert.Equal("ChooseForm", State(form));
				Assert.Equal("Orders", list.HeaderRow.StringData[0]);
				Assert.Equal(new[] { "Edit the orders", "All orders", "< No description >" }, descriptions);
				// The third row is the stored query, and its ChangeDate equals the data file's
				// last write time.
				DataRow query = ((BoundRow)list.DataRows[2]).DataRow;
				Assert.Equal("Open orders", query["FormName"]);
				Assert.Equal(File.GetLastWriteTime(forms.InDb("Orders.xml")), query["ChangeDate"]);
				form.Close();

				// Opening a database records its path in recent.lst, and the next window lists it
				// before More....
				Assert.Equal(forms.Db, File.ReadAllText(forms.Folder + "recent.lst").Trim());
				form = Open();
				Assert.Equal("Orders", Ui.Get<LinkCell[]>(form, "RecentFileCells")[0].FormatString);
				Assert.Equal("More...", Ui.Get<LinkCell[]>(form, "RecentFileCells")[1].FormatString);
				form.Close();
			}
		}

		[Fact]
		public void Definitions_WithoutDataSourceOrTemplate_AreLeftOut()
		{
			using (Forms forms = new Forms())
			{
				// One definition names a missing data file and the other a missing template; the
				// list still shows only the three original forms.
				File.WriteAllText(forms.InDb("4 No data.xrf"), "<FieldForms><definition Type=\"0\" Template=\"OrderList.tpl\" Schema=\"Orders.xsd\" DataSource=\"Missing.xml\" /></FieldForms>");
				File.WriteAllText(forms.InDb("5 No template.xrf"), "<FieldForms><definition Type=\"0\" Template=\"Missing.tpl\" Schema=\"Orders.xsd\" DataSource=\"Orders.xml\" /></FieldForms>");
				MainForm2 form = OpenFormList();

				Assert.Equal(3, List(form).DataRows.Count);
				form.Close();
			}
		}

		[Fact]
		public void RecentLink_OpensFormList()
		{
			using (Forms forms = new Forms())
			{
				// The second entry names a folder that does not exist and gets no link, so More...
				// is second. The first link opens Orders straight away.
				File.WriteAllText(forms.Folder + "recent.lst", forms.Db + "\n" + forms.Folder + "Gone\n");
				MainForm2 form = Open();
				Assert.Equal("More...", Ui.Get<LinkCell[]>(form, "RecentFileCells")[1].FormatString);
				Ui.Click(List(form), 120, 90);

				Assert.Equal("ChooseForm", State(form));
				Assert.Equal(3, List(form).DataRows.Count);
				form.Close();
			}
		}

		[Fact]
		public void Toolbar_RefreshReloadsAndBackShowsSplashScreen()
		{
			using (Forms forms = new Forms())
			{
				MainForm2 form = OpenFormList();
				// Deleting a definition and refreshing drops it from the list: 3 rows become 2.
				File.Delete(forms.InDb("2 Order list.xrf"));
				Ui.Press(form, "tbRefresh");
				Assert.Equal(2, List(form).DataRows.Count);

				Ui.Press(form, "tbBack");
				Assert.Equal("SplashScreen", State(form));
				form.Close();
			}
		}

		[Fact]
		public void Keys_MoveWrapOpenAndGoBack()
		{
			using (Forms forms = new Forms())
			{
				MainForm2 form = Open();
				AdvancedList list = List(form);
				// With no recent database the first click gives the database list; Down selects
				// Orders and Enter opens it.
				Ui.Click(list, 120, 90);
				Ui.Key(list, Keys.Down);
				Ui.Key(list, Keys.Enter);
				Assert.Equal("ChooseForm", State(form));

				// This list wraps: Up reaches the last row (2), and Down from there returns to 0.
				Ui.Key(list, Keys.Up);
				Assert.Equal(2, list.ActiveRowIndex);
				Ui.Key(list, Keys.Down);
				Assert.Equal(0, list.ActiveRowIndex);
				Ui.Key(list, Keys.Down);
				Assert.Equal(1, list.ActiveRowIndex);

				// Left returns to the splash screen, not to the database list.
				Ui.Key(list, Keys.Left);
				Assert.Equal("SplashScreen", State(form));
				form.Close();
			}
		}

		[Fact]
		public void RecentList_KeepsFiveNewestFirstWithoutDuplicates()
		{
			using (Forms forms = new Forms())
			{
				// RecentFileList is a non-public nested type, built by reflection.
				Type type = typeof(MainForm2).GetNestedType("RecentFileList", System.Reflection.BindingFlags.NonPublic);
				object recent = Activator.CreateInstance(type);
				// After a to f the list holds f, e, d, c, b, with a dropped as the sixth. Adding c
				// again moves it to the front instead of adding a copy.
				foreach (string folder in new[] { "a", "b", "c", "d", "e", "f", "c" })
					Ui.Call(recent, "Add", folder);
				Assert.Equal(new[] { "c", "f", "e", "d", "b" }, Ui.Call(recent, "ToStringArray"));

				Ui.Call(recent, "Save");
				// A new instance reads what Save wrote, so the order survives saving.
				Assert.Equal(new[] { "c", "f", "e", "d", "b" }, Ui.Call(Activator.CreateInstance(type), "ToStringArray"));
			}
		}

		[Fact]
		public void PropertiesDb_ReadsKnownKeysUpToFirstEquals()
		{
			using (Forms forms = new Forms())
			{
				// Each value runs from the first = to the line end, so DATABASE keeps Sales=2026.
				// The later lines check that reading goes on past the others and still finds
				// QUERIES.
				File.WriteAllText(forms.InDb("properties.db"), "DATABASE=Sales=2026\nno key here\n=x\nOTHER=y\nQUERIES=Q\n");
				MainForm2 form = new MainForm2();
				Row row = (Row)Ui.Call(form, "LoadDirPropertyRow", forms.Db);

				Assert.Equal("Sales=2026", row["DATABASE"]);
				Assert.Equal("Q", row["QUERIES"]);
				// A folder without properties.db yields null.
				Assert.Null(Ui.Call(form, "LoadDirPropertyRow", forms.Folder + "Gone"));
			}
		}

		[Fact]
		public void FormFileArgument_OpensItsFirstDefinition()
		{
			using (Forms forms = new Forms())
			{
				string folder = Environment.CurrentDirectory;
				// The test runs with the forms folder as current directory, and finally restores
				// the old one.
				Environment.CurrentDirectory = forms.Folder;
				try
				{
					// The second time the folder has no properties.db.
					for (int i = 0; i < 2; i++)
					{
						// Main given a definition file opens its first definition, here the 16-row
						// order list, directly.
						Ui.Run(() => Ui.Main(forms.InDb("2 Order list.xrf")), Ui.Window<ALForm>(form =>
						{
							Assert.Equal(16, Ui.Get<AdvancedList>(form, "advancedList1").DataRows.Count);
							form.Close();
						}));
						// File.Delete ignores a missing file, so the second pass runs too.
						File.Delete(forms.InDb("properties.db"));
					}
					// A path that does not exist gives Error displaying the form.
					Ui.Run(() => Ui.Main(forms.InDb("Nothing.xrf")), Ui.Answer("Error displaying the form", "OK"));
				}
				finally
				{
					Environment.CurrentDirectory = folder;
				}
			}
		}

		[Fact]
		public void Menu_AboutShowsDialogAndProperties_ShowsStandIns()
		{
			using (Forms forms = new Forms())
			{
				string store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libFieldFormsSync32.so");
				// A second key adds a Store path and a data path for the Properties dialog to
				// report.
				Registry("[HKEY_CURRENT_USER\\Software\\Renvaren\\FieldForms Sync]\nFormsPath=" + forms.Folder + "\n"
					+ "[HKEY_LOCAL_MACHINE\\Windows CE Services\\Synchronization\\Objects\\FieldForms]\nStore=" + store + "\nDatFilePath=" + forms.Folder + "\n");
				MainForm2 form = Open();

				// About opens a dialog that is closed with its OK button.
				Ui.Run(() => Ui.Menu(form, "mnuAbout"), Ui.Window<frmAbout>(about => Ui.Get<Button>(about, "btnOk").PerformClick()));
				Ui.Run(() => Ui.Menu(form, "mnuProperties"), Ui.Window<frmProperties>(properties =>
				{
					// The installed labels, the store path and both folder paths follow the
					// registry text, and the status label reads OK.
					Assert.Equal("Installed", Ui.Get<Label>(properties, "lbInstalledASP").Text);
					Assert.Equal(store, Ui.Get<Label>(properties, "lbStoreASP").Text);
					Assert.Equal(forms.Folder, Ui.Get<Label>(properties, "lbDataASP").Text);
					Assert.Equal("Installed", Ui.Get<Label>(properties, "lbInstalledRS").Text);
					Assert.Equal(forms.Folder, Ui.Get<Label>(properties, "lbPathRS").Text);
					Assert.Equal("OK", Ui.Get<Label>(properties, "lbStatusSL").Text);
					Ui.Get<Button>(properties, "btnOK").PerformClick();
				}));
				form.Close();
			}
		}
	}
}
