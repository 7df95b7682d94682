using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using EvroVio;
using MeasurementDevices;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// All tests here share the one running program of the ElviTro collection. Each test registers
    /// its own experts and devices under its own domain names.
    /// </summary>
    [Collection("ElviTro")]
    public class ExpertsServerTests {
        private readonly TElviTroHost Host;

        public ExpertsServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        [Fact]
        public void Expert_LogIn_RefusesUnknownAndWrongPassword_AndGetsTheSettings() {
            string ExpertID = TExpertClient.Register(Host, "Ivanov", "epass", "RU.LOGIN");
            // An unknown expert ID is refused with -3 and a wrong password with -4.
            using (var E = new TExpertClient(Host.ExpertsPort, "NO-SUCH-EXPERT", "Ivanov", "epass")) Assert.Equal(-3, E.LoginCode);
            using (var E = new TExpertClient(Host.ExpertsPort, ExpertID, "Ivanov", "wrong")) Assert.Equal(-4, E.LoginCode);
            using (var First = new TExpertClient(Host.ExpertsPort, ExpertID, "Ivanov", "epass"))
            using (var E = new TExpertClient(Host.ExpertsPort, ExpertID, "Ivanov", "epass")) {
                // the second log-in takes over: the first session is told to end (8)
                Assert.Equal(8, First.ReadCommand());
                Assert.Equal(1, E.SessionCode);
                Assert.Contains("<DBName>" + TMariaDB.DBName + "</DBName>", E.DatabaseInfo);
                Assert.Equal(Host.ItemsDataPort, E.ItemsDataPort);
                // The log-in reply can arrive before the dispatcher records the session, so the
                // test waits up to 50 × 100 ms = 5 s.
                for (int i = 0; i < 50 && Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID).Session == null; i++) Thread.Sleep(100);
                Assert.Equal(ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online, Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID).Status);
            }
        }

        // the HTTP server's answer to an item's GET
        private string Http(string Url, string User, string Password, out HttpStatusCode Code) {
            var R = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + Host.HTTPPort + Url);
            R.Accept = "1";
            // The Basic header is set by hand so that it goes with the first request instead of
            // waiting for a 401 challenge.
            R.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            System.Net.HttpWebResponse Response;
            try { Response = (System.Net.HttpWebResponse)R.GetResponse(); }
            catch (System.Net.WebException E) when (E.Response != null) { Response = (System.Net.HttpWebResponse)E.Response; }
            using (Response) {
                Code = Response.StatusCode;
                return new System.IO.StreamReader(Response.GetResponseStream()).ReadToEnd();
            }
        }

        [Fact]
        public void Dispatcher_ShowsTheProcess_RedirectsItToAnotherExpert_AndTheDeviceCancelsIt() {
            string First = TExpertClient.Register(Host, "First", "fpass", "RU.DISP"), Second = TExpertClient.Register(Host, "Second", "spass", "RU.DISP");
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.DISP.Clinic", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            int PatientID = Convert.ToInt32(Host.Program.DevicesServer.ESNServer.CreatePatient("<ROOT><Name>Redirected Roman</Name><Domains>RU.DISP.Clinic</Domains></ROOT>", ref flCancel));
            using (var A = new TExpertClient(Host.ExpertsPort, First, "First", "fpass")) {
                // The upload runs on its own task because the device's connection waits for the
                // conclusion, and this thread has to drive the expert side.
                var Upload = Task.Run(() => {
                    using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Device", "dpass")) {
                        C.WriteInt(1);
                        C.WriteBlock(DevicesServerTests.MeasurementZip(PatientID, "20261210235000000", 300));
                        C.ReadInt();
                        C.ReadResult(out string Messages);
                        string Final = C.ReadResult(out Messages);
                        return Messages;
                    }
                });
                // Command 6 announces a process and carries its ID, the device ID, the patient ID,
                // the measurement ID, the process type and one more int.
                Assert.Equal(6, A.ReadCommand());
                int ProcessID = A.ReadInt();
                A.ReadText(Encoding.ASCII); A.ReadInt();
                int MeasurementID = A.ReadInt();
                A.ReadInt(); A.ReadInt();
                A.WriteInt(19); A.WriteInt(ProcessID);
                // The device's own credentials can ask for the status, and the process is shown
                // under the first expert.
                Assert.Contains("<Expert><ID>" + First + "</ID>", Http("/CGM/Processing/Status/" + MeasurementID, DeviceID, "dpass", out HttpStatusCode Code));
                // the expert board of the items-data server (24): the first expert holds one process
                using (var Board = new TItemsDataRawClient(Host.ItemsDataPort, false, DeviceID, "Device", "dpass")) {
                    Board.WriteInt(24);
                    // Queue starts at -1, so an expert missing from the board fails the check
                    // below instead of passing.
                    int Count = Board.ReadInt(), Queue = -1;
                    // Each record holds an ID, a name, three ints, 16 raw bytes, the process
                    // count, two ints and a text. Every record is read in full because nothing
                    // marks where the next one starts.
                    for (int i = 0; i < Count; i++) {
                        string ID = Board.ReadText(Encoding.ASCII); Board.ReadText(TDeviceClient.Win);
                        Board.ReadInt(); Board.ReadInt(); Board.ReadInt(); Board.Read(16);
                        int Processes = Board.ReadInt(); Board.ReadInt(); Board.ReadInt(); Board.ReadText(TDeviceClient.Win);
                        if (ID == First) Queue = Processes;
                    }
                    Assert.Equal(1, Queue);
                    // 20 and 35: the board with each expert's queue; 37: with the standby flag
                    foreach (int Command in new[] { 20, 35, 37 }) {
                        Board.WriteInt(Command);
                        Count = Board.ReadInt();
                        int Found = 0;
                        for (int i = 0; i < Count; i++) {
                            string ID = Board.ReadText(Encoding.ASCII); Board.ReadText(TDeviceClient.Win);
                            // Command 37 puts one more int after the first three and sends no
                            // process records.
                            Board.ReadInt(); Board.ReadInt(); Board.ReadInt(); if (Command == 37) Board.ReadInt(); Board.Read(16);
                            int Processes = Board.ReadInt(); Board.ReadInt(); Board.ReadInt(); Board.ReadText(TDeviceClient.Win);
                            if (Command == 37) continue;
                            // Each process record holds an int, 8 bytes, five texts, an int and a
                            // text. For 35 an extra int follows. Then come the measurement ID and
                            // two ints, then 4 bytes for 35 or 3 otherwise, and a final int.
                            for (int j = 0; j < Processes; j++) {
                                Board.ReadInt(); Board.Read(8);
                                for (int k = 0; k < 5; k++) Board.ReadText(TDeviceClient.Win);
                                Board.ReadInt(); Board.ReadText(TDeviceClient.Win);
                                if (Command == 35) Board.ReadInt();
                                int Measurement = Board.ReadInt();
                                Board.ReadInt(); Board.ReadInt(); Board.Read(Command == 35 ? 4 : 3); Board.ReadInt();
                                if (ID == First && Measurement == MeasurementID) Found++;
                            }
                        }
                        // Exactly one record of the first expert must carry the measurement.
                        if (Command != 37) Assert.Equal(1, Found);
                    }
                }
                using (var B = new TExpertClient(Host.ExpertsPort, Second, "Second", "spass")) {
                    // the first expert hands the process to the second
                    Http("/Expert/" + First + "/Queue/Process/Redirect?Process=" + ProcessID + "&DestinationExpert=" + Second, First, "fpass", out Code);
                    Assert.Equal(HttpStatusCode.OK, Code);
                    // Command 18 with its process ID tells the first expert the process is gone.
                    // The second expert gets the same measurement as a new process with its own
                    // ID.
                    Assert.Equal(18, A.ReadCommand());
                    Assert.Equal(ProcessID, A.ReadInt());
                    Assert.Equal(6, B.ReadCommand());
                    int SecondProcessID = B.ReadInt(); B.ReadText(Encoding.ASCII); B.ReadInt();
                    Assert.Equal(MeasurementID, B.ReadInt());
                    B.ReadInt(); B.ReadInt();
                    // and the second hands it back through the items-data server (39)
                    using (var Workstation = new TItemsDataRawClient(Host.ItemsDataPort, false, Second, "Second", "spass")) {
                        // Command 39 takes the holding expert, that expert's process ID and the
                        // receiving expert, and a positive answer means the transfer was taken.
                        Workstation.WriteInt(39); Workstation.WriteText(Second, Encoding.ASCII); Workstation.WriteInt(SecondProcessID); Workstation.WriteText(First, Encoding.ASCII);
                        Assert.True(Workstation.ReadInt() > 0);
                    }
                    Assert.Equal(18, B.ReadCommand());
                    Assert.Equal(SecondProcessID, B.ReadInt());
                    Assert.Equal(6, A.ReadCommand());
                    A.ReadInt(); A.ReadText(Encoding.ASCII); A.ReadInt();
                    Assert.Equal(MeasurementID, A.ReadInt());
                    // the device gives up its measurement
                    Http("/CGM/Processing/Cancel/" + MeasurementID, DeviceID, "dpass", out Code);
                    // Only a server error fails this step, and any other status for the cancel is
                    // accepted.
                    Assert.NotEqual(HttpStatusCode.InternalServerError, Code);
                }
            }
        }

        [Fact]
        public void Experts_SendTextAndVoiceMessages_AndSetTheirWorkMode() {
            string First = TExpertClient.Register(Host, "Writer", "wpass", "RU.MSG"), Second = TExpertClient.Register(Host, "Reader", "rpass", "RU.MSG");
            using (var A = new TExpertClient(Host.ExpertsPort, First, "Writer", "wpass"))
            using (var B = new TExpertClient(Host.ExpertsPort, Second, "Reader", "rpass")) {
                // The receiver's ID and the payload are both encrypted with the sender's password.
                byte[] To = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(Second), "wpass");
                byte[] Text = SocketConnection.TConnection.EncryptDataV1(TDeviceClient.Win.GetBytes("Посмотрите ЭКГ"), "wpass");
                A.WriteInt(11); A.WriteInt(To.Length); A.Write(To); A.WriteInt(Text.Length); A.Write(Text);
                Assert.Equal(12, B.ReadCommand());
                Assert.Equal(First, B.ReadText(Encoding.ASCII));
                // A text message (12) reaches the receiver as the sender's ID followed by plain
                // text.
                Assert.Equal("Посмотрите ЭКГ", B.ReadText(TDeviceClient.Win));
                byte[] Voice = SocketConnection.TConnection.EncryptDataV1(new byte[] { 1, 2, 3, 4 }, "wpass");
                To = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(Second), "wpass");
                A.WriteInt(13); A.WriteInt(To.Length); A.Write(To); A.WriteInt(Voice.Length); A.Write(Voice);
                Assert.Equal(14, B.ReadCommand());
                Assert.Equal(First, B.ReadText(Encoding.ASCII));
                int Length = B.ReadInt();
                // A voice message (14) arrives as a length and then data encrypted with the
                // receiver's password, not the sender's.
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, SocketConnection.TConnection.DecryptDataV1(B.Read(Length), "rpass"));

                // Command 16 has no reply, so the mode is polled on the dispatcher's item for up
                // to 5 s.
                A.WriteInt(16); A.WriteInt((int)ExpertsServer.TExpertWorkMode.WorkNoBillingTransactions);
                var Item = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(First);
                for (int i = 0; i < 50 && Item.WorkMode != ExpertsServer.TExpertWorkMode.WorkNoBillingTransactions; i++) Thread.Sleep(100);
                Assert.Equal(ExpertsServer.TExpertWorkMode.WorkNoBillingTransactions, Item.WorkMode);
            }
        }

        // each policy's choice for a device of XA.City.Clinic between an expert of XA.City and one of XB
        [Fact]
        public void Dispatcher_Policies_ChooseAnExpertOfTheDevicesZone_WithinTheQueueLimit() {
            string Near = TExpertClient.Register(Host, "Near", "npass", "XA.City"), Far = TExpertClient.Register(Host, "Far", "fpass", "XB");
            var Device = Host.Program.DevicesServer.Devices.Devices_GetItem(TDeviceClient.Register(Host, "Device", "dpass", "XA.City.Clinic", TMeasurementDeviceRole.Ambulance));
            var Dispatcher = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher;
            // Each dispatch takes its own measurement ID: 900001, then 900002, and so on.
            int MeasurementID = 900000;
            // The literal 0 passed for option and priority is each enum's zero value. The result
            // is the chosen expert's ID, or null when no expert is chosen.
            Func<ExpertsServer.TDispatchExpertPolicy, ExpertsServer.TDispatchExpertOption, ExpertsServer.TMeasurementProcessPriority, string> Dispatch = (Policy, Option, Priority) =>
                Dispatcher.DispatchExpert(Policy, Option, Device, 1, ++MeasurementID, TMeasurementType.Standard, null, ExpertsServer.TMeasurementProcessType.Diagnose, Priority, out var Process)?.ExpertID;
            Action Clear = () => {
                foreach (string ID in new[] { Near, Far })
                    foreach (var P in Dispatcher.Experts_GetItem(ID).ProcessQueue.Clone()) Dispatcher.Experts_GetItem(ID).RemoveProcess(P);
            };
            using (new TExpertClient(Host.ExpertsPort, Near, "Near", "npass"))
            using (new TExpertClient(Host.ExpertsPort, Far, "Far", "fpass")) {
                // Dispatch is checked only after both sessions are reported Online.
                foreach (string ID in new[] { Near, Far })
                    for (int i = 0; i < 50 && Dispatcher.Experts_GetItem(ID).Status != ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online; i++) Thread.Sleep(100);
                try {
                    // FFEP: the online experts in turn, whatever their zone
                    Assert.NotEqual(Dispatch(ExpertsServer.TDispatchExpertPolicy.FFEP, 0, 0), Dispatch(ExpertsServer.TDispatchExpertPolicy.FFEP, 0, 0));
                    // Queues are emptied between checks so that earlier processes do not weigh on
                    // the next choice.
                    Clear();
                    // the zone's expert up the device's zone; at the local level only: Arkhangelsk still, the others no one
                    foreach (var Policy in new[] { ExpertsServer.TDispatchExpertPolicy.FFZEP, ExpertsServer.TDispatchExpertPolicy.ToAllSites, ExpertsServer.TDispatchExpertPolicy.Ekaterinburg, ExpertsServer.TDispatchExpertPolicy.Arkhangelsk, ExpertsServer.TDispatchExpertPolicy.Moscow }) {
                        Assert.Equal(Near, Dispatch(Policy, ExpertsServer.TDispatchExpertOption.None, 0));
                        Assert.Equal(Policy == ExpertsServer.TDispatchExpertPolicy.Arkhangelsk ? Near : null, Dispatch(Policy, ExpertsServer.TDispatchExpertOption.LocalLevelOnly, 0));
                        Clear();
                    }
                    // a full queue takes no more, but a CITO one
                    for (int i = 0; i < Host.Program.DevicesServer.ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength; i++) Assert.Equal(Near, Dispatch(ExpertsServer.TDispatchExpertPolicy.FFZEP, 0, 0));
                    // One more normal process is refused outright rather than handed to the expert
                    // of the other zone.
                    Assert.Null(Dispatch(ExpertsServer.TDispatchExpertPolicy.FFZEP, 0, ExpertsServer.TMeasurementProcessPriority.Normal));
                    // A critical process is still taken past the limit.
                    Assert.Equal(Near, Dispatch(ExpertsServer.TDispatchExpertPolicy.FFZEP, 0, ExpertsServer.TMeasurementProcessPriority.Critical));
                } finally {
                    // The host is shared, so the queues are emptied even after a failure.
                    Clear();
                }
            }
        }

        // Ekaterinburg: a CITO process climbs the device's zone up to its top level, but not with ExceptLevel0
        [Fact]
        public void Dispatcher_Ekaterinburg_CITOReachesTheTopLevel_UnlessExceptLevel0() {
            // The expert sits at the top level XE, two levels above the device's XE.City.Clinic.
            string Top = TExpertClient.Register(Host, "Top", "tpass", "XE");
            var Device = Host.Program.DevicesServer.Devices.Devices_GetItem(TDeviceClient.Register(Host, "Device", "dpass", "XE.City.Clinic", TMeasurementDeviceRole.Ambulance));
            var Dispatcher = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher;
            using (new TExpertClient(Host.ExpertsPort, Top, "Top", "tpass")) {
                for (int i = 0; i < 50 && Dispatcher.Experts_GetItem(Top).Status != ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online; i++) Thread.Sleep(100);
                try {
                    Assert.Null(Dispatcher.DispatchExpert(ExpertsServer.TDispatchExpertPolicy.Ekaterinburg, ExpertsServer.TDispatchExpertOption.ExceptLevel0, Device, 1, 940001, TMeasurementType.Standard, null, ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Critical, out var Process));
                    Assert.Equal(Top, Dispatcher.DispatchExpert(ExpertsServer.TDispatchExpertPolicy.Ekaterinburg, ExpertsServer.TDispatchExpertOption.None, Device, 1, 940001, TMeasurementType.Standard, null, ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Critical, out Process)?.ExpertID);
                } finally {
                    foreach (var P in Dispatcher.Experts_GetItem(Top).ProcessQueue.Clone()) Dispatcher.Experts_GetItem(Top).RemoveProcess(P);
                }
            }
        }

        // TExpertProcessMonitor: a CITO process idle past its time-out gets a copy with another expert
        [Fact]
        public void Dispatcher_RedispatchesAProcessIdlePastItsTimeout() {
            string[] IDs = { TExpertClient.Register(Host, "Slow", "spass", "XC"), TExpertClient.Register(Host, "Quick", "qpass", "XC") };
            var Device = Host.Program.DevicesServer.Devices.Devices_GetItem(TDeviceClient.Register(Host, "Device", "dpass", "XC.Clinic", TMeasurementDeviceRole.Ambulance));
            var Dispatcher = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher;
            var Configuration = Host.Program.DevicesServer.ExpertsServer.Configuration;
            int Timeout = Configuration.Dispatcher_CITOMeasurementTimeout;
            using (new TExpertClient(Host.ExpertsPort, IDs[0], "Slow", "spass"))
            using (new TExpertClient(Host.ExpertsPort, IDs[1], "Quick", "qpass")) {
                foreach (string ID in IDs)
                    for (int i = 0; i < 50 && Dispatcher.Experts_GetItem(ID).Status != ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online; i++) Thread.Sleep(100);
                try {
                    string First = Dispatcher.DispatchExpert(ExpertsServer.TDispatchExpertPolicy.FFZEP, 0, Device, 1, 910001, TMeasurementType.Standard, null, ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Critical, out var Process).ExpertID;
                    // This is whichever expert did not get the process.
                    var Other = Dispatcher.Experts_GetItem(First == IDs[0] ? IDs[1] : IDs[0]);
                    // A time-out of 1 lets the monitor re-dispatch within the 10 s poll below. The
                    // old value goes back in finally because the configuration is shared with
                    // other tests.
                    Configuration.Dispatcher_CITOMeasurementTimeout = 1;
                    for (int i = 0; i < 100 && !Other.ProcessIsExist(910001, ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Critical); i++) Thread.Sleep(100);
                    Assert.True(Other.ProcessIsExist(910001, ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Critical));
                } finally {
                    Configuration.Dispatcher_CITOMeasurementTimeout = Timeout;
                    foreach (string ID in IDs)
                        foreach (var P in Dispatcher.Experts_GetItem(ID).ProcessQueue.Clone()) Dispatcher.Experts_GetItem(ID).RemoveProcess(P);
                }
            }
        }

        [Fact]
        public void Expert_AsksAConsultation_AndTheConsultantConcludesIt() {
            string Asker = TExpertClient.Register(Host, "Asker", "apass", "RU.CONS"), Consultant = TExpertClient.Register(Host, "Consultant", "cpass", "RU.CONS");
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.CONS.Clinic", TMeasurementDeviceRole.Ambulance);
            using (var A = new TExpertClient(Host.ExpertsPort, Asker, "Asker", "apass"))
            using (var B = new TExpertClient(Host.ExpertsPort, Consultant, "Consultant", "cpass")) {
                byte[] Device = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(DeviceID), "apass");
                byte[] To = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(Consultant), "apass");
                // Command 9 takes the encrypted device ID, a value that comes back in the patient
                // slot, the measurement ID, the priority, and the encrypted consultant ID.
                A.WriteInt(9); A.WriteInt(Device.Length); A.Write(Device); A.WriteInt(5); A.WriteInt(920001); A.WriteInt((int)ExpertsServer.TMeasurementProcessPriority.Normal);
                A.WriteInt(To.Length); A.Write(To);
                Assert.Equal(6, B.ReadCommand());
                int ProcessID = B.ReadInt();
                Assert.Equal(DeviceID, B.ReadText(Encoding.ASCII));
                Assert.Equal(5, B.ReadInt()); Assert.Equal(920001, B.ReadInt());
                // The process type is the int after the measurement ID.
                Assert.Equal((int)ExpertsServer.TMeasurementProcessType.Consultancy, B.ReadInt()); B.ReadInt();
                B.WriteInt(19); B.WriteInt(ProcessID);
                // Command 7 ends the process with Succeeded and no further data.
                B.WriteInt(7); B.WriteInt(ProcessID); B.WriteInt((int)ExpertsServer.TMeasurementProcessResultCode.Succeeded); B.WriteInt(0);
                // the consultation has no order: the consultant's session goes on and its queue is empty
                byte[] Text = SocketConnection.TConnection.EncryptDataV1(TDeviceClient.Win.GetBytes("Done"), "cpass");
                To = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(Asker), "cpass");
                B.WriteInt(11); B.WriteInt(To.Length); B.Write(To); B.WriteInt(Text.Length); B.Write(Text);
                Assert.Equal(12, A.ReadCommand());
                Assert.Equal(Consultant, A.ReadText(Encoding.ASCII));
                Assert.Equal(0, Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(Consultant).ProcessQueue.Count);
            }
        }

        // 22, 24, 25 set the process's next portion and command; 26's data requests are counted for the device (35)
        [Fact]
        public void Expert_StreamingControls_ReachTheProcess_AndTheDevice() {
            string ExpertID = TExpertClient.Register(Host, "Streamer", "epass", "RU.STREAM");
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.STREAM.Clinic", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            int PatientID = Convert.ToInt32(Host.Program.DevicesServer.ESNServer.CreatePatient("<ROOT><Name>Streamed Stepan</Name><Domains>RU.STREAM.Clinic</Domains></ROOT>", ref flCancel));
            using (var Expert = new TExpertClient(Host.ExpertsPort, ExpertID, "Streamer", "epass")) {
                var Upload = Task.Run(() => {
                    using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Device", "dpass")) {
                        C.WriteInt(1);
                        C.WriteBlock(DevicesServerTests.MeasurementZip(PatientID, "20261210180000000", 300));
                        C.ReadInt();
                        C.ReadResult(out string Messages);
                        return C.ReadResult(out Messages);
                    }
                });
                Assert.Equal(6, Expert.ReadCommand());
                int ProcessID = Expert.ReadInt();
                Expert.ReadText(Encoding.ASCII); Expert.ReadInt();
                int MeasurementID = Expert.ReadInt();
                Expert.ReadInt(); Expert.ReadInt();
                Expert.WriteInt(19); Expert.WriteInt(ProcessID);
                Expert.WriteInt(15); Expert.WriteInt(ProcessID);
                byte[] Thresholds = Encoding.UTF8.GetBytes("<HR>120</HR>");
                // Command 22 sets the next portion's interval, 24 sends the thresholds as
                // length-prefixed UTF-8, and 25 sets the command. Command 26 is sent twice to
                // bring the counter to 2.
                Expert.WriteInt(22); Expert.WriteInt(ProcessID); Expert.WriteInt(7);
                Expert.WriteInt(24); Expert.WriteInt(ProcessID); Expert.WriteInt(Thresholds.Length); Expert.Write(Thresholds);
                Expert.WriteInt(25); Expert.WriteInt(ProcessID); Expert.WriteInt(3);
                Expert.WriteInt(26); Expert.WriteInt(ProcessID); Expert.WriteInt(0);
                Expert.WriteInt(26); Expert.WriteInt(ProcessID); Expert.WriteInt(0);
                var Dispatcher = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher;
                // The process is looked up on the dispatcher so the test can check the values it
                // received.
                Dispatcher.MeasurementIsBeingProcessed(MeasurementID, null, ExpertsServer.TMeasurementProcessType.Diagnose, 0, out var Item, out var Process);
                // None of these commands has a reply, so the test waits on the last ones sent, the
                // two 26s.
                for (int i = 0; i < 50 && Process.RequestDataCounter < 2; i++) Thread.Sleep(100);
                Assert.Equal(7, Process.NextPortionInterval);
                Assert.Equal("<HR>120</HR>", Process.NextPortionThresholds);
                Assert.Equal(3, Process.Command);
                string Viewer = TDeviceClient.Register(Host, "Viewer", "vpass", "RU.STREAM.Clinic", TMeasurementDeviceRole.Ambulance);
                using (var C = new TDeviceClient(Host.DevicesPort, false, Viewer, "Viewer", "vpass")) {
                    C.WriteInt(35); C.WriteInt(MeasurementID);
                    // Another device of the same clinic reads the counter through 35 and sees the
                    // two requests.
                    Assert.Equal(2, C.ReadInt());
                }
                // Ending the process lets the upload receive its result and finish.
                Expert.WriteInt(7); Expert.WriteInt(ProcessID); Expert.WriteInt((int)ExpertsServer.TMeasurementProcessResultCode.Succeeded); Expert.WriteInt(0);
                Assert.True(Upload.Wait(60000));
            }
        }

        // 32: a live stream to a named expert; the expert's details reach the device with the worker's measurement ID
        [Fact]
        public void Device_StreamsToANamedExpert_AndGetsTheMeasurementID() {
            string ExpertID = TExpertClient.Register(Host, "Live", "epass", "RU.LIVE");
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.LIVE.Clinic", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            int PatientID = Convert.ToInt32(Host.Program.DevicesServer.ESNServer.CreatePatient("<ROOT><Name>Live Lev</Name><Domains>RU.LIVE.Clinic</Domains></ROOT>", ref flCancel));
            using (var Expert = new TExpertClient(Host.ExpertsPort, ExpertID, "Live", "epass"))
            using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Device", "dpass")) {
                // Command 32 takes the type, the expert's ID as a block, 0, 10, 0, the patient ID,
                // the start time as an OLE date in 8 bytes, and 0.
                C.WriteInt(32); C.WriteInt((int)TMeasurementType.Standard); C.WriteBlock(Encoding.ASCII.GetBytes(ExpertID));
                C.WriteInt(0); C.WriteInt(10); C.WriteInt(0); C.WriteInt(PatientID);
                C.Write(BitConverter.GetBytes(new DateTime(2026, 12, 10, 22, 0, 0).ToOADate())); C.WriteInt(0);
                Assert.Equal(6, Expert.ReadCommand());
                Expert.ReadInt(); Expert.ReadText(Encoding.ASCII); Expert.ReadInt();
                int MeasurementID = Expert.ReadInt();
                // The device gets 4 and then a length-prefixed block whose XML names the same
                // measurement ID the expert was sent.
                Assert.Equal(4, C.ReadInt());
                Assert.Contains("<Measurement><ID>" + MeasurementID + "</ID></Measurement>", Encoding.UTF8.GetString(C.ReadBlock(C.ReadInt())));
                Assert.Equal(0, C.ReadInt());
                C.Write(new byte[2]);
            }
        }

        [Fact]
        public void Expert_GetsItsUnfinishedProcessAgain_AtTheNextLogIn() {
            string ExpertID = TExpertClient.Register(Host, "Returning", "epass", "XD");
            var Device = Host.Program.DevicesServer.Devices.Devices_GetItem(TDeviceClient.Register(Host, "Device", "dpass", "XD.Clinic", TMeasurementDeviceRole.Ambulance));
            var Item = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID);
            try {
                // The process is dispatched only in the first session. The second log-in must
                // receive it again because it never ended.
                foreach (int Session in new[] { 1, 2 })
                    using (var E = new TExpertClient(Host.ExpertsPort, ExpertID, "Returning", "epass")) {
                        if (Session == 1) {
                            for (int i = 0; i < 50 && Item.Status != ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online; i++) Thread.Sleep(100);
                            Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.DispatchExpert(ExpertsServer.TDispatchExpertPolicy.FFZEP, 0, Device, 1, 930001, TMeasurementType.Standard, null, ExpertsServer.TMeasurementProcessType.Diagnose, 0, out var Process);
                        }
                        Assert.Equal(6, E.ReadCommand());
                        E.ReadInt(); E.ReadText(Encoding.ASCII); E.ReadInt();
                        Assert.Equal(930001, E.ReadInt());
                    }
            } finally {
                // The process is removed in finally so that a failed run leaves nothing for later
                // dispatches.
                foreach (var P in Item.ProcessQueue.Clone()) Item.RemoveProcess(P);
            }
        }

        // the day file under DATA/Experts/<ID>/LOG; days past Expert_LogFileLifeTime go to Expert_ArchiveFolder, or away without one
        [Fact]
        public void ExpertLog_WritesTheDaysEvents_AndArchivesOldDays() {
            string ExpertID = TExpertClient.Register(Host, "Logged", "epass", "RU.LOG");
            using (var E = new TExpertClient(Host.ExpertsPort, ExpertID, "Logged", "epass")) Assert.Equal(1, E.SessionCode);
            string Folder = TElviTro.ExpertsFolder + "/" + ExpertID + "/LOG", Day = DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log";
            string Log = "";
            // the session writes the file as it ends: read it once it is written
            for (int i = 0; i < 50 && !Log.Contains("<Address>"); i++) {
                try { Log = System.IO.File.ReadAllText(Folder + "/" + Day); } catch (System.IO.IOException) { }
                Thread.Sleep(100);
            }
            Assert.Contains("<Address>", Log);
            var Configuration = Host.Program.DevicesServer.ExpertsServer.Configuration;
            string Archive = TElviTro.ExpertsFolder + "/../LogArchive";
            try {
                // The first pass archives the old file and the second pass, with an empty folder
                // name, deletes it. Today's file stays both times.
                foreach (string ArchiveFolder in new[] { Archive, "" }) {
                    Configuration.Expert_ArchiveFolder = ArchiveFolder;
                    System.IO.File.WriteAllText(Folder + "/1_1_2020.log", "<ROOT/>");
                    // Both the name and the write time place the file in 2020, so it counts as
                    // old.
                    System.IO.File.SetLastWriteTime(Folder + "/1_1_2020.log", new DateTime(2020, 1, 1));
                    Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID).Log.ArchiveOldLogFiles();
                    Assert.False(System.IO.File.Exists(Folder + "/1_1_2020.log"));
                    Assert.True(System.IO.File.Exists(Folder + "/" + Day));
                }
                // The copy archived by the first pass survives the second pass.
                Assert.True(System.IO.File.Exists(Archive + "/" + ExpertID + "/1_1_2020.log"));
            } finally {
                // The folder is left empty for the other tests.
                Configuration.Expert_ArchiveFolder = "";
            }
        }

        [Fact]
        public void Expert_Inactive_IsRefused() {
            string ExpertID = TExpertClient.Register(Host, "Sleeping", "epass", "RU");
            string File = TElviTro.ExpertsFolder + "/" + ExpertID + "/DATA.xml";
            // State -1 is added to the expert's DATA.xml and UpdateExperts rereads it, so the next
            // log-in gets -9.
            System.IO.File.WriteAllText(File, System.IO.File.ReadAllText(File).Replace("</ROOT>", "<State>-1</State></ROOT>"));
            Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.UpdateExperts();
            using (var E = new TExpertClient(Host.ExpertsPort, ExpertID, "Sleeping", "epass")) Assert.Equal(-9, E.LoginCode);
        }

        [Fact]
        public void Expert_RedirectsADevicesMeasurement_AndTheDeviceGetsTheOthersConclusion() {
            string ExpertID = TExpertClient.Register(Host, "Petrov", "epass", "RU.EXP");
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.EXP.Clinic", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            int PatientID = Convert.ToInt32(Host.Program.DevicesServer.ESNServer.CreatePatient("<ROOT><Name>Frolov Fedor</Name><Domains>RU.EXP.Clinic</Domains></ROOT>", ref flCancel));
            using (var Expert = new TExpertClient(Host.ExpertsPort, ExpertID, "Petrov", "epass")) {
                Assert.Equal(1, Expert.SessionCode);
                var Upload = Task.Run(() => {
                    using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Device", "dpass")) {
                        C.WriteInt(1);
                        C.WriteBlock(DevicesServerTests.MeasurementZip(PatientID, "20261210170000000", 1000));
                        // The device's first reply is 0, and the final result comes only after the
                        // expert's conclusion.
                        Assert.Equal(0, C.ReadInt());
                        C.ReadResult(out string Messages);
                        string Final = C.ReadResult(out Messages);
                        return Final + "\n" + Messages;
                    }
                });
                Assert.Equal(6, Expert.ReadCommand());
                int ProcessID = Expert.ReadInt();
                Assert.Equal(DeviceID, Expert.ReadText(Encoding.ASCII));
                Assert.Equal(PatientID, Expert.ReadInt());
                int MeasurementID = Expert.ReadInt();
                Expert.ReadInt(); Expert.ReadInt();
                Expert.WriteInt(19); Expert.WriteInt(ProcessID);
                // 7 with Redirected and the other expert's ID: the other gets the process, the sender's session goes on without it
                string OtherID = TExpertClient.Register(Host, "Sidorov", "opass", "RU.EXP");
                using (var Other = new TExpertClient(Host.ExpertsPort, OtherID, "Sidorov", "opass")) {
                    byte[] To = SocketConnection.TConnection.EncryptDataV1(Encoding.ASCII.GetBytes(OtherID), "epass");
                    // Command 7 with Redirected carries the other expert's ID, encrypted with the
                    // sender's password.
                    Expert.WriteInt(7); Expert.WriteInt(ProcessID); Expert.WriteInt((int)ExpertsServer.TMeasurementProcessResultCode.Redirected); Expert.WriteInt(To.Length); Expert.Write(To);
                    Assert.Equal(6, Other.ReadCommand());
                    int OtherProcessID = Other.ReadInt();
                    Assert.Equal(DeviceID, Other.ReadText(Encoding.ASCII));
                    Other.ReadInt();
                    Assert.Equal(MeasurementID, Other.ReadInt());
                    Other.ReadInt(); Other.ReadInt();
                    Other.WriteInt(19); Other.WriteInt(OtherProcessID);
                    Other.WriteInt(15); Other.WriteInt(OtherProcessID);
                    // The diagnosis is written before the other expert ends the process, so the
                    // device's final result carries it.
                    Host.Program.DevicesServer.ESNServer.SetMeasurementDiagnosys1(MeasurementID, "Sinus rhythm, norm", "Sidorov", "sign", OtherID, ref flCancel);
                    Other.WriteInt(7); Other.WriteInt(OtherProcessID); Other.WriteInt((int)ExpertsServer.TMeasurementProcessResultCode.Succeeded); Other.WriteInt(0);
                    Assert.True(Upload.Wait(60000));
                    Assert.Contains("Sinus rhythm, norm", Upload.Result);
                    var Sender = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID);
                    // The sender ends with an empty queue and stays Online.
                    Assert.Empty(Sender.ProcessQueue);
                    Assert.Equal(ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online, Sender.Status);
                }
                // the order of the device is kept and committed
                Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.GetDeviceExpertOrders(DeviceID, out TDeviceExpertOrder[] Orders);
                Assert.NotEmpty(Orders);
            }
        }
    }
}
