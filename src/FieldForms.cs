/*
 * Two modal field-data forms, a read-only row list and a record-by-record detail editor, that a
 * host configures through ITemplateForm. The host first passes options by name (display name, data
 * folder, XML property and query sets), then calls Show with form-layout XML, a schema path and a
 * data path. ALForm fills an AdvancedList from SQLParser.ExecuteDataSource, while DVForm reads the
 * data file into a DataSet, edits it through the CurrencyManager bound to its DetailView, and
 * writes the whole set back to the same file. Both forms resize their view when the on-screen
 * input panel opens or closes.
 */
namespace Renvaren.FieldForms
{
    using System;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Drawing;
    using System.Data;
    using System.Text;
    using System.Reflection;
    using System.Windows.Forms;
    using System.IO;
    using System.Xml;
    using Microsoft.WindowsCE.Forms;

    /// <summary>
    /// List form: shows the rows returned by SQLParser in an AdvancedList, with arrow-key row
    /// movement and a back button that closes the dialog with Cancel.
    /// </summary>
    public class ALForm : Form, ITemplateForm
    {
        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        private MenuItem mnuExit;
        private ImageList imageList1;
        private ToolBarButton btnCancel;
        private Renvaren.Controls.AdvancedList advancedList1;
        private InputPanel inputPanel1;
        private ToolBar toolBar1;

        /// <summary>
        /// Rows shown in the list; replaced on each Show call.
        /// </summary>
        private DataView m_data = null;
        private DataSet m_Properties = null;
        private DataSet m_Queries = null;
        private string m_formName = "List";
        private string m_Folder = "";
        /// <summary>
        /// Set from the first primary-key column in Show, so the data must define a primary key or
        /// Show fails.
        /// </summary>
        private DataColumn m_keyColumn = null;

        public ALForm()
        {
            InitializeComponent();
            // The device shows the toolbar in the menu bar below the window; on the desktop it
            // docks inside the window, so it goes at the bottom, under the 240x270 view.
            toolBar1.Dock = DockStyle.Bottom;
            ClientSize = new Size(240, 270 + toolBar1.Height);

            // The back icon is the only image, so the cancel button uses index 0.
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.back16x16.ico")));
            toolBar1.ImageList = imageList1;
            btnCancel.ImageIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.menuItem1 = new MenuItem();
            this.mnuExit = new MenuItem();
            this.toolBar1 = new ToolBar();
            this.btnCancel = new ToolBarButton();
            this.imageList1 = new ImageList();
            this.advancedList1 = new Renvaren.Controls.AdvancedList();
            this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            //
            // menuItem1
            //
            this.menuItem1.MenuItems.Add(this.mnuExit);
            this.menuItem1.Text = "Menu";
            //
            // mnuExit
            //
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            //
            // toolBar1
            //
            toolBar1.Buttons.Add(btnCancel);
            this.toolBar1.ButtonClick += new ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            //
            // imageList1
            //
            this.imageList1.ImageSize = new Size(16, 16);
            //
            // advancedList1
            //
            this.advancedList1.Size = new Size(240, 270);
            this.advancedList1.KeyDown += new KeyEventHandler(this.ALForm_KeyDown);
            //
            // inputPanel1
            //
            this.inputPanel1.EnabledChanged += new EventHandler(this.inputPanel1_EnabledChanged);
            //
            // ALForm
            //
            this.Controls.Add(this.advancedList1);
            this.Controls.Add(this.toolBar1);
            this.Menu = this.mainMenu1;
            this.Text = "List";
        }

        #region ITemplateForm Members

