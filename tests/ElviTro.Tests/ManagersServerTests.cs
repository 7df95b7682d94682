using System;
using System.IO;
using System.Text;
using System.Xml;
using EvroVio;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Tests in this collection share one host and run one at a time; the IDs made here are new
    /// GUIDs, so earlier runs cannot clash with them.
    /// </summary>
    [Collection("ElviTro")]
    public class ManagersServerTests {
        private readonly TElviTroHost Host;
        private static readonly Encoding Win = Encoding.GetEncoding(1251);

        public ManagersServerTests(TElviTroHost pHost) {
            Host = pHost;
        }

        /// <summary>
        /// The manager port is scrambled with the configured manager password.
        /// </summary>
        private TScrambledClient Manager() {
            return new TScrambledClient(Host.ManagersPort, Host.Program.ManagersServer.Configuration.ManagerPassword);
        }

        // an item's folder as a manager sends it: <ID>/DATA.xml
        internal static byte[] ItemZip(string ID, string Name, string Password, string Zone, bool flFolderEntry = false) {
            var MS = new MemoryStream();
            using (var Zip = new ZipOutputStream(MS)) {
                // The zip is finished when the using block ends, and MS must stay open until then;
                // ToArray is called only after the block closes.
                Zip.IsStreamOwner = false;
                byte[] Data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><Name>" + Name + "</Name><Password>" + Password + "</Password><TextDescription>added by a manager</TextDescription><Zone>" +
                    Zone + "</Zone><PhoneNumber>+7000</PhoneNumber><Role>0</Role><flStandby>0</flStandby></ROOT>");
                if (flFolderEntry) Zip.PutNextEntry(new ZipEntry(ID + "/"));
                Zip.PutNextEntry(new ZipEntry(ID + "/DATA.xml"));
                Zip.Write(Data, 0, Data.Length);
            }
            return MS.ToArray();
        }

        /// <summary>
        /// List fields come as a length and then plain Win-encoded bytes, unlike ReadText.
        /// </summary>
        private static string ReadPlain(TScrambledClient C) {
            int Length = C.ReadInt();
            return Win.GetString(C.ReadBlock(Length));
        }

        [Fact]
        public void Manager_AddsEditsListsAndRemovesDevicesAndExperts() {
            string DeviceID = Guid.NewGuid().ToString().ToUpper(), ExpertID = Guid.NewGuid().ToString().ToUpper();
            using (var C = Manager()) {
                C.WriteInt(5); C.WriteBlock(ItemZip(DeviceID, "Cardio-1", "dpass", "RU.MOW", true));
                Assert.Equal(1, C.ReadInt());
                Assert.NotNull(Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID));
                // A device added by a manager is disabled (0) in the database, while an added
                // expert is enabled (1), as checked further on.
                Assert.Equal(0, Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.IsDeviceEnabled(DeviceID));

                C.WriteInt(17); C.WriteText(DeviceID, Encoding.ASCII); C.WriteText("<ROOT><PhoneNumber>+7111</PhoneNumber><Zone>RU.SPB</Zone></ROOT>", Win);
                Assert.Equal(1, C.ReadInt());
                // The new zone shows on the in-memory item at once.
                Assert.Equal("RU.SPB", Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID).DeviceZone);

                // Command 12 lists three fields per device and command 16 lists five, so each loop
                // reads exactly that many.
                C.WriteInt(12);
                int Count = C.ReadInt();
                bool flListed = false;
                for (int i = 0; i < Count; i++) {
                    string ID = ReadPlain(C), Name = ReadPlain(C), Zone = ReadPlain(C);
                    flListed |= ID == DeviceID && Name == "Cardio-1" && Zone == "RU.SPB";
                }
                Assert.True(flListed);

                C.WriteInt(16);
                Count = C.ReadInt();
                flListed = false;
                for (int i = 0; i < Count; i++) {
                    string ID = ReadPlain(C), Name = ReadPlain(C), Zone = ReadPlain(C), Phone = ReadPlain(C), Description = ReadPlain(C);
                    flListed |= ID == DeviceID && Phone == "+7111" && Description == "added by a manager";
                }
                Assert.True(flListed);

                C.WriteInt(7); C.WriteBlock(ItemZip(ExpertID, "Ivanov", "epass", "RU", true));
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(10);
                Count = C.ReadInt();
                flListed = false;
                for (int i = 0; i < Count; i++) {
                    string ID = ReadPlain(C), Name = ReadPlain(C), Zone = ReadPlain(C);
                    flListed |= ID == ExpertID && Name == "Ivanov";
                }
                Assert.True(flListed);
                Assert.Equal(1, Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.IsExpertEnabled(ExpertID));

                C.WriteInt(13);
                Assert.Contains("<Domain Name=\"MOW\"", C.ReadText(Encoding.UTF8));

                // the device's day log, as its sessions write it
                Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID).Log.WriteCreateNewObjectEvent("77");
                C.WriteInt(11); C.WriteText(DeviceID, Encoding.ASCII); C.WriteBlock(BitConverter.GetBytes(DateTime.Now.ToOADate()));
                Assert.Contains("<ObjectID>77</ObjectID>", C.ReadText(Encoding.UTF8));
                // A day 400 days back answers -6.
                C.WriteInt(11); C.WriteText(DeviceID, Encoding.ASCII); C.WriteBlock(BitConverter.GetBytes(DateTime.Now.AddDays(-400).ToOADate()));
                Assert.Equal(-6, C.ReadInt());

                C.WriteInt(6); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Equal(1, C.ReadInt());
                Assert.Null(Host.Program.DevicesServer.Devices.Devices_GetItem(DeviceID));
                // Removing the same device twice answers -5 the second time.
                C.WriteInt(6); C.WriteText(DeviceID, Encoding.ASCII);
                Assert.Equal(-5, C.ReadInt());
                C.WriteInt(8); C.WriteText(ExpertID, Encoding.ASCII);
                Assert.Equal(1, C.ReadInt());

                // An unknown command answers -2 and leaves the session open, so command 4 can
                // still end it.
                C.WriteInt(99);
                Assert.Equal(-2, C.ReadInt());
                C.WriteInt(4);
            }
        }

        [Fact]
        public void Manager_RunsTheWorkerPool_WithTheManagerPassword() {
            using (var C = Manager()) {
                // The password goes unscrambled; a wrong one answers -4 and the connection stays
                // usable.
                C.WriteInt(19); C.WritePlain(Encoding.ASCII.GetBytes("wrong"));
                Assert.Equal(-4, C.ReadInt());
                C.WriteInt(19); C.WritePlain(Encoding.ASCII.GetBytes(C.Password));
                // Command 19 answers with the new worker's name, which the later commands use.
                string Worker = C.ReadText(Encoding.UTF8);
                C.WriteInt(22); C.WritePlain(Encoding.ASCII.GetBytes(C.Password)); C.WriteText(Worker, Encoding.UTF8);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(24);
                string Status = C.ReadText(Encoding.UTF8);
                // The status lists entries as "<worker>,<a>,<b>,...", separated by ';'; a new
                // worker shows 1,1,0.
                Assert.Contains(Worker + ",1,1,0,", Status);
                foreach (int Command in new[] { 21, 23 }) {
                    C.WriteInt(Command); C.WritePlain(Encoding.ASCII.GetBytes(C.Password)); C.WriteText(Worker, Encoding.UTF8);
                    Assert.Equal(1, C.ReadInt());
                }
                C.WriteInt(24);
                // After 21 and 23 both flags read 0.
                Assert.Contains(Worker + ",0,0,", C.ReadText(Encoding.UTF8));
                C.WriteInt(25); C.WritePlain(Encoding.ASCII.GetBytes(C.Password));
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(24);
                // Command 25 takes no worker name and brings both flags back to 1.
                Assert.Contains(Worker + ",1,1,", C.ReadText(Encoding.UTF8));
                C.WriteInt(20); C.WritePlain(Encoding.ASCII.GetBytes(C.Password)); C.WriteText(Worker, Encoding.UTF8);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(24);
                // After 20 no status entry starts with this worker's name.
                Assert.DoesNotContain(C.ReadText(Encoding.UTF8).Split(';'), Item => Item.StartsWith(Worker + ","));
                C.WriteInt(4);
            }
        }

        [Fact]
        public void SiteAdmin_KeepsTariffsTransactionsAndServices() {
            var Adapter = Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter;
            string DeviceID = Guid.NewGuid().ToString().ToUpper();
            Adapter.RegisterDevice(DeviceID, "Site-" + DeviceID, "p", "RU", "", "");
            int UID = Adapter.GetUIDByGUID(DeviceID);
            using (var C = new TScrambledClient(Host.SiteAdminPort, Host.Program.SiteAdminServer.Configuration.SiteAdminPassword)) {
                // Tariff_ID 0 makes a new tariff, and the answer carries its ID; the DeviceID in
                // the name lets command 13 find only this tariff.
                C.WriteInt(11); C.WriteText("<ROOT><Tariff_ID>0</Tariff_ID><Tariff_Name>Night " + DeviceID + "</Tariff_Name></ROOT>", Win);
                var Doc = new XmlDocument();
                Doc.LoadXml(C.ReadText(Win));
                string TariffID = Doc.SelectSingleNode("/ROOT/TariffID").InnerText;
                C.WriteInt(13); C.WriteText("Night " + DeviceID, Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal(TariffID, Doc.SelectSingleNode("/ROOT/Tariffs/Item/id").InnerText);

                // A Summa of 300.5 comes back as "300.50", with two decimals.
                C.WriteInt(10); C.WriteText("<ROOT><ID>" + UID + "</ID><Summa>300.5</Summa><Payer_FIO>Kassa</Payer_FIO></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal("0", Doc.SelectSingleNode("/ROOT/Result/Code").InnerText);
                C.WriteInt(9); C.WriteText("<ROOT><ID>" + UID + "</ID></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal("300.50", Doc.SelectSingleNode("/ROOT/Transactions/Item/summa").InnerText);

                C.WriteInt(8); C.WriteText("<ROOT><ID>" + UID + "</ID></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal("Site-" + DeviceID, Doc.SelectSingleNode("/ROOT/login").InnerText);

                // ID 0 makes a new service, so its answer must carry a non-zero ServiceID.
                C.WriteInt(6); C.WriteText("<ROOT><ExpertID>" + UID + "</ExpertID><ID>0</ID><FIO>ECG</FIO><Price>100</Price><Rate>60</Rate><Type>0</Type></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.NotEqual("0", Doc.SelectSingleNode("/ROOT/ServiceID").InnerText);
                C.WriteInt(12); C.WriteText("<ROOT><ID>" + TariffID + "</ID></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal("0", Doc.SelectSingleNode("/ROOT/Result/Code").InnerText);
                C.WriteInt(4);
            }
        }

        [Fact]
        public void SiteAdmin_ListsExpertsSetsTheirTariffAndRemovesServices_AndAnswersMinusOneWithoutDatabase() {
            var Server = Host.Program.DevicesServer.ExpertsServer;
            string ExpertID = Guid.NewGuid().ToString().ToUpper();
            Server.DatabaseAdapter.RegisterExpert(ExpertID, "Admin" + ExpertID, "p", "RU", "", "");
            int UID = Server.DatabaseAdapter.GetUIDByGUID(ExpertID);
            int ServiceID = Server.DatabaseAdapter.Expert_ChangeService(UID, 0, "ECG", 100m, 50m, 0, 0, 0, 0);
            using (var C = new TScrambledClient(Host.SiteAdminPort, Host.Program.SiteAdminServer.Configuration.SiteAdminPassword)) {
                var Doc = new XmlDocument();
                C.WriteInt(14); C.WriteText("<ROOT><ExpertID>" + UID + "</ExpertID><Tariff_ID>5</Tariff_ID></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                C.WriteInt(5); C.WriteText("Admin" + ExpertID, Win);
                Doc.LoadXml(C.ReadText(Win));
                Assert.Equal("5", Doc.SelectSingleNode("/ROOT/Experts/Item/tariff_id").InnerText);
                // The services field is "<id>:<name>:<price>;" with the price to two decimals, for
                // example "12:ECG:100.00;".
                Assert.Equal(ServiceID + ":ECG:100.00;", Doc.SelectSingleNode("/ROOT/Experts/Item/services").InnerText);
                C.WriteInt(7); C.WriteText("<ROOT><ID>" + ServiceID + "</ID></ROOT>", Win);
                Doc.LoadXml(C.ReadText(Win));
                C.WriteInt(5); C.WriteText("Admin" + ExpertID, Win);
                Doc.LoadXml(C.ReadText(Win));
                // Once the only service is removed, the field is empty rather than missing.
                Assert.Equal("", Doc.SelectSingleNode("/ROOT/Experts/Item/services").InnerText);

                // the database goes away
                var Adapter = Server.DatabaseAdapter;
                // The settings are pointed at a free port where nothing listens, and a new adapter
                // is made from them, so database calls fail.
                TMariaDB.WriteSettings(TMariaDB.FreePort());
                Server.DatabaseAdapter = new TDatabaseAdapter();
                try {
                    C.WriteInt(13); C.WriteText("", Win);
                    // With the database gone, commands answer -1 instead of dropping the
                    // connection.
                    Assert.Equal(-1, C.ReadInt());
                    C.WriteInt(9); C.WriteText("<ROOT><ID>" + UID + "</ID></ROOT>", Win);
                    Assert.Equal(-1, C.ReadInt());
                } finally {
                    // Both the adapter and the settings are put back even on failure, because
                    // later tests share this host's database.
                    Server.DatabaseAdapter = Adapter;
                    TMariaDB.WriteSettings(Host.DB.Port);
                }
                C.WriteInt(4);
            }
        }

        [Fact]
        public void Manager_ReadsExpertLogsAndListsAndEditsExperts() {
            string ExpertID = Guid.NewGuid().ToString().ToUpper();
            using (var C = Manager()) {
                C.WriteInt(7); C.WriteBlock(ItemZip(ExpertID, "Petrova", "epass", "RU.MOW"));
                Assert.Equal(1, C.ReadInt());
                // The phone number, comma included, is stored and listed as sent.
                C.WriteInt(18); C.WriteText(ExpertID, Encoding.ASCII); C.WriteText("<ROOT><PhoneNumber>+7222,1</PhoneNumber><Zone>RU.SPB</Zone></ROOT>", Win);
                Assert.Equal(1, C.ReadInt());
                C.WriteInt(15);
                int Count = C.ReadInt();
                bool flListed = false;
                for (int i = 0; i < Count; i++) {
                    string ID = ReadPlain(C), Name = ReadPlain(C), Zone = ReadPlain(C), Phone = ReadPlain(C), Description = ReadPlain(C);
                    flListed |= ID == ExpertID && Zone == "RU.SPB" && Phone == "+7222,1";
                }
                Assert.True(flListed);
                // The logout event is written straight into the expert's log so that command 9 has
                // an entry for today.
                Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.Experts.List().Find(E => E.ExpertID == ExpertID).Log.WriteLogoutEvent();
                C.WriteInt(9); C.WriteText(ExpertID, Encoding.ASCII); C.WriteBlock(BitConverter.GetBytes(DateTime.Now.ToOADate()));
                Assert.Contains("<MSG1>", C.ReadText(Encoding.UTF8));
                C.WriteInt(8); C.WriteText(ExpertID, Encoding.ASCII);
                Assert.Equal(1, C.ReadInt());
            }
        }

        [Fact]
        public void InactiveServers_CloseTheConnection() {
            // The host is shared, so the finally block sets the server active again even if the
            // assertion fails.
            Host.Program.SiteAdminServer.Configuration.ServerIsActive = false;
            try {
                // An inactive server closes the connection, and the client's constructor throws an
                // IOException.
                Assert.ThrowsAny<IOException>(() => new TScrambledClient(Host.SiteAdminPort, "x"));
            } finally {
                Host.Program.SiteAdminServer.Configuration.ServerIsActive = true;
            }
        }
    }
}
