namespace FirmwareUpdate
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.tslPort = new System.Windows.Forms.ToolStripLabel();
            this.tscbPort = new System.Windows.Forms.ToolStripComboBox();
            this.tslAddress = new System.Windows.Forms.ToolStripLabel();
            this.tstbAddress = new System.Windows.Forms.ToolStripTextBox();
            this.tslSpeed = new System.Windows.Forms.ToolStripLabel();
            this.speedComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.tsbOpen = new System.Windows.Forms.ToolStripButton();
            this.tsbUpdate = new System.Windows.Forms.ToolStripButton();
            this.tbError = new System.Windows.Forms.TextBox();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip
            // 
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tslPort,
            this.tscbPort,
            this.tslAddress,
            this.tstbAddress,
            this.tslSpeed,
            this.speedComboBox,
            this.tsbOpen,
            this.tsbUpdate});
            this.toolStrip.Name = "toolStrip";
            // 
            // tslPort
            // 
            this.tslPort.Name = "tslPort";
            this.tslPort.Text = "Порт:";
            // 
            // tscbPort
            // 
            this.tscbPort.Name = "tscbPort";
            this.tscbPort.Size = new System.Drawing.Size(140, 25);
            // 
            // tslAddress
            // 
            this.tslAddress.Name = "tslAddress";
            this.tslAddress.Text = "Адрес:";
            // 
            // tstbAddress
            // 
            this.tstbAddress.Name = "tstbAddress";
            this.tstbAddress.TextBox.MinimumSize = new System.Drawing.Size(60, 0);
            // 
            // tslSpeed
            // 
            this.tslSpeed.Name = "tslSpeed";
            this.tslSpeed.Text = "Скорость:";
            // 
            // speedComboBox
            // 
            this.speedComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.speedComboBox.Items.AddRange(new object[] {
            "9600",
            "115200"});
            this.speedComboBox.Name = "speedComboBox";
            this.speedComboBox.Size = new System.Drawing.Size(75, 25);
            // 
            // tsbOpen
            // 
            this.tsbOpen.Name = "tsbOpen";
            this.tsbOpen.Text = "Открыть прошивку";
            this.tsbOpen.Click += new System.EventHandler(this.tsbOpen_Click);
            // 
            // tsbUpdate
            // 
            this.tsbUpdate.Enabled = false;
            this.tsbUpdate.Name = "tsbUpdate";
            this.tsbUpdate.Text = "Обновить";
            this.tsbUpdate.Click += new System.EventHandler(this.tsbUpdate_Click);
            // 
            // tbError
            // 
            this.tbError.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbError.Multiline = true;
            this.tbError.Name = "tbError";
            this.tbError.ReadOnly = true;
            this.tbError.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // FormMain
            // 
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.tbError);
            this.Controls.Add(this.toolStrip);
            this.Name = "FormMain";
            this.Text = "Обновление прошивки контроллера";
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripLabel tslPort;
        internal System.Windows.Forms.ToolStripComboBox tscbPort;
        private System.Windows.Forms.ToolStripLabel tslAddress;
        internal System.Windows.Forms.ToolStripTextBox tstbAddress;
        private System.Windows.Forms.ToolStripLabel tslSpeed;
        internal System.Windows.Forms.ToolStripComboBox speedComboBox;
        private System.Windows.Forms.ToolStripButton tsbOpen;
        internal System.Windows.Forms.ToolStripButton tsbUpdate;
        internal System.Windows.Forms.TextBox tbError;
    }
}
