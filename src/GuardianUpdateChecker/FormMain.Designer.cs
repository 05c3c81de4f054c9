namespace GuardianUpdateChecker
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.notifyIcon_updater = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.goToGuardianManagerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.goToGuardianUpdaterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.snoozeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.thirtySecondToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.oneMinToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fiveMinToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tenMinToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.oneHourToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.metroStyleManager = new MetroFramework.Components.MetroStyleManager(this.components);
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.metroStyleManager)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon_updater
            // 
            this.notifyIcon_updater.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon_updater.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon_updater.Icon")));
            this.notifyIcon_updater.Text = "Guardian Updater";
            this.notifyIcon_updater.Visible = true;
            this.notifyIcon_updater.BalloonTipClicked += new System.EventHandler(this.BalloonClicked);
            this.notifyIcon_updater.DoubleClick += new System.EventHandler(this.RunManager);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.goToGuardianManagerToolStripMenuItem,
            this.goToGuardianUpdaterToolStripMenuItem,
            this.exitToolStripMenuItem,
            this.snoozeToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(205, 92);
            // 
            // goToGuardianManagerToolStripMenuItem
            // 
            this.goToGuardianManagerToolStripMenuItem.Name = "goToGuardianManagerToolStripMenuItem";
            this.goToGuardianManagerToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.goToGuardianManagerToolStripMenuItem.Text = "Go to Guardian Manager";
            this.goToGuardianManagerToolStripMenuItem.Click += new System.EventHandler(this.OpenToolStripMenuItem_Click);
            // 
            // goToGuardianUpdaterToolStripMenuItem
            // 
            this.goToGuardianUpdaterToolStripMenuItem.Name = "goToGuardianUpdaterToolStripMenuItem";
            this.goToGuardianUpdaterToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.goToGuardianUpdaterToolStripMenuItem.Text = "Go to Guardian Updater";
            this.goToGuardianUpdaterToolStripMenuItem.Click += new System.EventHandler(this.GoToGuardianUpdaterToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // snoozeToolStripMenuItem
            // 
            this.snoozeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.thirtySecondToolStripMenuItem,
            this.oneMinToolStripMenuItem,
            this.fiveMinToolStripMenuItem,
            this.tenMinToolStripMenuItem,
            this.oneHourToolStripMenuItem});
            this.snoozeToolStripMenuItem.Name = "snoozeToolStripMenuItem";
            this.snoozeToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.snoozeToolStripMenuItem.Text = "Snooze";
            // 
            // thirtySecondToolStripMenuItem
            // 
            this.thirtySecondToolStripMenuItem.Name = "thirtySecondToolStripMenuItem";
            this.thirtySecondToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.thirtySecondToolStripMenuItem.Text = "30 Second";
            this.thirtySecondToolStripMenuItem.Click += new System.EventHandler(this.ThirtySecondToolStripMenuItem_Click);
            // 
            // oneMinToolStripMenuItem
            // 
            this.oneMinToolStripMenuItem.Name = "oneMinToolStripMenuItem";
            this.oneMinToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.oneMinToolStripMenuItem.Text = "1 Min";
            this.oneMinToolStripMenuItem.Click += new System.EventHandler(this.OneMinToolStripMenuItem_Click);
            // 
            // fiveMinToolStripMenuItem
            // 
            this.fiveMinToolStripMenuItem.Name = "fiveMinToolStripMenuItem";
            this.fiveMinToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.fiveMinToolStripMenuItem.Text = "5 Min";
            this.fiveMinToolStripMenuItem.Click += new System.EventHandler(this.FiveMinToolStripMenuItem_Click);
            // 
            // tenMinToolStripMenuItem
            // 
            this.tenMinToolStripMenuItem.Name = "tenMinToolStripMenuItem";
            this.tenMinToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.tenMinToolStripMenuItem.Text = "10 Min";
            this.tenMinToolStripMenuItem.Click += new System.EventHandler(this.TenMinToolStripMenuItem_Click);
            // 
            // oneHourToolStripMenuItem
            // 
            this.oneHourToolStripMenuItem.Name = "oneHourToolStripMenuItem";
            this.oneHourToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.oneHourToolStripMenuItem.Text = "1 Hour";
            this.oneHourToolStripMenuItem.Click += new System.EventHandler(this.OneHourToolStripMenuItem_Click);
            // 
            // metroStyleManager
            // 
            this.metroStyleManager.Owner = this;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(369, 250);
            this.Name = "FormMain";
            this.Resizable = false;
            this.Text = "Guardian Update Checker";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Shown += new System.EventHandler(this.Form_shown);
            this.Move += new System.EventHandler(this.FormMain_Move);
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.metroStyleManager)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.NotifyIcon notifyIcon_updater;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem goToGuardianManagerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem goToGuardianUpdaterToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem snoozeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem oneMinToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fiveMinToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tenMinToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem oneHourToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem thirtySecondToolStripMenuItem;
        private MetroFramework.Components.MetroStyleManager metroStyleManager;
    }
}
