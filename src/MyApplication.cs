/*
 * Starts the program in one of two modes. With a command-line argument it shows that one file in a
 * MainForm2 and exits, reporting any exception in a message box. Otherwise it records the
 * executable's folder, reads the forms folder from a string value under the current user's
 * registry key through coredll.dll calls, creates that folder if needed, and runs MainForm2. Any
 * failure in the registry or folder step shows a message and ends the program before the window
 * opens.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Microsoft.Win32;

namespace Renvaren.FieldForms
{
	/// <summary>
	/// Main application class.
	/// </summary>
	class MyApplication
	{
		internal const string FormsSyncKey = @"Software\Renvaren\FieldForms Sync";
		internal enum KeyType
		{
			String	= 1,
			ExpandString	= 2,
			Binary	= 3,
			DWord	= 4,
			MultiString	= 7
		}
		internal const string FormsFolderKeyValue	= "FormsPath";
		/// <summary>
		/// Default forms folder, replaced by the registry value in Main once that value is read.
		/// </summary>
		static private string m_sFormsFolder = @"\My Documents\FieldForms\";
		internal const uint HKEY_CURRENT_USER		= 0x80000001;
		internal const uint HKEY_LOCAL_MACHINE		= 0x80000002;
		internal const int KEY_ALL_ACCESS			= 0x000F003F;

		[DllImport("coredll.dll", SetLastError=true)]
		internal static extern int RegOpenKeyEx(uint hKey, string lpSubKey, int ulOptions,
			int samDesired, ref uint phkResult);
		[DllImport("coredll.dll", SetLastError=true)]
		internal static extern int RegQueryValueEx(uint hKey, string lpValueName,
			int lpReserved, ref KeyType lpType, byte [] lpData, ref int lpcbData);
		[DllImport("coredll.dll", SetLastError=true)]
		internal static extern int RegCloseKey(uint hKey);
		static private string m_sCurrentFolder;
		public static string CurrentFolder
		{
			get{ return m_sCurrentFolder;	}
		}
		public static string FormsFolder
		{
			get{ return m_sFormsFolder;	}
		}
		[DllImport("FieldFormsSync32.dll", SetLastError=true)]
		internal static extern int GetStatus();

		internal static string cPropTableComboBox	= "Renvaren.Controls.ItemComboBox";

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] arguments) 
		{
			// A file argument skips the registry setup, so CurrentFolder stays null and
			// FormsFolder keeps its default in this mode.
			if( arguments.Length > 0  )
			{
				try
				{
					MainForm2 mainForm = new MainForm2();
					mainForm.ShowFile(arguments[0]);
				}
				catch(Exception e)
				{
					MessageBox.Show(arguments[0]+": "+e.Message, "Error displaying the form");
				}
				return;
			}
			// CodeBase gives the assembly's path; its directory plus a trailing backslash becomes
			// a prefix that names can be appended to.
			m_sCurrentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase)+@"\";
			try
			{
				KeyType keyType;
				uint phkResult = 0;
				// The buffer holds 512 bytes, 256 UTF-16 characters; RegQueryValueEx replaces
				// BufferSize with the byte count it actually wrote.
				int BufferSize = 512;
				byte [] Buffer = new byte[BufferSize];
				keyType = KeyType.String;
				if( RegOpenKeyEx(HKEY_CURRENT_USER, FormsSyncKey, 0, 
					KEY_ALL_ACCESS, ref phkResult) == 0 )
				{
					int result = RegQueryValueEx(phkResult, FormsFolderKeyValue, 0, ref keyType, Buffer , ref BufferSize);
					// The key is closed before the result is checked, so the handle is released
					// whether the read succeeded or failed.
					RegCloseKey(phkResult);
					// A missing or unreadable value is fatal too.
					if( result != 0 )
						throw new Exception("Cannot read registry value");
					// The byte count includes the two-byte UTF-16 null terminator, so BufferSize-2
					// drops it; for example, 22 bytes become 10 characters.
					m_sFormsFolder = Encoding.Unicode.GetString(Buffer, 0, BufferSize-2);
					// Callers append file names directly, so the folder must end in a directory separator.
					if( !m_sFormsFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) )
						m_sFormsFolder += Path.DirectorySeparatorChar;
				}
				else
					throw new Exception("Cannot open registry key");
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Error reading registry");
				return;
			}
			try
			{
				if( !Directory.Exists(m_sFormsFolder) )
					Directory.CreateDirectory(m_sFormsFolder);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message, "Cannot access FieldForms");
				return;
			}
			System.Windows.Forms.Application.Run(new MainForm2());
		}

	}
}
