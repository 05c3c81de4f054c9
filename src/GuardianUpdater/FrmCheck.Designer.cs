namespace GuardianUpdater
{
    partial class FrmCheck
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
            this.labelInstalled = new System.Windows.Forms.Label();
            this.labelOffered = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelInstalled
            // 
            this.labelInstalled.AutoSize = true;
            this.labelInstalled.Location = new System.Drawing.Point(23, 70);
            this.labelInstalled.Name = "labelInstalled";
            this.labelInstalled.TabIndex = 0;
            // 
            // labelOffered
            // 
            this.labelOffered.AutoSize = true;
            this.labelOffered.Location = new System.Drawing.Point(23, 100);
            this.labelOffered.Name = "labelOffered";
            this.labelOffered.TabIndex = 1;
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(23, 140);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(354, 40);
            this.labelStatus.TabIndex = 2;
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point(23, 200);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(170, 37);
            this.btnUpdate.TabIndex = 3;
            this.btnUpdate.Click += new System.EventHandler(this.BtnUpdate_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(207, 200);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(170, 37);
            this.btnClose.TabIndex = 4;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // FrmCheck
            // 
            this.ClientSize = new System.Drawing.Size(400, 260);
            this.Controls.Add(this.labelInstalled);
            this.Controls.Add(this.labelOffered);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.btnUpdate);
            this.Controls.Add(this.btnClose);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCheck";
            this.Resizable = false;
            this.ShadowType = MetroFramework.Forms.MetroFormShadowType.DropShadow;
            this.Style = MetroFramework.MetroColorStyle.White;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelInstalled;
        private System.Windows.Forms.Label labelOffered;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Button btnClose;
    }
}
