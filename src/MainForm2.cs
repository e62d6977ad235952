/*
 * Runs the main window of the forms runtime, which leads the user from a splash screen of recent
 * database folders, to a list of database folders, to the form definitions (.xrf files) of one
 * folder, and then hands the chosen definition to a template form. A single AdvancedList shows all
 * three views: each step clears its rows and refills them, and the State property sets up the list
 * and toolbar for that view. The steps share the definition table in m_dataSet, the queries loaded
 * into m_Queries, the current folder in m_folder and a recent-folder list kept in recent.lst.
 * Queries must be loaded before definitions are read, because checking a definition and finding
 * its change date both look up m_Queries.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using Renvaren.Controls;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;

namespace Renvaren.FieldForms
{
    /// <summary>
    /// Windows form implementing main entry point for fieldforms runtime.  
    /// </summary>
    public class MainForm2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Column of a directory property row that holds the folder's full path. LoadDirectories
        /// fills it and Activate reads it in the ChooseDb view.
        /// </summary>
        const string cDbFolderColumnName = "sys_DbFolder";

        /// <summary>
        /// Values stored in the splash row's columns, which the splash icon cells read: 0 marks the
        /// More... slot, 1 a database folder and 2 an empty slot.
        /// </summary>
        const int cSplashIconMore = 0;
        const int cSplashIconDb = 1;
        const int cSplashIconNone = 2;
        /// <summary>
        /// Index of the SplashScreen template, the first one InitializeComponent adds to
        /// advancedList1.Templates.
        /// </summary>
        const int cSplashTemplate = 0;
        /// <summary>
        /// Indexes of the Folder and SelectedFolder templates, given the order in which
        /// InitializeComponent adds the templates.
        /// </summary>
        const int cDbRow = 3;
        const int cDbRowSelected = 4;
        /// <summary>
        /// Largest number of recent folders shown and kept. The splash screen has one extra slot
        /// for the More... link.
        /// </summary>
        const int cRecentDbCount = 5;

        /// <summary>
        /// Name of the key=value file that marks a subfolder as a database folder and supplies its
        /// DATABASE and QUERIES values.
        /// </summary>
        const string cDirPropertiesFile = "properties.db";

        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuExit;
        private System.Windows.Forms.ToolBar toolBar1;
        private System.Windows.Forms.ToolBarButton tbBack;
        private System.Windows.Forms.ToolBarButton tbRefresh;
        private System.Windows.Forms.ImageList ALImageList2;
        private System.Windows.Forms.ImageList ALImageList1;
        private System.Windows.Forms.ImageList ALImageList3;
        private System.Windows.Forms.MenuItem mnuAbout;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem mnuProperties;
        private Renvaren.Controls.AdvancedList advancedList1;

        /// <summary>
        /// Current folder. LoadForms sets it and Refresh reloads it. ShowFile also sets it, with a
        /// trailing separator.
        /// </summary>
        private string m_folder = MyApplication.CurrentFolder;
        private FormState m_State = FormState.SplashScreen;
        /// <summary>
        /// One row reused for every splash screen. It is built with the splash template index and
        /// one column per link slot (six).
        /// </summary>
        private Row m_splashRow = new Row(cSplashTemplate, 0, cRecentDbCount + 1);

        /// <summary>
        /// Columns of a directory property row: the folder path plus the two keys read from
        /// properties.db.
        /// </summary>
        private Mapping m_dirPropertyMap = new Mapping(new string[] {cDbFolderColumnName,"DATABASE", "QUERIES"});
        /// <summary>
        /// Link cells of the splash template, one per slot. ShowSplashScreen rewrites their text
        /// and URL each time it runs.
        /// </summary>
        private Renvaren.Controls.LinkCell[] RecentFileCells;

        /// <summary>
        /// Template forms cached by definition Type: index 0 holds an ALForm and index 1 a DVForm.
        /// Each is created on first use.
        /// </summary>
        private ITemplateForm[] m_forms = new ITemplateForm[2];
        /// <summary>
        /// m_dataSet holds the "definition" table of loaded form definitions. m_Queries holds the
        /// queries file of the current database folder, or null when it has none.
        /// </summary>
        private DataSet m_dataSet, m_Queries;

        private RecentFileList m_RecentFileList;

        /// <summary>
        /// The About dialog is created once and shown again on later clicks.
        /// </summary>
        private frmAbout About = null;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds the six row templates in an order the index constants depend on: 0 SplashScreen, 1
        /// Form, 2 SelectedForm, 3 Folder, 4 SelectedFolder, 5 HeaderRow. Changing this order
        /// breaks cSplashTemplate, cDbRow, cDbRowSelected and the HeaderRow index 5.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm2));
            Renvaren.Controls.RowTemplate templateSplashScreen = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.ImageCell cellSplashTop = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.ImageCell cellSplashBottom = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.RowTemplate templateForm = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.ImageCell cellFormIcon = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.TextCell cellFormName = new Renvaren.Controls.TextCell();
            Renvaren.Controls.TextCell cellFormDate = new Renvaren.Controls.TextCell();
            Renvaren.Controls.TextCell cellFormDescription = new Renvaren.Controls.TextCell();
            Renvaren.Controls.RowTemplate templateSelectedForm = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.ImageCell cellSelectedFormIcon = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.TextCell cellSelectedFormName = new Renvaren.Controls.TextCell();
            Renvaren.Controls.TextCell cellSelectedFormDate = new Renvaren.Controls.TextCell();
            Renvaren.Controls.TextCell cellSelectedFormDescription = new Renvaren.Controls.TextCell();
            Renvaren.Controls.LinkCell cellOpenForm = new Renvaren.Controls.LinkCell();
            Renvaren.Controls.RowTemplate templateFolder = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.TextCell cellFolderDatabase = new Renvaren.Controls.TextCell();
            Renvaren.Controls.ImageCell cellFolderIcon = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.RowTemplate templateSelectedFolder = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.TextCell cellSelectedFolderDatabase = new Renvaren.Controls.TextCell();
            Renvaren.Controls.ImageCell cellSelectedFolderIcon = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.RowTemplate templateHeaderRow = new Renvaren.Controls.RowTemplate();
            Renvaren.Controls.ImageCell cellHeaderIcon = new Renvaren.Controls.ImageCell();
            Renvaren.Controls.TextCell cellHeaderText = new Renvaren.Controls.TextCell();
            Renvaren.Controls.SeparatorCell cellHeaderSeparator = new Renvaren.Controls.SeparatorCell();
            this.ALImageList1 = new System.Windows.Forms.ImageList();
            this.ALImageList3 = new System.Windows.Forms.ImageList();
            this.advancedList1 = new Renvaren.Controls.AdvancedList();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.mnuProperties = new System.Windows.Forms.MenuItem();
            this.menuExit = new System.Windows.Forms.MenuItem();
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.tbBack = new System.Windows.Forms.ToolBarButton();
            this.tbRefresh = new System.Windows.Forms.ToolBarButton();
            this.ALImageList2 = new System.Windows.Forms.ImageList();
            //
            // ALImageList1
            //
            this.ALImageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource"));
            this.ALImageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource1"));
            this.ALImageList1.ImageSize = new System.Drawing.Size(240, 135);
            //
            // ALImageList3
            //
            this.ALImageList3.Images.Add((System.Drawing.Image)resources.GetObject("resource2"));
            this.ALImageList3.Images.Add((System.Drawing.Image)resources.GetObject("resource3"));
            this.ALImageList3.ImageSize = new System.Drawing.Size(16, 16);
            //
            // advancedList1
            //
            this.advancedList1.BackColor = System.Drawing.SystemColors.Window;
            this.advancedList1.DbConnector.SelectedTemplateIndex = 2;
            this.advancedList1.DbConnector.TemplateIndex = 1;
            this.advancedList1.GridLines = false;
            this.advancedList1.HeaderRow = new Renvaren.Controls.HeaderRow(5, new string[] { "" });
            this.advancedList1.SelectedTemplateIndex = 2;
            this.advancedList1.ShowHeader = true;
            this.advancedList1.Size = new System.Drawing.Size(240, 270);
            this.advancedList1.TemplateIndex = 1;
            cellSplashTop.Bounds = new System.Drawing.Rectangle(0, 0, 240, 135);
            cellSplashTop.CellSource.ConstantData = "0";
            cellSplashTop.ImageIndex = 0;
            cellSplashTop.ImageList = this.ALImageList1;
            cellSplashTop.Name = "Top";
            cellSplashBottom.Bounds = new System.Drawing.Rectangle(0, 135, 240, 135);
            cellSplashBottom.CellSource.ConstantData = "1";
            cellSplashBottom.ImageIndex = 1;
            cellSplashBottom.ImageList = this.ALImageList1;
            cellSplashBottom.Name = "Bottom";
            templateSplashScreen.CellTemplates.Add(cellSplashTop);
            templateSplashScreen.CellTemplates.Add(cellSplashBottom);
            templateSplashScreen.Height = 270;
            templateSplashScreen.Name = "SplashScreen";
            cellFormIcon.Alignment = Renvaren.Controls.Alignment.Left;
            cellFormIcon.AutoTransparent = true;
            cellFormIcon.Bounds = new System.Drawing.Rectangle(0, 0, 20, 18);
            cellFormIcon.CellSource.ConstantData = "1";
            cellFormIcon.ImageIndex = 1;
            cellFormIcon.ImageList = this.ALImageList3;
            cellFormIcon.Name = "Icon";
            cellFormName.Alignment = Renvaren.Controls.Alignment.Center;
            cellFormName.Bounds = new System.Drawing.Rectangle(20, 0, 140, 18);
            cellFormName.CellSource.ColumnName = "FormName";
            cellFormName.Name = "FormName";
            cellFormDate.Alignment = Renvaren.Controls.Alignment.Center;
            cellFormDate.Bounds = new System.Drawing.Rectangle(160, 0, -1, 18);
            cellFormDate.CellSource.ColumnName = "ChangeDate";
            cellFormDate.FormatString = "{0:d}";
            cellFormDate.Name = "Date";
            cellFormDescription.Bounds = new System.Drawing.Rectangle(20, 18, -1, 16);
            cellFormDescription.CellSource.ColumnName = "Description";
            cellFormDescription.Name = "Description";
            templateForm.CellTemplates.Add(cellFormIcon);
            templateForm.CellTemplates.Add(cellFormName);
            templateForm.CellTemplates.Add(cellFormDate);
            templateForm.CellTemplates.Add(cellFormDescription);
            templateForm.Height = 34;
            templateForm.Name = "Form";
            templateSelectedForm.BackColor = System.Drawing.Color.PaleGoldenrod;
            cellSelectedFormIcon.Alignment = Renvaren.Controls.Alignment.Left;
            cellSelectedFormIcon.AutoTransparent = true;
            cellSelectedFormIcon.Bounds = new System.Drawing.Rectangle(0, 0, 20, 18);
            cellSelectedFormIcon.CellSource.ConstantData = "1";
            cellSelectedFormIcon.ImageIndex = 1;
            cellSelectedFormIcon.ImageList = this.ALImageList3;
            cellSelectedFormIcon.Name = "Icon";
            cellSelectedFormName.Alignment = Renvaren.Controls.Alignment.Center;
            cellSelectedFormName.Bounds = new System.Drawing.Rectangle(20, 0, 140, 18);
            cellSelectedFormName.CellSource.ColumnName = "FormName";
            cellSelectedFormName.Name = "FormName";
            cellSelectedFormDate.Alignment = Renvaren.Controls.Alignment.Center;
            cellSelectedFormDate.Bounds = new System.Drawing.Rectangle(160, 0, -1, 18);
            cellSelectedFormDate.CellSource.ColumnName = "ChangeDate";
            cellSelectedFormDate.FormatString = "{0:d}";
            cellSelectedFormDate.Name = "Date";
            cellSelectedFormDescription.Bounds = new System.Drawing.Rectangle(20, 18, -1, 16);
            cellSelectedFormDescription.CellSource.ColumnName = "Description";
            cellSelectedFormDescription.Name = "Description";
            cellOpenForm.ActiveColor = System.Drawing.Color.Purple;
            cellOpenForm.Bounds = new System.Drawing.Rectangle(20, 34, 58, 16);
            cellOpenForm.CellSource.ConstantData = "Open";
            cellOpenForm.Name = "OpenForm";
            cellOpenForm.VisitedColor = System.Drawing.Color.Blue;
            templateSelectedForm.CellTemplates.Add(cellSelectedFormIcon);
            templateSelectedForm.CellTemplates.Add(cellSelectedFormName);
            templateSelectedForm.CellTemplates.Add(cellSelectedFormDate);
            templateSelectedForm.CellTemplates.Add(cellSelectedFormDescription);
            templateSelectedForm.CellTemplates.Add(cellOpenForm);
            templateSelectedForm.Height = 50;
            templateSelectedForm.Name = "SelectedForm";
            cellFolderDatabase.Alignment = Renvaren.Controls.Alignment.Center;
            cellFolderDatabase.Bounds = new System.Drawing.Rectangle(20, 0, -1, 20);
            cellFolderDatabase.CellSource.ColumnName = "DATABASE";
            cellFolderDatabase.Name = "Database";
            cellFolderIcon.Alignment = Renvaren.Controls.Alignment.Left;
            cellFolderIcon.AutoTransparent = true;
            cellFolderIcon.Bounds = new System.Drawing.Rectangle(0, 0, 20, 20);
            cellFolderIcon.CellSource.ConstantData = "0";
            cellFolderIcon.ImageIndex = 0;
            cellFolderIcon.ImageList = this.ALImageList3;
            cellFolderIcon.Name = "Icon";
            templateFolder.CellTemplates.Add(cellFolderDatabase);
            templateFolder.CellTemplates.Add(cellFolderIcon);
            templateFolder.Height = 20;
            templateFolder.Name = "Folder";
            templateSelectedFolder.BackColor = System.Drawing.SystemColors.ActiveCaption;
            cellSelectedFolderDatabase.Alignment = Renvaren.Controls.Alignment.Center;
            cellSelectedFolderDatabase.Bounds = new System.Drawing.Rectangle(20, 0, -1, 20);
            cellSelectedFolderDatabase.CellSource.ColumnName = "DATABASE";
            cellSelectedFolderDatabase.Name = "Database";
            cellSelectedFolderIcon.Alignment = Renvaren.Controls.Alignment.Left;
            cellSelectedFolderIcon.AutoTransparent = true;
            cellSelectedFolderIcon.Bounds = new System.Drawing.Rectangle(0, 0, 20, 20);
            cellSelectedFolderIcon.CellSource.ConstantData = "0";
            cellSelectedFolderIcon.ImageIndex = 0;
            cellSelectedFolderIcon.ImageList = this.ALImageList3;
            cellSelectedFolderIcon.Name = "Icon";
            templateSelectedFolder.CellTemplates.Add(cellSelectedFolderDatabase);
            templateSelectedFolder.CellTemplates.Add(cellSelectedFolderIcon);
            templateSelectedFolder.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            templateSelectedFolder.Height = 20;
            templateSelectedFolder.Name = "SelectedFolder";
            templateHeaderRow.BackColor = System.Drawing.SystemColors.Control;
            cellHeaderIcon.Alignment = Renvaren.Controls.Alignment.Left;
            cellHeaderIcon.AutoTransparent = true;
            cellHeaderIcon.Bounds = new System.Drawing.Rectangle(0, 0, 20, 22);
            cellHeaderIcon.CellSource.ConstantData = "0";
            cellHeaderIcon.ImageIndex = 0;
            cellHeaderIcon.ImageList = this.ALImageList3;
            cellHeaderIcon.Name = null;
            cellHeaderText.Alignment = Renvaren.Controls.Alignment.Center;
            cellHeaderText.Bounds = new System.Drawing.Rectangle(20, 0, -1, 22);
            cellHeaderText.CellSource.ColumnIndex = 0;
            cellHeaderText.Name = null;
            cellHeaderSeparator.Bounds = new System.Drawing.Rectangle(0, 22, -1, 1);
            cellHeaderSeparator.Name = "Separator";
            cellHeaderSeparator.SeparatorType = Renvaren.Controls.SeparatorType.Line;
            templateHeaderRow.CellTemplates.Add(cellHeaderIcon);
            templateHeaderRow.CellTemplates.Add(cellHeaderText);
            templateHeaderRow.CellTemplates.Add(cellHeaderSeparator);
            templateHeaderRow.Height = 23;
            templateHeaderRow.Name = "HeaderRow";
            this.advancedList1.Templates.Add(templateSplashScreen);
            this.advancedList1.Templates.Add(templateForm);
            this.advancedList1.Templates.Add(templateSelectedForm);
            this.advancedList1.Templates.Add(templateFolder);
            this.advancedList1.Templates.Add(templateSelectedFolder);
            this.advancedList1.Templates.Add(templateHeaderRow);
            this.advancedList1.ValidateData += new Renvaren.Controls.ValidateDataEventHandler(this.advancedList1_ValidateData);
            this.advancedList1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.advancedList1_KeyDown);
            this.advancedList1.Click += new System.EventHandler(this.advancedList1_Click);
            this.advancedList1.LinkClick += new Renvaren.Controls.LinkEventHandler(this.advancedList1_LinkClick);
            this.advancedList1.CellClick += new Renvaren.Controls.CellEventHandler(this.advancedList1_CellClick);
            //
            // imageList1
            //
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            //
            // menuItem1
            //
            this.menuItem1.MenuItems.Add(this.mnuAbout);
            this.menuItem1.MenuItems.Add(this.menuItem3);
            this.menuItem1.MenuItems.Add(this.mnuProperties);
            this.menuItem1.MenuItems.Add(this.menuExit);
            this.menuItem1.Text = "Menu";
            //
            // mnuAbout
            //
            this.mnuAbout.Text = "About Renvaren FieldForms Client...";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            //
            // menuItem3
            //
            this.menuItem3.Text = "-";
            //
            // mnuProperties
            //
            this.mnuProperties.Text = "Properties";
            this.mnuProperties.Click += new System.EventHandler(this.mnuProperties_Click);
            //
            // menuExit
            //
            this.menuExit.Text = "Exit";
            this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
            //
            // toolBar1
            //
            this.toolBar1.Buttons.Add(this.tbBack);
            this.toolBar1.Buttons.Add(this.tbRefresh);
            this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            //
            // ALImageList2
            //
            this.ALImageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource4"));
            this.ALImageList2.ImageSize = new System.Drawing.Size(16, 16);
            //
            // MainForm2
            //
            this.Controls.Add(this.advancedList1);
            this.Controls.Add(this.toolBar1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Menu = this.mainMenu1;
            this.Text = "Renvaren FieldForms";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Closed += new System.EventHandler(this.MainForm2_Closed);
        }

        public MainForm2()
        {
            InitializeComponent();
            // The device shows the toolbar in the menu bar below the window; on the desktop it
            // docks inside the window, so it goes at the bottom, under the 240x270 view.
            toolBar1.Dock = DockStyle.Bottom;
            // The height of 270 matches the list control and the splash template, which is two
            // 135-pixel images. Adding the toolbar's height keeps the whole list visible above the
            // docked toolbar.
            ClientSize = new Size(240, 270 + toolBar1.Height);

            // The back icon is added first and refresh second, which gives the image indexes 0 and
            // 1 used just below.
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.back16x16.ico")));
            imageList1.Images.Add(new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Renvaren.FieldForms.Images.refresh16x16.ico")));
            toolBar1.ImageList = imageList1;
            tbBack.ImageIndex = 0;
            tbRefresh.ImageIndex = 1;

            //
            // Add columns to data set used to store form definitions
            //
            SetUpFormsDataSet();

            //
            // Set up cell templates of AL control
            //
            RecentFileCells = new Renvaren.Controls.LinkCell[cRecentDbCount + 1];
            // One underlined font shared by all six link cells.
            Font myFont = new Font("Tahoma", 9, FontStyle.Underline);
            // Adds a link cell and an icon cell for each of the six slots, 22 pixels apart.
            // Example: slot 0 spans y 80–102 and slot 5 spans y 190–212. The icon sits 1 pixel
            // lower and reads the splash row's column i.
            for (int i = 0; i <= cRecentDbCount; i++)
            {
                Renvaren.Controls.LinkCell linkCell = new Renvaren.Controls.LinkCell();
                linkCell.Alignment = Renvaren.Controls.Alignment.Center;
                linkCell.Bounds = new Rectangle(30, 80 + i * 22, -1, 22);
                linkCell.TextFont = myFont;
                linkCell.ActiveColor = Color.Purple;

                advancedList1.Templates[cSplashTemplate].CellTemplates.Add(linkCell);
                RecentFileCells[i] = linkCell;

                Renvaren.Controls.ImageCell iconCell = new Renvaren.Controls.ImageCell();
                iconCell.Alignment = Renvaren.Controls.Alignment.Left;
                iconCell.AutoTransparent = true;
                iconCell.Bounds = new Rectangle(11, 81 + i * 22, 20, 20);
                iconCell.CellSource.ColumnIndex = i;
                iconCell.ImageList = ALImageList2;
                iconCell.Name = "Icon";
                advancedList1.Templates[cSplashTemplate].CellTemplates.Add(iconCell);
            }
            // Creating the list also loads recent.lst.
            m_RecentFileList = new RecentFileList();

        }

        /// <summary>
        /// Sets up the "definition" table that ReadXml fills from .xrf files. Because the columns
        /// are mapped as attributes, each definition's fields are read from XML attributes.
        /// </summary>
        private void SetUpFormsDataSet()
        {
            m_dataSet = new DataSet("FieldForms");

            DataTable dt = m_dataSet.Tables.Add("definition");

            // Folder, Definition, Queries and ChangeDate are filled by LoadFormDefinition, not
            // read from the file.
            dt.Columns.Add("Folder").ColumnMapping = MappingType.Attribute;

            dt.Columns.Add("Template").ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("Schema").ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("DataSource").ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("Definition").ColumnMapping = MappingType.Attribute;

            dt.Columns.Add("Description").ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("Title").ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("Properties").ColumnMapping = MappingType.Attribute;

            dt.Columns.Add("Queries").ColumnMapping = MappingType.Attribute;

            // A definition that gives no Type gets 1, which ActivateForm maps to DVForm.
            DataColumn typeCol = dt.Columns.Add("Type");
            typeCol.DataType = typeof(Int32);
            typeCol.DefaultValue = 1;
            typeCol.ColumnMapping = MappingType.Attribute;
            dt.Columns.Add("FormName").ColumnMapping = MappingType.Attribute;

            DataColumn colAdded = dt.Columns.Add("ChangeDate");
            colAdded.ColumnMapping = MappingType.Attribute;
            colAdded.DataType = typeof(DateTime);
            // DateTime.Now is read once, when the table is built, so every row that lacks a date
            // gets that same moment until LoadFormDefinition overwrites it.
            colAdded.DefaultValue = DateTime.Now;
        }

        /// <summary>
        /// Opens one definition file directly, skipping the lists. It takes the file's folder as
        /// the database folder, loads its queries, and activates the first row of the definition
        /// table.
        /// </summary>
        internal void ShowFile(string file)
        {
            DataTable dtDefinition = m_dataSet.Tables["definition"];
            m_folder = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar;
            
            Row row = LoadDirPropertyRow(m_folder);
            // A folder without a readable properties.db has no QUERIES property, so the form opens
            // without queries.
            if (row == null)
            {
                row = new Row(cDbRow, cDbRowSelected, m_dirPropertyMap);
            }

            //
            // Try to load Queries table
            //
            m_Queries = null;
            // The queries are loaded before LoadFormDefinition runs because it checks data sources
            // against m_Queries.
            if (File.Exists(m_folder + (string)row["QUERIES"] + ".xml"))
            {
                m_Queries = new DataSet("Queries");
                m_Queries.ReadXml(m_folder + (string)row["QUERIES"] + ".xml");
            }

            LoadFormDefinition(dtDefinition, file, row["QUERIES"]);
            if (dtDefinition.Rows.Count > 0)
            {
                ActivateForm(dtDefinition.Rows[0]);
            }
            else
            {
                MessageBox.Show("No valid form definition.");
            }
        }

        /// <summary>
        /// Setting the state sets the list's selection mode, grid lines and header, and the toolbar
        /// buttons, for that view. Back is shown in the ChooseDb and ChooseForm views, Refresh only
        /// in ChooseForm.
        /// </summary>
        private FormState State
        {
            get
            {
                return m_State;
            }
            set
            {
                switch (value)
                {
                    case FormState.SplashScreen:
                        advancedList1.SelectionMode = Renvaren.Controls.SelectionMode.None;
                        advancedList1.GridLines = false;
                        advancedList1.ShowHeader = false;
                        tbBack.Visible = false;
                        tbRefresh.Visible = false;
                        break;
                    case FormState.ChooseDb:
                        advancedList1.SelectionMode = Renvaren.Controls.SelectionMode.None;
                        advancedList1.GridLines = false;
                        advancedList1.ShowHeader = false;
                        tbBack.Visible = true;
                        tbRefresh.Visible = false;
                        break;
                    case FormState.ChooseForm:
                        advancedList1.SelectionMode = Renvaren.Controls.SelectionMode.One;
                        advancedList1.GridLines = true;
                        advancedList1.ShowHeader = true;
                        tbBack.Visible = true;
                        tbRefresh.Visible = true;
                        break;
                }
                m_State = value;
            }
        }

        /// <summary>
        /// Every session starts on the splash screen, with the list focused so the keys work at
        /// once.
        /// </summary>
        private void MainForm_Load(object sender, System.EventArgs e)
        {
            ShowSplashScreen();
            advancedList1.Focus();
        }

        /// <summary>
        /// Displays the splash screen with links to the recently used databases
        /// in the AdvancedList control.
        /// </summary>
        private void ShowSplashScreen()
        {
            // The state is set before BeginInit so the list's view settings are in place before
            // the rows are rebuilt.
            State = FormState.SplashScreen;
            advancedList1.BeginInit();
            advancedList1.SelectionMode = Renvaren.Controls.SelectionMode.None;
            advancedList1.GridLines = false;

            advancedList1.DataRows.Clear();

            //
            // Load last used folders (max 5) list if they exist
            //
            string[] files = m_RecentFileList.ToStringArray();

            // The loop stops once five folders are shown, which leaves slot index at most 5 for
            // the More... link. Folders without a readable properties file are dropped from the
            // recent list; this is safe because files is a separate array.
            int shown = 0;
            for (int i = 0; i < files.Length && shown < cRecentDbCount; i++)
            {
                Row dir = LoadDirPropertyRow(files[i]);
                if (dir != null)
                {
                    // The folder path becomes the link's URL, and LinkClick passes it back as the
                    // target. The link text is the database name.
                    RecentFileCells[shown].UrlFormatString = files[i];
                    RecentFileCells[shown].FormatString = (string)dir["DATABASE"];
                    m_splashRow[shown] = cSplashIconDb;
                    shown++;
                }
                else
                {
                    m_RecentFileList.Remove(files[i]);
                }

            }
            // The More... link gets an empty URL, which LinkClick takes as a request to browse all
            // database folders.
            RecentFileCells[shown].UrlFormatString = "";
            RecentFileCells[shown].FormatString = "More...";
            m_splashRow[shown] = cSplashIconMore;

            // Blanks every slot after More.... Example: with two valid folders, slots 0–1 show
            // databases, slot 2 shows More..., and slots 3–5 are empty.
            while ((++shown) < RecentFileCells.Length)
            {
                m_splashRow[shown] = cSplashIconNone;
                RecentFileCells[shown].UrlFormatString = "";
                RecentFileCells[shown].FormatString = "";
            }
            advancedList1.DataRows.Add(m_splashRow);
            advancedList1.EndInit();
        }

        /// <summary>
        /// Reads properties.db in the given folder into a Folder-template row. Each line is split
        /// at its first '=': "DATABASE=Sales=2" gives key DATABASE and value "Sales=2". Lines with
        /// no '=' or with an empty key are skipped. Returns null if the file is missing or reading
        /// fails. The reader is closed in either case.
        /// </summary>
        private Row LoadDirPropertyRow(string directory)
        {
            string file = directory + Path.DirectorySeparatorChar + cDirPropertiesFile;

            if (!File.Exists(file))
            {
                return null;
            }
            Row row = new Row(cDbRow, cDbRowSelected, m_dirPropertyMap);

            StreamReader reader = null;
            try
            {
                reader = File.OpenText(file);

                string fileLine;
                while ((fileLine = reader.ReadLine()) != null)
                {
                    int pos = fileLine.IndexOf('=');
                    // pos > 0 rather than >= 0, so "=x" lines with an empty key are ignored.
                    if (pos > 0)
                    {
                        row[fileLine.Substring(0, pos)] = fileLine.Substring(pos + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                row = null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return row;
        }

        /// <summary>
        /// Displays subdirectories of the specified folder that contain a
        /// database definition in an advanced list.
        /// </summary>
        /// <param name="folder">Folder</param>

        private void LoadDirectories(string folder)
        {
            // Lists every direct subfolder that has a properties file. Each row stores its path so
            // that choosing the row can call LoadForms.
            Cursor.Current = Cursors.WaitCursor;
            advancedList1.BeginInit();
            advancedList1.DataRows.Clear();

            State = FormState.ChooseDb;

            try
            {
                string[] directories = Directory.GetDirectories(folder);
                foreach (string directory in directories)
                {
                    Row dir = LoadDirPropertyRow(directory);

                    if (dir != null)
                    {
                        dir[cDbFolderColumnName] = directory;
                        advancedList1.DataRows.Add(dir);
                    }
                }
            }
            catch (Exception ex)
            {
                // If listing fails, the error is shown and the list keeps whatever rows were added
                // before it.
                MessageBox.Show(ex.Message, "Error loading database definitions");
            }
            finally
            {
                // EndInit runs in finally so the list is never left in its BeginInit state after
                // an error.
                advancedList1.EndInit();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Load all form definition files (*.xrf) from the specified folder
        /// </summary>
        /// <param name="folder">Folder to load definitions from</param>
        private void LoadForms(string folder)
        {
            // A folder without a properties file is ignored before anything on screen changes, so
            // the current view stays.
            Row dir = LoadDirPropertyRow(folder);
            if (dir == null)
            {
                return;
            }

            Cursor.Current = Cursors.WaitCursor;

            advancedList1.BeginInit();
            advancedList1.DataRows.Clear();

            State = FormState.ChooseForm;
            // The header row shows the database name taken from properties.db.
            advancedList1.HeaderRow.StringData = new string[] { (string)dir["DATABASE"] };

            try
            {
                DataTable dtDefinition = m_dataSet.Tables["definition"];

                // Clears definitions from any earlier folder. The new ones are added by ReadXml
                // calls in sorted file-name order.
                dtDefinition.Clear();

                //
                // Try to load Queries table
                //
                m_Queries = null;
                if (File.Exists(folder + Path.DirectorySeparatorChar + (string)dir["QUERIES"] + ".xml"))
                {
                    m_Queries = new DataSet("Queries");
                    m_Queries.ReadXml(folder + Path.DirectorySeparatorChar + (string)dir["QUERIES"] + ".xml");
                }

                string[] forms_file = Directory.GetFiles(folder, "*.xrf");
                Array.Sort(forms_file);
                foreach (string form_file in forms_file)
                {
                    LoadFormDefinition(dtDefinition, form_file, dir["QUERIES"]);
                }
                advancedList1.DataSource = dtDefinition;
                // The folder goes into the recent list only after all definitions loaded without
                // an error, and m_folder is kept for Refresh.
                m_RecentFileList.Add(folder);
                m_folder = folder;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading form definitions: " + ex.Message);
            }
            finally
            {
                advancedList1.EndInit();
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// ReadXml adds the file's definitions after the rows already in the table. The loop checks
        /// only those new rows, starting at the old count. It fills Folder, Definition, a default
        /// FormName and the queries text, then keeps a row only if its data source, schema or
        /// query, and its template exist. Each kept row raises numOfRows by one. A row that fails a
        /// check or throws is deleted.
        /// </summary>
        private void LoadFormDefinition(DataTable dtDefinition, string file, object query_file)
        {
            int numOfRows = dtDefinition.Rows.Count;
            m_dataSet.ReadXml(file);

            while (dtDefinition.Rows.Count > numOfRows)
            {
                DataRow row = dtDefinition.Rows[numOfRows];
                try
                {
                    //
                    // Set default values
                    //
                    row["Definition"] = file;
                    if (row.IsNull("FormName"))
                    {
                        // A definition without a name is listed under its file name. Example:
                        // "orders.xrf" becomes "Orders" only if written so; it is shown as
                        // "orders".
                        row["FormName"] = Path.GetFileNameWithoutExtension(file);
                    }
                    string Folder = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar;
                    row["Folder"] = Folder;

                    //
                    // Load Queries definition
                    //
                    if (query_file != null && File.Exists(Folder + query_file + ".xml"))
                    {
                        StreamReader reader = new StreamReader(Folder + query_file + ".xml");
                        // The whole queries XML text is stored in the row and later passed to the
                        // form as its Queries option.
                        row["Queries"] = reader.ReadToEnd();
                        reader.Close();
                    }

                    if (CheckForDataSource(Folder, row) && File.Exists(Folder + (string)row["Template"]))
                    {

                        // The date is taken from the data source file, or from the table file
                        // named by its query. It throws when neither exists, and the catch below
                        // then drops the row.
                        row["ChangeDate"] = GetDataSourceChangeDate(row["Folder"] + (string)row["DataSource"]);
                        ++numOfRows;
                    }
                    else
                    {
                        //
                        // Wrong definition
                        //
                        row.Delete();
                    }
                }
                catch (Exception ex)
                {
                    row.Delete();
                }
            }
        }

        /// <summary>
        /// Refresh reloads the current folder and keeps the active row where it can. Example: row 4
        /// was active and only 3 rows come back, so row 0 becomes active. Back always returns to
        /// the splash screen.
        /// </summary>
        private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            if (e.Button == tbRefresh && State == FormState.ChooseForm)
            {
                int activeIndex = advancedList1.ActiveRowIndex;
                m_dataSet.Clear();
                LoadForms(m_folder);

                if (activeIndex >= advancedList1.DataRows.Count)
                {
                    activeIndex = 0;
                }
                advancedList1.ActiveRowIndex = activeIndex;
            }
            else if (e.Button == tbBack)
            {
                ShowSplashScreen();
            }
            advancedList1.Focus();
        }

        /// <summary>
        /// Maps Type to a template form: 0 is ALForm and 1 is DVForm, both created once and reused.
        /// Values outside 0–1 raise an error, which is reported in a message box with any other
        /// failure. The form options are set before Show and read from the form's folder.
        /// </summary>
        private void ActivateForm(DataRow formDefinitionRow)
        {
            try
            {
                //
                // Get form type
                //
                int formType = (int)formDefinitionRow["Type"];
                if (formType < 0 || formType >= m_forms.Length)
                {
                    throw (new Exception("Unsupported form type"));
                }

                //
                // Get a form class instance
                //
                ITemplateForm form = m_forms[formType];
                if (form == null)
                {
                    switch (formType)
                    {
                        case 0: form = new ALForm(); break;
                        case 1: form = new DVForm(); break;
                    }
                    m_forms[formType] = form;
                }
                if (form == null)
                {
                    throw (new Exception("Unsupported form type"));
                }

                string Folder = (string)formDefinitionRow["Folder"];
                string FullTemplateFileName = Folder + (string)formDefinitionRow["Template"];
                string FullSchemaFileName = Folder + (string)formDefinitionRow["Schema"];
                string FullDataSourceFileName = Folder + (string)formDefinitionRow["DataSource"];

                //
                // Pass the form options to the template form implementation
                //
                if (!formDefinitionRow.IsNull("Title"))
                {
                    form.SetFormOption("Name", (string)formDefinitionRow["Title"]);
                }
                if (!formDefinitionRow.IsNull("Folder"))
                {
                    form.SetFormOption("Folder", (string)formDefinitionRow["Folder"]);
                }
                if (!formDefinitionRow.IsNull("Properties"))
                {
                    form.SetFormOption("Properties", (string)formDefinitionRow["Properties"]);
                }
                if (!formDefinitionRow.IsNull("Queries"))
                {
                    form.SetFormOption("Queries", (string)formDefinitionRow["Queries"]);
                }
                // The recent list is written before the form opens, so the current order is on
                // disk while the form is shown.
                m_RecentFileList.Save();
                form.Show(FullTemplateFileName, FullSchemaFileName, FullDataSourceFileName);
                advancedList1.Focus();
                // The change date is read again after the form has run, so the list shows any new
                // write to the data source.
                formDefinitionRow["ChangeDate"] = GetDataSourceChangeDate(FullDataSourceFileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error occured during displaying the form: " + ex.Message);
            }
        }

        /// <summary>
        /// Implements keyboard handling for displaying forms or folders.
        /// </summary>
        private void advancedList1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Up and Down wrap around: Up on the first row moves to the last, Down on the last
            // moves to the first. Enter and Right open the selected row, and Left goes back to the
            // splash screen from any view.
            switch (e.KeyCode)
            {
                case Keys.Up:
                    if (advancedList1.ActiveRowIndex > 0)
                    {
                        advancedList1.ActiveRowIndex--;
                    }
                    else
                    {
                        advancedList1.ActiveRowIndex = advancedList1.DataRows.Count - 1;
                    }
                    break;
                case Keys.Down:
                    if (advancedList1.ActiveRowIndex < advancedList1.DataRows.Count - 1)
                    {
                        advancedList1.ActiveRowIndex++;
                    }
                    else
                    {
                        advancedList1.ActiveRowIndex = 0;
                    }
                    break;
                case Keys.Enter:
                case Keys.Right:
                    Activate(advancedList1.SelectedRow);
                    break;
                case Keys.Left:
                    ShowSplashScreen();
                    break;
            }
        }

        /// <summary>
        /// Determines current state and calls suitable action handler.
        /// </summary>
        private void Activate(Renvaren.Controls.Row row)
        {
            // Nothing is selected, for example in an empty list.
            if (row == null)
            {
                return;
            }

            //
            // Call suitable handler depending on current state
            //
            switch (State)
            {
                // In the ChooseDb view the rows are property rows that carry their folder path. In
                // the ChooseForm view they come from the bound definition table, so the row is
                // cast to BoundRow to reach its DataRow. The splash screen does nothing here,
                // because its actions come through LinkClick.
                case FormState.ChooseDb:
                    LoadForms((string)row[cDbFolderColumnName]);
                    break;
                case FormState.ChooseForm:
                    ActivateForm(((BoundRow)row).DataRow);
                    break;
            }
        }

        private void advancedList1_CellClick(object sender, Renvaren.Controls.CellEventArgs e)
        {
            // The ChooseDb view uses SelectionMode.None, so the clicked row is marked selected by
            // hand and repainted in the SelectedFolder template before its forms load.
            if (State == FormState.ChooseDb)
            {
                e.DataRow.Selected = true;
                advancedList1.Refresh();
            }
            Activate(e.DataRow);
        }

        private void menuExit_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void mnuProperties_Click(object sender, System.EventArgs e)
        {
            frmProperties properties = new frmProperties();
            properties.ShowDialog();
        }

        /// <summary>
        /// Returns the data source's last write time if the file exists. Otherwise it looks up a
        /// query with that file name, parses the table name from it, and uses the write time of
        /// that table's .xml in the same folder. Example: ".../orders.xml" with parsed table
        /// "Customers" reads ".../Customers.xml". Throws if there is neither a file nor a query.
        /// </summary>
        private DateTime GetDataSourceChangeDate(string data)
        {
            if (File.Exists(data))
            {
                return File.GetLastWriteTime(data);
            }

            string fileName = Path.GetFileName(data);
            string query = GetDataSourceQuery(fileName);
            if (query != null)
            {
                SQLParseSelect parse = new SQLParseSelect(query);

                return File.GetLastWriteTime(data.Replace(fileName, parse.TableName + ".xml"));
            }
            throw new Exception("Specified data source '" + data + "' could not be found");
        }

        /// <summary>
        /// Matches a data source file name against each query's Name plus ".xml", as an exact,
        /// case-sensitive string comparison. Example: query "orders" matches "orders.xml". Returns
        /// the query's Content, or null when there is no Queries table or no match.
        /// </summary>
        private string GetDataSourceQuery(string datasource)
        {
            string fileName;
            if (m_Queries != null && m_Queries.Tables.Contains("Queries"))
            {
                foreach (DataRow queryRow in m_Queries.Tables["Queries"].Rows)
                {
                    fileName = queryRow["Name"] + ".xml";
                    if (fileName == datasource)
                    {
                        return Convert.ToString(queryRow["Content"]);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A definition is valid if its data source and schema files both exist, or if its data
        /// source name matches a query in m_Queries. So m_Queries must already hold this folder's
        /// queries.
        /// </summary>
        private bool CheckForDataSource(string folder, DataRow newRow)
        {
            bool query = (GetDataSourceQuery(Convert.ToString(newRow["DataSource"])) != null);

            //
            // new row contain incorrect data
            //
            if (!File.Exists(folder + newRow["DataSource"]) || !File.Exists(folder + newRow["Schema"]))
            {
                if (!query)
                {
                    return false;
                }
            }

            return true;
        }

        private void advancedList1_LinkClick(object sender, Renvaren.Controls.LinkEventArgs e)
        {
            switch (State)
            {
                case FormState.SplashScreen:
                    // An empty target belongs to the More... slot and lists every database folder
                    // under the forms folder. Any other target is a recent folder path.
                    if (e.Target == "")
                    {
                        LoadDirectories(MyApplication.FormsFolder);
                    }
                    else
                    {
                        LoadForms(e.Target);
                    }
                    break;
                case FormState.ChooseForm:
                    // Only the Open link drawn in the SelectedForm template opens a form.
                    if (e.Target == "Open")
                    {
                        Activate(e.DataRow);
                    }
                    break;
                default:
                    break;
            }
        }

        private void MainForm2_Closed(object sender, System.EventArgs e)
        {
            // Saving on close keeps the order changed by LoadForms and the folders removed by the
            // splash screen.
            m_RecentFileList.Save();
        }

        #region RecentFileList

        private enum FormState
        {
            SplashScreen,
            ChooseDb,
            ChooseForm
        }

        /// <summary>
        /// Most-recent-first list of database folders, with no duplicates and at most five entries,
        /// stored in recent.lst under the forms folder. Load and Save errors are ignored, so a
        /// missing or unreadable file gives an empty list.
        /// </summary>
        private class RecentFileList
        {
            private ArrayList m_list;
            private string m_file;

            public RecentFileList()
            {
                m_file = MyApplication.FormsFolder + "recent.lst";
                m_list = new ArrayList();
                Load();
            }

            public void Load()
            {
                m_list.Clear();
                if (File.Exists(m_file))
                {
                    StreamReader rd = null;
                    try
                    {
                        rd = File.OpenText(m_file);
                        string line;
                        // Each line goes through Add, which inserts at the front, so reading
                        // reverses the file's order. Save writes oldest first to undo this.
                        // Example: [A,B,C] is saved as C,B,A and loads back as [A,B,C].
                        while ((line = rd.ReadLine()) != null)
                            Add(line);
                    }
                    catch (Exception exc) { }
                    finally
                    {
                        if (rd != null) rd.Close();
                    }
                }
            }

            public void Save()
            {
                StreamWriter wr = null;
                try
                {
                    wr = File.CreateText(m_file);
                    for (int i = m_list.Count - 1; i >= 0; i--)
                        wr.WriteLine((string)m_list[i]);
                }
                catch (Exception exc) { }
                finally
                {
                    if (wr != null) wr.Close();
                }
            }

            /// <summary>
            /// Moves an existing entry to the front instead of adding a duplicate. When a sixth
            /// entry arrives, the oldest is dropped.
            /// </summary>
            public void Add(string file)
            {
                if (m_list.Contains(file))
                    m_list.Remove(file);
                m_list.Insert(0, file);
                if (m_list.Count > cRecentDbCount)
                    m_list.RemoveAt(m_list.Count - 1);
            }

            public void Remove(string file)
            {
                m_list.Remove(file);
            }

            public string[] ToStringArray()
            {
                return (string[])m_list.ToArray(typeof(string));
            }
        }
        #endregion

        /// <summary>
        /// Gives the list the focus when it is clicked, so the keys handled in KeyDown work after a
        /// mouse or stylus tap.
        /// </summary>
        private void advancedList1_Click(object sender, System.EventArgs e)
        {
            if (!advancedList1.Focused)
            {
                advancedList1.Focus();
            }
        }

        /// <summary>
        /// Rows with a missing or empty Description show a placeholder instead of a blank line.
        /// </summary>
        private void advancedList1_ValidateData(object sender, Renvaren.Controls.ValidateDataArgs e)
        {
            string description = e.DataRow["Description"] as string;
            if (description == null || description.Length == 0)
            {
                e.DataRow["Description"] = "< No description >";
            }
        }

        private void mnuAbout_Click(object sender, System.EventArgs e)
        {
            if (About == null)
            {
                About = new frmAbout();
            }
            About.ShowDialog();
        }
    }
}
