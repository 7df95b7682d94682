using System;
using System.Text;
using System.Xml;
using EvroVio;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// xUnit runs the tests of one collection one after another and gives them the shared
    /// TElviTroHost. IsConnected_IsFalseWithNoServer rewrites the connection settings, which other
    /// tests rely on.
    /// </summary>
    [Collection("ElviTro")]
    public class DatabaseAdapterTests {
        private readonly TMariaDB DB;

        public DatabaseAdapterTests(TElviTroHost Host) {
            DB = Host.DB;
            // Every test gets a new instance, so this points the adapter settings back at the test
            // database before each test. A test that rewrote them to another port then cannot
            // affect the next one.
            TMariaDB.WriteSettings(DB.Port);
        }

        private static XmlDocument Xml(byte[] Data) {
            var Doc = new XmlDocument();
            // The adapter's XML blobs are decoded as Windows-1251 bytes, not UTF-8.
            Doc.LoadXml(Encoding.GetEncoding(1251).GetString(Data));
            return Doc;
        }

        private static string NewID() {
            return Guid.NewGuid().ToString().ToUpper();
        }

        [Fact]
        public void RegisteredDeviceAndExpert_AreReadBackAndChecked() {
            var Adapter = new TDatabaseAdapter();
            Assert.True(Adapter.IsConnected());
            string DeviceID = NewID(), ExpertID = NewID();
            // An unknown ID gives a different code depending on the kind: -10 for a device, -3 for
            // an expert.
            Assert.Equal(-10, Adapter.IsDeviceEnabled(DeviceID));
            Assert.Equal(-3, Adapter.IsExpertEnabled(ExpertID));

            Adapter.RegisterDevice(DeviceID, "Device 1", "dpass", "RU.MOW", "+700", "ECG recorder");
            Adapter.RegisterExpert(ExpertID, "Ivanov", "epass", "RU", "+701,1", "cardiologist");
            // Once registered, an enabled device answers 0 but an enabled expert answers 1.
            Assert.Equal(0, Adapter.IsDeviceEnabled(DeviceID));
            Assert.Equal(1, Adapter.IsExpertEnabled(ExpertID));
            // An expert's GUID is not accepted as a device's.
            Assert.Equal(-10, Adapter.IsDeviceEnabled(ExpertID));

            // The registration calls take no name, patronymic or extra XML, so these are set
            // directly. The device is also made inactive here.
            DB.Sql("UPDATE elvitro.site_users SET name = 'Petr', patronymic = 'Ilyich', extra = '<ROOT><Skype>ivanov.cardio</Skype></ROOT>' WHERE guid = '" + ExpertID + "'; " +
                "UPDATE elvitro.site_users SET active = 0 WHERE guid = '" + DeviceID + "'");
            // An inactive device gives -17, unlike an unknown one at -10.
            Assert.Equal(-17, Adapter.IsDeviceEnabled(DeviceID));

            Adapter.GetSiteUserInfo(ExpertID, out string Region, out string Surname, out string Name, out string Patronymic, out string Extra);
            Assert.Equal(new[] { "RU", "Ivanov", "Petr", "Ilyich" }, new[] { Region, Surname, Name, Patronymic });
            // The phone comes back exactly as registered, including the ",1" tail.
            Adapter.GetSiteUserInfo1(ExpertID, out _, out _, out _, out _, out string Phone);
            Assert.Equal("+701,1", Phone);
            // This overload reads the Skype value from the extra XML set above.
            Adapter.GetSiteUserInfo(ExpertID, out string Skype);
            Assert.Equal("ivanov.cardio", Skype);
            string ExpertName = "robot";
            // The preset "robot" must be replaced by surname, name and patronymic joined with
            // single spaces.
            Adapter.GetExpertSiteName(ExpertID, ref ExpertName);
            Assert.Equal("Ivanov Petr Ilyich", ExpertName);
            int UID = Adapter.GetUIDByGUID(ExpertID);
            // Looked up by UID, the login is the name given to RegisterExpert.
            Adapter.GetSiteUserInfo(UID, out string Login, out _, out _, out _);
            Assert.Equal("Ivanov", Login);
            Adapter.GetSiteUserInfo(ExpertID, out byte[] Card);
            Assert.Equal(ExpertID, Xml(Card).SelectSingleNode("/ROOT/Users/Item/guid").InnerText);
            // An unknown GUID gives a null card, not an empty document.
            Adapter.GetSiteUserInfo(NewID(), out byte[] NoCard);
            Assert.Null(NoCard);

            Adapter.SetExpertOnlineStatus(ExpertID, true);
            Adapter.SetUserDomains(ExpertID, "RU.MOW,RU.SPB");
            // "Ivan" is expected to find the expert whose surname is Ivanov.
            Adapter.SearchSiteItem("<ROOT><Name>Ivan</Name><Kind>E</Kind></ROOT>", out byte[] Found);
            // Other items may match the same name, so the expert is picked out by its guid.
            XmlNode Item = Xml(Found).SelectSingleNode("/ROOT/Items/Item[guid='" + ExpertID + "']");
            Assert.NotNull(Item);

            // With the right login and password GuidStatus is 0. The returned users ID must equal
            // the UID looked up by GUID.
            Adapter.GetExpertSiteInfo(DeviceID, "Device 1", "dpass", out int SiteUsersID, out int GuidStatus, out int Activity, out _, out _, out _, out string SULogin, out _);
            Assert.Equal(new[] { 0, 0 }, new[] { GuidStatus, Activity });
            Assert.Equal(Adapter.GetUIDByGUID(DeviceID), SiteUsersID);
            // A wrong password sets GuidStatus to 2.
            Adapter.GetExpertSiteInfo(DeviceID, "Device 1", "wrong", out _, out GuidStatus, out _, out _, out _, out _, out _, out _);
            Assert.Equal(2, GuidStatus);
            Adapter.Close();
        }

        [Fact]
        public void Orders_AreStartedAndCommittedWithAndWithoutBilling() {
            var Adapter = new TDatabaseAdapter();
            string DeviceID = NewID(), ExpertID = NewID();
            Adapter.RegisterDevice(DeviceID, "D", "p", "RU", "", "");
            Adapter.RegisterExpert(ExpertID, "E", "p", "RU", "", "");
            int DeviceUID = Adapter.GetUIDByGUID(DeviceID), ExpertUID = Adapter.GetUIDByGUID(ExpertID);
            Adapter.AddSiteUserTransaction(DeviceUID, 1000m, "cash desk");
            // This service charges the device 150 and credits the expert 100.
            Adapter.Expert_ChangeService(ExpertUID, 0, "ECG conclusion", 150m, 100m, (int)TMeasurementType.Standard, 0, 0, 0);

            var Order = new TBillingOrder();
            // The same number, 17, is passed again to both SetOrderStatus calls for this order.
            Adapter.StartMeasurementOrder(Order, DeviceID, TMeasurementType.Standard, 17, ExpertID);
            Assert.NotEqual(0, Order.OrderID);
            Adapter.SetOrderStatus(Order.OrderID, TMeasurementOrderStatus.Completed, TMeasurementType.Standard, 17);
            Adapter.SetOrderStatus(Order.OrderID, ExpertsServer.TExpertsOrderStatus.SucceededProcessByExpert, TMeasurementType.Standard, 17, "Petrov P.", "P-1", "C-1", "rest");
            Adapter.CommitDeviceOrderTransaction(DeviceID, ExpertID, Order.OrderID, true, "rest");
            // The device pays 1000 - 150 = 850, and the expert goes from 0 to 100.
            Assert.Equal(850m, Adapter.GetUserAccount(DeviceUID));
            Assert.Equal(100m, Adapter.GetUserAccount(ExpertUID));
            // a second commit of the same order moves nothing
            Adapter.CommitDeviceOrderTransaction(DeviceID, ExpertID, Order.OrderID, true, "rest");
            Assert.Equal(850m, Adapter.GetUserAccount(DeviceUID));

            var Free = new TBillingOrder();
            Adapter.StartMeasurementOrder(Free, DeviceID, TMeasurementType.Standard, 18, ExpertID);
            // Committing without billing moves no money. The order is still listed, with a cost of
            // 0.
            Adapter.CommitDeviceOrderTransaction(DeviceID, ExpertID, Free.OrderID, false, "");
            Assert.Equal(850m, Adapter.GetUserAccount(DeviceUID));

            Adapter.GetDeviceExpertOrders(DeviceID, out TDeviceExpertOrder[] Orders);
            Assert.Equal(2, Orders.Length);
            // Orders are listed in the order they were started. The paid one comes first, with its
            // cost as a double.
            Assert.Equal(Order.OrderID, Orders[0].OrderID);
            Assert.Equal(ExpertID, Orders[0].ExpertID);
            Assert.Equal(150.0, Orders[0].OrderCast);
            Assert.Equal(0.0, Orders[1].OrderCast);

            Adapter.SetSiteUserBillingFlags(DeviceID, 1);
            Assert.Equal(1, Adapter.GetSiteUserBillingFlags(DeviceID));
            Adapter.Close();
        }

        [Fact]
        public void Transactions_AreAddedAndListed() {
            var Adapter = new TDatabaseAdapter();
            string DeviceID = NewID();
            Adapter.RegisterDevice(DeviceID, "D", "p", "RU", "", "");
            int UID = Adapter.GetUIDByGUID(DeviceID);
            Adapter.AddSiteUserTransaction(UID, 200.5m, "Sidorov");
            Adapter.AddSiteUserTransaction(UID, -50m, "refund");
            // Negative amounts are accepted and subtract: 200.5 - 50 = 150.5.
            Assert.Equal(150.5m, Adapter.GetUserAccount(UID));

            Adapter.GetSiteUserTransactionInfos(DeviceID, out byte[] ByGUID);
            XmlNodeList Items = Xml(ByGUID).SelectNodes("/ROOT/Transactions/Item");
            Assert.Equal(2, Items.Count);
            // Items come in the order they were added.
            Assert.Equal("Sidorov", Items[0].SelectSingleNode("payer_fio").InnerText);
            // Sums are written with two decimals: 200.5 becomes "200.50".
            Assert.Equal("200.50", Items[0].SelectSingleNode("summa").InnerText);

            // DateTime.MaxValue is accepted as the upper bound. A window starting tomorrow holds
            // neither transaction.
            Adapter.GetSiteUserTransactionInfos(UID, DateTime.Now.AddDays(1), DateTime.MaxValue, out byte[] Later);
            Assert.Empty(Xml(Later).SelectNodes("/ROOT/Transactions/Item"));
            Adapter.Close();
        }

        [Fact]
        public void TariffsAndServices_AreChangedListedAndRemoved() {
            var Adapter = new TDatabaseAdapter();
            // The unique name makes this tariff the only one the name filter can return.
            string Name = "Tariff " + NewID();
            // ID 0 creates a tariff and returns its new ID. An existing ID renames that tariff and
            // returns the same ID.
            int TariffID = Adapter.ChangeTariff(0, Name);
            Assert.Equal(TariffID, Adapter.ChangeTariff(TariffID, Name + " night"));
            // The renamed tariff is still found by the old name, so this filter is not an exact
            // match.
            Adapter.GetTariffsList(Name, out byte[] Tariffs);
            Assert.Equal(Name + " night", Xml(Tariffs).SelectSingleNode("/ROOT/Tariffs/Item/name").InnerText);
            Adapter.RemoveTariff(TariffID);
            Adapter.GetTariffsList(Name, out Tariffs);
            Assert.Empty(Xml(Tariffs).SelectNodes("/ROOT/Tariffs/Item"));

            string ExpertID = NewID();
            Adapter.RegisterExpert(ExpertID, "Expert " + ExpertID, "p", "RU", "", "");
            int ExpertUID = Adapter.GetUIDByGUID(ExpertID);
            Adapter.Expert_SetTariff(ExpertUID, 7);
            // As with tariffs, service ID 0 creates and an existing ID updates in place.
            int ServiceID = Adapter.Expert_ChangeService(ExpertUID, 0, "Holter", 500m, 300m, (int)TMeasurementType.Holter, 8, 20, 7);
            Assert.Equal(ServiceID, Adapter.Expert_ChangeService(ExpertUID, ServiceID, "Holter 24h", 600m, 300m, (int)TMeasurementType.Holter, 8, 20, 7));
            Adapter.GetExpertsList(ExpertID, out byte[] Experts);
            XmlNode Expert = Xml(Experts).SelectSingleNode("/ROOT/Experts/Item");
            Assert.Equal("7", Expert.SelectSingleNode("tariff_id").InnerText);
            // Services are listed as "id:name:price;" with two-decimal prices. Only the latest
            // name and price show.
            Assert.Equal(ServiceID + ":Holter 24h:600.00;", Expert.SelectSingleNode("services").InnerText);
            Adapter.Expert_RemoveService(ServiceID);
            Adapter.GetExpertsList(ExpertID, out Experts);
            // After removal the services element remains, with empty text.
            Assert.Equal("", Xml(Experts).SelectSingleNode("/ROOT/Experts/Item/services").InnerText);
            Adapter.Close();
        }

        [Fact]
        public void IsConnected_IsFalseWithNoServer() {
            // Nothing listens on a free port, so the adapter must report no connection.
            TMariaDB.WriteSettings(TMariaDB.FreePort());
            try {
                Assert.False(new TDatabaseAdapter().IsConnected());
            } finally {
                // Restored even on failure, so later tests in the collection reach the database.
                TMariaDB.WriteSettings(DB.Port);
            }
        }
    }
}
