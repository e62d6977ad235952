/*
 * Shows a borderless one-line dialog with a number spinner and a Go button for picking a value
 * from 1 up to a caller-given maximum. Show keeps one lazily created instance in a static field
 * and reuses it on later calls. It places the dialog just above the input panel, turns the panel
 * on while the dialog is open and restores its earlier state afterwards. It returns the chosen
 * number on OK, or the start value otherwise.
 */
using System;
using System.Windows.Forms;

namespace Renvaren.FieldForms
{
	public class GoToForm : Form
	{
        private NumericUpDown numericUpDown1;
        private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		private Button btnOK;

        /// <summary>
        /// Created on the first Show call and reused afterwards, so it keeps the last text and
        /// range until they are reassigned.
        /// </summary>
        private static GoToForm m_sForm = null;

		public GoToForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent() 
		{
			this.numericUpDown1 = new NumericUpDown();
			this.btnOK = new System.Windows.Forms.Button();
			this.inputPanel1= new Microsoft.WindowsCE.Forms.InputPanel();
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.Minimum = new System.Decimal(new int[] {1, 0, 0, 0});
			this.numericUpDown1.Size = new System.Drawing.Size(170, 20);
			this.numericUpDown1.Value = new System.Decimal(new int[] {1, 0, 0, 0});
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(168, 0);
			this.btnOK.Text = "Go";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// GoToForm
			// 
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.ClientSize = new System.Drawing.Size(240, 20);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.numericUpDown1);
			this.Location = new System.Drawing.Point(0, 170);
			this.MinimizeBox = false;
			this.Text = "Go To ...";
		}

        public static int Show(string text, int max, int start)
        {
            if (m_sForm == null)
            {
                m_sForm = new GoToForm();
            }
            bool oldPower = m_sForm.inputPanel1.Enabled;

            m_sForm.Text = text;
            // Places the form's bottom edge on the input panel's top edge: for a panel top of 240
            // and a height of 20, Top becomes 220.
            m_sForm.Top = m_sForm.inputPanel1.Bounds.Top - m_sForm.Height;
            m_sForm.numericUpDown1.Maximum = max;
            // Maximum is assigned first so that start is checked against this call's range rather
            // than the previous one.
            m_sForm.numericUpDown1.Value = start;
            m_sForm.numericUpDown1.Focus();
            m_sForm.inputPanel1.Enabled = true;
            if (m_sForm.ShowDialog() == DialogResult.OK)
            {
                m_sForm.inputPanel1.Enabled = oldPower;
                return (int)m_sForm.numericUpDown1.Value;
            }
            else
            {
                m_sForm.inputPanel1.Enabled = oldPower;
                return start;
            }
        }

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK ;
		}
	}
}
