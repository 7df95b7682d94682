using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvroVio;
using SiteAdminServer;

// The site-admin screen inside the main window that hosts it (TfmEvroVio), with its server started, and the
// text panel as a dialog. With a text argument it works them by itself: toggles "server active" twice
// (CFG/SiteAdminServer.ini gets ServerIsActive each time, and ends as it was), types the text into the panel,
// and logs out as a site admin of the screen's server, printing the row that the screen's log shows.
public static class TSiteAdminScreens {
    static T Find<T>(Control Parent, Func<T, bool> Match = null) where T : Control {
        foreach (Control C in Parent.Controls) {
            if (C is T && (Match == null || Match((T)C))) return (T)C;
            T Inner = Find<T>(C, Match);
            if (Inner != null) return Inner;
        }
        return null;
    }

    static string ServerIsActive() {
        string Ini = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/SiteAdminServer.ini";
        return File.ReadAllLines(Ini).First(L => L.StartsWith("ServerIsActive")).Trim();
    }

    [STAThread]
    public static void Main(string[] Args) {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var Host = new TfmEvroVio { Text = "ElviTro", Width = 720, Height = 480 };
        var Screen = new TfmSiteAdminServer(Host, null, null) { Dock = DockStyle.Fill, FormBorderStyle = FormBorderStyle.None };
        Host.Controls.Add(Screen);
        Screen.Show();
        Screen.SiteAdminServer.Start();
        if (Args.Length > 0)
            Host.Shown += (s, e) => {
                CheckBox Active = Find<CheckBox>(Screen);
                for (int i = 0; i < 2; i++) {
                    Active.Checked = !Active.Checked;
                    Console.WriteLine("checked: " + Active.Checked + ", " + ServerIsActive());
                }
                var Panel = new InputTextPanel();
                Panel.Shown += (s2, e2) => {
                    Find<TextBox>(Panel).Text = Args[0];
                    Find<Button>(Panel, B => B.Text == "OK").PerformClick();
                };
                string Text;
                Console.WriteLine("accepted: " + Panel.Dialog(out Text) + ", typed: " + Text);
                ListView Log = Find<ListView>(Screen);
                using (var Admin = new System.Net.Sockets.TcpClient("127.0.0.1", Screen.SiteAdminServer.Configuration.ListeningPort)) {
                    Admin.GetStream().Write(BitConverter.GetBytes(4), 0, 4);
                    for (int i = 0; i < 200 && Log.Items.Count == 0; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                }
                foreach (ListViewItem Row in Log.Items) Console.WriteLine("log: " + Row.SubItems[1].Text + " " + Row.SubItems[2].Text);
                Host.Close();
            };
        Application.Run(Host);
    }
}
