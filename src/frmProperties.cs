/*
 * Shows a diagnostic dialog reporting three installed parts: an ActiveSync provider key under
 * HKEY_LOCAL_MACHINE, the FieldForms settings key under HKEY_CURRENT_USER, and a sync library.
 * ShowDialog runs the three checks in a fixed order and then shows the form. The library check
 * reads the store path that the first check wrote into a label, so that check has to run first.
 * Each check overwrites its labels with "Installed"/"Not Installed", a value, or "Missing".
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace Renvaren.FieldForms
{
	public class frmProperties : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Label lbInstalledASP;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label lbStoreASP;
		private System.Windows.Forms.Label lbDataASP;
		private System.Windows.Forms.Label lbInstalledRS;
		private System.Windows.Forms.Label lbInstalledSL;
		private System.Windows.Forms.Label lbPathRS;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lbStatusSL;
		private System.Windows.Forms.Label label8;

		/// <summary>
		/// Relative to HKEY_LOCAL_MACHINE; the two value names below are read from this key.
		/// </summary>
		private const string ActiveSyncProviderKey = "Windows CE Services\\Synchronization\\Objects\\FieldForms";
		private const string ActiveSyncProviderStoreKeyValue = "Store";
		private const string ActiveSyncProviderDataKeyValue = "DatFilePath";

		public frmProperties()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.lbInstalledASP = new System.Windows.Forms.Label();
			this.lbInstalledRS = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.lbInstalledSL = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.btnOK = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.lbStoreASP = new System.Windows.Forms.Label();
			this.lbDataASP = new System.Windows.Forms.Label();
			this.lbPathRS = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.lbStatusSL = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Size = new System.Drawing.Size(120, 20);
			this.label1.Text = "ActiveSync Provider:";
			// 
			// lbInstalledASP
			// 
			this.lbInstalledASP.Location = new System.Drawing.Point(136, 8);
			this.lbInstalledASP.Size = new System.Drawing.Size(96, 20);
			this.lbInstalledASP.Text = "Not Installed";
			// 
			// lbInstalledRS
			// 
			this.lbInstalledRS.Location = new System.Drawing.Point(136, 96);
			this.lbInstalledRS.Size = new System.Drawing.Size(96, 20);
			this.lbInstalledRS.Text = "Not Installed";
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(8, 96);
			this.label3.Size = new System.Drawing.Size(120, 20);
			this.label3.Text = "Registry Settings:";
			// 
			// lbInstalledSL
			// 
			this.lbInstalledSL.Location = new System.Drawing.Point(136, 144);
			this.lbInstalledSL.Size = new System.Drawing.Size(96, 20);
			this.lbInstalledSL.Text = "Not Installed";
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
			this.label4.Location = new System.Drawing.Point(8, 144);
			this.label4.Size = new System.Drawing.Size(120, 20);
			this.label4.Text = "Sync Library:";
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(160, 192);
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 24);
			this.label2.Size = new System.Drawing.Size(40, 20);
			this.label2.Text = "Store:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 56);
			this.label5.Size = new System.Drawing.Size(40, 20);
			this.label5.Text = "Data:";
			// 
			// lbStoreASP
			// 
			this.lbStoreASP.Location = new System.Drawing.Point(48, 24);
			this.lbStoreASP.Size = new System.Drawing.Size(184, 32);
			this.lbStoreASP.Text = "Missing";
			// 
			// lbDataASP
			// 
			this.lbDataASP.Location = new System.Drawing.Point(48, 56);
			this.lbDataASP.Size = new System.Drawing.Size(184, 40);
			this.lbDataASP.Text = "Missing";
			// 
			// lbPathRS
			// 
			this.lbPathRS.Location = new System.Drawing.Point(48, 112);
			this.lbPathRS.Size = new System.Drawing.Size(184, 32);
			this.lbPathRS.Text = "Missing";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 112);
			this.label7.Size = new System.Drawing.Size(32, 20);
			this.label7.Text = "Path:";
			// 
			// lbStatusSL
			// 
			this.lbStatusSL.Location = new System.Drawing.Point(48, 160);
			this.lbStatusSL.Size = new System.Drawing.Size(184, 24);
			this.lbStatusSL.Text = "Missing";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(8, 160);
			this.label8.Size = new System.Drawing.Size(40, 24);
			this.label8.Text = "Status:";
			// 
			// frmProperties
			// 
			this.Controls.Add(this.lbStatusSL);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.lbPathRS);
			this.Controls.Add(this.lbDataASP);
			this.Controls.Add(this.lbStoreASP);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lbInstalledSL);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.lbInstalledRS);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.lbInstalledASP);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.toolBar1);
			this.MinimizeBox = false;
			this.Text = "Renvaren FieldForms";
		}

		/// <summary>
		/// Hides Form.ShowDialog with new, so a call made through a plain Form reference skips the
		/// checks and shows the designer defaults.
		/// </summary>
		public new DialogResult ShowDialog()
		{
			this.InstalledActiveSyncProvider();
			this.InstalledRegistrySettings();
			// Has to come after InstalledActiveSyncProvider, because it tests lbStoreASP.Text as a
			// file path.
			this.InstalledSyncLibrary();
			return base.ShowDialog();
		}

		private void InstalledActiveSyncProvider()
		{
			UInt32 hKEY = 0;
			// The buffer is 512 bytes, which is 256 UTF-16 characters including the terminator.
			// lpbData passes in the buffer size and comes back holding the byte count read.
			int lpbData = 512;
			byte[] data = new byte[lpbData];
			MyApplication.KeyType mykeytype = MyApplication.KeyType.String;

			// A return of 0 is treated as success. The key is closed only on this branch, where it
			// was actually opened.
			if(MyApplication.RegOpenKeyEx(MyApplication.HKEY_LOCAL_MACHINE, 
				ActiveSyncProviderKey, 0, MyApplication.KEY_ALL_ACCESS, ref hKEY) == 0)
			{
				//  Installed
				this.lbInstalledASP.Text = "Installed";
				//get store value:
				if (MyApplication.RegQueryValueEx(hKEY, ActiveSyncProviderStoreKeyValue,
					0, ref mykeytype, data, ref lpbData) == 0)
				{
					// lpbData now holds the bytes written, including the two-byte string
					// terminator, which is dropped: "AB" returns 6 bytes and 4 are decoded. The
					// same variable is reused, so it is set back to the buffer size before the next
					// query.
					this.lbStoreASP.Text = System.Text.Encoding.Unicode.GetString(data, 0, lpbData-2);
				}
				else
				{
					this.lbStoreASP.Text = "Missing";
				}
				//get data value:
				lpbData = data.Length;
				if (MyApplication.RegQueryValueEx(hKEY, ActiveSyncProviderDataKeyValue,
					0, ref mykeytype, data, ref lpbData) == 0)
				{
					this.lbDataASP.Text = System.Text.Encoding.Unicode.GetString(data, 0, lpbData-2);
				}
				else
				{
					this.lbDataASP.Text = "Missing";
				}
				MyApplication.RegCloseKey(hKEY);
			}
			else
			{
				//not installed:
				this.lbInstalledASP.Text = "Not Installed";
				this.lbStoreASP.Text = "Missing";
				this.lbDataASP.Text = "Missing";
			}
		}

		private void InstalledRegistrySettings()
		{
			UInt32 hKEY = 0;
			// Only one value is queried here, so lpbData is never reset.
			int lpbData = 512;
			byte[] data = new byte[lpbData];
			MyApplication.KeyType mykeytype = MyApplication.KeyType.String;

			if(MyApplication.RegOpenKeyEx(MyApplication.HKEY_CURRENT_USER, 
				MyApplication.FormsSyncKey,
				0, MyApplication.KEY_ALL_ACCESS, ref hKEY) == 0)
			{
				//  Installed
				this.lbInstalledRS.Text = "Installed";
				//get path:
				if (MyApplication.RegQueryValueEx(hKEY, MyApplication.FormsFolderKeyValue,
					0, ref mykeytype, data, ref lpbData) == 0)
				{
					// As above, the two-byte terminator is left out of the decoded text.
					this.lbPathRS.Text = System.Text.Encoding.Unicode.GetString(data, 0, lpbData-2);
				}
				else
				{
					this.lbPathRS.Text = "Missing";
				}
				MyApplication.RegCloseKey(hKEY);
			}
			else
			{
				//not installed:
				this.lbInstalledRS.Text = "Not Installed";
				this.lbPathRS.Text = "Missing";
			}
		}

		private void InstalledSyncLibrary()
		{
			// If the first check found no store value, the label reads "Missing", and that text is
			// tested as a relative file name.
			if (File.Exists(this.lbStoreASP.Text))
			{
				this.lbInstalledSL.Text = "Installed";
				//get library status:
				try
				{
					// A status of 0 is shown as "Not Loaded" and any other value as "OK". Any
					// exception thrown by the call is shown as "Unable to load".
					if (MyApplication.GetStatus() == 0)
						this.lbStatusSL.Text = "Not Loaded";
					else
						this.lbStatusSL.Text = "OK";
				}
				catch
				{
					this.lbStatusSL.Text = "Unable to load";
				}
			}
			else
			{
				// Without the store file, GetStatus is never called.
				this.lbInstalledSL.Text = "Not Installed";
				this.lbStatusSL.Text = "Missing";
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
	}
}
