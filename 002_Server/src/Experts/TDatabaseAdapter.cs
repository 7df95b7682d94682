using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;

namespace EvroVio
{
    /// <summary>
    /// Reads the same CFG/ExpertsServer.ini as TExpertsServerConfiguration, but here the port
    /// defaults to 3306 and a bad port is tolerated.
    /// </summary>
    public class TDatabaseAdapterConfiguration
    {
        public String DBServerHost = "127.0.0.1";
        public int DBServerPort = 3306;
        public String DBName = "";
        public String DBUserName = "";
        public String DBUserPassword = "";
        public bool flCheckAccount = false; // devices with no account flag need money on the account

        public TDatabaseAdapterConfiguration()
        {
            Load();
        }

        public void Load()
        {
            Utils.IniFile ini = new Utils.IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/ExpertsServer.ini");
            DBServerHost = ini.IniReadValue("START", "DBServerHost");
            try { DBServerPort = Convert.ToInt32(ini.IniReadValue("START", "DBServerPort")); } catch (Exception) { }
            DBName = ini.IniReadValue("START", "DBName");
            DBUserName = ini.IniReadValue("START", "DBUserName");
            DBUserPassword = ini.IniReadValue("START", "DBUserPassword");
            // Only the exact text "1" enables account checking; any other value, including "true",
            // leaves it off.
            flCheckAccount = ini.IniReadValue("START", "CheckAccount") == "1";
        }
    }

    // the site database (MariaDB): site users, billing, orders, transactions, tariffs, expert services
    public class TDatabaseAdapter
    {
        public TDatabaseAdapterConfiguration Configuration;
        private MySqlConnection Connection = null;

        public TDatabaseAdapter()
        {
            Configuration = new TDatabaseAdapterConfiguration();
            // An empty DBName means no database: Connection stays null and IsConnected returns
            // false.
            if (Configuration.DBName.Length == 0) return;
            // Connection Timeout=5 limits the wait for opening to 5 seconds.
            Connection = new MySqlConnection("Server=" + Configuration.DBServerHost + ";Port=" + Configuration.DBServerPort + ";Database=" + Configuration.DBName +
                ";Uid=" + Configuration.DBUserName + ";Pwd=" + Configuration.DBUserPassword + ";CharSet=utf8mb4;SslMode=None;Connection Timeout=5");
            try
            {
                Connection.Open();
                TLog.Instance.WriteInfo("DatabaseAdapter", "connected to " + Configuration.DBServerHost + ":" + Configuration.DBServerPort + "/" + Configuration.DBName);
            }
            catch (Exception E)
            {
                // A failed connect is only a warning. The adapter is still built, and IsConnected
                // tries to open again later.
                TLog.Instance.WriteWarning("DatabaseAdapter", "database is not connected: " + E.Message);
            }
        }

        public void Close()
        {
            lock (this)
            {
                if (Connection != null) Connection.Close();
                Connection = null;
            }
        }

