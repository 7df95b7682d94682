/*
 * Drives the host's HTTP and HTTPS front the way clients do and checks answers and server state.
 * Each test registers its own device through TDeviceClient.Register, so tests do not share items.
 * Request sends Basic credentials made from the item ID and password, puts the client version in
 * Accept, and returns error responses instead of throwing. Text reads and disposes a response
 * body. The checks then reach into Host.Program to see the registered items, diagnoses and account
 * settings that the routes changed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using EvroVio;
using MeasurementDevices;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Belongs to the xUnit collection that shares one TElviTroHost; tests in a collection run one
    /// after another.
    /// </summary>
    [Collection("ElviTro")]
    public class HTTPServerTests {
        private readonly TElviTroHost Host;

        static HTTPServerTests() {
            // Accepts any server certificate for the whole process, so the HTTPS requests to the
            // host's certificate go through.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        /// <summary>
        /// xUnit passes in the shared host; its ports and Program are all these tests use.
        /// </summary>
        public HTTPServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        // a request as the clients make it: Basic authentication with the item id, the client version in Accept
        private HttpWebResponse Request(string Method, string Url, string User, string Password, byte[] Body = null, bool flSecure = false, string MISAuthorization = null, string Accept = "1", string Type = null, int Timeout = 60000) {
            // The scheme picks the port: HTTPSPort for flSecure, otherwise HTTPPort, always on
            // 127.0.0.1.
            var R = (HttpWebRequest)WebRequest.Create((flSecure ? "https" : "http") + "://127.0.0.1:" + (flSecure ? Host.HTTPSPort : Host.HTTPPort) + Url);
            R.Method = Method;
            // Accept carries the client version. "1" is the default, and "2" changes some answers,
            // as the /CGM/Get checks below show.
            R.Accept = Accept;
            // a job's answer streams its frames: as HTTP/1.0, without the chunks that Mono's client misreads when they come apart
            if (Type != null) { R.Headers["Type"] = Type; R.Headers["ResponseType"] = "zip"; R.ProtocolVersion = HttpVersion.Version10; }
            // Both timeouts are set, so a slow streamed answer also ends after Timeout ms (60 s by
            // default).
            R.Timeout = Timeout;
            R.ReadWriteTimeout = Timeout;
            if (MISAuthorization != null) R.Headers["MISAuthorization"] = MISAuthorization;
            // Basic credentials are "ID:password" in UTF-8, then Base64.
            if (User != null) R.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            if (Body != null) {
                R.ContentType = "application/json";
                // Any body is sent with the application/json content type, whether it holds JSON,
                // XML or a zip.
                using (var S = R.GetRequestStream()) S.Write(Body, 0, Body.Length);
            }
            try {
                return (HttpWebResponse)R.GetResponse();
            } catch (WebException E) when (E.Response != null) {
                return (HttpWebResponse)E.Response;
            }
        }

        private static string Text(HttpWebResponse R) {
            // Disposes the response after reading it all, so it must be the last use of R.
            using (R) using (var Reader = new StreamReader(R.GetResponseStream())) return Reader.ReadToEnd();
        }

        [Fact]
        public void HTTP_AnswersCORS_Version_FilesAndLists_OverHttpAndHttps() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            // The preflight is answered without credentials and allows any origin.
            using (var R = Request("OPTIONS", "/Version", null, null)) {
                Assert.Equal(HttpStatusCode.OK, R.StatusCode);
                Assert.Equal("*", R.Headers["Access-Control-Allow-Origin"]);
            }
            foreach (bool flSecure in new[] { false, true })
                Assert.Contains("<Level>3</Level>", Text(Request("GET", "/Version", DeviceID, "wpass", null, flSecure)));
            Assert.Contains("\"ElviTro\"", Text(Request("GET", "/CFG/Info.json", DeviceID, "wpass")));
            var List = new XmlDocument();
            List.LoadXml(Text(Request("GET", "/Devices/List", DeviceID, "wpass")));
            // Matches any child of Items whose ID element equals the new device.
            Assert.NotNull(List.SelectSingleNode("/ROOT/Items/*[ID='" + DeviceID + "']"));
            // A wrong password is answered 500, while a POST with no credentials gets 401 on the
            // next line.
            using (var R = Request("GET", "/Version", DeviceID, "wrong")) Assert.Equal(HttpStatusCode.InternalServerError, R.StatusCode);
            using (var R = Request("POST", "/CGM/Process", null, null, new byte[] { 1 })) Assert.Equal(HttpStatusCode.Unauthorized, R.StatusCode);
            // A missing file under DATA/Objects is 404 even without credentials.
            using (var R = Request("GET", "/DATA/Objects/0/none.xml", null, null)) Assert.Equal(HttpStatusCode.NotFound, R.StatusCode);
            using (var R = Request("GET", "/No/Such/Route", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.NotFound, R.StatusCode);
        }

        // an item's folder as a manager sends it: <ID>/DATA.xml
        private static byte[] ItemZip(string ID, string Name, string Password, string Zone) {
            // Builds the zip in memory and returns it as the request body.
            var MS = new MemoryStream();
            using (var Zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(MS)) {
                // Keeps MS open after the zip stream is disposed; disposing is what writes the
                // zip's closing records before ToArray.
                Zip.IsStreamOwner = false;
                // Values go into the XML without escaping, so callers pass names and passwords
                // that are already valid XML text.
                byte[] Data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><Name>" + Name + "</Name><Password>" + Password + "</Password><TextDescription/><Zone>" +
                    Zone + "</Zone><PhoneNumber/><Role>0</Role></ROOT>");
                Zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(ID + "/DATA.xml"));
                Zip.Write(Data, 0, Data.Length);
            }
            return MS.ToArray();
        }

        [Fact]
        public void HTTP_RegistersItemsAndDomains_KeepsFiles_AndDescribesDevicesExpertsAndDomains() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            // The manager password from the running configuration is the Password query value that
            // registration checks.
            string Manager = Host.Program.ManagersServer.Configuration.ManagerPassword;
            string NewDevice = Guid.NewGuid().ToString().ToUpper(), NewExpert = Guid.NewGuid().ToString().ToUpper();
            using (var R = Request("POST", "/Devices/Register?Password=wrong", DeviceID, "wpass", ItemZip(NewDevice, "N", "p", "RU"))) Assert.Equal(HttpStatusCode.Unauthorized, R.StatusCode);
            using (var R = Request("POST", "/Devices/Register?Password=" + Manager, DeviceID, "wpass", ItemZip(NewDevice, "New device", "p", "RU.WEB"))) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.NotNull(Host.Program.DevicesServer.Devices.Devices_GetItem(NewDevice));
            // The freshly registered device reports 0 from IsDeviceEnabled.
            Assert.Equal(0, Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.IsDeviceEnabled(NewDevice));
            using (var R = Request("POST", "/Experts/Register?Password=" + Manager, DeviceID, "wpass", ItemZip(NewExpert, "New expert", "p", "RU.WEB"))) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.NotNull(Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts_GetItem(NewExpert));
            Assert.Contains("New device", Text(Request("GET", "/Device/" + NewDevice + "/Descriptor", DeviceID, "wpass")));
            Assert.Contains("New expert", Text(Request("GET", "/Expert/" + NewExpert + "/Descriptor", DeviceID, "wpass")));
            Assert.Contains(NewExpert, Text(Request("GET", "/Experts/Status", DeviceID, "wpass")));
            // Only exercises the route: any status passes, because Request returns error responses
            // and Text reads them as well.
            Text(Request("GET", "/Dispatcher/Dispatching/Status", DeviceID, "wpass"));

            using (var R = Request("POST", "/Domains/Register?Name=RU.WEB.Clinic", DeviceID, "wpass", Encoding.UTF8.GetBytes("<ROOT><Title>Clinic</Title></ROOT>"))) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.Contains("<Title>Clinic</Title>", Text(Request("GET", "/Domain/Descriptor?Name=RU.WEB.Clinic", DeviceID, "wpass")));
            // Version=1 of the tree names each domain in a FullName attribute.
            Assert.Contains("FullName=\"RU.WEB.Clinic\"", Text(Request("GET", "/Domains/Tree?Version=1", DeviceID, "wpass")));

            // the file store under DATA
            using (var R = Request("POST", "/DATA/Store/" + DeviceID + "/note.txt", DeviceID, "wpass", Encoding.UTF8.GetBytes("kept"))) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.Equal("kept", Text(Request("GET", "/DATA/Store/" + DeviceID + "/note.txt", DeviceID, "wpass")));
            Assert.Contains("note.txt", Text(Request("GET", "/DATA/Store/" + DeviceID + "?Pattern=*.txt", DeviceID, "wpass")));
            using (var R = Request("DELETE", "/DATA/Store/" + DeviceID + "/note.txt", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            using (var R = Request("GET", "/DATA/Store/" + DeviceID + "/note.txt", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.NotFound, R.StatusCode);
        }

        [Fact]
        public void HTTP_GetsMeasurementsAndDiagnoses_AndRunsAGenericJob() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            var ESN = Host.Program.DevicesServer.ESNServer;
            // CreatePatient answers the new patient's ID as text.
            int PatientID = Convert.ToInt32(ESN.CreatePatient("<ROOT><Name>Get Patient</Name><Domains>RU.WEB</Domains></ROOT>", ref flCancel));
            string Folder = ESNServerTests.DeviceMeasurement(DeviceID, PatientID, "20261210235900000", 250);
            // Processing the built folder stores the measurement and gives its ID, which the
            // routes below use.
            int MeasurementID = ESN.ProcessMeasurementFolder(Folder, out bool flExpertProcessed, ref flCancel);
            ESN.SetMeasurementDiagnosys1(MeasurementID, "Norm", "Expert", "sign", "E", ref flCancel);
            // With Accept "2" the measurement comes back as XML carrying its ID.
            Assert.Contains("<ID>" + MeasurementID + "</ID>", Text(Request("GET", "/CGM/Get?ID=" + MeasurementID, DeviceID, "wpass", null, false, null, "2")));
            // With the default Accept "1" it comes back as a zip, which must hold a data.bin
            // entry.
            using (var R = Request("GET", "/CGM/Get?ID=" + MeasurementID, DeviceID, "wpass")) {
                var Zip = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(R.GetResponseStream());
                bool flData = false;
                for (ICSharpCode.SharpZipLib.Zip.ZipEntry E; (E = Zip.GetNextEntry()) != null;) flData |= E.Name.EndsWith("data.bin");
                Assert.True(flData);
            }
            Assert.Contains("Norm", Text(Request("GET", "/CGM/Diagnosis/" + MeasurementID, DeviceID, "wpass")));
            // The diagnosis is also reachable by the measurement's time ID with no credentials at
            // all.
            Assert.Contains("Norm", Text(Request("GET", "/GUID/20261210235900000", null, null)));

            // any other POST of a zip is a job for the ESN server: progress frames while it runs (some seconds for
            // its files), then the result zip
            var Job = new MemoryStream();
            using (var Zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(Job)) {
                Zip.IsStreamOwner = false;
                Zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("ecg.bin"));
                // 123 zero bytes, so the result can report the size back.
                Zip.Write(new byte[123], 0, 123);
                // 6000 empty entries make the job run long enough to send progress frames.
                for (int i = 0; i < 6000; i++) Zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("lead" + i + ".txt"));
            }
            // Passing a Type switches Request to a job request.
            using (var R = Request("POST", "/Jobs/Convert", DeviceID, "wpass", Job.ToArray(), false, null, "1", "ECG.Convert")) {
                var S = R.GetResponseStream();
                var B = new byte[4];
                int Frame, Frames = 0;
                // The answer is a run of 4-byte ints: each negative one is a progress frame, and
                // the first value that is not negative ends the run, with the result zip right
                // behind it.
                do {
                    // Loops until all 4 bytes arrive, because Read may return fewer.
                    for (int Done = 0; Done < 4;) Done += S.Read(B, Done, 4 - Done);
                    Frame = BitConverter.ToInt32(B, 0);
                    if (Frame < 0) Frames++;
                } while (Frame < 0);
                Assert.True(Frames > 0, "no progress frame");
                var Zip = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(S);
                var E = Zip.GetNextEntry();
                // The first entry of the result is Result.xml, which echoes the job type and each
                // input file with its size.
                Assert.Equal("Result.xml", E.Name);
                string Result = new StreamReader(Zip).ReadToEnd();
                Assert.Contains("<Type>ECG.Convert</Type>", Result);
                Assert.Contains("Name=\"ecg.bin\" Size=\"123\"", Result);
            }
        }

        [Fact]
        public void HTTP_ConvertsPatientIDs_ServesLogs_AndKeepsTheAccountCheck() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.BILL", TMeasurementDeviceRole.Ambulance);
            bool flCancel = false;
            int PatientID = Convert.ToInt32(Host.Program.DevicesServer.ESNServer.CreatePatient("<ROOT><Name>Billed Boris</Name><Domains>RU.BILL</Domains></ROOT>", ref flCancel));
            // Accept "2" again asks for the XML form of the answer.
            Assert.Contains("<ID>" + PatientID + "</ID>", Text(Request("GET", "/Patient/ID/" + PatientID, DeviceID, "wpass", null, false, null, "2")));
            // Log files are served from the LOG folder beside the configuration folder.
            string LogFolder = TMariaDB.CfgFolder + "/../LOG";
            System.IO.Directory.CreateDirectory(LogFolder);
            File.WriteAllText(LogFolder + "/day.log", "a day");
            Assert.Equal("a day", Text(Request("GET", "/LOG/day.log", DeviceID, "wpass")));

            // with the account check on, a device deep in debt is refused an expert
            var Adapter = Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter;
            // A -500 transaction on the device's numeric UID puts it in debt.
            Adapter.AddSiteUserTransaction(Adapter.GetUIDByGUID(DeviceID), -500m, "debt");
            // The flag is switched back in finally, so other tests on the shared host are not
            // refused.
            Adapter.Configuration.flCheckAccount = true;
            try {
                // (a client of version 2 waits for the expert's answer, so it gets the refusal as the status)
                using (var R = Request("POST", "/CGM/Process?MeasurementType=0", DeviceID, "wpass", DevicesServerTests.MeasurementZip(PatientID, "20261210233300000", 100), false, null, "2"))
                    Assert.Equal(HttpStatusCode.Forbidden, R.StatusCode);
                // The same refusal over the devices socket: command 1 with a measurement block.
                // After the 0 and the result messages, the final int is -18.
                using (var C = new TDeviceClient(Host.DevicesPort, false, DeviceID, "Web", "wpass")) {
                    C.WriteInt(1);
                    C.WriteBlock(DevicesServerTests.MeasurementZip(PatientID, "20261210233400000", 100));
                    Assert.Equal(0, C.ReadInt());
                    C.ReadResult(out string Messages);
                    Assert.Equal(-18, C.ReadInt());
                }
            } finally {
                Adapter.Configuration.flCheckAccount = false;
            }
        }

        [Fact]
        public void HTTP_BusyDevice_IsAnswered423() {
            string DeviceID = TDeviceClient.Register(Host, "Busy", "bpass", "RU.BUSY", TMeasurementDeviceRole.Ambulance);
            // another session of the device holds its folder for the minute the upload waits
            TNamedLock Busy = null;
            // The lock is taken on another thread that then ends, so the request's own threads
            // cannot get it.
            var Holder = new System.Threading.Thread(() => Busy = TNamedLock.Lock(TElviTro.DevicesFolder + "/" + DeviceID));
            Holder.Start(); Holder.Join();
            try {
                // A 90 s timeout outlasts the minute the server waits, so the answer is 423, the
                // HTTP Locked status.
                using (var R = Request("POST", "/CGM/Process?MeasurementType=0", DeviceID, "bpass", DevicesServerTests.MeasurementZip(1, "20261210233500000", 10), false, null, "1", null, 90000))
                    Assert.Equal((HttpStatusCode)423, R.StatusCode);
            } finally {
                // Released on a new thread and not awaited, so the test does not wait on the
                // unlock.
                new System.Threading.Thread(() => Busy.Unlock()).Start();
            }
        }

        [Fact]
        public void HTTP_MIS_LogsInToEachSystemAndPassesTheCallsOn() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            // KKB: the client logs in and passes its session on
            string Session = Text(Request("GET", "/MIS/KKB/Login", DeviceID, "wpass")).Split('"')[3];
            foreach (string System in new[] { "ODII", "ADIS", "EK", "TORLEBEX", "CLIS", "KKB", "GITSMP" }) {
                // Only KKB takes the session as a sess_id query parameter; the other systems get
                // plain paths.
                string Query = System == "KKB" ? "?sess_id=" + Session : "";
                using (var R = Request("POST", "/MIS/" + System + "/api/referrals" + Query, DeviceID, "wpass", Encoding.UTF8.GetBytes("{\"patient\":\"" + System + "-1\"}")))
                    Assert.True(R.StatusCode == HttpStatusCode.OK, System + ": " + R.StatusCode + " " + Text(R));
                // A GET reads back the referral just posted, which shows the POST was passed on to
                // the service on MISPort.
                Assert.Contains(System + "-1", Text(Request("GET", "/MIS/" + System + "/api/referrals" + Query, DeviceID, "wpass")));
            }
            // KKB without sess_id is answered 500.
            using (var R = Request("GET", "/MIS/KKB/api/referrals", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.InternalServerError, R.StatusCode);
            // BARS: client credentials give a token, which the client hands back in MISAuthorization
            string Token = Text(Request("GET", "/MIS/BARS/Login", DeviceID, "wpass")).Split('"')[3];
            using (var R = Request("PUT", "/MIS/BARS/api/cases", DeviceID, "wpass", Encoding.UTF8.GetBytes("{\"case\":\"BARS-1\"}"), false, Token))
                Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.Contains("BARS-1", Text(Request("GET", "/MIS/BARS/api/cases", DeviceID, "wpass", null, false, Token)));
            // its log-out has no route at BARS: answered here
            using (var R = Request("GET", "/MIS/BARS/Logout", DeviceID, "wpass", null, false, Token, "1", null, 10000)) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            // ECP: log-in, then the directions search of the program's ECP processor
            Assert.Contains("sess_id", Text(Request("GET", "/MIS/ECP/Login", DeviceID, "wpass")));
            // Only the status of the directions search is checked.
            using (var R = Request("GET", "/MIS/ECP/Directions?Lpu_id=1&Person_id=2", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
        }

        [Fact]
        public void SMS_GoesThroughTheGateway() {
            // Sends through the gateway right away; the service on MISPort then lists what it
            // received at /SMS/sent.
            var Sender = new ExpertsServer.TSMSGateSender();
            Sender.SendMessage("+79990001122", "ECG is waiting");
            using (var Client = new WebClient())
                Assert.Contains("ECG is waiting", Client.DownloadString("http://127.0.0.1:" + Host.MISPort + "/SMS/sent"));
        }

        [Fact]
        public void HTTP_CreatesPatients_ProcessesMeasurementsForTheComputer_AndListsThem() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            var Created = new XmlDocument();
            Created.LoadXml(Text(Request("POST", "/Patient/Create", DeviceID, "wpass", Encoding.UTF8.GetBytes("<ROOT><Name>Web Patient</Name><Domains>RU.WEB</Domains></ROOT>"))));
            // /Patient/Create answers an XML document whose text is the new patient's ID.
            string PatientID = Created.DocumentElement.InnerText.Trim();
            // On a parse failure the message shows the XML that came back.
            Assert.True(int.TryParse(PatientID, out int ID), Created.OuterXml);
            // The COMPUTER form of the process route answers OK, with the body shown on failure.
            using (var R = Request("POST", "/CGM/Process/COMPUTER?MeasurementType=0", DeviceID, "wpass", DevicesServerTests.MeasurementZip(ID, "20261210180000000", 700))) {
                string Answer = Text(R);
                Assert.True(R.StatusCode == HttpStatusCode.OK, R.StatusCode + " " + Answer);
            }
            var Measurements = new XmlDocument();
            Measurements.LoadXml(Text(Request("GET", "/Patient/CGM/List?ID=" + PatientID + "&MeasurementType=0", DeviceID, "wpass")));
            // The patient's list for measurement type 0 holds the measurement under its time ID.
            Assert.Equal("20261210180000000", Measurements.SelectSingleNode("/ROOT/Items/*/TimeID").InnerText);
        }
    }
}
