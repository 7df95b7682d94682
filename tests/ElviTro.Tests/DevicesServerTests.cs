using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using EvroVio;
using ICSharpCode.SharpZipLib.Zip;
using MeasurementDevices;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Shares the host with the other ElviTro tests, which run one after another.
    /// </summary>
    [Collection("ElviTro")]
    public class DevicesServerTests {
        private readonly TElviTroHost Host;

        public DevicesServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        /// <summary>
        /// Every session must pass both identification and authentication. Each command below uses
        /// a fresh session.
        /// </summary>
        private TDeviceClient Login(string DeviceID, string Name, string Password, bool flSecure = false) {
            var C = new TDeviceClient(flSecure ? Host.DevicesSecurePort : Host.DevicesPort, flSecure, DeviceID, Name, Password);
            Assert.Equal(0, C.IdentificationCode);
            Assert.Equal(0, C.AuthenticationCode);
            return C;
        }

        // a measurement zip as a device makes it: <TimeID>/data.xml and <TimeID>/data.bin (and the files given)
        public static byte[] MeasurementZip(int PatientID, string TimeID, int Samples, int Type = 0, params Tuple<string, byte[]>[] More) {
            // data.bin holds 2 bytes per sample on one channel. For example, 5000 samples make
            // 10000 bytes, which at 500 Hz is 10 s.
            var MS = new MemoryStream();
            using (var Zip = new ZipOutputStream(MS)) {
                // Keeps MS open after the zip is disposed. Disposing is what writes the central
                // directory, so ToArray comes after the using block.
                Zip.IsStreamOwner = false;
                foreach (var File in new[] {
                    Tuple.Create("data.xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><DATAFile>data.bin</DATAFile><Type>" + Type + "</Type><TimeID>" + TimeID +
                        "</TimeID><Channels>1</Channels><SampleRate>500</SampleRate><AudioDescriptionFile>data.wav</AudioDescriptionFile><TextDescription/><Object><ID>" + PatientID + "</ID></Object></ROOT>")),
                    Tuple.Create("data.bin", new byte[Samples * 2]) }.Concat(More)) {
                    Zip.PutNextEntry(new ZipEntry(TimeID + "/" + File.Item1));
                    Zip.Write(File.Item2, 0, File.Item2.Length);
                }
            }
            return MS.ToArray();
        }

        private int CreatePatient(string DeviceID, string Name, string Domains) {
            using (var C = Login(DeviceID, "Device", "dpass")) {
                // Command 10 creates a patient. The answer is a length, then the new patient ID as
                // text.
                C.WriteInt(10);
                C.WriteText("<ROOT><Name>" + Name + "</Name><Domains>" + Domains + "</Domains></ROOT>");
                return Convert.ToInt32(C.ReadText(C.ReadInt()));
            }
        }

        [Fact]
        public void Device_LogIn_RefusesUnknownDeviceAndWrongPassword() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            // An unknown device fails identification with -10. A wrong password fails
            // authentication with -13.
            using (var C = new TDeviceClient(Host.DevicesPort, false, "NO-SUCH-DEVICE", "Device", "dpass")) Assert.Equal(-10, C.IdentificationCode);
            using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Device", "wrong")) Assert.Equal(-13, C.AuthenticationCode);
            // a device without a password logs in
            using (Login(TDeviceClient.Register(Host, "Open", "", "RU.MOW", TMeasurementDeviceRole.Ambulance), "Open", "")) { }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                // An unknown command closes the connection.
                C.WriteInt(999);
                Assert.True(C.IsClosed());
            }
        }

        [Fact]
        public void Device_CreatesChecksFindsAndDownloadsPatients() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            string Name = "Sidorov" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int PatientID = CreatePatient(DeviceID, Name + " Ivan", "RU.MOW");
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(5); C.WriteText(PatientID.ToString());
                // Command 5 checks a patient: 0 if known, -1 if not.
                Assert.Equal(0, C.ReadInt());
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(5); C.WriteText("999999");
                Assert.Equal(-1, C.ReadInt());
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(8); C.WriteText("<ROOT><Name>" + Name + "</Name></ROOT>");
                Assert.Equal(PatientID.ToString(), Encoding.UTF8.GetString(C.ReadBlock(C.ReadInt())));
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(9); C.WriteText(PatientID.ToString());
                var Zip = new ZipInputStream(new MemoryStream(C.ReadBlock(C.ReadInt())));
                bool flData = false;
                // A patient's folder holds DATA.xml in capitals, unlike a measurement's data.xml.
                for (ZipEntry E; (E = Zip.GetNextEntry()) != null;) flData |= E.Name == PatientID + "/DATA.xml";
                Assert.True(flData);
            }
            var Log = Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID).Log;
            // The device's log for today must mention the created patient.
            Assert.True(Log.GetSpecifiedDayLogData(DateTime.Now.ToOADate(), out byte[] Day));
            Assert.Contains(PatientID.ToString(), Encoding.UTF8.GetString(Day));
        }

        [Fact]
        public void Device_UploadsAMeasurementForTheComputerOverTLSAndReadsItBack() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.MOW", TMeasurementDeviceRole.Ambulance);
            int PatientID = CreatePatient(DeviceID, "Kozlov Petr", "RU.MOW");
            string TimeID = "2026121011" + new Random().Next(10000000, 99999999);
            // The secure flag selects the TLS port.
            using (var C = Login(DeviceID, "Device", "dpass", true)) {
                C.WriteInt(13);
                // The target is sent as a block. "COMPUTER" asks for the computer's result.
                C.WriteBlock(Encoding.ASCII.GetBytes("COMPUTER"));
                C.WriteInt(0);      // priority Normal
                C.WriteInt(60);     // dispatch time-out
                C.WriteBlock(MeasurementZip(PatientID, TimeID, 5000));
                Assert.Equal(0, C.ReadInt());
                var Result = new XmlDocument();
                string Text = C.ReadResult(out string Messages);
                // The server's messages serve as the failure text if no result came.
                Assert.True(Text != null, Messages);
                Result.LoadXml(Text);
                Assert.Equal("5000", Result.SelectSingleNode("/ROOT/SamplesCount").InnerText);
                // 5000 samples at 500 Hz give 10 s.
                Assert.Equal("10", Result.SelectSingleNode("/ROOT/Duration").InnerText);
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(6); C.WriteText(PatientID.ToString());
                // Command 6 lists the patient's measurement TimeIDs. This new patient has only
                // this one.
                Assert.Equal(TimeID, C.ReadText(C.ReadInt()));
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(31); C.WriteText(PatientID.ToString()); C.WriteInt(0);
                Assert.Contains("<TimeID>" + TimeID + "</TimeID>", Encoding.UTF8.GetString(C.ReadBlock(C.ReadInt())));
            }
            // 19: what the measurement's folder holds; 20: the files a device does not have yet
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(19); C.WriteText(PatientID + "/Measurements/" + TimeID);
                Assert.Contains("<Name>data.bin</Name>", C.ReadText(C.ReadInt()));
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                // The empty second text means the device has no files, so the whole folder comes
                // back. That is more than the two files uploaded.
                C.WriteInt(20); C.WriteText(PatientID + "/Measurements/" + TimeID); C.WriteText("");
                // This answer is read as plain bytes, not as a block.
                var Zip = new ZipInputStream(new MemoryStream(C.Read(C.ReadInt())));
                int Files = 0;
                for (ZipEntry E; (E = Zip.GetNextEntry()) != null;) Files++;
                Assert.True(Files >= 3);
            }
            using (var C = Login(DeviceID, "Device", "dpass", true)) {
                C.WriteInt(7); C.WriteText(PatientID + "/Measurements/" + TimeID);
                var Zip = new ZipInputStream(new MemoryStream(C.ReadBlock(C.ReadInt())));
                long Size = -1;
                for (ZipEntry E; (E = Zip.GetNextEntry()) != null;) if (E.Name.EndsWith("data.bin")) Size = E.Size;
                // 5000 samples of 2 bytes each make 10000 bytes.
                Assert.Equal(10000, Size);
            }
        }

        [Fact]
        public void Device_UploadForExperts_GetsTheComputerResultWhenNoExpertIsThere() {
            // No expert serves RU.NOEXPERTS, so the upload cannot reach one.
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.NOEXPERTS", TMeasurementDeviceRole.Ambulance);
            int PatientID = CreatePatient(DeviceID, "Orlov Oleg", "RU.NOEXPERTS");
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(1);
                C.WriteBlock(MeasurementZip(PatientID, "20261210120000000", 1000));
                Assert.Equal(0, C.ReadInt());
                // The computer's result comes first. The second one carries the message that no
                // expert is available, together with the result again.
                Assert.NotNull(C.ReadResult(out string Messages));
                var Second = C.ReadResult(out Messages);
                Assert.Contains("недоступен", Messages);
                Assert.Contains("<SamplesCount>1000</SamplesCount>", Second);
            }
        }

        [Fact]
        public void Device_UploadsRawSamplesAndBatches_AndListsThem() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.BATCH", TMeasurementDeviceRole.Ambulance);
            int PatientID = CreatePatient(DeviceID, "Belov Boris", "RU.BATCH");
            // 16: raw samples, zlib-compressed
            var Raw = new MemoryStream();
            // DeflateStream writes raw deflate, so the zlib header is put in front by hand.
            // leaveOpen keeps Raw usable.
            Raw.WriteByte(0x78); Raw.WriteByte(0x9C);
            using (var Deflate = new System.IO.Compression.DeflateStream(Raw, System.IO.Compression.CompressionMode.Compress, true)) Deflate.Write(new byte[3000], 0, 3000);
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(16);
                C.WriteBlock(Encoding.ASCII.GetBytes("COMPUTER"));
                C.WriteInt(0); C.WriteInt(60); C.WriteInt(PatientID);
                // The start time goes as 8 bytes of an OLE date.
                C.Write(BitConverter.GetBytes(new DateTime(2026, 12, 10, 13, 0, 0).ToOADate()));
                C.WriteBlock(Raw.ToArray());
                Assert.Equal(0, C.ReadInt());
                // DataSize is the unpacked size, 3000, not the compressed one.
                Assert.Contains("<DataSize>3000</DataSize>", C.ReadResult(out string Messages));
            }
            // 27: a batch of measurements; the answer lists their IDs
            var Batch = new MemoryStream();
            using (var Zip = new ZipOutputStream(Batch)) {
                Zip.IsStreamOwner = false;
                foreach (string TimeID in new[] { "20261210140000000", "20261210140500000" })
                    foreach (ZipEntry E in new ZipFile(new MemoryStream(MeasurementZip(PatientID, TimeID, 100)))) {
                        Zip.PutNextEntry(new ZipEntry(E.Name));
                        var Data = new byte[E.Size];
                        new ZipFile(new MemoryStream(MeasurementZip(PatientID, TimeID, 100))).GetInputStream(E).Read(Data, 0, Data.Length);
                        Zip.Write(Data, 0, Data.Length);
                    }
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(27);
                C.WriteBlock(Batch.ToArray());
                Assert.Equal(2, C.ReadText(C.ReadInt()).Split(',').Length);
            }
            // 28: a batch that brings its patient along (Object without an ID)
            var NewPatient = new MemoryStream();
            using (var Zip = new ZipOutputStream(NewPatient)) {
                Zip.IsStreamOwner = false;
                // The empty ID makes the server create the patient from Name and Domains.
                byte[] Data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><DATAFile>data.bin</DATAFile><Type>0</Type><TimeID>20261210141000000</TimeID><Object><ID/><Name>Novikov Nikolay</Name><Domains>RU.BATCH</Domains></Object></ROOT>");
                Zip.PutNextEntry(new ZipEntry("20261210141000000/data.xml")); Zip.Write(Data, 0, Data.Length);
                Zip.PutNextEntry(new ZipEntry("20261210141000000/data.bin")); Zip.Write(new byte[200], 0, 200);
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(28);
                C.WriteBlock(NewPatient.ToArray());
                string IDs = C.ReadText(C.ReadInt());
                bool flCancel = false;
                // The first returned ID is a measurement, and its object must be the newly created
                // patient.
                Host.Program.DevicesServer.ESNServer.GetMeasurementObject(Convert.ToInt32(IDs.Split(',')[0]), out int NewPatientID, ref flCancel);
                Assert.NotEqual(PatientID, NewPatientID);
                Assert.Contains("Novikov", File.ReadAllText(TElviTro.ObjectsFolder + "/" + NewPatientID + "/DATA.xml"));
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(29); C.WriteText(PatientID.ToString()); C.WriteInt(0);
                // This patient has 1 raw upload plus 2 from the first batch, 3 in all. The last
                // batch went to the new patient.
                Assert.Equal(3, C.ReadText(C.ReadInt()).Split(',').Length);
            }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(36); C.WriteText("<ROOT><ObjectID>" + PatientID + "</ObjectID><UserDomains>RU.BATCH</UserDomains></ROOT>");
                var List = new XmlDocument();
                List.LoadXml(Encoding.UTF8.GetString(C.ReadBlock(C.ReadInt())));
                Assert.Equal(3, List.SelectNodes("/ROOT/Items/*").Count);
            }
        }

        [Fact]
        public void Device_UploadsWithPriorityTypeOptionsAndPolicy() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.VARIANTS", TMeasurementDeviceRole.Ambulance);
            int PatientID = CreatePatient(DeviceID, "Vasiliev Viktor", "RU.VARIANTS");
            // 11: with a priority; no expert is there, so the computer's result comes twice
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(11); C.WriteInt(0);
                // Command 11 sends one priority value but no target, time-out or options.
                C.WriteBlock(MeasurementZip(PatientID, "20261210190000000", 400));
                Assert.Equal(0, C.ReadInt());
                Assert.Contains("<SamplesCount>400</SamplesCount>", C.ReadResult(out string Messages));
            }
            // 23, 26, 33: typed, with options, with a policy: the measurement id comes before the result
            string[] TimeIDs = { "20261210190100000", "20261210190200000", "20261210190300000" };
            int[] Commands = { 23, 26, 33 };
            for (int i = 0; i < Commands.Length; i++)
                using (var C = Login(DeviceID, "Device", "dpass")) {
                    C.WriteInt(Commands[i]);
                    C.WriteInt((int)TMeasurementType.Standard);
                    // 23 sends the expert and the data as they are, the others scrambled
                    if (Commands[i] == 23) C.WritePlain(Encoding.ASCII.GetBytes("COMPUTER")); else C.WriteBlock(Encoding.ASCII.GetBytes("COMPUTER"));
                    C.WriteInt(0);                                   // priority Normal
                    if (Commands[i] == 33) C.WriteInt((int)ExpertsServer.TDispatchExpertPolicy.FFEP);
                    C.WriteInt(60);                                  // dispatch time-out
                    if (Commands[i] != 23) C.WriteInt(0);            // options
                    // Each upload gets its own sample count: 100 for 23, 200 for 26, 300 for 33.
                    // That way each result can be told apart.
                    if (Commands[i] == 23) C.WritePlain(MeasurementZip(PatientID, TimeIDs[i], 100)); else C.WriteBlock(MeasurementZip(PatientID, TimeIDs[i], 100 * (i + 1)));
                    Assert.Equal(0, C.ReadInt());
                    // The measurement ID comes before the result and is positive.
                    Assert.True(C.ReadInt() > 0);
                    Assert.Contains("<SamplesCount>" + (Commands[i] == 23 ? 100 : 100 * (i + 1)) + "</SamplesCount>", C.ReadResult(out string Messages));
                }
            using (var C = Login(DeviceID, "Device", "dpass")) {
                C.WriteInt(6); C.WriteText(PatientID.ToString());
                // One upload by 11 plus three in the loop make 4.
                Assert.Equal(4, C.ReadText(C.ReadInt()).Split(',').Length);
            }
        }

        [Fact]
        public void Device_UploadsHolter_ListsHolters_ReplacesAPatient_AndCancelsNothingUnknown() {
            string DeviceID = TDeviceClient.Register(Host, "Holter", "hpass", "RU.HOLTER", TMeasurementDeviceRole.Ambulance);
            string Name = "Holterov" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int PatientID;
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                C.WriteInt(10); C.WriteText("<ROOT><Name>" + Name + "</Name><Domains>RU.HOLTER</Domains></ROOT>");
                PatientID = Convert.ToInt32(C.ReadText(C.ReadInt()));
            }
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                C.WriteInt(17);
                // Command 17 sends the Holter zip as it is, not as a block.
                C.WritePlain(MeasurementZip(PatientID, "20261210200000000", 2000, (int)TMeasurementType.Holter));
                Assert.Equal(0, C.ReadInt());
            }
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                // Command 22 finds Holter measurements by patient name.
                C.WriteInt(22); C.WriteText(Name);
                Assert.Contains("<TimeID>20261210200000000</TimeID>", C.ReadText(C.ReadInt()));
            }
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                C.WriteInt(21); C.WriteInt(1000);
                Assert.Contains("<HolterType>1</HolterType>", C.ReadText(C.ReadInt()));
            }
            // 4: the patient's folder comes back from the device and replaces the server's
            var Zip = new MemoryStream();
            using (var Z = new ZipOutputStream(Zip)) {
                Z.IsStreamOwner = false;
                byte[] Data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><Name>" + Name + " Renamed</Name><Domains>RU.HOLTER</Domains></ROOT>");
                // The entry path "<patient ID>/DATA.xml" names which patient's folder is replaced.
                Z.PutNextEntry(new ZipEntry(PatientID + "/DATA.xml"));
                Z.Write(Data, 0, Data.Length);
            }
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                C.WriteInt(4); C.WriteBlock(Zip.ToArray());
                Assert.Equal(0, C.ReadInt());
            }
            Assert.Contains("Renamed", File.ReadAllText(TElviTro.ObjectsFolder + "/" + PatientID + "/DATA.xml"));
            using (var C = Login(DeviceID, "Holter", "hpass")) {
                // Cancelling an unknown measurement answers with a negative code.
                C.WriteInt(24); C.WriteInt(987654);
                Assert.True(C.ReadInt() < 0);
            }
        }

        [Fact]
        public void Device_SendsAMeasurementInPortions() {
            string DeviceID = TDeviceClient.Register(Host, "Device", "dpass", "RU.STREAM", TMeasurementDeviceRole.Ambulance);
            int PatientID = CreatePatient(DeviceID, "Potokov Pavel", "RU.STREAM");
            // The start time becomes the TimeID: 2026-12-10 21:00:00 gives "20261210210000000".
            double Started = new DateTime(2026, 12, 10, 21, 0, 0).ToOADate();
            for (int Number = 1; Number <= 2; Number++)
                using (var C = Login(DeviceID, "Device", "dpass")) {
                    C.WriteInt(30);
                    C.WriteInt((int)TMeasurementType.Standard);
                    C.WriteBlock(Encoding.ASCII.GetBytes("COMPUTER"));
                    C.WriteInt(0); C.WriteInt(60);
                    C.WriteInt(Number == 2 ? 4 : 0);                 // options: the second portion is the final one
                    C.WriteInt(PatientID);
                    C.Write(BitConverter.GetBytes(Started));
                    C.WriteInt(0); C.WriteInt(Number);               // format, portion number
                    var Raw = new MemoryStream();
                    Raw.WriteByte(0x78); Raw.WriteByte(0x9C);
                    using (var Deflate = new System.IO.Compression.DeflateStream(Raw, System.IO.Compression.CompressionMode.Compress, true)) Deflate.Write(new byte[1000], 0, 1000);
                    C.WriteBlock(Raw.ToArray());
                    Assert.Equal(0, C.ReadInt());
                    if (Number == 1) {
                        Assert.Equal(7, C.ReadInt());               // the next portion, after the interval
                        Assert.Equal(3, C.ReadInt());
                    } else Assert.Equal(6, C.ReadInt());            // complete
                }
            bool flCancel = false;
            // Both portions join into one measurement under the start time.
            Assert.Equal("20261210210000000", Host.Program.DevicesServer.ESNServer.GetObjectMeasurementsList1(PatientID, "", ref flCancel));
            var Result = new XmlDocument();
            Result.Load(TElviTro.ObjectsFolder + "/" + PatientID + "/Measurements/20261210210000000/Result.xml");
            // Two portions of 1000 bytes each give 2000.
            Assert.Equal("2000", Result.SelectSingleNode("/ROOT/DataSize").InnerText);
        }

        [Fact]
        public void Device_PrivateRole_IsRefusedTheReadCommands() {
            string DeviceID = TDeviceClient.Register(Host, "Private", "ppass", "RU.MOW", TMeasurementDeviceRole.Private);
            foreach (int Command in new[] { 6, 7, 8 }) {
                // Login itself succeeds. The refusal of -14 comes only at the command.
                using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Private", "ppass")) {
                    C.WriteInt(Command);
                    C.WriteText(Command == 8 ? "<ROOT/>" : Command == 7 ? "1/Measurements/1" : "1");
                    Assert.Equal(-14, C.ReadInt());
                }
            }
        }
    }
}
