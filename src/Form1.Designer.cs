namespace ElveTo
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            this.SerialOutBox = new System.Windows.Forms.RichTextBox();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.ConBtn = new System.Windows.Forms.Button();
            this.uploadFirmwareBtn = new System.Windows.Forms.Button();
            this.btnFindFirmware = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.infoLbl = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblRestarted = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.lblFirmwareVersion = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // SerialOutBox
            // 
            this.SerialOutBox.Location = new System.Drawing.Point(15, 92);
            this.SerialOutBox.Name = "SerialOutBox";
            this.SerialOutBox.Size = new System.Drawing.Size(336, 181);
            this.SerialOutBox.TabIndex = 17;
            this.SerialOutBox.Text = "";
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 115200;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 20;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ConBtn
            // 
            this.ConBtn.Location = new System.Drawing.Point(814, 38);
            this.ConBtn.Name = "ConBtn";
            this.ConBtn.Size = new System.Drawing.Size(75, 23);
            this.ConBtn.TabIndex = 18;
            this.ConBtn.Text = "Connect";
            this.ConBtn.UseVisualStyleBackColor = true;
            this.ConBtn.Click += new System.EventHandler(this.ConBtn_Click);
            // 
            // uploadFirmwareBtn
            // 
            this.uploadFirmwareBtn.Location = new System.Drawing.Point(15, 41);
            this.uploadFirmwareBtn.Name = "uploadFirmwareBtn";
            this.uploadFirmwareBtn.Size = new System.Drawing.Size(75, 23);
            this.uploadFirmwareBtn.TabIndex = 19;
            this.uploadFirmwareBtn.Text = "Upload";
            this.uploadFirmwareBtn.UseVisualStyleBackColor = true;
            this.uploadFirmwareBtn.Click += new System.EventHandler(this.uploadFirmwareBtn_Click);
            // 
            // btnFindFirmware
            // 
            this.btnFindFirmware.Location = new System.Drawing.Point(15, 12);
            this.btnFindFirmware.Name = "btnFindFirmware";
            this.btnFindFirmware.Size = new System.Drawing.Size(88, 23);
            this.btnFindFirmware.TabIndex = 20;
            this.btnFindFirmware.Text = "Select firmware";
            this.btnFindFirmware.UseVisualStyleBackColor = true;
            this.btnFindFirmware.Click += new System.EventHandler(this.btnFindFirmware_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // infoLbl
            // 
            this.infoLbl.AutoSize = true;
            this.infoLbl.Location = new System.Drawing.Point(12, 304);
            this.infoLbl.Name = "infoLbl";
            this.infoLbl.Size = new System.Drawing.Size(13, 13);
            this.infoLbl.TabIndex = 21;
            this.infoLbl.Text = "_";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(15, 279);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(336, 22);
            this.progressBar.TabIndex = 22;
            // 
            // lblRestarted
            // 
            this.lblRestarted.AutoSize = true;
            this.lblRestarted.Location = new System.Drawing.Point(12, 76);
            this.lblRestarted.Name = "lblRestarted";
            this.lblRestarted.Size = new System.Drawing.Size(13, 13);
            this.lblRestarted.TabIndex = 23;
            this.lblRestarted.Text = "_";
            this.lblRestarted.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // lblFirmwareVersion
            // 
            this.lblFirmwareVersion.AutoSize = true;
            this.lblFirmwareVersion.Location = new System.Drawing.Point(12, 326);
            this.lblFirmwareVersion.Name = "lblFirmwareVersion";
            this.lblFirmwareVersion.Size = new System.Drawing.Size(13, 13);
            this.lblFirmwareVersion.TabIndex = 24;
            this.lblFirmwareVersion.Text = "_";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(363, 348);
            this.Controls.Add(this.lblFirmwareVersion);
            this.Controls.Add(this.lblRestarted);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.infoLbl);
            this.Controls.Add(this.btnFindFirmware);
            this.Controls.Add(this.uploadFirmwareBtn);
            this.Controls.Add(this.ConBtn);
            this.Controls.Add(this.SerialOutBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "Form1";
            this.Text = "DalteNo - simple updater 2021-07-16";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.RichTextBox SerialOutBox;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button ConBtn;
        private System.Windows.Forms.Button uploadFirmwareBtn;
        private System.Windows.Forms.Button btnFindFirmware;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label infoLbl;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblRestarted;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label lblFirmwareVersion;
    }
}
