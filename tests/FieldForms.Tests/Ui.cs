using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Renvaren.FieldForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FieldForms.Tests
{
	/// <summary>
	/// Drives the program's windows as a user does: keys, clicks, toolbar buttons and menus go in
	/// through the controls' own event methods, and modal windows are answered by steps that a
	/// timer runs inside their message loops.
	/// </summary>
	static class Ui
	{
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		public static readonly Type Application = typeof(MainForm2).Assembly.GetType("Renvaren.FieldForms.MyApplication");

		public static object Get(object target, string name)
		{
			Type type = target as Type ?? target.GetType();
			for (; type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, Any);
				if (field != null)
					return field.GetValue(target is Type ? null : target);
				PropertyInfo property = type.GetProperty(name, Any);
				if (property != null)
					return property.GetValue(target is Type ? null : target, null);
			}
			throw new MissingMemberException(name);
		}

		public static T Get<T>(object target, string name)
		{
			return (T)Get(target, name);
		}

		public static object Call(object target, string name, params object[] args)
		{
			Type type = target as Type ?? target.GetType();
			for (; type != null; type = type.BaseType)
			{
				MethodInfo method = type.GetMethod(name, Any);
				if (method != null)
					return method.Invoke(target is Type ? null : target, args);
			}
			throw new MissingMethodException(name);
		}

		public static void Key(Control control, Keys key)
		{
			Call(control, "OnKeyDown", new KeyEventArgs(key));
		}

		public static void Click(Control control, int x, int y)
		{
			Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		public static void Press(Form form, string button)
		{
			ToolBar toolBar = Get<ToolBar>(form, "toolBar1");
			Call(toolBar, "OnButtonClick", new ToolBarButtonClickEventArgs(Get<ToolBarButton>(form, button)));
		}

		public static void Menu(Form form, string item)
		{
			Get<MenuItem>(form, item).PerformClick();
		}

		/// <summary>
		/// Paints a control into a bitmap, as the screen would.
		/// </summary>
		public static void Paint(Control control)
		{
			using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
			using (Graphics g = Graphics.FromImage(bitmap))
				Call(control, "OnPaint", new PaintEventArgs(g, control.ClientRectangle));
		}

		public static void Main(params string[] arguments)
		{
			Call(Application, "Main", new object[] { arguments });
		}

		public static void SetFormsFolder(string folder)
		{
			Application.GetField("m_sFormsFolder", Any).SetValue(null, folder);
		}

		/// <summary>
		/// A step for the first visible window of type T.
		/// </summary>
		public static KeyValuePair<Predicate<Form>, Action<Form>> Window<T>(Action<T> act) where T : Form
		{
			return new KeyValuePair<Predicate<Form>, Action<Form>>(delegate(Form f) { return f is T; }, delegate(Form f) { act((T)f); });
		}

		/// <summary>
		/// A step that answers the message box with the caption by its button.
		/// </summary>
		public static KeyValuePair<Predicate<Form>, Action<Form>> Answer(string caption, string button)
		{
			return new KeyValuePair<Predicate<Form>, Action<Form>>(
				delegate(Form f) { return f.Text == caption && Find(f, button) != null; },
				delegate(Form f) { Find(f, button).PerformClick(); });
		}

		static Button Find(Control parent, string text)
		{
			foreach (Control control in parent.Controls)
			{
				if (control is Button && control.Text.Replace("&", "") == text)
					return (Button)control;
			}
			return null;
		}

		/// <summary>
		/// Runs start, and each step, in order, once its window is shown; fails when a step throws,
		/// or when start has not returned within 30 seconds.
		/// </summary>
		public static void Run(Action start, params KeyValuePair<Predicate<Form>, Action<Form>>[] steps)
		{
			Queue<KeyValuePair<Predicate<Form>, Action<Form>>> queue = new Queue<KeyValuePair<Predicate<Form>, Action<Form>>>(steps);
			Exception error = null;
			DateTime deadline = DateTime.Now.AddSeconds(30);
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				if (DateTime.Now > deadline)
				{
					error = new TimeoutException(queue.Count + " step(s) not reached, or a window left open");
					queue.Clear();
					System.Windows.Forms.Application.Exit();
					return;
				}
				foreach (Form form in System.Windows.Forms.Application.OpenForms)
				{
					if (queue.Count > 0 && form.Visible && queue.Peek().Key(form))
					{
						Action<Form> act = queue.Dequeue().Value;
						try
						{
							act(form);
						}
						catch (Exception e)
						{
							error = e;
							queue.Clear();
							System.Windows.Forms.Application.Exit();
						}
						return;
					}
				}
			};
			timer.Start();
			try
			{
				start();
			}
			finally
			{
				timer.Dispose();
			}
			if (error != null)
				throw new Exception("A step failed", error);
			Assert.True(queue.Count == 0, queue.Count + " step(s) not reached");
		}
	}

	/// <summary>
	/// A copy of the start data's forms folder (stubs/Forms) in a temporary folder, made the
	/// program's forms folder.
	/// </summary>
	class Forms : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
		public readonly string Db;

		public Forms()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(root, "stubs")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			Copy(Path.Combine(root, "stubs", "Forms"), Folder);
			Db = Folder + "Orders";
			File.Delete(Folder + "recent.lst");
			Ui.SetFormsFolder(Folder);
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(from))
				Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
		}

		public string InDb(string name)
		{
			return Path.Combine(Db, name);
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}
	}
}