        public bool IsConnected()
        {
            lock (this)
            {
                if (Connection == null) return false;
                try
                {
                    // A closed connection is reopened before the ping; any failure is reported as
                    // false instead of thrown.
                    if (Connection.State != System.Data.ConnectionState.Open) Connection.Open();
                    return Connection.Ping();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        //---------------------------------------------------------------------
        private MySqlCommand Command(string SQL, params object[] Parameters)
        {
            // Parameters are named by position, so the first value is @p0 and the second @p1. The
            // SQL texts below refer to them by index, so reordering arguments changes which column
            // gets which value.
            MySqlCommand C = new MySqlCommand(SQL, Connection);
            for (int i = 0; i < Parameters.Length; i++)
                C.Parameters.AddWithValue("@p" + i.ToString(), Parameters[i]);
            return C;
        }

        private int Execute(string SQL, params object[] Parameters)
        {
            // One MySqlConnection is shared and it runs one command at a time, so every command is
            // serialized on this lock.
            lock (this)
            {
                using (MySqlCommand C = Command(SQL, Parameters)) return C.ExecuteNonQuery();
            }
        }

        private object Scalar(string SQL, params object[] Parameters)
        {
            lock (this)
            {
                using (MySqlCommand C = Command(SQL, Parameters))
                {
                    object Result = C.ExecuteScalar();
                    // DBNull is turned into null, so callers check a single null for both "no row"
                    // and "NULL column".
                    return Result == DBNull.Value ? null : Result;
                }
            }
        }

        private int Insert(string SQL, params object[] Parameters)
        {
            lock (this)
            {
                using (MySqlCommand C = Command(SQL, Parameters))
                {
                    C.ExecuteNonQuery();
                    return (int)C.LastInsertedId;
                }
            }
        }

        // rows of a query, each column by name
        private List<Dictionary<string, object>> Rows(string SQL, params object[] Parameters)
        {
            List<Dictionary<string, object>> Result = new List<Dictionary<string, object>>();
            lock (this)
            {
                using (MySqlCommand C = Command(SQL, Parameters))
                using (MySqlDataReader R = C.ExecuteReader())
                {
                    while (R.Read())
                    {
                        Dictionary<string, object> Row = new Dictionary<string, object>();
                        // NULL columns become "" rather than null, so Text and XmlAnswer never see
                        // DBNull. Converting such a "" to a number throws.
                        for (int i = 0; i < R.FieldCount; i++) Row[R.GetName(i)] = R.IsDBNull(i) ? "" : R.GetValue(i);
                        Result.Add(Row);
                    }
                }
            }
            return Result;
        }

        private Dictionary<string, object> Row(string SQL, params object[] Parameters)
        {
            List<Dictionary<string, object>> Result = Rows(SQL, Parameters);
            // Only the first row is returned, and null when there is none; Rows still reads every
            // row.
            return Result.Count > 0 ? Result[0] : null;
        }

        // the answer of the site-admin and items-data requests: ROOT, Version, Result/Code, then the rows
        private static byte[] XmlAnswer(string ListName, List<Dictionary<string, object>> Items)
        {
            MemoryStream MemStream = new MemoryStream();
            // This answer is encoded in code page 1251, while GetDatabaseInfo writes UTF-8.
            XmlTextWriter Writer = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
            Writer.WriteStartDocument();
            Writer.WriteStartElement("ROOT");
            Writer.WriteElementString("Version", "1");
            Writer.WriteStartElement("Result");
            Writer.WriteElementString("Code", "0");
            Writer.WriteEndElement();
            Writer.WriteStartElement(ListName);
            foreach (Dictionary<string, object> Item in Items)
            {
                Writer.WriteStartElement("Item");
                foreach (KeyValuePair<string, object> Field in Item)
                    Writer.WriteElementString(Field.Key, Field.Value is DateTime ? ((DateTime)Field.Value).ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(Field.Value, System.Globalization.CultureInfo.InvariantCulture));
                Writer.WriteEndElement();
            }
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.WriteEndDocument();
            Writer.Flush();
            // The bytes are taken after Flush and before Close, while the stream is still open.
            byte[] Result = MemStream.ToArray();
            Writer.Close();
            return Result;
        }

        private static string Text(Dictionary<string, object> Row, string Name)
        {
            // A null row gives ""; a column name that is not in the row throws.
            return Row == null ? "" : Convert.ToString(Row[Name]);
        }

        //--- site users ------------------------------------------------------
        private void RegisterSiteUser(string Kind, string GUID, string Name, string Password, string Zone, string PhoneNumber, string TextDescription)
        {
            // On first insert the login is also stored as the surname (@p2 is used twice). On
            // update the surname is left as it is, and active is never set here.
            Execute("INSERT INTO site_users (guid, kind, login, password, surname, region, phone, description) VALUES (@p0, @p1, @p2, @p3, @p2, @p4, @p5, @p6) " +
                "ON DUPLICATE KEY UPDATE kind = @p1, login = @p2, password = @p3, region = @p4, phone = @p5, description = @p6",
                GUID, Kind, Name, Password, Zone, PhoneNumber, TextDescription);
        }

        public void RegisterDevice(string DeviceID, string Name, string Password, string Zone, string PhoneNumber, string TextDescription)
        {
            RegisterSiteUser("D", DeviceID, Name, Password, Zone, PhoneNumber, TextDescription);
        }

        public void RegisterExpert(string ExpertID, string Name, string Password, string Zone, string PhoneNumber, string TextDescription)
        {
            RegisterSiteUser("E", ExpertID, Name, Password, Zone, PhoneNumber, TextDescription);
        }

        // 0: the device may work; else the error code the device gets
        public int IsDeviceEnabled(string DeviceID)
        {
            object Active = Scalar("SELECT active FROM site_users WHERE guid = @p0 AND kind = 'D'", DeviceID);
            // A missing row or a NULL active both count as an unknown device.
            if (Active == null) return DevicesServer.DevicesServerDefines.errUnknownDevice;
            // Any active value other than 1 means blocked.
            return Convert.ToInt32(Active) == 1 ? 0 : DevicesServer.DevicesServerDefines.errDeviceIsBlocked;
        }

        // 1: the expert may work; -3 unknown to the database, -9 inactive
        public int IsExpertEnabled(string ExpertID)
        {
            object Active = Scalar("SELECT active FROM site_users WHERE guid = @p0 AND kind = 'E'", ExpertID);
            // -3 covers a missing row or NULL active; any active value other than 1 gives -9.
            if (Active == null) return -3;
            return Convert.ToInt32(Active) == 1 ? 1 : -9;
        }

        public void SetExpertOnlineStatus(string ExpertID, bool flOnline)
        {
            // The filter is on guid only, so this matches a user of either kind.
            Execute("UPDATE site_users SET online = @p1 WHERE guid = @p0", ExpertID, flOnline ? 1 : 0);
        }

        public void GetSiteUserInfo(string GUID, out string Region, out string Surname, out string Name, out string Patronymic, out string Extra)
        {
            Dictionary<string, object> R = Row("SELECT region, surname, name, patronymic, extra FROM site_users WHERE guid = @p0", GUID);
            Region = Text(R, "region"); Surname = Text(R, "surname"); Name = Text(R, "name"); Patronymic = Text(R, "patronymic"); Extra = Text(R, "extra");
        }

        public void GetSiteUserInfo1(string GUID, out string Region, out string Surname, out string Name, out string Patronymic, out string Phone)
        {
            Dictionary<string, object> R = Row("SELECT region, surname, name, patronymic, phone FROM site_users WHERE guid = @p0", GUID);
            Region = Text(R, "region"); Surname = Text(R, "surname"); Name = Text(R, "name"); Patronymic = Text(R, "patronymic"); Phone = Text(R, "phone");
        }

        public void GetSiteUserInfo(int SiteUserID, out string Login, out string Surname, out string Name, out string Patronymic)
        {
            Dictionary<string, object> R = Row("SELECT login, surname, name, patronymic FROM site_users WHERE id = @p0", SiteUserID);
            Login = Text(R, "login"); Surname = Text(R, "surname"); Name = Text(R, "name"); Patronymic = Text(R, "patronymic");
        }

        // the Skype name kept in the user's extra data
        public void GetSiteUserInfo(string GUID, out string Skype)
        {
            Skype = "";
            // An unknown user or an empty extra leaves Skype as "".
            string Extra = Convert.ToString(Scalar("SELECT extra FROM site_users WHERE guid = @p0", GUID));
            if (String.IsNullOrEmpty(Extra)) return;
            XmlDocument Doc = new XmlDocument();
            // A non-empty extra must be well-formed XML, or LoadXml throws. Indexing an empty node
            // list gives null, which the next line checks.
            Doc.LoadXml(Extra);
            XmlNode Node = Doc.DocumentElement.GetElementsByTagName("Skype")[0];
            if (Node != null) Skype = Node.InnerText;
        }

        // the user's card as XML; null when the user is unknown
        public void GetSiteUserInfo(string GUID, out byte[] Result)
        {
            List<Dictionary<string, object>> Items = Rows("SELECT id, guid, kind, login, surname, name, patronymic, region, phone, domains, active, billing_flags, account, tariff_id FROM site_users WHERE guid = @p0", GUID);
            // null tells an unknown user apart from an empty answer.
            Result = Items.Count == 0 ? null : XmlAnswer("Users", Items);
        }

        public void GetExpertSiteName(string ExpertID, ref string ExpertName)
        {
            Dictionary<string, object> R = Row("SELECT surname, name, patronymic FROM site_users WHERE guid = @p0", ExpertID);
            if (R == null) return;
            // Parts are joined by single spaces and only the ends are trimmed, so an empty middle
            // name gives "A  C". If everything is empty, the caller's name is kept.
            string Name = (Text(R, "surname") + " " + Text(R, "name") + " " + Text(R, "patronymic")).Trim();
            if (Name.Length > 0) ExpertName = Name;
        }

        // a device's site account: GuidStatus 0 when the number, password and GUID belong together, 1 when the GUID is unknown, 2 when they do not match
        public void GetExpertSiteInfo(string GUID, string PIN, string Password, out int SiteUsersID, out int GuidStatus, out int Activity,
            out string Surname, out string Name, out string Patronymic, out string SULogin, out string SUPassword)
        {
            Dictionary<string, object> R = Row("SELECT id, login, password, active, surname, name, patronymic FROM site_users WHERE guid = @p0", GUID);
            // Every out value is set before the lookup, so early returns still leave them defined.
            SiteUsersID = 0; GuidStatus = 1; Activity = 0; Surname = ""; Name = ""; Patronymic = ""; SULogin = ""; SUPassword = "";
            if (R == null) return;
            // Both comparisons are exact and case-sensitive; the PIN is compared with the login.
            if (Text(R, "login") != PIN || Text(R, "password") != Password)
            {
                GuidStatus = 2;
                return;
            }
            GuidStatus = 0;
            SiteUsersID = Convert.ToInt32(R["id"]);
            Activity = Convert.ToInt32(R["active"]);
            Surname = Text(R, "surname"); Name = Text(R, "name"); Patronymic = Text(R, "patronymic");
            SULogin = Text(R, "login"); SUPassword = Text(R, "password");
        }

        // RequestData: <ROOT> with any of GUID, Login, Name (a part of the surname), Kind (D or E)
        public void SearchSiteItem(string RequestData, out byte[] Result)
        {
            XmlDocument Request = new XmlDocument();
            Request.LoadXml(RequestData);
            string SQL = "SELECT id, guid, kind, login, surname, name, patronymic, region, phone, active FROM site_users WHERE 1 = 1";
            List<object> Parameters = new List<object>();
            foreach (string Field in new string[] { "GUID", "Login", "Name", "Kind" })
            {
                XmlNode Node = Request.DocumentElement.SelectSingleNode(Field);
                // An absent or empty field adds no filter; with no filters at all, every user is
                // listed.
                if (Node == null || Node.InnerText.Length == 0) continue;
                string Column = Field == "Name" ? "surname" : Field.ToLower();
                // Parameters.Count is the next free index, so names stay in step: Login and Kind
                // give @p0 and @p1.
                SQL += " AND " + Column + (Field == "Name" ? " LIKE " : " = ") + "@p" + Parameters.Count;
                // Name is a substring match on the surname; % or _ in the typed text also act as
                // LIKE wildcards.
                Parameters.Add(Field == "Name" ? "%" + Node.InnerText + "%" : Node.InnerText);
            }
            Result = XmlAnswer("Items", Rows(SQL + " ORDER BY id", Parameters.ToArray()));
        }

        public void SetUserDomains(string GUID, string Domains)
        {
            Execute("UPDATE site_users SET domains = @p1 WHERE guid = @p0", GUID, Domains);
        }

        //--- billing ---------------------------------------------------------
        public int GetUIDByGUID(string GUID)
        {
            object ID = Scalar("SELECT id FROM site_users WHERE guid = @p0", GUID);
            return ID == null ? 0 : Convert.ToInt32(ID);
        }

        public decimal GetUserAccount(int UID)
        {
            object Account = Scalar("SELECT account FROM site_users WHERE id = @p0", UID);
            return Account == null ? 0 : Convert.ToDecimal(Account);
        }

        public int GetSiteUserBillingFlags(string GUID)
        {
            object Flags = Scalar("SELECT billing_flags FROM site_users WHERE guid = @p0", GUID);
            return Flags == null ? 0 : Convert.ToInt32(Flags);
        }

        public void SetSiteUserBillingFlags(string GUID, int BillingFlags)
        {
            Execute("UPDATE site_users SET billing_flags = @p1 WHERE guid = @p0", GUID, BillingFlags);
        }

        public void AddSiteUserTransaction(int SiteUserID, decimal Summa, string PayerFIO)
        {
            AddTransaction(SiteUserID, Summa, PayerFIO, 0);
        }

        private void AddTransaction(int SiteUserID, decimal Summa, string PayerFIO, int OrderID)
        {
            // Summa is signed, and a negative value debits the account. The balance changes first,
            // then the transaction row is written.
            Execute("UPDATE site_users SET account = account + @p1 WHERE id = @p0", SiteUserID, Summa);
            Execute("INSERT INTO transactions (site_user_id, time, summa, payer_fio, order_id) VALUES (@p0, NOW(), @p1, @p2, @p3)", SiteUserID, Summa, PayerFIO, OrderID);
        }

        public void GetSiteUserTransactionInfos(string GUID, out byte[] Result)
        {
            // An unknown GUID gives UID 0, and the query then runs for site_user_id 0.
            GetSiteUserTransactionInfos(GetUIDByGUID(GUID), DateTime.MinValue, DateTime.MaxValue, out Result);
        }

        public void GetSiteUserTransactionInfos(int SiteUserID, DateTime BeginTime, DateTime EndTime, out byte[] Result)
        {
            // MySQL DATETIME starts at year 1000, so DateTime.MinValue and MaxValue are clamped
            // into range. Rows after 9999-01-01 are therefore not returned.
            if (BeginTime < new DateTime(1000, 1, 1)) BeginTime = new DateTime(1000, 1, 1);
            if (EndTime > new DateTime(9999, 1, 1)) EndTime = new DateTime(9999, 1, 1);
            Result = XmlAnswer("Transactions", Rows("SELECT id, time, summa, payer_fio, order_id FROM transactions WHERE site_user_id = @p0 AND time >= @p1 AND time <= @p2 ORDER BY id",
                SiteUserID, BeginTime, EndTime));
        }

        //--- orders ----------------------------------------------------------
        public void StartMeasurementOrder(TBillingOrder Order, string DeviceID, TMeasurementType MeasurementType, int MeasurementID, string ExpertID)
        {
            // A new order starts with status 1, and its generated id is written back into
            // Order.OrderID.
            Order.OrderID = Insert("INSERT INTO orders (device_guid, expert_guid, measurement_type, measurement_id, status, created, updated) VALUES (@p0, @p1, @p2, @p3, 1, NOW(), NOW())",
                DeviceID, ExpertID, (int)MeasurementType, MeasurementID);
        }

        public void SetOrderStatus(int OrderID, int Status, TMeasurementType MeasurementType, int MeasurementID)
        {
            Execute("UPDATE orders SET status = @p1, measurement_type = @p2, measurement_id = @p3, updated = NOW() WHERE id = @p0", OrderID, Status, (int)MeasurementType, MeasurementID);
        }

        public void SetOrderStatus(int OrderID, TMeasurementOrderStatus Status, TMeasurementType MeasurementType, int MeasurementID)
        {
            SetOrderStatus(OrderID, (int)Status, MeasurementType, MeasurementID);
        }

        public void SetOrderStatus(int OrderID, ExpertsServer.TExpertsOrderStatus Status, TMeasurementType MeasurementType, int MeasurementID,
            string PatientFN, string PatientCode, string PatientCN, string Taktika)
        {
            SetOrderStatus(OrderID, (int)Status, MeasurementType, MeasurementID);
            // Null patient fields and tactics are stored as "".
            Execute("UPDATE orders SET patient_fn = @p1, patient_code = @p2, patient_cn = @p3, taktika = @p4 WHERE id = @p0", OrderID, PatientFN ?? "", PatientCode ?? "", PatientCN ?? "", Taktika ?? "");
        }

        // the expert's service that fits the order's measurement type at this hour
        private Dictionary<string, object> OrderService(int ExpertUID, int MeasurementType)
        {
            int Hour = DateTime.Now.Hour;
            // A service matches when from_hour <= hour < till_hour, and till_hour 0 means open
            // until midnight. For example, 8..20 covers hours 8 to 19, and 20..0 covers 20 to 23.
            // The first match by id wins.
            return Row("SELECT price, rate FROM expert_services WHERE expert_id = @p0 AND type = @p1 AND from_hour <= @p2 AND (till_hour = 0 OR till_hour > @p2) ORDER BY id",
                ExpertUID, MeasurementType, Hour);
        }

        // closes the order; with billing the device pays the service's price and the expert earns its rate
        public void CommitDeviceOrderTransaction(string DeviceID, string ExpertID, int OrderID, bool flBilling, string Taktika)
        {
            Dictionary<string, object> Order = Row("SELECT measurement_type, committed FROM orders WHERE id = @p0", OrderID);
            // Unknown or already committed orders are skipped, so a repeated commit charges
            // nothing.
            if (Order == null || Convert.ToInt32(Order["committed"]) == 1) return;
            decimal Price = 0;
            if (flBilling)
            {
                int DeviceUID = GetUIDByGUID(DeviceID), ExpertUID = GetUIDByGUID(ExpertID);
                // The service is chosen by the hour of the commit, not the hour the order was
                // created.
                Dictionary<string, object> Service = OrderService(ExpertUID, Convert.ToInt32(Order["measurement_type"]));
                if (Service != null)
                {
                    Price = Convert.ToDecimal(Service["price"]);
                    // The device pays the price and the expert earns the rate as separate
                    // transactions. A side with UID 0 or a zero amount gets no transaction, but
                    // the price is still stored on the order.
                    if (DeviceUID != 0 && Price != 0) AddTransaction(DeviceUID, -Price, ExpertID, OrderID);
                    decimal Rate = Convert.ToDecimal(Service["rate"]);
                    if (ExpertUID != 0 && Rate != 0) AddTransaction(ExpertUID, Rate, DeviceID, OrderID);
                }
            }
            // The committed flag is set last. Price is 0 without billing or when no service
            // matched.
            Execute("UPDATE orders SET committed = 1, price = @p1, taktika = @p2, updated = NOW() WHERE id = @p0", OrderID, Price, Taktika ?? "");
        }

        public void GetDeviceExpertOrders(string DeviceID, out TDeviceExpertOrder[] ExpertOrders)
        {
            List<Dictionary<string, object>> Items = Rows("SELECT id, expert_guid, price, measurement_id, status FROM orders WHERE device_guid = @p0 ORDER BY id", DeviceID);
            ExpertOrders = new TDeviceExpertOrder[Items.Count];
            for (int i = 0; i < Items.Count; i++)
            {
                ExpertOrders[i] = new TDeviceExpertOrder();
                ExpertOrders[i].OrderID = Convert.ToInt32(Items[i]["id"]);
                ExpertOrders[i].ExpertID = Text(Items[i], "expert_guid");
                ExpertOrders[i].OrderCast = Convert.ToDouble(Items[i]["price"]);
                ExpertOrders[i].Description = "measurement " + Text(Items[i], "measurement_id") + ", status " + Text(Items[i], "status");
            }
        }

        //--- experts, services and tariffs -----------------------------------
        public void GetExpertsList(string NameContext, out byte[] Result)
        {
            List<Dictionary<string, object>> Experts = Rows("SELECT id, guid, login, surname, name, patronymic, region, phone, active, online, tariff_id, account FROM site_users " +
                "WHERE kind = 'E' AND (surname LIKE @p0 OR login LIKE @p0) ORDER BY id", "%" + (NameContext ?? "") + "%");
            foreach (Dictionary<string, object> Expert in Experts)
            {
                // One services query runs per expert.
                List<Dictionary<string, object>> Services = Rows("SELECT id, fio, price, rate, type, from_hour, till_hour, tariff_id FROM expert_services WHERE expert_id = @p0 ORDER BY id", Expert["id"]);
                StringBuilder S = new StringBuilder();
                foreach (Dictionary<string, object> Service in Services)
                    S.Append(Service["id"] + ":" + Service["fio"] + ":" + Convert.ToString(Service["price"], System.Globalization.CultureInfo.InvariantCulture) + ";");
                Expert["services"] = S.ToString();
            }
            Result = XmlAnswer("Experts", Experts);
        }

        // ServiceID 0 (or unknown) adds a service; returns the service's id
        public int Expert_ChangeService(int ExpertID, int ServiceID, string FIO, decimal Price, decimal Rate, int Type, int FromHour, int TillHour, int TariffID)
        {
            // ServiceID is returned only when the UPDATE reports a row. Otherwise a new service is
            // inserted and its new id is returned instead of ServiceID.
            if (ServiceID != 0 && Execute("UPDATE expert_services SET expert_id = @p0, fio = @p2, price = @p3, rate = @p4, type = @p5, from_hour = @p6, till_hour = @p7, tariff_id = @p8 WHERE id = @p1",
                ExpertID, ServiceID, FIO, Price, Rate, Type, FromHour, TillHour, TariffID) > 0) return ServiceID;
            return Insert("INSERT INTO expert_services (expert_id, fio, price, rate, type, from_hour, till_hour, tariff_id) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                ExpertID, FIO, Price, Rate, Type, FromHour, TillHour, TariffID);
        }

        public void Expert_RemoveService(int ServiceID)
        {
            Execute("DELETE FROM expert_services WHERE id = @p0", ServiceID);
        }

        public void Expert_SetTariff(int ExpertID, int TariffID)
        {
            Execute("UPDATE site_users SET tariff_id = @p1 WHERE id = @p0", ExpertID, TariffID);
        }

        // TariffID 0 (or unknown) adds a tariff; returns the tariff's id
        public int ChangeTariff(int TariffID, string TariffName)
        {
            // Same rule as services: the given id is returned only when the UPDATE reports a row;
            // otherwise a new tariff id is returned.
            if (TariffID != 0 && Execute("UPDATE tariffs SET name = @p1 WHERE id = @p0", TariffID, TariffName) > 0) return TariffID;
            return Insert("INSERT INTO tariffs (name) VALUES (@p0)", TariffName);
        }

        public void RemoveTariff(int TariffID)
        {
            Execute("DELETE FROM tariffs WHERE id = @p0", TariffID);
        }

        public void GetTariffsList(string NameContext, out byte[] Result)
        {
            Result = XmlAnswer("Tariffs", Rows("SELECT id, name FROM tariffs WHERE name LIKE @p0 ORDER BY id", "%" + (NameContext ?? "") + "%"));
        }
    }
}
