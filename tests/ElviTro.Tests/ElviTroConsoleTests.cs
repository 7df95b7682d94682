using System;
using Xunit;

namespace ElviTro.Tests {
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
            using (var Program = new TElviTroProcess(DB.Port)) {
                Program.WaitFor("processor has started", 0);
                Assert.Contains("done.", Program.Command("dupdate", "done."));
                Assert.Contains("done.", Program.Command("eupdate", "done."));
                Assert.Contains("! unknown command !", Program.Command("hello", "! unknown command !"));

                int Worker = Program.WorkerProcessID("1");
                Assert.NotEqual(0, Worker);
                Assert.Contains(Program.Command("prestart", "done."), L => L.Contains("processor has started"));
                int Restarted = Program.WorkerProcessID("1");
                Assert.NotEqual(0, Restarted);
                Assert.NotEqual(Worker, Restarted);
                Assert.Contains(Program.Command("pupdate", "done."), L => L.Contains("processor is updated"));
                Assert.NotEqual(Restarted, Program.WorkerProcessID("1"));
                // the restarted workers still answer
                Assert.Contains(Program.Command("dreform", "done."), L => L.Contains("domains are reformed"));
                Assert.Contains("done.", Program.Command("update", "done."));

                Program.Program.StandardInput.WriteLine("exit");
                Assert.True(Program.Program.WaitForExit(60000));
                Assert.Equal(0, Program.Program.ExitCode);
                Assert.Equal(0, Program.WorkerProcessID("1"));
            }
        }
    }
}

namespace ElviTro.Tests {
    [Collection("ElviTro console")]
    public class SiteAdminScreensTests {
        [Fact]
        public void Screens_OpenUnderXvfb_TheCheckBoxSavesTheSettingAndThePanelReturnsTheText() {
            var P = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xvfb-run", "-a mono " + TMariaDB.RepoFolder + "/bin/SiteAdminScreens.exe \"Petrov P.P.\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            P.ErrorDataReceived += (s, e) => { };
            P.BeginErrorReadLine();
            string Output = P.StandardOutput.ReadToEnd();
            Assert.True(P.WaitForExit(60000));
            Assert.Contains("checked: False, ServerIsActive=0", Output);
            Assert.Contains("checked: True, ServerIsActive=1", Output);
            Assert.Contains("accepted: True, typed: Petrov P.P.", Output);
        }
    }
}
