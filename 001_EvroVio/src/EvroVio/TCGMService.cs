/*
 * Builds and tears down the service's group of cooperating servers and holds the static folder
 * paths they use. TCGMServiceConfiguration supplies the objects data folder, which defaults to a
 * path under the working directory and is overridden by the START/Data_Folder ini entry when that
 * entry is present. Initialize creates the items data servers first, then the servers that depend
 * on them. It wires their back references and only then starts the experts server and plugins.
 * Finalize stops plugins and disposes everything in roughly reverse dependency order.
 */
using System;
using System.IO;

namespace EvroVio
{
    public class TCGMServiceConfiguration
    {
        /// <summary>
        /// This default is used when the ini file gives no value. It is relative to the current
        /// working directory, while the ini file is found relative to the application's base
        /// directory, so the two can point to different trees when the process starts elsewhere.
        /// </summary>
        public string Data_Folder = Directory.GetCurrentDirectory() + "/../DATA/Objects";
        // **************************************
        public TCGMServiceConfiguration()
        {
            Load();
        }
        // **************************************
        public void Load()
        {
            // BaseDirectory normally ends with a separator, so GetDirectoryName yields the base
            // directory itself and the config path becomes its sibling CFG folder.
            Utils.IniFile ini = new Utils.IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/CGMService.ini");
            string s = "";
            try
            {
                s = ini.IniReadValue("START","Data_Folder");
            }
            catch (Exception) {};
            // Any failure reading the ini is swallowed above and leaves s empty, and an empty
            // value keeps the default folder.
            if (s.Length > 0) Data_Folder = s;
        }
    };

    public class TEvroVio
    {
        /// <summary>
        /// This field must stay above ObjectsFolder. Static field initializers run in textual
        /// order, and ObjectsFolder reads this instance, which would still be null if it were
        /// declared later.
        /// </summary>
        public static TCGMServiceConfiguration Configuration = new TCGMServiceConfiguration();
        // **************************************
        public static String DevicesFolder = Directory.GetCurrentDirectory() + "/../DATA/Devices";
        /// <summary>
        /// Copied once when the type initializes, so later changes to Configuration.Data_Folder do
        /// not reach this field.
        /// </summary>
        public static string ObjectsFolder = Configuration.Data_Folder;
        public static String ExpertsFolder = Directory.GetCurrentDirectory() + "/../DATA/Experts";
        public static String ManagersFolder = Directory.GetCurrentDirectory() + "/../DATA/Managers";
        public static string ProgramsFolder = Directory.GetCurrentDirectory() + "/../DATA/Programs";
        // ---------------------------------------
        public static String MeasurementsFolder = "Measurements";
        public static String CardiogramFileName = "DATA.bin";
        public static String AudioDescriptionFileName = "DATA.wav";
        // *********************************************
        private ItemsDataServer.TItemsDataServer ItemsDataServer = null;
        private ItemsDataServer.TItemsDataSecureServer ItemsDataSecureServer = null;
        private ItemsDataServer.TItemsDataHTTPServer ItemsDataHTTPServer = null;
        private ItemsDataServer.TItemsDataHTTPSecureServer ItemsDataHTTPSecureServer = null;
        private ExpertsServer.TExpertsServer ExpertsServer = null;
        public DevicesServer.TDevicesServer DevicesServer = null;
        public DevicesServer.TDevicesSecureServer DevicesSecureServer = null;
        public ManagersServer.TManagersServer ManagersServer = null;
        public SiteAdminServer.TSiteAdminServer SiteAdminServer = null;

        // *********************************************
        public TEvroVio()
        {
        }
        // *********************************************
        public void Initialize()
        {
            this.ItemsDataServer = new ItemsDataServer.TItemsDataServer();
            // The secure and HTTP variants are built around the Provider of the plain items
            // server, so ItemsDataServer has to be created first.
            ItemsDataSecureServer = new ItemsDataServer.TItemsDataSecureServer(this.ItemsDataServer.Provider);
            ItemsDataHTTPServer = new  ItemsDataServer.TItemsDataHTTPServer(this.ItemsDataServer.Provider);
            ItemsDataHTTPSecureServer = new ItemsDataServer.TItemsDataHTTPSecureServer(this.ItemsDataServer.Provider);

            this.ExpertsServer = new ExpertsServer.TExpertsServer(this.ItemsDataServer);
            // The devices server gets null as its third argument, while the secure devices server
            // below receives this server's Devices, so both work on the same devices collection.
            this.DevicesServer = new DevicesServer.TDevicesServer(this.ExpertsServer, this.ItemsDataServer, null);
            DevicesSecureServer = new DevicesServer.TDevicesSecureServer(this.ExpertsServer, this.ItemsDataServer, this.DevicesServer.Devices);
            this.ManagersServer = new ManagersServer.TManagersServer(this.DevicesServer, this.ExpertsServer);
            this.SiteAdminServer = new SiteAdminServer.TSiteAdminServer(this.DevicesServer, this.ExpertsServer);
            // ---------------------------------------
            this.ExpertsServer.DevicesServer = this.DevicesServer;
            this.ItemsDataServer.ExpertsServer = this.ExpertsServer;
            this.ItemsDataServer.DevicesServer = this.DevicesServer;

            ItemsDataSecureServer.ExpertsServer = this.ExpertsServer;
            ItemsDataSecureServer.DevicesServer = this.DevicesServer;

            ItemsDataHTTPServer.ExpertsServer = this.ExpertsServer;
            ItemsDataHTTPServer.DevicesServer = this.DevicesServer;

            ItemsDataHTTPSecureServer.ExpertsServer = this.ExpertsServer;
            ItemsDataHTTPSecureServer.DevicesServer = this.DevicesServer;
            // ----------------------------------------
            this.ExpertsServer.Initialize();
            TPlugin.Initialize();
        }
        public void Finalize()
        {
            // Each server is disposed behind a null check and then cleared, so Finalize copes with
            // a partial Initialize, and a second call skips everything except TPlugin.Finalize.
            // Site admin, managers and devices are released before the experts and items data
            // servers they were built on.
            TPlugin.Finalize();
            if (this.ExpertsServer != null) this.ExpertsServer.Finalize();
            if (this.SiteAdminServer != null) 
            {
                this.SiteAdminServer.Dispose();
                this.SiteAdminServer = null;
            };
            if (this.ManagersServer != null) 
            {
                this.ManagersServer.Dispose();
                this.ManagersServer = null;
            };
            if (DevicesSecureServer != null)
            {
                DevicesSecureServer.Dispose();
                DevicesSecureServer = null;
            };
            if (this.DevicesServer != null) 
            {
                this.DevicesServer.Dispose();
                this.DevicesServer = null;
            };
            if (ExpertsServer != null) 
            {
                this.ExpertsServer.Dispose();
                this.ExpertsServer = null;
            };

            if (ItemsDataHTTPSecureServer != null)
            {
                ItemsDataHTTPSecureServer.Dispose();
                ItemsDataHTTPSecureServer = null;
            };

            if (ItemsDataHTTPServer != null)
            {
                ItemsDataHTTPServer.Dispose();
                ItemsDataHTTPServer = null;
            };

            if (ItemsDataSecureServer != null)
            {
                ItemsDataSecureServer.Dispose();
                ItemsDataSecureServer = null;
            };

            if (this.ItemsDataServer != null) 
            {
                this.ItemsDataServer.Dispose();
                this.ItemsDataServer = null;
            };
        }
    };
}
