// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the Pocket PC soft keyboard, which a
// desktop does not have. It keeps only what the forms call: Enabled, which raises
// EnabledChanged when it changes, and Bounds, the rectangle the keyboard would cover at the
// bottom of the 240x320 screen.
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		private bool m_enabled;

		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				if (EnabledChanged != null)
					EnabledChanged(this, EventArgs.Empty);
			}
		}

		public Rectangle Bounds
		{
			get { return new Rectangle(0, 188, 240, 80); }
		}
	}
}
