using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ElviTro.Tests {
    // a MariaDB server of the tests' own: a temporary data folder, a free loopback port, the shipped schema;
    // CFG/ExpertsServer.ini beside the tests' binaries points the program's adapter at it
    public class TMariaDB : IDisposable {
        public const string DBName = "elvitro", DBUserName = "elvitro", DBUserPassword = "elvitro";
        /// <summary>
        /// The folder is found by walking up from the binaries to the one that holds
        /// ElviTro.csproj.
        /// </summary>
        public static readonly string RepoFolder = FindRepoFolder();
        // where the program's code looks for its settings
        public static readonly string CfgFolder = Path.GetFullPath(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elvitro-db-" + Guid.NewGuid().ToString("N"));
        public int Port;
        private Process Server;

        public TMariaDB() {
            // the test runner's collections hold pool threads; the program's socket work needs some of its own
            ThreadPool.SetMinThreads(64, 64);
            Port = FreePort();
            Directory.CreateDirectory(Folder);
            // --no-defaults keeps any option file of the machine out of this server.
            Run("mariadb-install-db", "--no-defaults --datadir=" + Folder + "/data --auth-root-authentication-method=normal --skip-test-db --user=root", null);
            Server = Process.Start(new ProcessStartInfo("mariadbd", "--no-defaults --datadir=" + Folder + "/data --socket=" + Folder + "/sock --port=" + Port +
                " --bind-address=127.0.0.1 --user=root --skip-log-error --pid-file=" + Folder + "/pid") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            Server.ErrorDataReceived += (s, e) => { };
            Server.BeginErrorReadLine();
            // Ready means TCP accepts and the socket file exists, since Sql talks through the
            // socket. After about 30 s the wait stops without failing, and the Sql below fails
            // instead.
            for (int i = 0; i < 300 && !CanConnect(); i++) Thread.Sleep(100);
            Sql("CREATE DATABASE " + DBName + " CHARACTER SET utf8mb4; CREATE USER '" + DBUserName + "'@'127.0.0.1' IDENTIFIED BY '" + DBUserPassword + "'; " +
                "GRANT ALL ON " + DBName + ".* TO '" + DBUserName + "'@'127.0.0.1';");
            Run("mariadb", "--no-defaults -uroot --socket=" + Folder + "/sock " + DBName, File.ReadAllText(RepoFolder + "/CFG/ElviTro.sql"));
            WriteSettings(Port);
        }

        // the adapter's settings: CFG/ExpertsServer.ini beside the tests' binaries
        public static void WriteSettings(int Port) {
            Directory.CreateDirectory(CfgFolder);
            string Ini = CfgFolder + "/ExpertsServer.ini";
            // The file is copied only when missing, so its other keys keep earlier values; the
            // five database keys are always rewritten.
            if (!File.Exists(Ini)) File.Copy(RepoFolder + "/CFG/ExpertsServer.ini", Ini);
            var IniFile = new Utils.IniFile(Ini);
            IniFile.IniWriteValue("START", "DBServerHost", "127.0.0.1");
            IniFile.IniWriteValue("START", "DBServerPort", Port.ToString());
            IniFile.IniWriteValue("START", "DBName", DBName);
            IniFile.IniWriteValue("START", "DBUserName", DBUserName);
            IniFile.IniWriteValue("START", "DBUserPassword", DBUserPassword);
        }

        public void Sql(string Text) {
            Run("mariadb", "--no-defaults -uroot --socket=" + Folder + "/sock", Text);
        }

        private static string FindRepoFolder() {
            string Folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Folder, "ElviTro.csproj"))) Folder = Path.GetDirectoryName(Folder.TrimEnd('/'));
            return Folder;
        }

        /// <summary>
        /// The listener is closed before returning, so another process may take the port before it
        /// is used.
        /// </summary>
        public static int FreePort() {
            var L = new TcpListener(IPAddress.Loopback, 0);
            L.Start();
            int P = ((IPEndPoint)L.LocalEndpoint).Port;
            L.Stop();
            return P;
        }

        private bool CanConnect() {
            try {
                using (var C = new TcpClient()) { C.Connect(IPAddress.Loopback, Port); return File.Exists(Folder + "/sock"); }
            } catch (SocketException) {
                return false;
            }
        }

        private static void Run(string Program, string Arguments, string Input) {
            var P = Process.Start(new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both outputs are read before the wait, so the child never stops on a full pipe.
            var Err = P.StandardError.ReadToEndAsync();
            var Out = P.StandardOutput.ReadToEndAsync();
            if (Input != null) P.StandardInput.Write(Input);
            // Closing stdin ends the client's input, even when there is none.
            P.StandardInput.Close();
            P.WaitForExit();
            if (P.ExitCode != 0) throw new Exception(Program + " failed: " + Err.Result + Out.Result);
        }

        public void Dispose() {
            try {
                // The server is killed, not shut down, and waited for up to 10 s before its folder
                // goes.
                if (!Server.HasExited) { Server.Kill(); Server.WaitForExit(10000); }
            } catch (Exception) { }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// All tests of the "ElviTro" collection share one TElviTroHost.
    /// </summary>
    [CollectionDefinition("ElviTro")]
    public class TElviTroCollection : ICollectionFixture<TElviTroHost> {
    }
}
