using System;
using System.Windows.Forms;

namespace TorControl
{
    /// <summary>
    /// Tor's log of one proxy. Its close box only hides it, so the log can be shown again.
    /// </summary>
    public partial class Form2 : Form
    {
        bool closing;

        public Form2(string title)
        {
            InitializeComponent();
            Text = title;
            // Lines and Close arrive through Invoke before the window is ever shown.
            CreateHandle();
        }

        /// <summary>
        /// Adds a line from any thread, without waiting for the UI thread.
        /// </summary>
        public void UpdateList(string line)
        {
            try
            {
                BeginInvoke(new Action(() => lbLog.Items.Add(line)));
            }
            catch (InvalidOperationException)
            {
                // The window was closed meanwhile.
            }
        }

        /// <summary>
        /// Closes the window for good.
        /// </summary>
        public new void Close()
        {
            closing = true;
            base.Close();
        }

        private void Form2_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!closing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
