/*
 * Shows the about box: an AdvancedList with one row template that holds an image cell and two
 * constant text cells, plus an Ok button. After the layout is built, the constructor swaps the
 * image cell for a PictureCell that draws a bitmap loaded from an embedded resource.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

using Renvaren.Controls;

namespace Renvaren.FieldForms
{
	public class frmAbout : System.Windows.Forms.Form
	{
		private Button btnOk;
		private AdvancedList advancedList1;

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		public frmAbout()
		{
			InitializeComponent();

			// This must run after InitializeComponent, because the template and its first cell are
			// created there.
			advancedList1.Templates[0][0] = new PictureCell(
				(ImageCell)advancedList1.Templates[0][0], 
				PictureCell.LoadBitmap("Renvaren.FieldForms.Client.About.jpg"));
		}

		private void InitializeComponent()
		{
			Row headerRow;
			RowTemplate rowTemplate1;
			ImageCell imageCell1;
			TextCell textCell2;
			TextCell textCell1; 

			this.advancedList1 = new Renvaren.Controls.AdvancedList();
			this.btnOk = new System.Windows.Forms.Button();

			headerRow = new Row(0, 0, new String[] {});
			this.advancedList1.DataRows.Add( headerRow );
			this.advancedList1.GridLines = false;
			this.advancedList1.Size = new System.Drawing.Size( 240, 270 );
			imageCell1 = new Renvaren.Controls.ImageCell();
			imageCell1.Bounds = new System.Drawing.Rectangle( 0, 15, 240, 230 );
			imageCell1.ImageList = null;
			imageCell1.Name = null;
			textCell2 = new Renvaren.Controls.TextCell();
			textCell2.Bounds = new System.Drawing.Rectangle( 3, 3, 232, 16 );
			textCell2.CellSource.ConstantData = "Renvaren FieldForms Client v2.0";
			textCell2.Name = "ProductName";
			textCell1 = new Renvaren.Controls.TextCell();
			textCell1.Bounds = new System.Drawing.Rectangle( 3, 18, 232, 32 );
			textCell1.CellSource.ConstantData = "Copyright (c) Renvaren, Ltd. 1999-2004. All rights reserved.";
			textCell1.Name = "Copyright";
			rowTemplate1 = new Renvaren.Controls.RowTemplate();
			rowTemplate1.CellTemplates.Add( imageCell1 );
			rowTemplate1.CellTemplates.Add( textCell2 );
			rowTemplate1.CellTemplates.Add( textCell1 );
			rowTemplate1.Height = 270;
			rowTemplate1.Name = null;
			this.advancedList1.Templates.Add( rowTemplate1 );

			this.btnOk.Location = new System.Drawing.Point( 80, 232 );
			this.btnOk.Size = new System.Drawing.Size( 88, 24 );
			this.btnOk.Text = "Ok";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Controls.Add( this.btnOk );
			this.Controls.Add( this.advancedList1 );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Renvaren FieldForms";
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
	}

	internal class PictureCell : ImageCell
	{
		Image myImage;

		internal static Bitmap LoadBitmap( string name )
		{
			System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
			System.IO.Stream str = assm.GetManifestResourceStream( name );
			// A missing resource name throws here instead of producing an empty image.
			if (str == null)
				throw new NullReferenceException("Unable to load resource: " + name );

			return new Bitmap(str);
		}

		public PictureCell(ImageCell ic, Image img) : base (ic)
		{
			this.myImage = img;
		}

		/// <summary>
		/// The row data is ignored, so every row using this cell shows the same image.
		/// </summary>
		protected override Image GetImage(object data)
		{
			return this.myImage;
		}
	}
}
