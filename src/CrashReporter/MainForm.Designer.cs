namespace CrashReporter
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.consentRTBox = new System.Windows.Forms.RichTextBox();
            this.agreeSendChkBox = new System.Windows.Forms.CheckBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.EmailTextBox = new System.Windows.Forms.TextBox();
            this.labelEmail = new System.Windows.Forms.Label();
            this.BtnCrash = new System.Windows.Forms.Button();
            this.userDescriptionRTBox = new System.Windows.Forms.RichTextBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // consentRTBox
            // 
            this.consentRTBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.consentRTBox.Location = new System.Drawing.Point(23, 263);
            this.consentRTBox.Name = "consentRTBox";
            this.consentRTBox.ReadOnly = true;
            this.consentRTBox.Size = new System.Drawing.Size(466, 115);
            this.consentRTBox.TabIndex = 0;
            this.consentRTBox.Text = resources.GetString("consentRTBox.Text");
            // 
            // agreeSendChkBox
            // 
            this.agreeSendChkBox.AutoSize = true;
            this.agreeSendChkBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.agreeSendChkBox.Location = new System.Drawing.Point(23, 384);
            this.agreeSendChkBox.Name = "agreeSendChkBox";
            this.agreeSendChkBox.Size = new System.Drawing.Size(80, 24);
            this.agreeSendChkBox.TabIndex = 1;
            this.agreeSendChkBox.Text = "I Agree";
            this.agreeSendChkBox.UseVisualStyleBackColor = true;
            this.agreeSendChkBox.CheckedChanged += new System.EventHandler(this.ChangeConsentStatus);
            // 
            // btnSend
            // 
            this.btnSend.Enabled = false;
            this.btnSend.Location = new System.Drawing.Point(23, 439);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(170, 37);
            this.btnSend.TabIndex = 2;
            this.btnSend.Text = "Send Log File";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.BtnSend_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(319, 439);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(170, 37);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.BtnExit_Click);
            // 
            // EmailTextBox
            // 
            this.EmailTextBox.Location = new System.Drawing.Point(23, 94);
            this.EmailTextBox.Name = "EmailTextBox";
            this.EmailTextBox.Size = new System.Drawing.Size(209, 21);
            this.EmailTextBox.TabIndex = 4;
            // 
            // labelEmail
            // 
            this.labelEmail.AutoSize = true;
            this.labelEmail.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelEmail.Location = new System.Drawing.Point(23, 71);
            this.labelEmail.Name = "labelEmail";
            this.labelEmail.Size = new System.Drawing.Size(118, 20);
            this.labelEmail.TabIndex = 5;
            this.labelEmail.Text = "Email (optional)";
            // 
            // BtnCrash
            // 
            this.BtnCrash.Location = new System.Drawing.Point(326, 386);
            this.BtnCrash.Name = "BtnCrash";
            this.BtnCrash.Size = new System.Drawing.Size(163, 35);
            this.BtnCrash.TabIndex = 6;
            this.BtnCrash.Text = "Generate Error \\n (invisible btn)";
            this.BtnCrash.UseVisualStyleBackColor = true;
            this.BtnCrash.Visible = false;
            this.BtnCrash.Click += new System.EventHandler(this.BtnCrash_Click);
            // 
            // userDescriptionRTBox
            // 
            this.userDescriptionRTBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.userDescriptionRTBox.Location = new System.Drawing.Point(23, 143);
            this.userDescriptionRTBox.Name = "userDescriptionRTBox";
            this.userDescriptionRTBox.Size = new System.Drawing.Size(466, 96);
            this.userDescriptionRTBox.TabIndex = 7;
            this.userDescriptionRTBox.Text = "";
            // 
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelDescription.Location = new System.Drawing.Point(23, 120);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(236, 20);
            this.labelDescription.TabIndex = 8;
            this.labelDescription.Text = "Additional Description (Optional)";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(505, 502);
            this.ControlBox = false;
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.userDescriptionRTBox);
            this.Controls.Add(this.BtnCrash);
            this.Controls.Add(this.labelEmail);
            this.Controls.Add(this.EmailTextBox);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.agreeSendChkBox);
            this.Controls.Add(this.consentRTBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Resizable = false;
            this.Text = "Crash Reporter";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.RichTextBox consentRTBox;
        private System.Windows.Forms.CheckBox agreeSendChkBox;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.TextBox EmailTextBox;
        private System.Windows.Forms.Label labelEmail;
        private System.Windows.Forms.Button BtnCrash;
        private System.Windows.Forms.RichTextBox userDescriptionRTBox;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Timer timer1;
    }
}
