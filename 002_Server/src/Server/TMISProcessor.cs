/*
 * Sets up the exchange with medical information systems. Initialize makes sure the MIS data folder
 * exists and creates the ECP processor only when its INI file is present, so ECPProcessor stays
 * null otherwise. TECPProcessor reads the server address and credentials once. It then serves each
 * direction search with its own login, one query and a logout in a single blocking HTTP session.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvroVio;

namespace ElviTro.MIS
{
    /// <summary>
    /// Обмен с МИС: настройки систем лежат в CFG/MIS (ODII.ini, ADIS.ini, ... ECP.ini, DICOM.ini)
    /// </summary>
    public static class TMISProcessor
    {
        /// <summary>
        /// Static fields here and in TECPProcessor are chained: Configuration_File is built from
        /// Configuration_Folder, which depends on TElviTro.RootFolder.
        /// </summary>
        public static String Configuration_Folder = TElviTro.RootFolder + "/../CFG/MIS";
        public static ECP.TECPProcessor ECPProcessor = null;

        public static void Initialize()
        {
            if (!Directory.Exists(TElviTro.MISFolder)) Directory.CreateDirectory(TElviTro.MISFolder);
            // ECP is switched on only by the presence of ECP.ini; without it ECPProcessor stays
            // null.
            if (System.IO.File.Exists(ECP.TECPProcessor.Configuration_File)) ECPProcessor = new ECP.TECPProcessor();
            TLog.Instance.WriteInfo("MISProcessor", "processor is initialized" + (ECPProcessor != null ? ", ECP is on" : ""));
        }

        public static void Finalize()
        {
            ECPProcessor = null;
        }
    }
}

namespace ElviTro.MIS.ECP
{
    /// <summary>
    /// Направления пациентов из ЕЦП (CFG/MIS/ECP.ini: ServerAddress, UserName, UserPassword)
    /// </summary>
    public class TECPProcessor
    {
        public static String Configuration_File = TMISProcessor.Configuration_Folder + "/ECP.ini";

        private string ServerAddress, UserName, UserPassword;

        public TECPProcessor()
        {
            Utils.IniFile cfg = new Utils.IniFile(Configuration_File);
            ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
            UserName = cfg.IniReadValue("Request", "UserName");
            UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }

        // входит в ЕЦП, ищет направления пациента в МО и выходит; ответ ЕЦП (JSON)
        public string Directions_Search(string Lpu_id, string Person_id)
        {
            using (var httpClient = new HttpClient())
            {
                // Login returns JSON whose sess_id is needed for the next calls; if the property
                // is missing, GetProperty throws and no search is made.
                string Login = httpClient.GetStringAsync(ServerAddress + "/api/user/login?Login=" + Uri.EscapeDataString(UserName) + "&Password=" + Uri.EscapeDataString(UserPassword)).Result;
                string SessionID = JsonDocument.Parse(Login).RootElement.GetProperty("sess_id").GetString();
                try
                {
                    // A null Lpu_id or Person_id is sent as an empty value, and the JSON answer is
                    // returned unparsed.
                    return httpClient.GetStringAsync(ServerAddress + "/api/EvnDirection/EvnDirectionListByPerson?Lpu_id=" + Uri.EscapeDataString(Lpu_id ?? "") +
                        "&Person_id=" + Uri.EscapeDataString(Person_id ?? "") + "&sess_id=" + SessionID).Result;
                }
                finally
                {
                    // The logout in finally runs whether the search succeeds or throws, so the
                    // session opened by the login is closed either way.
                    httpClient.GetStringAsync(ServerAddress + "/api/user/logout?sess_id=" + SessionID).Wait();
                }
            }
        }
    }
}
