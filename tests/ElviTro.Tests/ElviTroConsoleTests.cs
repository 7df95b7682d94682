using System;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Collections run one at a time with this flag. Every class in this collection shares one
    /// TMariaDB fixture, which is created once before its first test.
    /// </summary>
    [CollectionDefinition("ElviTro console", DisableParallelization = true)]
    public class TElviTroConsoleCollection : ICollectionFixture<TMariaDB> {
    }

    [Collection("ElviTro console")]
    public class ElviTroConsoleTests {
        private readonly TMariaDB DB;

        public ElviTroConsoleTests(TMariaDB pDB) {
            DB = pDB;
        }

        [Fact]
        public void Console_CommandsWorkAndRestartTheWorkers() {
            // The process gets the database's port, and the using block disposes of it even when
            // an assertion fails.
            using (var Program = new TElviTroProcess(DB.Port)) {
                Program.WaitFor("processor has started", 0);
                // a device that a manager adds creates a patient (the last event of its day log) and sends a Holter
                // recording (23 of type Holter, 3 leads in two blocks) that the plug-in takes
                Func<string, string, string> Ini = (Server, Key) => new Utils.IniFile(Program.Folder + "/CFG/" + Server + ".ini").IniReadValue("START", Key);
                string DeviceID = Guid.NewGuid().ToString().ToUpper(), PatientID;
                using (var M = new TScrambledClient(Convert.ToInt32(Ini("ManagersServer", "ListeningPort")), Ini("ManagersServer", "ManagerPassword"))) {
                    M.WriteInt(5); M.WriteBlock(ManagersServerTests.ItemZip(DeviceID, "Logger", "dpass", "RU.LOG"));
                    // The managers' server answers 1 once command 5 has added the device.
                    Assert.Equal(1, M.ReadInt());
                }
                int DevicesPort = Convert.ToInt32(Ini("DevicesServer", "ListeningPort"));
                using (var D = new TDeviceClient(DevicesPort, false, DeviceID, "Logger", "dpass")) {
                    D.WriteInt(10); D.WriteText("<ROOT><Name>Logged Lev</Name><Domains>RU.LOG</Domains></ROOT>");
                    // The reply is a length followed by the patient ID as text.
                    PatientID = D.ReadText(D.ReadInt());
                }
                using (var D = new TDeviceClient(DevicesPort, false, DeviceID, "Logger", "dpass")) {
                    D.WriteInt(23); D.WriteInt((int)EvroVio.TMeasurementType.Holter); D.WritePlain(System.Text.Encoding.ASCII.GetBytes("COMPUTER")); D.WriteInt(0); D.WriteInt(60);
                    // TMH.dta holds 2 * 3 * 3750 = 22500 zero bytes, and the 3 matches LeadsCount
                    // in Pacient.dta.
                    D.WritePlain(DevicesServerTests.MeasurementZip(Convert.ToInt32(PatientID), "20261210200500000", 2000, (int)EvroVio.TMeasurementType.Holter,
                        Tuple.Create("Pacient.dta", System.Text.Encoding.ASCII.GetBytes("[COMMON]\nLeadsCount=3\nFreqMult=1\n")), Tuple.Create("TMH.dta", new byte[2 * 3 * 3750])));
                    Assert.Equal(0, D.ReadInt());
                    Assert.True(D.ReadInt() > 0);
                    // After command 23 the server closes the connection itself.
                    Assert.True(D.IsClosed());
                }
                // The output list is filled from the process's output thread, so it is enumerated
                // under its own lock.
                lock (Program.Output) Assert.DoesNotContain(Program.Output, L => L.Contains("Plugin"));
                Assert.Contains("done.", Program.Command("dupdate", "done."));
                Assert.Contains("done.", Program.Command("eupdate", "done."));
                // An unknown command still gets its marker, and the console keeps reading.
                Assert.Contains("! unknown command !", Program.Command("hello", "! unknown command !"));

                // WorkerProcessID gives 0 when worker "1" is not running.
                int Worker = Program.WorkerProcessID("1");
                Assert.NotEqual(0, Worker);
                Assert.Contains(Program.Command("prestart", "done."), L => L.Contains("processor has started"));
                int Restarted = Program.WorkerProcessID("1");
                Assert.NotEqual(0, Restarted);
                // prestart, and after it pupdate, must each replace worker "1" with a new process.
                Assert.NotEqual(Worker, Restarted);
                Assert.Contains(Program.Command("pupdate", "done."), L => L.Contains("processor is updated"));
                Assert.NotEqual(Restarted, Program.WorkerProcessID("1"));
                // the restarted workers still answer
                Assert.Contains(Program.Command("dreform", "done."), L => L.Contains("domains are reformed"));
                Assert.Contains("done.", Program.Command("update", "done."));

                Program.Program.StandardInput.WriteLine("exit");
                // exit must end the program on its own within 60 s, with code 0, and worker "1"
                // must be gone too.
                Assert.True(Program.Program.WaitForExit(60000));
                Assert.Equal(0, Program.Program.ExitCode);
                Assert.Equal(0, Program.WorkerProcessID("1"));
                // the day log on disk, as the next start reads it for the managers' command 11
                Assert.Contains("<ObjectID>" + PatientID + "</ObjectID>", System.IO.File.ReadAllText(Program.Folder + "/DATA/Devices/" + DeviceID + "/" + MeasurementDevices.TMeasurementDevice.LogFolderName + "/" +
                    DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log"));
            }
        }
    }
}

namespace ElviTro.Tests {
    /// <summary>
    /// This class is in this collection so that it runs serially with the console test.
    /// </summary>
    [Collection("ElviTro console")]
    public class SiteAdminScreensTests {
        [Fact]
        public void Screens_OpenUnderXvfb_TheCheckBoxSavesTheSetting_ThePanelReturnsTheText_TheLogShowsTheAdmin() {
            // the built layout with the shipped settings, the screen's server on a port of the test
            string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elvitro-screens-" + Guid.NewGuid().ToString("N"));
            try {
                TElviTroProcess.Copy(TMariaDB.RepoFolder + "/bin", Folder + "/bin");
                System.IO.Directory.CreateDirectory(Folder + "/CFG");
                foreach (string F in System.IO.Directory.GetFiles(TMariaDB.RepoFolder + "/CFG", "*.ini")) System.IO.File.Copy(F, Folder + "/CFG/" + System.IO.Path.GetFileName(F));
                // A free port replaces the shipped one, so the screen's server cannot collide with
                // a port already in use.
                new Utils.IniFile(Folder + "/CFG/SiteAdminServer.ini").IniWriteValue("START", "ListeningPort", TMariaDB.FreePort().ToString());
                // xvfb-run -a picks a free display. The quoted argument is the text the panel is
                // expected to return, as the "typed:" check shows.
                var P = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xvfb-run", "-a mono " + Folder + "/bin/SiteAdminScreens.exe \"Petrov P.P.\"") {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // Standard error is drained asynchronously while standard output is read to its
                // end. A pipe left unread can block the child once it fills.
                P.ErrorDataReceived += (s, e) => { };
                P.BeginErrorReadLine();
                string Output = P.StandardOutput.ReadToEnd();
                Assert.True(P.WaitForExit(60000));
                Assert.Contains("checked: False, ServerIsActive=0", Output);
                Assert.Contains("checked: True, ServerIsActive=1", Output);
                Assert.Contains("accepted: True, typed: Petrov P.P.", Output);
                // Any port after the loopback address is accepted.
                Assert.Matches("log: 127\\.0\\.0\\.1:[0-9]+ is logged out", Output);
            } finally {
                // Clean-up errors are swallowed so they never hide the test's own result.
                try { System.IO.Directory.Delete(Folder, true); } catch (Exception) { }
            }
        }
    }
}
