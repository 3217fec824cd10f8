/*
 * Holds the proxy list and the options for adding proxies, turning the controls into a fresh
 * TORControlSettings each time Settings is read and passing it to the TORProcesses created on
 * Load. Per-proxy buttons act on the selected TORProcess and identify it to TORProcesses by its
 * Port.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TorControl
{
    /// <summary>
    /// The list of proxies and the choices for adding them.
    /// </summary>
    public partial class Form1 : Form
    {
        TORProcesses processes;

        public Form1()
        {
            InitializeComponent();
            clbLocations.DataSource = TORLocations.Locations;
            clbLocations.DisplayMember = "Country";
            clbLocations.ValueMember = "Code";
        }

        /// <summary>
        /// Built anew on every read: checking countries with codes DE and NL gives Locations
        /// "DE,NL", and checking none gives an empty string.
        /// </summary>
        internal TORControlSettings Settings => new TORControlSettings
        {
            Locations = string.Join(",", clbLocations.CheckedItems.Cast<TORLocations>().Select(l => l.Code)),
            StartPort = (int)numStartPort.Value,
            AddNewProc = (int)numAddNewProc.Value,
            OnlyUniqueIP = cbOnlyUniqueIP.Checked,
            TorTimerValue = (int)numTorTimer.Value,
            ShowTorWindow = cbShowTorWindow.Checked
        };

        /// <summary>
        /// Null when nothing is selected or the item is not a TORProcess.
        /// </summary>
        TORProcess Selected => lbProcesses.SelectedItem as TORProcess;

        private async void Form1_Load(object sender, EventArgs e)
        {
            processes = new TORProcesses(this);
            await processes.GetTools();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            processes.AddProcesses(Settings);
        }

        private async void btSwitch_Click(object sender, EventArgs e)
        {
            if (Selected != null)
            {
                await processes.SwitchIP(Settings, Selected.Port);
            }
        }

        private void btSwitchAll_Click(object sender, EventArgs e)
        {
            processes.SwitchIPs(Settings);
        }

        private void btDelete_Click(object sender, EventArgs e)
        {
            if (Selected != null)
            {
                processes.Delete(Selected.Port);
            }
        }

        private void btDeleteAll_Click(object sender, EventArgs e)
        {
            processes.DeleteAll();
        }

        private void lbProcesses_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The Selected check short-circuits, so processes is touched only when an item is
            // selected; Switch needs IsSuccess and Delete needs IsRemovable for that port.
            btSwitch.Enabled = Selected != null && processes.IsSuccess(Selected.Port);
            btDelete.Enabled = Selected != null && processes.IsRemovable(Selected.Port);
        }

        private void lbProcesses_DoubleClick(object sender, EventArgs e)
        {
            if (Selected != null)
            {
                processes.ShowLog(Selected);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // processes is null if Load never ran.
            processes?.CloseForm();
        }
    }
}
