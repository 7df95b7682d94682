using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvroVio;

namespace ElviTro.Tests {
    // the program as Main starts it, in the tests' own layout: CFG/ beside the tests' binaries with the shipped
    // settings on free loopback ports, its own MariaDB and TLS certificate, DATA/ made by the program
    public class TElviTroHost : IDisposable {
        public readonly TMariaDB DB = new TMariaDB();
        public TElviTro Program;
        public Process MIS;
        public int MISPort;
        public int ExpertsPort, ManagersPort, DevicesPort, DevicesSecurePort, ItemsDataPort, ItemsDataSecurePort, HTTPPort, HTTPSPort, SiteAdminPort;

        public TElviTroHost() {
            // TDeviceClient.Win asks for code page 1251, which fails unless this provider is
            // registered before that class is first used.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // the program's log, for a look when a test fails
            Console.SetOut(new StreamWriter(TMariaDB.CfgFolder + "/../ElviTro.log", false) { AutoFlush = true });
            // no data of an earlier run (its parked measurements would reach this run's experts)
            if (Directory.Exists(TMariaDB.CfgFolder + "/../DATA")) Directory.Delete(TMariaDB.CfgFolder + "/../DATA", true);
            // This overwrites what an earlier run left in CFG; the ports are set again below.
            foreach (string F in Directory.GetFiles(TMariaDB.RepoFolder + "/CFG", "*.*"))
                File.Copy(F, TMariaDB.CfgFolder + "/" + Path.GetFileName(F), true);
            // the MIS systems and the SMS gateway: the stand-in, on a port of the tests
            MISPort = TMariaDB.FreePort();
            MIS = Process.Start(new ProcessStartInfo("mono", TMariaDB.RepoFolder + "/bin/MISServer.exe " + MISPort) { UseShellExecute = false, RedirectStandardOutput = true });
            MIS.OutputDataReceived += (s, e) => { };
            MIS.BeginOutputReadLine();
            Directory.CreateDirectory(TMariaDB.CfgFolder + "/MIS");
            foreach (string F in Directory.GetFiles(TMariaDB.RepoFolder + "/CFG/MIS"))
                File.WriteAllText(TMariaDB.CfgFolder + "/MIS/" + Path.GetFileName(F), File.ReadAllText(F).Replace("127.0.0.1:5010", "127.0.0.1:" + MISPort));
            File.WriteAllText(TMariaDB.CfgFolder + "/SMSGate.ini", File.ReadAllText(TMariaDB.RepoFolder + "/CFG/SMSGate.ini").Replace("127.0.0.1:5010", "127.0.0.1:" + MISPort));
            // This is the collection's own database, DB.
            TMariaDB.WriteSettings(DB.Port);
            Set("ExpertsServer", "ListeningPort", ExpertsPort = TMariaDB.FreePort());
            Set("ManagersServer", "ListeningPort", ManagersPort = TMariaDB.FreePort());
            Set("SiteAdminServer", "ListeningPort", SiteAdminPort = TMariaDB.FreePort());
            Set("DevicesServer", "ListeningPort", DevicesPort = TMariaDB.FreePort());
            Set("DevicesServer", "ListeningSecurePort", DevicesSecurePort = TMariaDB.FreePort());
            Set("ItemsDataServer", "ListeningPort", ItemsDataPort = TMariaDB.FreePort());
            Set("ItemsDataServer", "ListeningSecurePort", ItemsDataSecurePort = TMariaDB.FreePort());
            Set("ItemsDataServer", "HTTPListeningPort", HTTPPort = TMariaDB.FreePort());
            Set("ItemsDataServer", "HTTPSListeningPort", HTTPSPort = TMariaDB.FreePort());
            // The certificate stays in CFG from run to run, so delete ElviTro.pfx to get a new
            // one.
            if (!File.Exists(TMariaDB.CfgFolder + "/ElviTro.pfx")) {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ElviTro.key -out ElviTro.crt -days 3650 -subj /CN=localhost");
                Run("openssl", "pkcs12 -export -legacy -out ElviTro.pfx -inkey ElviTro.key -in ElviTro.crt -passout pass:elvitro");
            }
            // the ESN pool as the build lays it out: the prototype 0 and one worker
            foreach (string Item in new[] { "0", "1" }) {
                // BaseDirectory ends in a slash, so this is the binaries folder itself, e.g.
                // "/r/bin/" gives "/r/bin".
                string Folder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/ESNServer/INSTANCEs/" + Item;
                Directory.CreateDirectory(Folder);
                // Both instances get the files of the repository's prototype 0.
                foreach (string F in Directory.GetFiles(TMariaDB.RepoFolder + "/bin/ESNServer/INSTANCEs/0")) File.Copy(F, Folder + "/" + Path.GetFileName(F), true);
            }

            Program = new TElviTro();
            Program.Initialize();
            // Each wait gives up after 100 tries 100 ms apart, about 10 s, without failing; a port
            // that stays shut fails the test at its own connection.
            WaitForPort(MISPort);
            foreach (int Port in new[] { ExpertsPort, ManagersPort, SiteAdminPort, DevicesPort, DevicesSecurePort, ItemsDataPort, ItemsDataSecurePort, HTTPPort, HTTPSPort })
                WaitForPort(Port);
        }

        private static void Set(string Server, string Key, int Value) {
            new Utils.IniFile(TMariaDB.CfgFolder + "/" + Server + ".ini").IniWriteValue("START", Key, Value.ToString());
        }

        private static void Run(string Program, string Arguments) {
            var P = Process.Start(new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, WorkingDirectory = TMariaDB.CfgFolder, RedirectStandardError = true, RedirectStandardOutput = true });
            P.StandardError.ReadToEnd();
            P.WaitForExit();
            if (P.ExitCode != 0) throw new Exception(Program + " " + Arguments + " failed");
        }

        public static bool CanConnect(int Port) {
            try {
                using (var C = new TcpClient()) { C.Connect("127.0.0.1", Port); return true; }
            } catch (SocketException) {
                return false;
            }
        }

        private static void WaitForPort(int Port) {
            for (int i = 0; i < 100 && !CanConnect(Port); i++) Thread.Sleep(100);
        }

        public void Dispose() {
            // Each step has its own try, so one that fails does not keep the next from running.
            try { Program.Finalize(); } catch (Exception) { }
            try { MIS.Kill(); } catch (Exception) { }
            DB.Dispose();
        }
    }
}
