using MetroFramework;
using MetroFramework.Forms;
using System.Drawing;
using System.Windows.Forms;

namespace MFAUtils
{
    partial class SelectUserKey
    {
        private void InitializeComponent()
        {
            FormTitle = new System.Windows.Forms.Label();
            UserKeyList = new System.Windows.Forms.ListBox();
            LoginBtn = new System.Windows.Forms.Button();
            CancelBtn = new System.Windows.Forms.Button();
            SuspendLayout();
            FormTitle.AutoSize = true;
            FormTitle.BackColor = Color.Transparent;
            FormTitle.Font = new Font("Arial", 14F);
            FormTitle.ForeColor = Color.White;
            FormTitle.Location = new Point(34, 35);
            FormTitle.Name = "FormTitle";
            UserKeyList.Font = new Font("Arial", 12F);
            UserKeyList.Location = new Point(34, 80);
            UserKeyList.Name = "UserKeyList";
            UserKeyList.Size = new Size(277, 124);
            UserKeyList.TabIndex = 0;
            LoginBtn.BackColor = Color.FromArgb(2, 86, 208);
            LoginBtn.FlatStyle = FlatStyle.Flat;
            LoginBtn.Font = new Font("Arial", 12F, FontStyle.Bold);
            LoginBtn.ForeColor = Color.White;
            LoginBtn.Location = new Point(34, 225);
            LoginBtn.Name = "LoginBtn";
            LoginBtn.Size = new Size(130, 35);
            LoginBtn.TabIndex = 1;
            LoginBtn.UseVisualStyleBackColor = false;
            LoginBtn.Click += LoginBtn_Click;
            CancelBtn.BackColor = Color.FromArgb(247, 247, 247);
            CancelBtn.FlatStyle = FlatStyle.Flat;
            CancelBtn.Font = new Font("Arial", 12F, FontStyle.Bold);
            CancelBtn.Location = new Point(181, 225);
            CancelBtn.Name = "CancelBtn";
            CancelBtn.Size = new Size(130, 35);
            CancelBtn.TabIndex = 2;
            CancelBtn.UseVisualStyleBackColor = false;
            CancelBtn.Click += CancelBtn_Click;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackImage = Properties.Resources.main_bg;
            BackMaxSize = 500;
            ClientSize = new Size(345, 290);
            ControlBox = false;
            Controls.Add(CancelBtn);
            Controls.Add(LoginBtn);
            Controls.Add(UserKeyList);
            Controls.Add(FormTitle);
            MaximizeBox = false;
            MinimizeBox = false;
            Movable = false;
            Name = "SelectUserKey";
            Resizable = false;
            ShadowType = MetroFormShadowType.None;
            Style = MetroColorStyle.White;
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label FormTitle;
        private System.Windows.Forms.ListBox UserKeyList;
        private System.Windows.Forms.Button LoginBtn;
        private System.Windows.Forms.Button CancelBtn;
    }
}
