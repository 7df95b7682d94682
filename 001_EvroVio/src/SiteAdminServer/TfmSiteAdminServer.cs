using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using EvroVio;

namespace SiteAdminServer
{
    public class TfmSiteAdminServer : System.Windows.Forms.Form
    {
        public TfmEvroVio fmEvroVio;
        public TSiteAdminServer SiteAdminServer;
        private System.Windows.Forms.ListView lvLog;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ImageList lvManagersStatus_ImageList;
        private System.Timers.Timer Updater;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox cbActiveServer;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox edPassword;
        private System.Windows.Forms.Panel panel2;
        private System.ComponentModel.IContainer components;

        public TfmSiteAdminServer(TfmEvroVio pfmEvroVio, DevicesServer.TDevicesServer pDevicesServer, ExpertsServer.TExpertsServer  pExpertsServer)
        {
            this.InitializeComponent();
            fmEvroVio = pfmEvroVio;
            // A non-top-level form can be placed inside another control.
            TopLevel = false;
            SiteAdminServer = new TSiteAdminServer(this, pDevicesServer, pExpertsServer);
            // The designer default is checked. If the stored value differs, this fires
            // cbActiveServer_CheckedChanged, which saves the same value back.
            cbActiveServer.Checked = (SiteAdminServer.Configuration.ServerIsActive);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            if (SiteAdminServer != null)
            {
                SiteAdminServer.Dispose();
                SiteAdminServer = null;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lvLog = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.lvManagersStatus_ImageList = new System.Windows.Forms.ImageList(this.components);
            this.Updater = new System.Timers.Timer();
            this.panel1 = new System.Windows.Forms.Panel();
            this.edPassword = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbActiveServer = new System.Windows.Forms.CheckBox();
            this.panel2 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.Updater)).BeginInit();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvLog
            // 
            this.lvLog.BackColor = System.Drawing.Color.White;
            this.lvLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lvLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.lvLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvLog.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lvLog.FullRowSelect = true;
            this.lvLog.GridLines = true;
            this.lvLog.HideSelection = false;
            this.lvLog.Location = new System.Drawing.Point(0, 0);
            this.lvLog.MultiSelect = false;
            this.lvLog.Name = "lvLog";
            this.lvLog.Size = new System.Drawing.Size(920, 533);
            this.lvLog.TabIndex = 3;
            this.lvLog.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "время";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Администратор";
            this.columnHeader2.Width = 150;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "сообщение";
            this.columnHeader3.Width = 700;
            // 
            // lvManagersStatus_ImageList
            // 
            this.lvManagersStatus_ImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.lvManagersStatus_ImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // Updater
            // 
            this.Updater.Enabled = true;
            this.Updater.Interval = 1000;
            this.Updater.SynchronizingObject = this;
            this.Updater.Elapsed += new System.Timers.ElapsedEventHandler(this.Updater_Elapsed);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.panel1.Controls.Add(this.edPassword);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.cbActiveServer);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(920, 40);
            this.panel1.TabIndex = 4;
            // 
            // edPassword
            // 
            this.edPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.edPassword.ForeColor = System.Drawing.Color.Black;
            this.edPassword.Location = new System.Drawing.Point(312, 8);
            this.edPassword.Name = "edPassword";
            this.edPassword.PasswordChar = '*';
            this.edPassword.Size = new System.Drawing.Size(152, 23);
            this.edPassword.TabIndex = 2;
            this.edPassword.Text = "PASSWORD_PLACEHOLDER";
            this.edPassword.Visible = false;
            this.edPassword.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.edPassword_KeyPress);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(200, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(112, 23);
            this.label1.TabIndex = 1;
            this.label1.Text = "Пароль доступа";
            this.label1.Visible = false;
            // 
            // cbActiveServer
            // 
            this.cbActiveServer.Checked = true;
            this.cbActiveServer.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbActiveServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cbActiveServer.ForeColor = System.Drawing.Color.Black;
            this.cbActiveServer.Location = new System.Drawing.Point(8, 8);
            this.cbActiveServer.Name = "cbActiveServer";
            this.cbActiveServer.Size = new System.Drawing.Size(184, 24);
            this.cbActiveServer.TabIndex = 0;
            this.cbActiveServer.Text = "Сервер активирован";
            this.cbActiveServer.CheckedChanged += new System.EventHandler(this.cbActiveServer_CheckedChanged);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.lvLog);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 40);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(920, 533);
            this.panel2.TabIndex = 5;
            // 
            // TfmSiteAdminServer
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(920, 573);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TfmSiteAdminServer";
            this.Text = "Сервер менеджеров";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.TfmManagersServer_Closing);
            ((System.ComponentModel.ISupportInitialize)(this.Updater)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        public delegate void LogEvent(string ManagerID, string EventString);
        /// <summary>
        /// Newest entries go to row 0. lvLog is a control, so callers on other threads must marshal
        /// to the form's thread.
        /// </summary>
        public void WriteLogEvent(string ManagerID, string EventString)
        {
            ListViewItem LVI = new ListViewItem("");
            LVI.Text = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            LVI.SubItems.Add(ManagerID);
            LVI.SubItems.Add(EventString);
            lvLog.Items.Insert(0, LVI);
        }

        /// <summary>
        /// Closing only hides the form, so it can be shown again with its log kept.
        /// </summary>
        private void TfmManagersServer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// SynchronizingObject is this form, so Elapsed runs on the UI thread.
        /// </summary>
        private void Updater_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!Visible) return;
        }

        private void cbActiveServer_CheckedChanged(object sender, EventArgs e)
        {
            SiteAdminServer.Configuration.ServerIsActive = cbActiveServer.Checked;
            SiteAdminServer.Configuration.ServerIsActive_Save();
            
        }

        /// <summary>
        /// Enter (char 13) commits the text as the password. Green marks an edit not yet committed,
        /// black a committed one.
        /// </summary>
        private void edPassword_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                SiteAdminServer.Configuration.SiteAdminPassword = edPassword.Text;
                edPassword.ForeColor = Color.Black;
            }
            else
            {
                edPassword.ForeColor = Color.Green;
            }
        }

    }
}
