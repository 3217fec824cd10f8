namespace TorControl
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbProcesses = new System.Windows.Forms.ListBox();
            this.btSwitch = new System.Windows.Forms.Button();
            this.btSwitchAll = new System.Windows.Forms.Button();
            this.btDelete = new System.Windows.Forms.Button();
            this.btDeleteAll = new System.Windows.Forms.Button();
            this.lblAddNewProc = new System.Windows.Forms.Label();
            this.numAddNewProc = new System.Windows.Forms.NumericUpDown();
            this.lblStartPort = new System.Windows.Forms.Label();
            this.numStartPort = new System.Windows.Forms.NumericUpDown();
            this.lblLocations = new System.Windows.Forms.Label();
            this.clbLocations = new System.Windows.Forms.CheckedListBox();
            this.cbOnlyUniqueIP = new System.Windows.Forms.CheckBox();
            this.lblTorTimer = new System.Windows.Forms.Label();
            this.numTorTimer = new System.Windows.Forms.NumericUpDown();
            this.cbShowTorWindow = new System.Windows.Forms.CheckBox();
            this.btnAdd = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numAddNewProc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStartPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTorTimer)).BeginInit();
            this.SuspendLayout();
            // 
            // lbProcesses
            // 
            this.lbProcesses.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.lbProcesses.IntegralHeight = false;
            this.lbProcesses.SelectedIndexChanged += new System.EventHandler(this.lbProcesses_SelectedIndexChanged);
            this.lbProcesses.DoubleClick += new System.EventHandler(this.lbProcesses_DoubleClick);
            this.lbProcesses.Location = new System.Drawing.Point(12, 12);
            this.lbProcesses.Name = "lbProcesses";
            this.lbProcesses.Size = new System.Drawing.Size(500, 407);
            this.lbProcesses.TabIndex = 0;
            // 
            // btSwitch
            // 
            this.btSwitch.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btSwitch.Text = "Switch";
            this.btSwitch.Enabled = false;
            this.btSwitch.Click += new System.EventHandler(this.btSwitch_Click);
            this.btSwitch.Location = new System.Drawing.Point(12, 430);
            this.btSwitch.Name = "btSwitch";
            this.btSwitch.Size = new System.Drawing.Size(90, 27);
            this.btSwitch.TabIndex = 1;
            // 
            // btSwitchAll
            // 
            this.btSwitchAll.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btSwitchAll.Text = "Switch all";
            this.btSwitchAll.Enabled = false;
            this.btSwitchAll.Click += new System.EventHandler(this.btSwitchAll_Click);
            this.btSwitchAll.Location = new System.Drawing.Point(108, 430);
            this.btSwitchAll.Name = "btSwitchAll";
            this.btSwitchAll.Size = new System.Drawing.Size(90, 27);
            this.btSwitchAll.TabIndex = 2;
            // 
            // btDelete
            // 
            this.btDelete.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btDelete.Text = "Delete";
            this.btDelete.Enabled = false;
            this.btDelete.Click += new System.EventHandler(this.btDelete_Click);
            this.btDelete.Location = new System.Drawing.Point(204, 430);
            this.btDelete.Name = "btDelete";
            this.btDelete.Size = new System.Drawing.Size(90, 27);
            this.btDelete.TabIndex = 3;
            // 
            // btDeleteAll
            // 
            this.btDeleteAll.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btDeleteAll.Text = "Delete all";
            this.btDeleteAll.Enabled = false;
            this.btDeleteAll.Click += new System.EventHandler(this.btDeleteAll_Click);
            this.btDeleteAll.Location = new System.Drawing.Point(300, 430);
            this.btDeleteAll.Name = "btDeleteAll";
            this.btDeleteAll.Size = new System.Drawing.Size(90, 27);
            this.btDeleteAll.TabIndex = 4;
            // 
            // lblAddNewProc
            // 
            this.lblAddNewProc.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.lblAddNewProc.Text = "Proxies to add";
            this.lblAddNewProc.Location = new System.Drawing.Point(528, 15);
            this.lblAddNewProc.Name = "lblAddNewProc";
            this.lblAddNewProc.Size = new System.Drawing.Size(150, 15);
            this.lblAddNewProc.TabIndex = 5;
            // 
            // numAddNewProc
            // 
            this.numAddNewProc.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.numAddNewProc.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numAddNewProc.Maximum = new decimal(new int[] { 100, 0, 0, 0 });
            this.numAddNewProc.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.numAddNewProc.Location = new System.Drawing.Point(688, 12);
            this.numAddNewProc.Name = "numAddNewProc";
            this.numAddNewProc.Size = new System.Drawing.Size(120, 20);
            this.numAddNewProc.TabIndex = 6;
            // 
            // lblStartPort
            // 
            this.lblStartPort.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.lblStartPort.Text = "Start port";
            this.lblStartPort.Location = new System.Drawing.Point(528, 44);
            this.lblStartPort.Name = "lblStartPort";
            this.lblStartPort.Size = new System.Drawing.Size(150, 15);
            this.lblStartPort.TabIndex = 7;
            // 
            // numStartPort
            // 
            this.numStartPort.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.numStartPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numStartPort.Maximum = new decimal(new int[] { 65533, 0, 0, 0 });
            this.numStartPort.Value = new decimal(new int[] { 8118, 0, 0, 0 });
            this.numStartPort.Location = new System.Drawing.Point(688, 41);
            this.numStartPort.Name = "numStartPort";
            this.numStartPort.Size = new System.Drawing.Size(120, 20);
            this.numStartPort.TabIndex = 8;
            // 
            // lblLocations
            // 
            this.lblLocations.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.lblLocations.Text = "Exit countries (none checked: any)";
            this.lblLocations.Location = new System.Drawing.Point(528, 73);
            this.lblLocations.Name = "lblLocations";
            this.lblLocations.Size = new System.Drawing.Size(280, 15);
            this.lblLocations.TabIndex = 9;
            // 
            // clbLocations
            // 
            this.clbLocations.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.clbLocations.CheckOnClick = true;
            this.clbLocations.IntegralHeight = false;
            this.clbLocations.Location = new System.Drawing.Point(528, 92);
            this.clbLocations.Name = "clbLocations";
            this.clbLocations.Size = new System.Drawing.Size(280, 214);
            this.clbLocations.TabIndex = 10;
            // 
            // cbOnlyUniqueIP
            // 
            this.cbOnlyUniqueIP.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.cbOnlyUniqueIP.Text = "Only unique addresses";
            this.cbOnlyUniqueIP.Location = new System.Drawing.Point(528, 314);
            this.cbOnlyUniqueIP.Name = "cbOnlyUniqueIP";
            this.cbOnlyUniqueIP.Size = new System.Drawing.Size(280, 20);
            this.cbOnlyUniqueIP.TabIndex = 11;
            // 
            // lblTorTimer
            // 
            this.lblTorTimer.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.lblTorTimer.Text = "Tor start timeout, s";
            this.lblTorTimer.Location = new System.Drawing.Point(528, 343);
            this.lblTorTimer.Name = "lblTorTimer";
            this.lblTorTimer.Size = new System.Drawing.Size(150, 15);
            this.lblTorTimer.TabIndex = 12;
            // 
            // numTorTimer
            // 
            this.numTorTimer.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.numTorTimer.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numTorTimer.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.numTorTimer.Value = new decimal(new int[] { 60, 0, 0, 0 });
            this.numTorTimer.Location = new System.Drawing.Point(688, 340);
            this.numTorTimer.Name = "numTorTimer";
            this.numTorTimer.Size = new System.Drawing.Size(120, 20);
            this.numTorTimer.TabIndex = 13;
            // 
            // cbShowTorWindow
            // 
            this.cbShowTorWindow.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.cbShowTorWindow.Text = "Show Tor window";
            this.cbShowTorWindow.Location = new System.Drawing.Point(528, 368);
            this.cbShowTorWindow.Name = "cbShowTorWindow";
            this.cbShowTorWindow.Size = new System.Drawing.Size(280, 20);
            this.cbShowTorWindow.TabIndex = 14;
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.btnAdd.Text = "Add";
            this.btnAdd.Enabled = false;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            this.btnAdd.Location = new System.Drawing.Point(528, 398);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(280, 27);
            this.btnAdd.TabIndex = 15;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(820, 470);
            this.Controls.Add(this.lbProcesses);
            this.Controls.Add(this.btSwitch);
            this.Controls.Add(this.btSwitchAll);
            this.Controls.Add(this.btDelete);
            this.Controls.Add(this.btDeleteAll);
            this.Controls.Add(this.lblAddNewProc);
            this.Controls.Add(this.numAddNewProc);
            this.Controls.Add(this.lblStartPort);
            this.Controls.Add(this.numStartPort);
            this.Controls.Add(this.lblLocations);
            this.Controls.Add(this.clbLocations);
            this.Controls.Add(this.cbOnlyUniqueIP);
            this.Controls.Add(this.lblTorTimer);
            this.Controls.Add(this.numTorTimer);
            this.Controls.Add(this.cbShowTorWindow);
            this.Controls.Add(this.btnAdd);
            this.MinimumSize = new System.Drawing.Size(700, 400);
            this.Name = "Form1";
            this.Text = "TorControl";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numAddNewProc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numStartPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTorTimer)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        internal System.Windows.Forms.ListBox lbProcesses;
        internal System.Windows.Forms.Button btSwitch;
        internal System.Windows.Forms.Button btSwitchAll;
        internal System.Windows.Forms.Button btDelete;
        internal System.Windows.Forms.Button btDeleteAll;
        internal System.Windows.Forms.Label lblAddNewProc;
        internal System.Windows.Forms.NumericUpDown numAddNewProc;
        internal System.Windows.Forms.Label lblStartPort;
        internal System.Windows.Forms.NumericUpDown numStartPort;
        internal System.Windows.Forms.Label lblLocations;
        internal System.Windows.Forms.CheckedListBox clbLocations;
        internal System.Windows.Forms.CheckBox cbOnlyUniqueIP;
        internal System.Windows.Forms.Label lblTorTimer;
        internal System.Windows.Forms.NumericUpDown numTorTimer;
        internal System.Windows.Forms.CheckBox cbShowTorWindow;
        internal System.Windows.Forms.Button btnAdd;
    }
}
