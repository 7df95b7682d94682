/*
 * Tests the items-data server through its library client TItemsDataServerClient and through
 * TItemsDataRawClient, which speaks the wire protocol directly. In that protocol a command is an
 * int, and a block is an int length followed by bytes, usually scrambled with EncryptDataV1 under
 * the item's password. Replies carry no field names, so each test must read every field in the
 * server's order, or every later read goes out of step. Tests register their own items in separate
 * domains, build patients and measurements through the ESN server, send commands, and check the
 * replies and the stored results.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EvroVio;
using ItemsDataServer;
using MeasurementDevices;
using Xunit;

namespace ElviTro.Tests {
    // a client program on the items-data server (TCP or TLS), for the commands TItemsDataServerClient does not have
    public class TItemsDataRawClient : TLoopbackClient {
        /// <summary>
        /// Log-in order: read the server's opening int, send the item ID in ASCII, then send the
        /// name in Win scrambled with the password, which must be answered 1. Command 3 then opens
        /// the session, answered 1. Any other answer throws with the code in the message.
        /// </summary>
        public TItemsDataRawClient(int Port, bool flSecure, string ItemID, string Name, string pPassword) : base(Port, flSecure, pPassword) {
            ReadInt();
            Write(Encoding.ASCII.GetBytes(ItemID));
            Write(SocketConnection.TConnection.EncryptDataV1(TDeviceClient.Win.GetBytes(Name), Password));
            int Answer = ReadInt();
            if (Answer != 1) throw new Exception("log-in: " + Answer);
            WriteInt(3);
            if (ReadInt() != 1) throw new Exception("no session");
        }

        /// <summary>
        /// Sends bytes with no length prefix, as the 8-byte date values below need.
        /// </summary>
        public void WriteRaw(byte[] Data) { Stream.Write(Data, 0, Data.Length); }
        /// <summary>
        /// Each ID goes as a scrambled ASCII block, and a zero length ends the list.
        /// </summary>
        public void WriteIDs(params string[] IDs) {
            foreach (string ID in IDs) WriteText(ID, Encoding.ASCII);
            WriteInt(0);
        }
        /// <summary>
        /// A negative length is the server's error code and is thrown. flScrambled false reads
        /// blocks the server sends unscrambled, such as raw file contents.
        /// </summary>
        public byte[] ReadData(bool flScrambled = true) {
            int Length = ReadInt();
            if (Length < 0) throw new Exception("error " + Length);
            byte[] Data = Read(Length);
            return flScrambled ? SocketConnection.TConnection.DecryptDataV1(Data, Password) : Data;
        }
        public void Write(byte[] Data) { WriteInt(Data.Length); Stream.Write(Data, 0, Data.Length); }
        /// <summary>
        /// Encodes first, then scrambles, so the server unscrambles and then decodes with the same
        /// encoding.
        /// </summary>
        public void WriteText(string Text, Encoding E) { Write(SocketConnection.TConnection.EncryptDataV1(E.GetBytes(Text), Password)); }

        public string ReadText(Encoding E, bool flScrambled = true) {
            int Length = ReadInt();
            if (Length < 0) throw new Exception("error " + Length);
            byte[] Data = Read(Length);
            return E.GetString(flScrambled ? SocketConnection.TConnection.DecryptDataV1(Data, Password) : Data);
        }

        /// <summary>
        /// Sends command 4 if it can; a failure is ignored so the socket still gets closed.
        /// </summary>
        public override void Dispose() {
            try { WriteInt(4); } catch (Exception) { }
            Client.Close();
        }
    }

    /// <summary>
    /// Shares the one TElviTroHost with the other host-based tests and runs in turn with them.
    /// </summary>
    [Collection("ElviTro")]
    public class ItemsDataServerTests {
        private readonly TElviTroHost Host;

        public ItemsDataServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        // a patient of the device with one measurement taken in for the computer
        private int PatientWithMeasurement(string DeviceID, string Domains, string TimeID, out int MeasurementID) {
            bool flCancel = false;
            var ESN = Host.Program.DevicesServer.ESNServer;
            int PatientID = Convert.ToInt32(ESN.CreatePatient("<ROOT><Name>Smirnov Sergey</Name><Domains>" + Domains + "</Domains></ROOT>", ref flCancel));
            string Folder = ESNServerTests.DeviceMeasurement(DeviceID, PatientID, TimeID, 500);
            MeasurementID = ESN.ProcessMeasurementFolder(Folder, out bool flExpertProcessed, ref flCancel);
            // The built folder is deleted once processed; the server keeps its own copy in
            // storage.
            Directory.Delete(Folder, true);
            return PatientID;
        }

        [Fact]
        public void Client_LogsIn_ReadsItems_AndIsRefusedWhenUnknownOrWrong() {
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            // The library client logs in inside its constructor.
            var Client = new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, DeviceID, "Station", "spass");
            try {
                Client.Item_GetInfo(DeviceID, out string Name, out string Zone, out string Description, out string Phone);
                Assert.Equal("Station", Name.Trim());
                Assert.Equal("RU.MOW", Zone);
                // Answers come back in request order: the unknown item gets -5, and the known one
                // 1 with its zone.
                Client.Items_GetInfos(new[] { "NO-SUCH-ITEM", DeviceID }, out ItemsDataServerDefines.TItemInfo[] Infos);
                Assert.Equal(-5, Infos[0].ResultCode);
                Assert.Equal(1, Infos[1].ResultCode);
                Assert.Equal("RU.MOW", Infos[1].Zone);
            } finally {
                Client.Destroy();
            }
            // Log-in failures throw from the constructor with the code in the message: -3 for an
            // unknown item, -4 for a wrong password.
            var E = Assert.ThrowsAny<Exception>(() => new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, "NO-SUCH-ITEM", "Station", "spass"));
            Assert.Contains("-3", E.Message);
            E = Assert.ThrowsAny<Exception>(() => new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, DeviceID, "Station", "wrong"));
            Assert.Contains("-4", E.Message);
        }

        [Fact]
        public void Client_OverTLS_ReadsItsCard_DeviceList_Statistics_ProgramsAndServerInfo() {
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            File.WriteAllText(TElviTro.ProgramsFolder + "/Readme.txt", "program files");
            // The same protocol over TLS on the secure port.
            using (var C = new TItemsDataRawClient(Host.ItemsDataSecurePort, true, DeviceID, "Station", "spass")) {
                // 55 answers four texts, read in this order: name, zone, and two the test skips.
                C.WriteInt(55);
                Assert.Equal("Station", C.ReadText(TDeviceClient.Win));
                Assert.Equal("RU.MOW", C.ReadText(TDeviceClient.Win));
                C.ReadText(TDeviceClient.Win); C.ReadText(TDeviceClient.Win);
                // 43 answers a count, then five texts per item: ID, name and three skipped ones.
                C.WriteInt(43);
                int Count = C.ReadInt();
                bool flListed = false;
                for (int i = 0; i < Count; i++) {
                    string ID = C.ReadText(TDeviceClient.Win), Name = C.ReadText(TDeviceClient.Win);
                    C.ReadText(TDeviceClient.Win); C.ReadText(TDeviceClient.Win); C.ReadText(TDeviceClient.Win);
                    flListed |= ID == DeviceID && Name == "Station";
                }
                Assert.True(flListed);
                // 44 takes a request XML and answers a statistics XML.
                C.WriteInt(44); C.WriteText("<Request><Version>5</Version></Request>", TDeviceClient.Win);
                Assert.Contains("<PatientsCount>", C.ReadText(TDeviceClient.Win));
                // 51 answers the named file from the programs folder, unscrambled.
                C.WriteInt(51); C.WriteText("Readme.txt", TDeviceClient.Win);
                Assert.Equal("program files", C.ReadText(Encoding.ASCII, false));
                // 56 answers server information as unscrambled UTF-8 JSON.
                C.WriteInt(56);
                Assert.Contains("\"Name\": \"ElviTro\"", C.ReadText(Encoding.UTF8, false));
                int PatientID = PatientWithMeasurement(DeviceID, "RU.MOW", "20261210160000000", out int MeasurementID);
                // 52 runs the job named in Type; the answer, scrambled UTF-8, carries the patient
                // ID back.
                C.WriteInt(52); C.WriteText("<ROOT><Version>1</Version><Type>Patient.ID.Convert</Type><ID>" + PatientID + "</ID></ROOT>", Encoding.UTF8);
                Assert.Contains("<ID>" + PatientID + "</ID>", C.ReadText(Encoding.UTF8));
                // Command 99 is answered with -2 and no further data.
                C.WriteInt(99);
                Assert.Equal(-2, C.ReadInt());
            }
        }

        [Fact]
        public void ExpertWorkstation_SearchesPatients_ReadsDiagnosesNamesStatesSiteDataAndDomains_SetsStandby_SendsSMS() {
            var Win = TDeviceClient.Win;
            // The device sits in a subdomain of the expert's domain, so the expert can reach its
            // patients.
            string ExpertID = TExpertClient.Register(Host, "Workstation", "wpass", "RU.IDS");
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.IDS.Clinic", TMeasurementDeviceRole.Ambulance);
            int PatientID = PatientWithMeasurement(DeviceID, "RU.IDS.Clinic", "20261210220000000", out int MeasurementID);
            bool flCancel = false;
            Host.Program.DevicesServer.ESNServer.SetMeasurementDiagnosys1(MeasurementID, "Norma", "Workstation", "sign", ExpertID, ref flCancel);
            using (var C = new TItemsDataRawClient(Host.ItemsDataPort, false, ExpertID, "Workstation", "wpass")) {
                // 10 searches patients and answers their IDs separated by commas.
                C.WriteInt(10); C.WriteText("<ROOT><Name>Smirnov</Name></ROOT>", Win);
                Assert.Contains(PatientID.ToString(), C.ReadText(Encoding.UTF8).Split(','));
                // 31 takes a count (1) and then that many measurement IDs.
                C.WriteInt(31); C.WriteInt(1); C.WriteInt(MeasurementID);
                Assert.Equal("Norma", C.ReadText(Win));
                C.WriteInt(33); C.WriteInt(MeasurementID);
                Assert.Contains("Smirnov", C.ReadText(Win));
                // Each of 34, 36 and 38 is answered with bare ints only: -5, 1, then 1 and 1.
                C.WriteInt(34); C.WriteInt(MeasurementID);
                Assert.Equal(-5, C.ReadInt());
                C.WriteInt(36); C.WriteInt(1);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(38);
                Assert.Equal(1, C.ReadInt());
                Assert.Equal(1, C.ReadInt());
                // 26 sets an item's domains, and 28 reads them back.
                C.WriteInt(26); C.WriteText(DeviceID, Encoding.ASCII); C.WriteText("RU.IDS.Other", Win);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(28); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Equal("RU.IDS.Other", C.ReadText(Win));
                // The value set by 29 shows up as billing_flags in the site data that 30 returns.
                C.WriteInt(29); C.WriteText(DeviceID, Encoding.ASCII); C.WriteInt(1);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(30); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Contains("<billing_flags>1</billing_flags>", C.ReadText(Win));
                C.WriteInt(25); C.WriteText("<ROOT><GUID>" + DeviceID + "</GUID></ROOT>", Win);
                Assert.Contains("<guid>" + DeviceID + "</guid>", C.ReadText(Win));
                // 41 takes a phone number and a text and answers 1 at once. The message reaches
                // the gateway later, hence the polling at the end.
                C.WriteInt(41); C.WriteText("+79990009999", Encoding.ASCII); C.WriteText("Call the clinic", Win);
                Assert.Equal(1, C.ReadInt());
            }
            // the device's domains do not hold the expert's: the expert keeps its own
            using (var C = new TItemsDataRawClient(Host.ItemsDataPort, false, DeviceID, "Station", "spass")) {
                // The device cannot set the expert's domains (-1), and the expert's stay "RU.IDS".
                C.WriteInt(26); C.WriteText(ExpertID, Encoding.ASCII); C.WriteText("RU.IDS.Other", Win);
                Assert.Equal(-1, C.ReadInt());
                C.WriteInt(28); C.WriteText(ExpertID, Encoding.ASCII);
                Assert.Equal("RU.IDS", C.ReadText(Win));
            }
            // Polls up to 50 × 200 ms = 10 s and returns as soon as the gateway lists the message.
            for (int i = 0; i < 50; i++) {
                using (var Client = new System.Net.WebClient())
                    if (Client.DownloadString("http://127.0.0.1:" + Host.MISPort + "/SMS/sent").Contains("Call the clinic")) return;
                System.Threading.Thread.Sleep(200);
            }
            Assert.True(false, "the SMS did not reach the gateway");
        }

        [Fact]
        public void Client_ReadsTheExpertStatusBoard_ExpertLogs_AndProgramPackages_AndSendsAConclusion() {
            string ExpertID = TExpertClient.Register(Host, "Board", "bpass", "RU.BOARD");
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.BOARD.Clinic", TMeasurementDeviceRole.Ambulance);
            int PatientID = PatientWithMeasurement(DeviceID, "RU.BOARD.Clinic", "20261210230000000", out int MeasurementID);
            // The expert stays connected only inside this block, which is when the board must show
            // it Online.
            using (var Expert = new TExpertClient(Host.ExpertsPort, ExpertID, "Board", "bpass")) {
                Assert.Equal(1, Expert.SessionCode);
                var Client = new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, DeviceID, "Station", "spass");
                try {
                    // Both the full board and the single-expert query report Online.
                    Client.Experts_GetStatusList(out ItemsDataServerDefines.TExpertStatus[] Board);
                    Assert.Contains(Board, E => E.ExpertID == ExpertID && E.Status == ItemsDataServerDefines.TMeasurementExpertStatus.Online);
                    Client.Expert_GetStatus(ExpertID, out ItemsDataServerDefines.TExpertStatus Status);
                    Assert.Equal(ItemsDataServerDefines.TMeasurementExpertStatus.Online, Status.Status);
                } finally {
                    Client.Destroy();
                }
            }
            // The test maps this file name to the Miocard12 package that command 45 asks for.
            File.WriteAllText(TElviTro.ProgramsFolder + "/Mitavik12.zip", "package");
            using (var C = new TItemsDataRawClient(Host.ItemsDataPort, false, ExpertID, "Board", "bpass")) {
                // 21 takes an ID and an OLE Automation date as 8 raw bytes and answers a UTF-8 XML
                // of log messages.
                C.WriteInt(21); C.WriteText(ExpertID, Encoding.ASCII); C.WriteRaw(BitConverter.GetBytes(DateTime.Now.ToOADate()));
                Assert.Contains("<MSG0>", C.ReadText(Encoding.UTF8));
                C.WriteInt(45); C.WriteInt((int)ItemsDataServerDefines.TProgramPackage.Miocard12);
                Assert.Equal("package", C.ReadText(Encoding.ASCII, false));
                // 15: the expert's conclusion
                C.WriteInt(15); C.WriteInt(MeasurementID);
                C.WriteText("<Report>Sinus rhythm</Report>", TDeviceClient.Win); C.WriteText("Conclusion", TDeviceClient.Win); C.WriteText("Standard", TDeviceClient.Win);
                Assert.Equal(1, C.ReadInt());
            }
            bool flCancel = false;
            // The report text sent with 15 is what the ESN server now holds as the diagnosis.
            Host.Program.DevicesServer.ESNServer.GetMeasurementDiagnosys(MeasurementID, out string Diagnosys, ref flCancel);
            Assert.Equal("<Report>Sinus rhythm</Report>", Diagnosys);
        }

        [Fact]
        public void Client_ReadsCards_Lists_Zips_SiteData_AndReprocessesAndConcludes() {
            var Win = TDeviceClient.Win;
            string DeviceID = TDeviceClient.Register(Host, "Sweep", "spass", "RU.SWEEP", TMeasurementDeviceRole.Ambulance);
            int PatientID = PatientWithMeasurement(DeviceID, "RU.SWEEP", "20261210233000000", out int MeasurementID);
            // The measurement's UID: "<patient>/Measurements/<measurement ID>".
            string UID = PatientID + "/Measurements/" + MeasurementID;
            using (var C = new TItemsDataRawClient(Host.ItemsDataPort, false, DeviceID, "Sweep", "spass")) {
                // item cards: 16 (with the item's type), 23 (with extra data), 40 (with Skype)
                foreach (int Command in new[] { 16, 23, 40 }) {
                    // Each listed ID gets its own status int. Fields follow only after a 1; the
                    // unknown item gets -5 alone.
                    C.WriteInt(Command); C.WriteIDs(DeviceID, "NO-SUCH-ITEM");
                    Assert.Equal(1, C.ReadInt());
                    Assert.Equal("Sweep", C.ReadText(Win).Trim());
                    Assert.Equal("RU.SWEEP", C.ReadText(Win));
                    C.ReadText(Win); C.ReadText(Win);
                    if (Command == 16) Assert.Equal(ItemsDataServer.TItemsDataProvider.ItemType_Device, C.ReadInt());
                    if (Command == 23) C.ReadText(Win);
                    if (Command == 40) { Assert.Equal(ItemsDataServer.TItemsDataProvider.ItemType_Device, C.ReadInt()); C.ReadText(Win); }
                    Assert.Equal(-5, C.ReadInt());
                }
                // measurement lists: 46 (of a type), 49 (by a request), 48 (by a query)
                C.WriteInt(46); C.WriteText(PatientID.ToString(), Encoding.ASCII); C.WriteInt(0);
                Assert.Contains("<TimeID>20261210233000000</TimeID>", C.ReadText(Encoding.ASCII));
                C.WriteInt(49); C.WriteText("<ROOT><ObjectID>" + PatientID + "</ObjectID></ROOT>", Win);
                Assert.Contains("<TimeID>20261210233000000</TimeID>", Encoding.UTF8.GetString(C.ReadData()));
                C.WriteInt(48); C.WriteText("<ROOT><HolterType>0</HolterType></ROOT>", Win);
                Assert.Contains("<ID>" + MeasurementID + "</ID>", C.ReadText(Win));
                // measurement zips: 13 by the measurement's folder, 14 and 47 (nothing on the client yet) by its ID
                foreach (int Command in new[] { 13, 14, 47 }) {
                    C.WriteInt(Command); C.WriteText(Command == 13 ? PatientID + "/Measurements/20261210233000000" : UID, Encoding.ASCII);
                    // A zero length here sends an empty client content.
                    if (Command == 47) C.WriteInt(0);
                    // The reply is a zip that must hold data.bin for each of the three commands.
                    var Zip = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(new MemoryStream(C.ReadData()));
                    bool flData = false;
                    for (ICSharpCode.SharpZipLib.Zip.ZipEntry E; (E = Zip.GetNextEntry()) != null;) flData |= E.Name.EndsWith("data.bin");
                    Assert.True(flData, "command " + Command);
                }
                // 47 with a client content that lists none of the measurement's files: they are sent
                C.WriteInt(47); C.WriteText(UID, Encoding.ASCII); C.WriteText("<ROOT></ROOT>", Encoding.ASCII);
                // Zip entry names are stored uncompressed, so data.bin shows up in the raw bytes.
                Assert.Contains("data.bin", Encoding.ASCII.GetString(C.ReadData()));
                // 13, 14, 47 (with a client content) and 17 for a measurement that the worker does not know: -1, and the connection goes on
                foreach (int Command in new[] { 13, 14, 47, 17 })
                    using (var U = new TItemsDataRawClient(Host.ItemsDataPort, false, DeviceID, "Sweep", "spass")) {
                        U.WriteInt(Command);
                        if (Command == 17) { U.WriteInt(987654); U.WriteInt(1); } else U.WriteText(Command == 13 ? PatientID + "/Measurements/20000101000000000" : "0/Measurements/987654", Encoding.ASCII);
                        if (Command == 47) U.WriteText("<ROOT></ROOT>", Encoding.ASCII);
                        Assert.Equal(-1, U.ReadInt());
                        // the connection goes on
                        U.WriteInt(17); U.WriteInt(987654); U.WriteInt(1);
                        Assert.Equal(-1, U.ReadInt());
                    }
                // 17: processed again
                C.WriteInt(17); C.WriteInt(MeasurementID); C.WriteInt(1);
                Assert.Equal(1, C.ReadInt());
                Assert.Contains("<MeasurementID>" + MeasurementID + "</MeasurementID>", Encoding.UTF8.GetString(C.ReadData()));
                // 32: the Holter conclusion
                C.WriteInt(32); C.WriteInt(MeasurementID); C.Write(SocketConnection.TConnection.EncryptDataV1(new byte[] { 7, 7 }, "spass")); C.WriteText("Holter report", Win); C.WriteText("Ivanov", Win);
                Assert.Equal(new[] { 1, 1, 1 }, new[] { C.ReadInt(), C.ReadInt(), C.ReadInt() });
                // site data: 22 statistic, 27 transactions, 18 orders, 19 site account
                C.WriteInt(22); C.WriteText("<ROOT><Expert>E</Expert></ROOT>", Win);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(27); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Contains("<Transactions", Win.GetString(C.ReadData()));
                // 18 is answered 0 for this device.
                C.WriteInt(18); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Equal(0, C.ReadInt());
                C.WriteInt(19); C.WriteText("<ROOT><Number>Sweep</Number><Password>spass</Password><GUID>" + DeviceID + "</GUID></ROOT>", Win);
                Assert.Contains("<guid_status>0</guid_status>", Win.GetString(C.ReadData()));
                // the parked queue of the dispatcher (53, 54): a measurement that no expert could take yet
                var Dispatcher = Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher;
                Dispatcher.ExpertDispatching.AddItem(new ExpertsServer.TExpertDispatchingItem(DateTime.Now, ExpertsServer.TDispatchExpertPolicy.FFZEP, ExpertsServer.TDispatchExpertOption.None,
                    Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID), PatientID, MeasurementID, TMeasurementType.Standard, new TBillingOrder(),
                    ExpertsServer.TMeasurementProcessType.Diagnose, ExpertsServer.TMeasurementProcessPriority.Normal));
                foreach (int Command in new[] { 53, 54 }) {
                    C.WriteInt(Command);
                    int Count = C.ReadInt(), Found = 0;
                    for (int i = 0; i < Count; i++) {
                        // Only 54 puts 8 bytes before each entry; every field is read, even when
                        // unused, to stay in step.
                        if (Command == 54) C.Read(8);
                        C.ReadInt(); C.ReadInt();
                        string Sender = C.ReadText(Encoding.ASCII);
                        for (int k = 0; k < 4; k++) C.ReadText(Win);
                        C.ReadInt(); C.ReadText(Win); C.ReadInt();
                        if (C.ReadInt() == MeasurementID && Sender == DeviceID) Found++;
                        C.ReadInt(); C.ReadInt();
                    }
                    // Exactly one entry matches both the measurement and the sender.
                    Assert.Equal(1, Found);
                }
                // device day log, cancel of nothing
                C.WriteInt(42); C.WriteText(DeviceID, Encoding.ASCII); C.WriteRaw(BitConverter.GetBytes(DateTime.Now.ToOADate()));
                Assert.Contains("<ROOT>", C.ReadText(Encoding.UTF8));
                // Cancelling an unknown measurement is answered -1.
                C.WriteInt(50); C.WriteInt(987654);
                Assert.Equal(-1, C.ReadInt());
            }
        }

        [Fact]
        public void Client_SendsADICOMFileToThePACS() {
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            string Folder = Path.Combine(Path.GetTempPath(), "elvitro-pacs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder + "/in");
            File.WriteAllText(Folder + "/ecg.dump", "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.826.0.1.3680043.2.1125.7.1]\n(0010,0010) PN [Test^Patient]\n(0020,000d) UI [1.2.826.0.1.3680043.2.1125.7.2]\n");
            // Builds a real DICOM file from a text dump with dcmtk's dump2dcm.
            System.Diagnostics.Process.Start("dump2dcm", "-g " + Folder + "/ecg.dump " + Folder + "/ecg.dcm").WaitForExit();
            // A free port for the receiver, so parallel runs do not collide.
            int Port = TMariaDB.FreePort();
            // dcmtk's storescp stands in for the PACS
            var PACS = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("storescp", "-od " + Folder + "/in -aet PACS " + Port) { UseShellExecute = false });
            try {
                // Waits up to 50 × 100 ms = 5 s for the receiver to accept connections.
                for (int i = 0; i < 50 && !TElviTroHost.CanConnect(Port); i++) System.Threading.Thread.Sleep(100);
                using (var C = new TItemsDataRawClient(Host.ItemsDataPort, false, DeviceID, "Station", "spass")) {
                    C.WriteInt(52);
                    // The file travels Base64 inside the job XML. The SAE value matches the -aet
                    // given to storescp.
                    C.WriteText("<ROOT><Type>DICOM.File.Transmit</Type><File><Name>ecg.dcm</Name><Data>" + Convert.ToBase64String(File.ReadAllBytes(Folder + "/ecg.dcm")) +
                        "</Data></File><Host>127.0.0.1</Host><Port>" + Port + "</Port><CAE>ELVITRO</CAE><SAE>PACS</SAE><Timeout>30000</Timeout></ROOT>", TDeviceClient.Win);
                    // A reply with no Result element counts as success.
                    Assert.DoesNotContain("<Result>", C.ReadText(TDeviceClient.Win));
                }
                // The receiver stored exactly one file.
                Assert.Single(Directory.GetFiles(Folder + "/in"));
            } finally {
                PACS.Kill();
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void Client_ListsAndDownloadsPatientsAndMeasurements_WithinItsDomains_AndSetsADiagnosis() {
            string DeviceID = TDeviceClient.Register(Host, "Station", "spass", "RU.KZN", TMeasurementDeviceRole.Ambulance);
            int PatientID = PatientWithMeasurement(DeviceID, "RU.KZN", "20261210150000000", out int MeasurementID);
            string Folder = Path.Combine(Path.GetTempPath(), "elvitro-client-" + Guid.NewGuid().ToString("N"));
            var Client = new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, DeviceID, "Station", "spass");
            try {
                // Lists the patient's measurements by time ID.
                Client.Object_GetMeasurementsList(PatientID.ToString(), out string[] List);
                Assert.Equal(new[] { "20261210150000000" }, List);
                // Downloads land under <Folder>/<patient ID>/, with measurements under
                // Measurements/<time ID>.
                Client.Object_Download(PatientID.ToString(), Folder);
                Assert.True(File.Exists(Folder + "/" + PatientID + "/DATA.xml"));
                Client.Object_DownloadMeasurement(PatientID.ToString(), "20261210150000000", Folder);
                Assert.True(File.Exists(Folder + "/" + PatientID + "/Measurements/20261210150000000/data.bin"));
                // The diagnosis is set through the client, then checked in the ESN server.
                Client.Object_SetMeasurementDiagnosys(PatientID.ToString(), MeasurementID, "Norm", "Ivanov", "sign");
                bool flCancel = false;
                Host.Program.DevicesServer.ESNServer.GetMeasurementDiagnosys(MeasurementID, out string Diagnosys, ref flCancel);
                Assert.Equal("Norm", Diagnosys);
            } finally {
                Client.Destroy();
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
            // another domain sees none of it
            string OtherID = TDeviceClient.Register(Host, "Other", "opass", "RU.OMS", TMeasurementDeviceRole.Ambulance);
            var Other = new TItemsDataServerClient("127.0.0.1", Host.ItemsDataPort, OtherID, "Other", "opass");
            try {
                // For a device in another domain the list comes back null, not empty.
                Other.Object_GetMeasurementsList(PatientID.ToString(), out string[] None);
                Assert.Null(None);
            } finally {
                Other.Destroy();
            }
        }
    }
}
