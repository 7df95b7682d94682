using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using EvroVio;
using MeasurementDevices;
using Xunit;

namespace ElviTro.Tests {
    [Collection("ElviTro")]
    public class HTTPServerTests {
        private readonly TElviTroHost Host;

        static HTTPServerTests() {
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        public HTTPServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        // a request as the clients make it: Basic authentication with the item id, the client version in Accept
        private HttpWebResponse Request(string Method, string Url, string User, string Password, byte[] Body = null, bool flSecure = false, string MISAuthorization = null) {
            var R = (HttpWebRequest)WebRequest.Create((flSecure ? "https" : "http") + "://127.0.0.1:" + (flSecure ? Host.HTTPSPort : Host.HTTPPort) + Url);
            R.Method = Method;
            R.Accept = "1";
            R.Timeout = 60000;
            if (MISAuthorization != null) R.Headers["MISAuthorization"] = MISAuthorization;
            if (User != null) R.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            if (Body != null) {
                R.ContentType = "application/json";
                using (var S = R.GetRequestStream()) S.Write(Body, 0, Body.Length);
            }
            try {
                return (HttpWebResponse)R.GetResponse();
            } catch (WebException E) when (E.Response != null) {
                return (HttpWebResponse)E.Response;
            }
        }

        private static string Text(HttpWebResponse R) {
            using (R) using (var Reader = new StreamReader(R.GetResponseStream())) return Reader.ReadToEnd();
        }

        [Fact]
        public void HTTP_AnswersCORS_Version_FilesAndLists_OverHttpAndHttps() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            using (var R = Request("OPTIONS", "/Version", null, null)) {
                Assert.Equal(HttpStatusCode.OK, R.StatusCode);
                Assert.Equal("*", R.Headers["Access-Control-Allow-Origin"]);
            }
            foreach (bool flSecure in new[] { false, true })
                Assert.Contains("<Level>3</Level>", Text(Request("GET", "/Version", DeviceID, "wpass", null, flSecure)));
            Assert.Contains("\"ElviTro\"", Text(Request("GET", "/CFG/Info.json", DeviceID, "wpass")));
            var List = new XmlDocument();
            List.LoadXml(Text(Request("GET", "/Devices/List", DeviceID, "wpass")));
            Assert.NotNull(List.SelectSingleNode("/ROOT/Items/*[ID='" + DeviceID + "']"));
            using (var R = Request("GET", "/Version", DeviceID, "wrong")) Assert.Equal(HttpStatusCode.InternalServerError, R.StatusCode);
        }

        [Fact]
        public void HTTP_MIS_LogsInToEachSystemAndPassesTheCallsOn() {
            string DeviceID = TDeviceClient.Register(Host, "Web", "wpass", "RU.WEB", TMeasurementDeviceRole.Ambulance);
            // KKB: the client logs in and passes its session on
            string Session = Text(Request("GET", "/MIS/KKB/Login", DeviceID, "wpass")).Split('"')[3];
            foreach (string System in new[] { "ODII", "ADIS", "EK", "TORLEBEX", "CLIS", "KKB", "GITSMP" }) {
                string Query = System == "KKB" ? "?sess_id=" + Session : "";
                using (var R = Request("POST", "/MIS/" + System + "/api/referrals" + Query, DeviceID, "wpass", Encoding.UTF8.GetBytes("{\"patient\":\"" + System + "-1\"}")))
                    Assert.True(R.StatusCode == HttpStatusCode.OK, System + ": " + R.StatusCode + " " + Text(R));
                Assert.Contains(System + "-1", Text(Request("GET", "/MIS/" + System + "/api/referrals" + Query, DeviceID, "wpass")));
            }
            using (var R = Request("GET", "/MIS/KKB/api/referrals", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.InternalServerError, R.StatusCode);
            // BARS: client credentials give a token, which the client hands back in MISAuthorization
            string Token = Text(Request("GET", "/MIS/BARS/Login", DeviceID, "wpass")).Split('"')[3];
            using (var R = Request("PUT", "/MIS/BARS/api/cases", DeviceID, "wpass", Encoding.UTF8.GetBytes("{\"case\":\"BARS-1\"}"), false, Token))
                Assert.Equal(HttpStatusCode.OK, R.StatusCode);
            Assert.Contains("BARS-1", Text(Request("GET", "/MIS/BARS/api/cases", DeviceID, "wpass", null, false, Token)));
            // ECP: log-in, then the directions search of the program's ECP processor
            Assert.Contains("sess_id", Text(Request("GET", "/MIS/ECP/Login", DeviceID, "wpass")));
            using (var R = Request("GET", "/MIS/ECP/Directions?Lpu_id=1&Person_id=2", DeviceID, "wpass")) Assert.Equal(HttpStatusCode.OK, R.StatusCode);
        }

        [Fact]
        public void SMS_GoesThroughTheGateway() {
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
            string PatientID = Created.DocumentElement.InnerText.Trim();
            Assert.True(int.TryParse(PatientID, out int ID), Created.OuterXml);
            using (var R = Request("POST", "/CGM/Process/COMPUTER?MeasurementType=0", DeviceID, "wpass", DevicesServerTests.MeasurementZip(ID, "20261210180000000", 700))) {
                string Answer = Text(R);
                Assert.True(R.StatusCode == HttpStatusCode.OK, R.StatusCode + " " + Answer);
            }
            var Measurements = new XmlDocument();
            Measurements.LoadXml(Text(Request("GET", "/Patient/CGM/List?ID=" + PatientID + "&MeasurementType=0", DeviceID, "wpass")));
            Assert.Equal("20261210180000000", Measurements.SelectSingleNode("/ROOT/Items/*/TimeID").InnerText);
        }
    }
}
