using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ElviTro.Tests {
    // the program as its users start it: mono bin/ElviTro.exe in a copy of the repository's layout
    // (bin/ as built, CFG/ with the shipped settings on free loopback ports and the tests' own MariaDB)
    public class TElviTroProcess : IDisposable {
        /// <summary>
        /// A fresh folder per instance, so two programs never share a layout.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elvitro-run-" + Guid.NewGuid().ToString("N"));
        public readonly Process Program;
        public readonly List<string> Output = new List<string>();

        public TElviTroProcess(int DBPort) {
            Copy(TMariaDB.RepoFolder + "/bin", Folder + "/bin");
            Directory.CreateDirectory(Folder + "/CFG");
            // Only the .ini files are copied, unlike the host, which copies all of CFG.
            foreach (string F in Directory.GetFiles(TMariaDB.RepoFolder + "/CFG", "*.ini")) File.Copy(F, Folder + "/CFG/" + Path.GetFileName(F));
            // the TalveRio plug-in, as a site that has it runs it
            File.WriteAllText(Folder + "/CFG/Plugin.ini", "[START]\nTypeID=Plugin.TalveRio\n");
            var Experts = new Utils.IniFile(Folder + "/CFG/ExpertsServer.ini");
            // Only the port changes; the other database settings stay as shipped.
            Experts.IniWriteValue("START", "DBServerPort", DBPort.ToString());
            foreach (string[] Port in new[] { new[] { "ExpertsServer", "ListeningPort" }, new[] { "ManagersServer", "ListeningPort" }, new[] { "SiteAdminServer", "ListeningPort" },
                new[] { "DevicesServer", "ListeningPort" }, new[] { "DevicesServer", "ListeningSecurePort" }, new[] { "ItemsDataServer", "ListeningPort" },
                new[] { "ItemsDataServer", "ListeningSecurePort" }, new[] { "ItemsDataServer", "HTTPListeningPort" }, new[] { "ItemsDataServer", "HTTPSListeningPort" } })
                new Utils.IniFile(Folder + "/CFG/" + Port[0] + ".ini").IniWriteValue("START", Port[1], TMariaDB.FreePort().ToString());
            Program = Process.Start(new ProcessStartInfo("mono", Folder + "/bin/ElviTro.exe") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder });
            // This runs on another thread, hence the lock. A null line marks the end of the
            // output.
            Program.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            // Standard error is drained and dropped so the program never stops on a full pipe.
            Program.ErrorDataReceived += (s, e) => { };
            Program.BeginOutputReadLine();
            Program.BeginErrorReadLine();
            WaitFor("SERVICE IS UP AND RUNNING", 0);
        }

        internal static void Copy(string Source, string Destination) {
            Directory.CreateDirectory(Destination);
            foreach (string D in Directory.GetDirectories(Source)) Copy(D, Destination + "/" + Path.GetFileName(D));
            foreach (string F in Directory.GetFiles(Source)) File.Copy(F, Destination + "/" + Path.GetFileName(F));
            // MiocService is made executable in every copied folder that has it.
            if (File.Exists(Destination + "/MiocService")) Process.Start("chmod", "+x " + Destination + "/MiocService").WaitForExit();
        }

        // the first line from From on that contains Text; its index
        public int WaitFor(string Text, int From) {
            // Up to 600 tries 100 ms apart, about 60 s, ending early once the program has exited;
            // then it throws with all output so far.
            for (int i = 0; i < 600; i++) {
                lock (Output)
                    for (int j = From; j < Output.Count; j++)
                        if (Output[j].Contains(Text)) return j;
                if (Program.HasExited) break;
                Thread.Sleep(100);
            }
            throw new Exception("the program did not print '" + Text + "':\n" + String.Join("\n", Output));
        }

        // types a command; the lines the program printed for it
        public List<string> Command(string Text, string Answer) {
            int From;
            // From is taken before the command is written, so a fast answer is never missed.
            lock (Output) From = Output.Count;
            Program.StandardInput.WriteLine(Text);
            int To = WaitFor(Answer, From);
            // The range includes the line that holds Answer.
            lock (Output) return Output.GetRange(From, To - From + 1);
        }

        // the process id of an ESN worker of this layout
        public int WorkerProcessID(string Item) {
            // This reads Linux's /proc; a process that ends between the listing and the read gives
            // an IOException, which is skipped. It returns 0 when no worker matches.
            foreach (string P in Directory.GetDirectories("/proc")) {
                int ID;
                if (!int.TryParse(Path.GetFileName(P), out ID)) continue;
                try {
                    if (File.ReadAllText(P + "/cmdline").Contains(Folder + "/bin/ESNServer/INSTANCEs/" + Item + "/MiocService.exe")) return ID;
                } catch (IOException) { }
            }
            return 0;
        }

        public void Dispose() {
            try {
                if (!Program.HasExited) {
                    // The program is asked to exit and gets 20 s before it is killed.
                    Program.StandardInput.WriteLine("exit");
                    if (!Program.WaitForExit(20000)) Program.Kill();
                }
            } catch (Exception) { }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
