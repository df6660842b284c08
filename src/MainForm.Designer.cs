 namespace SPARKPCSoftLoader
{
    partial class MainForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.button_start = new System.Windows.Forms.Button();
            this.timer_sendStar = new System.Windows.Forms.Timer(this.components);
            this.serialPort_com = new System.IO.Ports.SerialPort(this.components);
            this.label_upgradeFileTitle = new System.Windows.Forms.Label();
            this.button_upgradeFile = new System.Windows.Forms.Button();
            this.label_upgradeFile = new System.Windows.Forms.Label();
            this.label_upgradeState = new System.Windows.Forms.Label();
            this.timer_powerButtonPressed = new System.Windows.Forms.Timer(this.components);
            this.comboBox_Port = new System.Windows.Forms.ComboBox();
            this.label_Port = new System.Windows.Forms.Label();
            this.timer_waitEnd = new System.Windows.Forms.Timer(this.components);
            this.openFileDialog_UpgradeFile = new System.Windows.Forms.OpenFileDialog();
            this.backgroundWorker_BDUpgrade = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker_EndUpgrade = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker_CheckCOMPort = new System.ComponentModel.BackgroundWorker();
            this.label_powerWarn = new System.Windows.Forms.Label();
            this.progressBar_upgrade = new System.Windows.Forms.ProgressBar();
            this.timer_upgradeProgress = new System.Windows.Forms.Timer(this.components);
            this.label_logo = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button_start
            // 
            this.button_start.Location = new System.Drawing.Point(203, 235);
            this.button_start.Name = "button_start";
            this.button_start.Size = new System.Drawing.Size(121, 46);
            this.button_start.TabIndex = 0;
            this.button_start.Text = "Start";
            this.button_start.UseVisualStyleBackColor = true;
            this.button_start.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // timer_sendStar
            // 
            this.timer_sendStar.Interval = 500;
            this.timer_sendStar.Tick += new System.EventHandler(this.timerSendStars_Tick);
            // 
            // serialPort_com
            // 
            this.serialPort_com.BaudRate = 115200;
            this.serialPort_com.ReadBufferSize = 50000;
            this.serialPort_com.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort_com_DataReceived);
            // 
            // label_upgradeFileTitle
            // 
            this.label_upgradeFileTitle.AutoSize = true;
            this.label_upgradeFileTitle.Location = new System.Drawing.Point(25, 82);
            this.label_upgradeFileTitle.Name = "label_upgradeFileTitle";
            this.label_upgradeFileTitle.Size = new System.Drawing.Size(146, 13);
            this.label_upgradeFileTitle.TabIndex = 1;
            this.label_upgradeFileTitle.Text = "Select ProMark 700 firmware:";
            // 
            // button_upgradeFile
            // 
            this.button_upgradeFile.Location = new System.Drawing.Point(357, 77);
            this.button_upgradeFile.Name = "button_upgradeFile";
            this.button_upgradeFile.Size = new System.Drawing.Size(75, 23);
            this.button_upgradeFile.TabIndex = 3;
            this.button_upgradeFile.Text = "Browse";
            this.button_upgradeFile.UseVisualStyleBackColor = true;
            this.button_upgradeFile.Click += new System.EventHandler(this.upgradeFile_button_Click);
            // 
            // label_upgradeFile
            // 
            this.label_upgradeFile.AutoEllipsis = true;
            this.label_upgradeFile.BackColor = System.Drawing.SystemColors.Window;
            this.label_upgradeFile.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label_upgradeFile.Location = new System.Drawing.Point(177, 77);
            this.label_upgradeFile.Name = "label_upgradeFile";
            this.label_upgradeFile.Size = new System.Drawing.Size(174, 23);
            this.label_upgradeFile.TabIndex = 4;
            this.label_upgradeFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label_upgradeState
            // 
            this.label_upgradeState.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_upgradeState.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.label_upgradeState.Location = new System.Drawing.Point(40, 191);
            this.label_upgradeState.Name = "label_upgradeState";
            this.label_upgradeState.Size = new System.Drawing.Size(448, 23);
            this.label_upgradeState.TabIndex = 5;
            this.label_upgradeState.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // timer_powerButtonPressed
            // 
            this.timer_powerButtonPressed.Interval = 1000;
            this.timer_powerButtonPressed.Tick += new System.EventHandler(this.timer_powerButtonPressed_Tick);
            // 
            // comboBox_Port
            // 
            this.comboBox_Port.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_Port.FormattingEnabled = true;
            this.comboBox_Port.Location = new System.Drawing.Point(203, 121);
            this.comboBox_Port.Name = "comboBox_Port";
            this.comboBox_Port.Size = new System.Drawing.Size(121, 21);
            this.comboBox_Port.Sorted = true;
            this.comboBox_Port.TabIndex = 7;
            this.comboBox_Port.SelectionChangeCommitted += new System.EventHandler(this.comboBox_Port_SelectionChangeCommitted);
            this.comboBox_Port.DropDown += new System.EventHandler(this.comboBox_Port_DropDown);
            // 
            // label_Port
            // 
            this.label_Port.AutoSize = true;
            this.label_Port.Location = new System.Drawing.Point(142, 124);
            this.label_Port.Name = "label_Port";
            this.label_Port.Size = new System.Drawing.Size(29, 13);
            this.label_Port.TabIndex = 8;
            this.label_Port.Text = "Port:";
            // 
            // timer_waitEnd
            // 
            this.timer_waitEnd.Interval = 1000;
            this.timer_waitEnd.Tick += new System.EventHandler(this.timer_waitEnd_Tick);
            // 
            // openFileDialog_UpgradeFile
            // 
            this.openFileDialog_UpgradeFile.Filter = "Fichiers bin (*.bin)|*.bin|Tous les fichiers (*.*)|*.*";
            this.openFileDialog_UpgradeFile.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog_UpgradeFile_FileOk);
            // 
            // backgroundWorker_BDUpgrade
            // 
            this.backgroundWorker_BDUpgrade.WorkerSupportsCancellation = true;
            this.backgroundWorker_BDUpgrade.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnBackgroundWorker_BDUpgrade_DoWork);
            this.backgroundWorker_BDUpgrade.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnBackgroundWorker_BDUpgrade_RunWorkerCompleted);
            // 
            // backgroundWorker_EndUpgrade
            // 
            this.backgroundWorker_EndUpgrade.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_EndUpgrade_DoWork);
            this.backgroundWorker_EndUpgrade.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_EndUpgrade_RunWorkerCompleted);
            // 
            // backgroundWorker_CheckCOMPort
            // 
            this.backgroundWorker_CheckCOMPort.WorkerSupportsCancellation = true;
            this.backgroundWorker_CheckCOMPort.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_CheckCOMPort_DoWork);
            this.backgroundWorker_CheckCOMPort.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_CheckCOMPort_RunWorkerCompleted);
            // 
            // label_powerWarn
            // 
            this.label_powerWarn.AutoSize = true;
            this.label_powerWarn.Location = new System.Drawing.Point(12, 302);
            this.label_powerWarn.Name = "label_powerWarn";
            this.label_powerWarn.Size = new System.Drawing.Size(0, 13);
            this.label_powerWarn.TabIndex = 10;
            // 
            // progressBar_upgrade
            // 
            this.progressBar_upgrade.Location = new System.Drawing.Point(55, 165);
            this.progressBar_upgrade.Name = "progressBar_upgrade";
            this.progressBar_upgrade.Size = new System.Drawing.Size(420, 23);
            this.progressBar_upgrade.TabIndex = 11;
            // 
            // timer_upgradeProgress
            // 
            this.timer_upgradeProgress.Tick += new System.EventHandler(this.timer_upgradeProgress_Tick);
            // 
            // label_logo
            // 
            this.label_logo.Image = global::SPARKPCSoftLoader.Properties.Resources.CT_GarviRo_3D_Master_Flat_Resize;
            this.label_logo.Location = new System.Drawing.Point(392, 1);
            this.label_logo.Name = "label_logo";
            this.label_logo.Size = new System.Drawing.Size(157, 58);
            this.label_logo.TabIndex = 9;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.label_logo);
            this.panel1.ForeColor = System.Drawing.Color.White;
            this.panel1.Location = new System.Drawing.Point(-3, -6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(537, 61);
            this.panel1.TabIndex = 13;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(533, 324);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.progressBar_upgrade);
            this.Controls.Add(this.label_powerWarn);
            this.Controls.Add(this.label_Port);
            this.Controls.Add(this.comboBox_Port);
            this.Controls.Add(this.label_upgradeState);
            this.Controls.Add(this.label_upgradeFile);
            this.Controls.Add(this.button_upgradeFile);
            this.Controls.Add(this.label_upgradeFileTitle);
            this.Controls.Add(this.button_start);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "ProMark 700 Loader";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button button_start;
        private System.Windows.Forms.Timer timer_sendStar;
        private System.IO.Ports.SerialPort serialPort_com;
        private System.Windows.Forms.Label label_upgradeFileTitle;
        private System.Windows.Forms.Button button_upgradeFile;
        private System.Windows.Forms.Label label_upgradeFile;
        private System.Windows.Forms.Label label_upgradeState;
        private System.Windows.Forms.Timer timer_powerButtonPressed;
        private System.Windows.Forms.ComboBox comboBox_Port;
        private System.Windows.Forms.Label label_Port;
        private System.Windows.Forms.Timer timer_waitEnd;
        private System.Windows.Forms.OpenFileDialog openFileDialog_UpgradeFile;
        private System.ComponentModel.BackgroundWorker backgroundWorker_BDUpgrade;
        private System.ComponentModel.BackgroundWorker backgroundWorker_EndUpgrade;
        private System.ComponentModel.BackgroundWorker backgroundWorker_CheckCOMPort;
        private System.Windows.Forms.Label label_powerWarn;
        private System.Windows.Forms.ProgressBar progressBar_upgrade;
        private System.Windows.Forms.Timer timer_upgradeProgress;
        private System.Windows.Forms.Label label_logo;
        private System.Windows.Forms.Panel panel1;
    }
}