        /// <summary>
        /// Option names are compared exactly and any other name is ignored. For "Properties" and
        /// "Queries", the value is XML text, read into a new DataSet from a UTF-8 byte stream with
        /// XmlResolver set to null, so external resources are not resolved. If parsing fails, the
        /// field is set to null rather than left holding a partly loaded set.
        /// </summary>
        public void SetFormOption(string name, string value)
        {
            if (name == "Name")
            {
                m_formName = value;
            }

            if (name == "Folder")
            {
                m_Folder = value;
            }

            if (name == "Properties") // load properties
            {
                m_Properties = new DataSet("Properties");
                
                try
                {
                    MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    XmlTextReader r = new XmlTextReader(s);
                    r.XmlResolver = null;
                    m_Properties.ReadXml(r);
                    r.Close();
                    s.Close();
                }
                catch(Exception)
                {
                    m_Properties = null;
                }
            }

            if (name == "Queries") // load queries
            {
                m_Queries = new DataSet("Queries");

                try
                {
                    MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    XmlTextReader r = new XmlTextReader(s);
                    r.XmlResolver = null;
                    m_Queries.ReadXml(r);
                    r.Close();
                    s.Close();
                }
                catch(Exception)
                {
                    m_Queries = null;
                }
            }
        }

        /// <summary>
        /// Must run after SetFormOption, since m_Folder and m_Queries feed the parser. Any
        /// exception before the dialog opens, including a result with no primary key (PrimaryKey[0]
        /// throws), is shown in full and returns Abort. The finally block resets the cursor on
        /// every path, both after ShowDialog returns and after a failure.
        /// </summary>
        public DialogResult Show(string xmlForm, string xsdSchema, string xmlData)
        {
           try
            {
                Cursor.Current = Cursors.WaitCursor; // wait cursor

                advancedList1.LoadXml(xmlForm);

                bool isQuery = false;

                SQLParser p = new SQLParser(m_Folder);
                // m_Queries and isQuery are passed by reference, so the parser may replace the
                // query set; the isQuery result is not used here.
                m_data = p.ExecuteDataSource(ref m_Queries, xmlData, xsdSchema, ref isQuery);

                m_keyColumn = m_data.Table.PrimaryKey[0];

                advancedList1.DataSource = m_data;

                this.Text = m_formName;

                advancedList1.Focus();

                Cursor.Current = Cursors.Default; // restore cursor

                return ShowDialog();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return DialogResult.Abort;
            }
            finally
            {
                Cursor.Current = Cursors.Default; // restore
            }
        }

        /// <summary>
        /// With quitApp the whole application ends; otherwise setting DialogResult closes only this
        /// modal dialog, and ShowDialog in Show returns Cancel.
        /// </summary>
        public void Exit(bool quitApp)
        {
            if (quitApp)
            {
                Application.Exit();
            }
            else
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        #endregion ITemplateForm Members
        #region Event Handlers

        private void toolBar1_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            if (e.Button == btnCancel) { Exit(false); }
        }

        private void mnuExit_Click(object sender, EventArgs e) //exit
        {
            Exit(true);
        }

