namespace CrashReporter
{
    partial class SendReportForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelThanks = new System.Windows.Forms.Label();
            this.uploadProgressBar = new System.Windows.Forms.ProgressBar();
            this.labelProgress = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btnExit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelThanks
            // 
            this.labelThanks.Font = new System.Drawing.Font("Gulim", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelThanks.Location = new System.Drawing.Point(62, 87);
            this.labelThanks.Name = "labelThanks";
            this.labelThanks.Size = new System.Drawing.Size(283, 53);
            this.labelThanks.TabIndex = 0;
            this.labelThanks.Text = "Thank you for submitting the report";
            this.labelThanks.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelThanks.Visible = false;
            // 
            // uploadProgressBar
            // 
            this.uploadProgressBar.Location = new System.Drawing.Point(62, 117);
            this.uploadProgressBar.Name = "uploadProgressBar";
            this.uploadProgressBar.Size = new System.Drawing.Size(283, 23);
            this.uploadProgressBar.TabIndex = 2;
            // 
            // labelProgress
            // 
            this.labelProgress.Font = new System.Drawing.Font("Gulim", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelProgress.Location = new System.Drawing.Point(62, 71);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(280, 43);
            this.labelProgress.TabIndex = 3;
            this.labelProgress.Text = "Uploading Crash Log \\n adsad asd asdasd asdas das";
            this.labelProgress.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(264, 153);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(81, 23);
            this.btnExit.TabIndex = 4;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Visible = false;
            this.btnExit.Click += new System.EventHandler(this.BtnExit_Click);
            // 
            // SendReportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(400, 206);
            this.ControlBox = false;
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.labelProgress);
            this.Controls.Add(this.uploadProgressBar);
            this.Controls.Add(this.labelThanks);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SendReportForm";
            this.Resizable = false;
            this.Text = "Crash Report";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label labelThanks;
        private System.Windows.Forms.ProgressBar uploadProgressBar;
        private System.Windows.Forms.Label labelProgress;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button btnExit;
    }
}
