namespace GuardianManager
{
    partial class ManagerForm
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
            this.labelStandIn = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelStandIn
            // 
            this.labelStandIn.Location = new System.Drawing.Point(20, 20);
            this.labelStandIn.Name = "labelStandIn";
            this.labelStandIn.Size = new System.Drawing.Size(360, 60);
            this.labelStandIn.TabIndex = 0;
            this.labelStandIn.Text = "This window stands in for the Guardian Manager.";
            this.labelStandIn.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ManagerForm
            // 
            this.ClientSize = new System.Drawing.Size(400, 100);
            this.Controls.Add(this.labelStandIn);
            this.Name = "ManagerForm";
            this.Text = "Guardian Manager";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label labelStandIn;
    }
}