        /// <summary>
        /// Every key reaching the list is marked handled in both branches, so the list's own key
        /// handling never sees it. Enter and Right are swallowed with no action.
        /// </summary>
        private void ALForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (advancedList1.SelectedRow != null)
            {
                switch(e.KeyCode)
                {
                    // With a row selected, Up stops at index 0 and Down at the last row.
                    case Keys.Up   : advancedList1.ActiveRowIndex += (advancedList1.ActiveRowIndex > 0) ? -1 : 0; break;
                    case Keys.Down : advancedList1.ActiveRowIndex += (advancedList1.ActiveRowIndex < advancedList1.DataRows.Count - 1) ? 1 : 0; break;
                    case Keys.Enter: break;
                    case Keys.Right: break;
                }

                e.Handled = true;
            }
            else
            {
                // With no row selected, Up jumps to the last row and Down to the first. For
                // example, with 12 rows, Up sets index 11.
                switch(e.KeyCode)
                {
                    case Keys.Up  : advancedList1.ActiveRowIndex = advancedList1.DataRows.Count - 1; break;
                    case Keys.Down: advancedList1.ActiveRowIndex = 0; break;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// The list shrinks by the input panel's height while the panel is shown. For example, a
        /// panel 80 pixels high leaves the list 190 pixels high, and closing the panel restores
        /// 270.
        /// </summary>
        private void inputPanel1_EnabledChanged(object sender, System.EventArgs e)
        {
            if (inputPanel1.Enabled)
            {
                advancedList1.Height = 270 -inputPanel1.Bounds.Height;
            }
            else
            {
                advancedList1.Height = 270;
            }
        }
        #endregion
    }

    /// <summary>
    /// Detail form: edits one record of a DataSet at a time through the DetailView's
    /// CurrencyManager, with toolbar and menu commands to move, add, undo, delete, save and
    /// restore, and a window title that shows position, count and an unsaved-changes star.
    /// </summary>
    public class DVForm : Form, ITemplateForm
    {
        private Renvaren.Controls.DetailView detailView1;
        private ToolBar toolBar1;
        private MenuItem menuItem1;
        private ImageList imageList1;
        private ToolBarButton btnLeft;
        private ToolBarButton btnRight;
        private ToolBarButton btnNew;
        private MenuItem mnuExit;
        private ToolBarButton btnUndo;
        private ToolBarButton btnCancel;
        private ToolBarButton btnSeparator1;
        private ToolBarButton btnSeparator2;
        private ToolBarButton btnDelete;
        private MainMenu mainMenu1;
        private MenuItem menuItem2;
        private MenuItem menuSave;
        private MenuItem menuRestore;
        private Timer timer1;
        private ToolBarButton btnSave;
        private MenuItem menuItem3;
        private MenuItem menuFirst;
        private MenuItem menuLast;
        private MenuItem menuGoTo;
        private ToolBarButton btnSeparator3;
        private MenuItem menuItem4;
        private MenuItem menuNew;
        private MenuItem menuItem6;
        private InputPanel inputPanel1;

        /// <summary>
        /// Whole data set loaded from m_file; HasChanges on it drives the title star and the save
        /// and discard prompts.
        /// </summary>
        private DataSet m_data = null;
        private DataSet m_Properties = null;
        private DataSet m_Queries = null;
        /// <summary>
        /// Path of the data XML given to Show; SaveData writes to it and Restore reads it back.
        /// </summary>
        private string m_file = null;
        private string m_formName = "Details";
        private string m_Folder = "";
        private DataColumn m_keyColumn = null;
        /// <summary>
        /// Index of the last DetailView item that got focus, used by Enter to reselect it.
        /// </summary>
        private int m_iDVIndex = 0;

        public DVForm()
        {
            // Set on the shared DetailView class before the control is created in
            // InitializeComponent.
            Renvaren.Controls.DetailView.KeyNavigation = true;
            InitializeComponent();
            // The device shows the toolbar in the menu bar below the window; on the desktop it
            // docks inside the window, so it goes at the bottom, under the 240x270 view.
            toolBar1.Dock = DockStyle.Bottom;
            ClientSize = new Size(240, 270 + toolBar1.Height);

            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.left16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.right16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.new16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.back16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.undo16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.save16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.delete16x16.ico")));
            toolBar1.ImageList = imageList1;
            // Image indexes follow the Add order above: left 0, right 1, new 2, back 3, undo 4,
            // save 5, delete 6.
            btnCancel.ImageIndex = 3;
            btnUndo.ImageIndex = 4;
            btnSave.ImageIndex = 5;
            btnLeft.ImageIndex = 0;
            btnRight.ImageIndex = 1;
            btnNew.ImageIndex = 2;
            btnDelete.ImageIndex = 6;

            // The input panel is created here rather than in InitializeComponent, and the resize
            // handler is attached here as well.
            this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            this.inputPanel1.EnabledChanged += new EventHandler(this.inputPanel1_EnabledChanged);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.menuItem1 = new MenuItem();
            this.menuNew = new MenuItem();
            this.menuItem6 = new MenuItem();
            this.menuSave = new MenuItem();
            this.menuRestore = new MenuItem();
            this.menuItem4 = new MenuItem();
            this.menuItem3 = new MenuItem();
            this.menuFirst = new MenuItem();
            this.menuLast = new MenuItem();
            this.menuGoTo = new MenuItem();
            this.menuItem2 = new MenuItem();
            this.mnuExit = new MenuItem();
            this.detailView1 = new Renvaren.Controls.DetailView();
            this.toolBar1 = new ToolBar();
            this.btnCancel = new ToolBarButton();
            this.btnSeparator1 = new ToolBarButton();
            this.btnUndo = new ToolBarButton();
            this.btnSave = new ToolBarButton();
            this.btnSeparator3 = new ToolBarButton();
            this.btnLeft = new ToolBarButton();
            this.btnRight = new ToolBarButton();
            this.btnSeparator2 = new ToolBarButton();
            this.btnNew = new ToolBarButton();
            this.btnDelete = new ToolBarButton();
            this.imageList1 = new ImageList();
            this.timer1 = new Timer();
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            //
            // menuItem1
            //
            this.menuItem1.MenuItems.Add(this.menuNew);
            this.menuItem1.MenuItems.Add(this.menuItem6);
            this.menuItem1.MenuItems.Add(this.menuSave);
            this.menuItem1.MenuItems.Add(this.menuRestore);
            this.menuItem1.MenuItems.Add(this.menuItem4);
            this.menuItem1.MenuItems.Add(this.menuItem3);
            this.menuItem1.MenuItems.Add(this.menuItem2);
            this.menuItem1.MenuItems.Add(this.mnuExit);
            this.menuItem1.Text = "Menu";
            //
            // menuNew
            //
            this.menuNew.Text = "New...";
            this.menuNew.Click += new EventHandler(this.menuNew_Click);
            //
            // menuItem6
            //
            this.menuItem6.Text = "-";
            //
            // menuSave
            //
            this.menuSave.Text = "Save";
            this.menuSave.Click += new EventHandler(this.menuSave_Click);
            //
            // menuRestore
            //
            this.menuRestore.Text = "Restore";
            this.menuRestore.Click += new EventHandler(this.menuRestore_Click);
            //
            // menuItem4
            //
            this.menuItem4.Text = "-";
            //
            // menuItem3
            //
            this.menuItem3.MenuItems.Add(this.menuFirst);
            this.menuItem3.MenuItems.Add(this.menuLast);
            this.menuItem3.MenuItems.Add(this.menuGoTo);
            this.menuItem3.Text = "Go To";
            //
            // menuFirst
            //
            this.menuFirst.Text = "First";
            this.menuFirst.Click += new EventHandler(this.menuFirst_Click);
            //
            // menuLast
            //
            this.menuLast.Text = "Last";
            this.menuLast.Click += new EventHandler(this.menuLast_Click);
            //
            // menuGoTo
            //
            this.menuGoTo.Text = "Record...";
            this.menuGoTo.Click += new EventHandler(this.menuGoTo_Click);
            //
            // menuItem2
            //
            this.menuItem2.Text = "-";
            //
            // mnuExit
            //
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            //
            // detailView1
            //
            this.detailView1.ForeColor = SystemColors.ControlText;
            this.detailView1.Size = new Size(240, 270);
            this.detailView1.KeyDown += new KeyEventHandler(this.DVForm_KeyDown);
            this.detailView1.Click += new EventHandler(this.detailView1_Click);
            this.detailView1.ItemGotFocus += new Renvaren.Controls.ItemEventHandler(this.detailView1_ItemGotFocus);
            this.detailView1.ItemLostFocus += new Renvaren.Controls.ItemEventHandler(this.detailView1_ItemLostFocus);
            //
            // toolBar1
            //
            this.toolBar1.Buttons.Add(this.btnCancel);
            this.toolBar1.Buttons.Add(this.btnSeparator1);
            this.toolBar1.Buttons.Add(this.btnUndo);
            this.toolBar1.Buttons.Add(this.btnSave);
            this.toolBar1.Buttons.Add(this.btnSeparator3);
            this.toolBar1.Buttons.Add(this.btnLeft);
            this.toolBar1.Buttons.Add(this.btnRight);
            this.toolBar1.Buttons.Add(this.btnSeparator2);
            this.toolBar1.Buttons.Add(this.btnNew);
            this.toolBar1.Buttons.Add(this.btnDelete);
            this.toolBar1.ButtonClick += new ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            //
            // btnSeparator1
            //
            this.btnSeparator1.Style = ToolBarButtonStyle.Separator;
            //
            // btnSeparator3
            //
            this.btnSeparator3.Style = ToolBarButtonStyle.Separator;
            //
            // btnSeparator2
            //
            this.btnSeparator2.Style = ToolBarButtonStyle.Separator;
            //
            // imageList1
            //
            this.imageList1.ImageSize = new Size(16, 16);
            //
            // timer1
            //
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            //
            // DVForm
            //
            this.Controls.Add(this.detailView1);
            this.Controls.Add(this.toolBar1);
            this.Menu = this.mainMenu1;
            this.Text = "Details";
            this.KeyDown += new KeyEventHandler(this.DVForm_KeyDown);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.DVForm_Closing);
        }

        /// <summary>
        /// Builds random version-4 style Guids from a single shared Random, seeded once from the
        /// low 32 bits of the current tick count.
        /// </summary>
        internal class GuidGen
        {
            static Random _rng;

            static GuidGen()
            {
                _rng = new Random((int)DateTime.Now.Ticks);
            }

            public static Guid NewGuid()
            {
                byte[] _bytes = new byte[16];
                _rng.NextBytes(_bytes);
                // HACK to generate e.g Compact framework Guid-s. 
                _bytes[8] = (byte)((_bytes[8] & 0x3f) | 0x80);
                _bytes[7]   = (byte)((_bytes[7] & 0x0f) | 0x40);
                return new Guid(_bytes);
            }
        }

        /// <summary>
        /// The CurrencyManager for the DetailView's current DataSource. Every record operation
        /// below goes through it, so those operations only work after Show has set the DataSource.
        /// </summary>
        protected CurrencyManager ListManager
        {
            get { return this.detailView1.BindingContext[this.detailView1.DataSource] as CurrencyManager; }
        }

        public int RecordCount
        {
            get { return this.ListManager.Count; }
        }

        public int RecordIndex
        {
            get
            {
                return this.ListManager.Position;
            }

            set
            {
                this.ListManager.Position = value;
            }
        }

        /// <summary>
        /// AddNew appends a row and makes it current. The new row's key column gets a fresh Guid,
        /// so the key column must accept a Guid value. The position handler is then called directly
        /// to clear the selection and update the title, and the view returns to its first page.
        /// </summary>
        public void NewRecord()
        {
            this.ListManager.AddNew();
            DataRowView row = this.ListManager.Current as DataRowView;
            row.Row[this.m_keyColumn] = GuidGen.NewGuid();
            this.ListManager_PositionChanged(this, EventArgs.Empty);
            if (this.detailView1.Pages.Count > 0)
            {
                this.detailView1.CurrentPage = this.detailView1.Pages[0];
            }
        }

        /// <summary>
        /// Stays on the last record. For example, with 5 records at index 4, the call does nothing.
        /// </summary>
        public void NextRecord()
        {
            if (RecordIndex < RecordCount - 1)
            {
                RecordIndex++;
            }
        }

        public void PreviousRecord()
        {
            if (RecordIndex > 0)
            {
                RecordIndex--;
            }
        }

        /// <summary>
        /// Discards the edit in progress on the current row and redraws the bound items from the
        /// row. If the set is then empty, a new row is added so the form always has a record to
        /// show.
        /// </summary>
        public void ResetRecord()
        {
            this.ListManager.CancelCurrentEdit();
            this.ListManager.Refresh();

            if (RecordCount == 0) { NewRecord(); } // new record automatically when dataset is empty
        }

        /// <summary>
        /// Removes the current row only after an OK answer. Like ResetRecord, it adds a new row
        /// when the last one is deleted, then refreshes the title for the new position and count.
        /// </summary>
        public void DeleteRecord()
        {
            if (MessageBox.Show("Delete current record ?", "Confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
            {
                this.ListManager.RemoveAt(RecordIndex);

                if (RecordCount == 0) { NewRecord(); } // new record automatically when dataset is empty

                ListManager_PositionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// EndCurrentEdit first pushes any pending item edit into the row so it is written. The
        /// whole DataSet goes to m_file, and AcceptChanges runs only after the write succeeds, so a
        /// failed write leaves the changes pending and the title star in place. DVForm_Closing uses
        /// the false result to keep the form open.
        /// </summary>
        public bool SaveData()
        {
            try
            {
                this.ListManager.EndCurrentEdit();

				Cursor.Current = Cursors.WaitCursor; // wait cursor
                this.m_data.WriteXml(m_file);
				Cursor.Current = Cursors.Default; // restore

                this.m_data.AcceptChanges();

                OnDataSetChanged();

                return true;
            }
            catch(Exception ex)
            {
                MessageBox.Show("Unable to save data: " + ex.Message);
                return false;
            }
            finally
            {
                Cursor.Current = Cursors.Default; // restore
            }
        }

        /// <summary>
        /// Only acts when there are unsaved changes and the user answers Yes. The set is cleared
        /// and reloaded from m_file, which holds the data as of the last successful save, and then
        /// marked unchanged.
        /// </summary>
        public void Restore()
        {
            try
            {
                this.ListManager.EndCurrentEdit();

                // ask if changes were made, if yes than restore
                if (m_data.HasChanges() && MessageBox.Show("You are going to restore original values.\r\nAll modifications will be lost.", "Are you sure ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
					Cursor.Current = Cursors.WaitCursor; // wait cursor

                    // clear data
                    m_data.Clear();

                    m_data.ReadXml(m_file);
                    m_data.AcceptChanges();

					Cursor.Current = Cursors.Default; // restore

                    OnDataSetChanged();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Unable to restore data: " + ex.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default; // restore
            }
        }

        #region ITemplateForm Members

        /// <summary>
        /// EndCurrentEdit runs first so that an edit still in a text field counts toward
        /// HasChanges. Answering No leaves the form open.
        /// </summary>
        public void Exit(bool quitApp)
        {
            this.ListManager.EndCurrentEdit();

            // ask if changes were made
            if (m_data.HasChanges() && MessageBox.Show("You are leaving the current form.\r\nAll modifications will be lost.", "Are you sure ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
                return;

            // Marks the changes as accepted without writing them, so DVForm_Closing finds nothing
            // to save and the modifications are discarded.
            m_data.AcceptChanges();

            if (quitApp) { Application.Exit(); }
            else { DialogResult = DialogResult.Cancel; }
        }

        /// <summary>
        /// Same option handling as in ALForm: exact name match, XML text parsed with no resolver,
        /// and null on a parse failure.
        /// </summary>
        public void SetFormOption(string name, string value)
        {
            if (name == "Name")
            {
                m_formName = value;
            }

            if (name == "Folder")
            {
                m_Folder = value;
            }

            if (name == "Properties") // load properties
            {
                m_Properties = new DataSet("Properties");

                try
                {
                    MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    XmlTextReader r = new XmlTextReader(s);
                    r.XmlResolver = null;
                    m_Properties.ReadXml(r);
                    r.Close();
                    s.Close();
                }
                catch(Exception)
                {
                    m_Properties = null;
                }
            }

            if (name == "Queries") // load queries
            {
                m_Queries = new DataSet("Queries");

                try
                {
                    MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    XmlTextReader r = new XmlTextReader(s);
                    r.XmlResolver = null;
                    m_Queries.ReadXml(r);
                    r.Close();
                    s.Close();
                }
                catch(Exception)
                {
                    m_Queries = null;
                }
            }
        }

        /// <summary>
        /// Order matters here. Item properties are bound after LoadXml creates the items. The
        /// schema is read before the data so that column types and the primary key exist.
        /// AcceptChanges makes the loaded rows the unchanged baseline. The CurrencyManager events
        /// are attached only after DataSource is set, because ListManager depends on it. Failures
        /// show the exception and return Abort.
        /// </summary>
        public DialogResult Show(string xmlForm, string xsdSchema, string xmlData)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor; // wait cursor
                
                // Load form
                detailView1.LoadXml(xmlForm);

                BindItemProperties();

                // Load data
                m_data = new DataSet();

                m_data.ReadXmlSchema(xsdSchema);
                m_data.ReadXml(xmlData);
                m_data.AcceptChanges();

                m_file = xmlData;

                // Only the first table of the set is edited.
                detailView1.DataSource = m_data.Tables[0];
                m_keyColumn = m_data.Tables[0].PrimaryKey[0];

                this.ListManager.PositionChanged += new EventHandler(this.ListManager_PositionChanged);
                this.ListManager.ItemChanged += new ItemChangedEventHandler(this.ListManager_ItemChanged);

                // Refresh form
                ListManager_PositionChanged(this, EventArgs.Empty);

                Cursor.Current = Cursors.Default; // restore cursor

                return ShowDialog();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return DialogResult.Abort;
            }
            finally
            {
                Cursor.Current = Cursors.Default; // restore
            }
        }

        /// <summary>
        /// For each row of the combo-box property table, the item is found by its Index and, if the
        /// name there differs, looked up again by Name. For combo-box items, the files m_Folder +
        /// DataSource + ".xml" and ".xsd" are run through SQLParser; for example, DataSource
        /// "Crops" reads m_Folder + "Crops.xml". The result is sorted by DisplayMember unless the
        /// parser reports it as requeryable. When no properties were set, nothing is bound.
        /// </summary>
        private void BindItemProperties()
        {
            if (this.m_Properties == null)
                return;

            if (this.m_Properties.Tables.IndexOf(MyApplication.cPropTableComboBox) >= 0)
            {
                foreach (DataRow rRow in this.m_Properties.Tables[MyApplication.cPropTableComboBox].Rows)
                {
                    Renvaren.Controls.Item item = detailView1.Items[Convert.ToInt32(rRow["Index"])];
                    if (item.Name != Convert.ToString(rRow["Name"]))
                    {
                        item = detailView1.Items[Convert.ToString(rRow["Name"])];
                    }

                    if (item is Renvaren.Controls.ItemComboBox)
                    {
                        string strFileName = Convert.ToString(rRow["DataSource"]);

                        bool bRequeryable = false;
                        SQLParser p = new SQLParser(m_Folder);
                        DataView wData = p.ExecuteDataSource(ref m_Queries, m_Folder + strFileName + ".xml", m_Folder + strFileName + ".xsd", ref bRequeryable);

                        if (!bRequeryable)
                        { wData.Sort = (item as Renvaren.Controls.ItemComboBox).DisplayMember; }

                        (item as Renvaren.Controls.ItemComboBox).DataSource = wData;
                    }
                }
            }
        }

        #endregion ITemplateForm Members
        #region Events handling

        /// <summary>
        /// Each button is checked in turn, and separators match no branch.
        /// </summary>
        private void toolBar1_ButtonClick(object sender, ToolBarButtonClickEventArgs e) // toolbar buttons
        {
            if (e.Button == btnLeft)   { PreviousRecord(); }
            if (e.Button == btnRight)  { NextRecord(); } 
            if (e.Button == btnNew)    { NewRecord(); }
            if (e.Button == btnCancel) { Exit(false); }
            if (e.Button == btnUndo)   { ResetRecord(); }
            if (e.Button == btnDelete) { DeleteRecord(); }
            if (e.Button == btnSave)   { SaveData(); }
        }

        /// <summary>
        /// Runs on every close, including the one set off by Exit. After a confirmed Exit nothing
        /// is pending, so nothing is saved. Otherwise pending changes are saved, and a failed save
        /// cancels the close.
        /// </summary>
        private void DVForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.ListManager.EndCurrentEdit();

            // ask if data changed
            if (this.m_data.HasChanges())
            {
                e.Cancel = !SaveData();
            }
        }

        private void mnuExit_Click(object sender, EventArgs e) //exit
        {
            Exit(true);
        }

        /// <summary>
        /// Title format is position/count, name, then a star for unsaved changes. For example,
        /// index 2 of 10 with edits on form "Details" gives "3/10 Details*".
        /// </summary>
        private void OnDataSetChanged()
        {
            this.Text = string.Format("{0}/{1} {2}{3}", RecordIndex + 1, RecordCount, m_formName, m_data.HasChanges() ? "*" : "");
        }

        /// <summary>
        /// A record change drops the item selection, so arrow keys return to record navigation in
        /// DVForm_KeyDown.
        /// </summary>
        private void ListManager_PositionChanged(object sender, EventArgs e)
        {
            this.detailView1.SelectedItem = null;
            this.OnDataSetChanged();
        }

        /// <summary>
        /// Text-box items stop any pending hide and show the input panel, so moving between text
        /// boxes keeps it open.
        /// </summary>
        private void detailView1_ItemGotFocus(object sender, Renvaren.Controls.ItemEventArgs e)
        {
            if (e.item is Renvaren.Controls.ItemTextBox)
            {
                timer1.Enabled = false;
                inputPanel1.Enabled = true;
            }

            this.m_iDVIndex = e.Index;
        }

        /// <summary>
        /// Losing focus within the view only starts the hide timer. If the next item is a text box,
        /// its focus event turns the timer off before it fires.
        /// </summary>
        private void detailView1_ItemLostFocus(object sender, Renvaren.Controls.ItemEventArgs e)
        {
            if (detailView1.Focused)
            { this.timer1.Enabled = true; }
        }

        /// <summary>
        /// One-shot timer: it turns itself off, then hides the panel only while the form is
        /// visible.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            if (this.Visible)
            { inputPanel1.Enabled = false; }
        }

        /// <summary>
        /// Same resize rule as in ALForm: the view loses the panel's height while the panel is
        /// shown.
        /// </summary>
        private void inputPanel1_EnabledChanged(object sender, EventArgs e)
        {
            if (inputPanel1.Enabled)
            {
                detailView1.Height = 270 -inputPanel1.Bounds.Height;
            }
            else
            {
                detailView1.Height = 270;
            }
        }

        private void menuNew_Click(object sender, EventArgs e)
        {
            NewRecord();
        }

        private void menuSave_Click(object sender, EventArgs e)
        {
            SaveData();
        }

        /// <summary>
        /// Updates the title once an edited value makes the set dirty, so the star appears without
        /// a record change.
        /// </summary>
        private void ListManager_ItemChanged(object sender, ItemChangedEventArgs e)
        {
            if (this.m_data.HasChanges())
            {
                OnDataSetChanged();
            }
        }

        private void menuFirst_Click(object sender, EventArgs e)
        {
            RecordIndex = 0;
        }

        /// <summary>
        /// The guard keeps an empty set from getting position -1.
        /// </summary>
        private void menuLast_Click(object sender, EventArgs e)
        {
            if (RecordCount > 0)
            RecordIndex = RecordCount - 1;
        }

        private void menuGoTo_Click(object sender, EventArgs e)
        {
            // GoToForm works with 1-based record numbers, so the current index goes in plus one
            // and the result comes back minus one.
            RecordIndex = GoToForm.Show(Text, RecordCount, RecordIndex + 1) - 1;
        }

        private void menuRestore_Click(object sender, EventArgs e)
        {
            Restore();
        }

        /// <summary>
        /// Attached to both the form and the DetailView. With no item selected, Enter reselects the
        /// last focused item if its index is still valid, Left and Right move between records, and
        /// every key is consumed. With an item selected, only Enter is consumed and the item gets
        /// every other key.
        /// </summary>
        private void DVForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (detailView1.SelectedItem == null)
            {
                switch(e.KeyCode)
                {
                    case Keys.Enter: if (this.m_iDVIndex < detailView1.Items.Count) { detailView1.SelectedItem = detailView1.Items[this.m_iDVIndex]; } break;
                    case Keys.Left : PreviousRecord(); break;
                    case Keys.Right: NextRecord(); break;
                    case Keys.Up   : break;
                }

                e.Handled = true;
            }
            else
            {
                if (e.KeyCode == Keys.Enter) { e.Handled = true; }
            }
        }

        /// <summary>
        /// Clicking gives the view focus, which lets item focus changes restart the input-panel
        /// timer.
        /// </summary>
        private void detailView1_Click(object sender, EventArgs e)
        {
            detailView1.Focus();
        }

        #endregion
    }
}
