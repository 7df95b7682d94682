/*
 * Hosts the whole service process: Main allows one running instance through a named mutex, builds
 * a TElviTro, and keeps it alive while reading operator commands from standard input until it
 * reads exit. TElviTroConfiguration reads the objects data folder from an ini file, and the static
 * folder paths built from it and from the executable's directory are set the first time TElviTro
 * is touched. Initialize creates those folders, constructs the item, expert, device, manager and
 * site admin servers, wires their references to each other, starts them, then initializes the
 * experts. Finalize shuts down plugins and MIS, then stops, disposes and clears the servers.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Xml;

namespace EvroVio {
    public class TElviTroConfiguration {
        /// <summary>
        /// Default used when the ini gives no value. It reads TElviTro.RootFolder, which is already
        /// set because TElviTro's static initializers run in textual order and RootFolder comes
        /// before Configuration.
        /// </summary>
        public String Data_Folder = TElviTro.RootFolder + "/../DATA/Objects";

        public TElviTroConfiguration() {
            this.Load();
        }

        /// <summary>
        /// The ini file sits in a CFG folder beside the executable's folder; GetDirectoryName on
        /// BaseDirectory, which ends with a separator, yields that folder itself. Any exception
        /// from the read is swallowed and S stays empty, and an empty result keeps the default, so
        /// a read that throws or returns an empty string leaves Data_Folder unchanged.
        /// </summary>
        public void Load() {
            var IniFile = new Utils.IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/ElviTro.ini");
            string S = "";
            try {
                S = IniFile.IniReadValue("START", "Data_Folder");
            } catch (Exception) { }
            if (S.Length > 0) Data_Folder = S;
        }
    }

    public class TElviTro {

        public const String Version = "v070824";

        public static String RootFolder = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Order matters because static fields initialize top to bottom: Configuration must come
        /// after RootFolder and before ObjectsFolder. Moved above RootFolder, it would build its
        /// default from null and get "/../DATA/Objects". With ObjectsFolder placed above it,
        /// ObjectsFolder would read a null Configuration and type initialization would throw.
        /// </summary>
        public static TElviTroConfiguration Configuration = new TElviTroConfiguration();
        public static String ObjectsFolder = Configuration.Data_Folder;
        public static String DevicesFolder = RootFolder + "/../DATA/Devices";
        public static String ExpertsFolder = RootFolder + "/../DATA/Experts";
        public static String DomainsFolder = RootFolder + "/../DATA/Domains";
        public static String ManagersFolder = RootFolder + "/../DATA/Managers";
        public static String ProgramsFolder = RootFolder + "/../DATA/Programs";
        public static String MISFolder = RootFolder + "/../DATA/MIS";
        public static String MeasurementsFolder = "Measurements";
        public static String CardiogramFileName = "DATA.bin";
        public static String AudioDescriptionFileName = "DATA.wav";

        /// <summary>
        /// Casts the runtime's platform id to int and returns true for three specific values and
        /// false for every other one; the path normalizer below uses it to pick the separator.
        /// </summary>
        public static bool IsOnLinux {
            get {
                int p = (int)Environment.OSVersion.Platform;
                return ((p == 4) || (p == 6) || (p == 128));
            }
        }

        /// <summary>
        /// Replaces every separator with the one chosen by IsOnLinux. "a\b/c" becomes "a/b/c" when
        /// it is true and "a\b\c" otherwise.
        /// </summary>
        public static String FileSystem_Path_Normalize(String Value) {
            if (IsOnLinux) return Value.Replace("\\", "/");
            return Value.Replace("/", "\\");
        }

        /// <summary>
        /// Every server field stays null until Initialize runs and is set back to null by Finalize
        /// after disposal.
        /// </summary>
        private ItemsDataServer.TItemsDataServer ItemsDataServer = null;
        private ItemsDataServer.TItemsDataSecureServer ItemsDataSecureServer = null;
        private ItemsDataServer.TItemsDataHTTPServer ItemsDataHTTPServer = null;
        private ItemsDataServer.TItemsDataHTTPSecureServer ItemsDataHTTPSecureServer = null;

        private ExpertsServer.TExpertsServer ExpertsServer = null;

        public DevicesServer.TDevicesServer DevicesServer = null;
        public DevicesServer.TDevicesSecureServer DevicesSecureServer = null;

        public ManagersServer.TManagersServer ManagersServer = null;

        public SiteAdminServer.TSiteAdminServer SiteAdminServer = null;

        public TElviTro() { 
        }

        public void Initialize() {
            // CreateDirectory has no effect on folders that already exist, so repeated starts keep
            // whatever the folders already hold.
            foreach (String Folder in new String[] { ObjectsFolder, DevicesFolder, ExpertsFolder, DomainsFolder, ManagersFolder, ProgramsFolder, MISFolder }) Directory.CreateDirectory(Folder);

            // The plain items server is built first because the secure and both HTTP variants are
            // all handed its Provider.
            ItemsDataServer = new ItemsDataServer.TItemsDataServer();
            ItemsDataSecureServer = new ItemsDataServer.TItemsDataSecureServer(ItemsDataServer.Provider);

            ItemsDataHTTPServer = new ItemsDataServer.TItemsDataHTTPServer(ItemsDataServer.Provider);
            ItemsDataHTTPSecureServer = new ItemsDataServer.TItemsDataHTTPSecureServer(ItemsDataServer.Provider);

            ExpertsServer = new ExpertsServer.TExpertsServer(ItemsDataServer);

            // The plain devices server gets null as its third argument. The secure one is given
            // the plain server's Devices and then its ESNServer, so it works from what the plain
            // server created and must be built after it.
            DevicesServer = new DevicesServer.TDevicesServer(ExpertsServer, ItemsDataServer, null);
            DevicesSecureServer = new DevicesServer.TDevicesSecureServer(ExpertsServer, ItemsDataServer, DevicesServer.Devices);
            DevicesSecureServer.ESNServer = DevicesServer.ESNServer;

            ManagersServer = new ManagersServer.TManagersServer(DevicesServer, ExpertsServer);

            SiteAdminServer = new SiteAdminServer.TSiteAdminServer(DevicesServer, ExpertsServer);

            // Back references are set only after every server exists, because the dependencies run
            // both ways: the experts server needs the devices server, which was itself built from
            // the experts server. All of them are assigned before any Start call.
            ExpertsServer.DevicesServer = DevicesServer;
            ItemsDataServer.ExpertsServer = ExpertsServer;
            ItemsDataServer.DevicesServer = DevicesServer;
            ItemsDataSecureServer.ExpertsServer = ExpertsServer;
            ItemsDataSecureServer.DevicesServer = DevicesServer;
            ItemsDataHTTPServer.ExpertsServer = ExpertsServer;
            ItemsDataHTTPServer.DevicesServer = DevicesServer;
            ItemsDataHTTPServer.ManagersServer = ManagersServer;
            ItemsDataHTTPSecureServer.ExpertsServer = ExpertsServer;
            ItemsDataHTTPSecureServer.DevicesServer = DevicesServer;
            ItemsDataHTTPSecureServer.ManagersServer = ManagersServer;

            // Plugins and MIS processing are initialized before any server's Start, and
            // ExpertsServer.Initialize runs only after every server has been started.
            TPlugin.Initialize();
            ElviTro.MIS.TMISProcessor.Initialize();

            ManagersServer.Start();
            SiteAdminServer.Start();
            ExpertsServer.Start();
            DevicesServer.Start();
            DevicesSecureServer.Start();
            ItemsDataServer.Start();
            ItemsDataSecureServer.Start();
            ItemsDataHTTPServer.Start();
            ItemsDataHTTPSecureServer.Start();


            ExpertsServer.Initialize();
        }

        /// <summary>
        /// Shutdown starts with plugins, MIS and the experts server's own Finalize. Stop is then
        /// called on the servers in the order below, and finally each of the nine servers is
        /// disposed and its field cleared.
        /// </summary>
        public void Finalize() {

            TPlugin.Finalize();
            ElviTro.MIS.TMISProcessor.Finalize();

            if (ExpertsServer != null) ExpertsServer.Finalize();

            ItemsDataSecureServer.Stop();
            ItemsDataServer.Stop();
            DevicesSecureServer.Stop();
            DevicesServer.Stop();
            ExpertsServer.Stop();

            SiteAdminServer.Stop();
            ManagersServer.Stop();

            if (SiteAdminServer != null) { SiteAdminServer.Dispose(); SiteAdminServer = null; }
            if (ManagersServer != null) { ManagersServer.Dispose(); ManagersServer = null; }
            if (DevicesSecureServer != null) { DevicesSecureServer.Dispose(); DevicesSecureServer = null; }
            if (DevicesServer != null) { DevicesServer.Dispose(); DevicesServer = null; }
            if (ExpertsServer != null) { ExpertsServer.Dispose(); ExpertsServer = null; }
            if (ItemsDataHTTPSecureServer != null) { ItemsDataHTTPSecureServer.Dispose(); ItemsDataHTTPSecureServer = null; }
            if (ItemsDataHTTPServer != null) { ItemsDataHTTPServer.Dispose(); ItemsDataHTTPServer = null; }
            if (ItemsDataSecureServer != null) { ItemsDataSecureServer.Dispose(); ItemsDataSecureServer = null; }
            if (ItemsDataServer != null) { ItemsDataServer.Dispose(); ItemsDataServer = null; }

        }

        static void Main() {
            TLog.Instance.WriteInfo(@"ElviTro", @"Version: " + TElviTro.Version);
            TLog.Instance.WriteInfo(@"ElviTro", @"service is starting ...");

            // Registering the code pages provider makes legacy code page encodings available on
            // .NET, and fixing the main thread's culture to en-US keeps number and date formatting
            // on this thread independent of the host locale.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            TMemoryAllocator.Initialize();
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(@"en-US");

            try {
                // The named mutex admits one running instance under that name. WaitOne with a zero
                // timeout tests ownership without blocking, and when another process already holds
                // it Main just returns, with the finally below still closing the handle.
                System.Threading.Mutex M = new System.Threading.Mutex(false, @"ElviTro");
                try {
                    if (!M.WaitOne(TimeSpan.Zero, false)) return;

                    // Exceptions not caught on any thread are written to the crash log through
                    // DoOnException before the runtime ends the process.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((s, e) => { DoOnException(e.ExceptionObject as Exception); });
                    System.Threading.Thread.Sleep(3000);	// ждем, чтобы доверилось HT, т.к. оно не успевает довериться. 

                    TElviTro ElviTro = new TElviTro();
                    ElviTro.Initialize();
                    try {

                        System.Threading.Thread.Sleep(1000);

                        TLog.Instance.WriteInfo(@"ElviTro", @"SERVICE IS UP AND RUNNING ...");

                        // Commands must match exactly, including case. ReadLine returns null at
                        // end of standard input, and the loop then sleeps a second and tries
                        // again, so only exit (or killing the process) leaves the loop.
                        while (true) {
                            var S = Console.ReadLine();
                            if (S == null) { System.Threading.Thread.Sleep(1000); continue; }
                            if (S.Equals(@"exit")) {
                                break;
                            } else if (S.Equals(@"cls")) {
                                for (int i = 0; i < 100; i++) Console.WriteLine();
                            } else if (S.Equals(@"dupdate")) {
                                ElviTro.DevicesServer.Devices.UpdateDevices();
                                Console.WriteLine("done.");
                            } else if (S.Equals(@"eupdate")) {
                                ElviTro.ExpertsServer.ExpertsDispatcher.UpdateExperts();
                                Console.WriteLine("done.");
                            } else if (S.Equals(@"prestart")) {
                                ElviTro.DevicesServer.ESNServer.ServerPool.Items_Restart();
                                Console.WriteLine("done.");
                            } else if (S.Equals(@"pupdate")) {
                                ElviTro.DevicesServer.ESNServer.ServerPool.Items_UpdateAndStart();
                                Console.WriteLine("done.");
                            } else if (S.Equals(@"update")) {
                                ElviTro.DevicesServer.Devices.UpdateDevices();
                                ElviTro.ExpertsServer.ExpertsDispatcher.UpdateExperts();
                                ElviTro.DevicesServer.ESNServer.ServerPool.Items_UpdateAndStart();
                                Console.WriteLine("done.");
                            } else if (S.Equals(@"dreform")) {
                                //make request
                                var XML = new XmlDocument();
                                // Builds a request holding only an XML declaration and a Request
                                // root with Version 5, asks the ESN server for measurement
                                // database statistics with it, and hands the response text to
                                // ReformDomainsV1.
                                XML.PreserveWhitespace = true;
                                XML.AppendChild(XML.CreateNode(XmlNodeType.XmlDeclaration, @"", @""));
                                XmlNode Request = XML.CreateElement("", "Request", "");
                                //добавим в него версию
                                var RequestVersion = XML.CreateElement("Version");
                                RequestVersion.InnerText = @"5";
                                Request.AppendChild(RequestVersion);
                                XML.AppendChild(Request);

                                bool Accept = false;
                                String Response = ElviTro.DevicesServer.ESNServer.GetMeasurementDatabaseStatistics(XML.OuterXml, ref Accept);

                                Domains.TDomains.ReformDomainsV1(Response);

                                Console.WriteLine("done.");

                            } else Console.WriteLine("! unknown command !");
                        }
                    } finally {
                        // Runs even when a command throws, so the servers are stopped and disposed
                        // before the exception reaches the outer handler.
                        ElviTro.Finalize();
                    }
                } finally {
                    M.Close();
                }
            } catch (Exception E) {
                // Logs the failure to the crash file and rethrows the same exception, so errors
                // during startup or in the command loop still end the process.
                DoOnException(E);
                throw;
            }
        }

        /// <summary>
        /// Writes MainThreadException.log in the current working directory, which need not be the
        /// executable's folder, and overwrites any earlier copy because the StreamWriter is opened
        /// without append. Any error while logging is swallowed, so the handler itself never
        /// throws.
        /// </summary>
        private static void DoOnException(Exception E) {
            try {
                using (var W = new StreamWriter(Directory.GetCurrentDirectory() + @"/MainThreadException.log")) {
                    W.WriteLine(@"Main thread exception: " + E.Message + ", " + E.ToString());
                }
            } catch { }
        }
    }
}
