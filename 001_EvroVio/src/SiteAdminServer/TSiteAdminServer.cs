using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SocketConnection;

namespace SiteAdminServer
{
    /// <summary>
    /// Configuración del Servidor de Administración de Medios
    /// </summary>
    public class TSiteAdminServerConfiguration
    {
        /// <summary>
        /// Puerto de escucha.
        /// </summary>
        public int ListeningPort = 5003;
        /// <summary>
        /// Used only as the backlog passed to Socket.Listen, i.e. pending connections not yet
        /// accepted; nothing here caps open admin sessions.
        /// </summary>
        public int MaxConnections = 3;
        /// <summary>
        /// Versión del protocolo de comunicación con el cliente.
        /// </summary>
        public int ProtocolVersion = 1;
        public string SiteAdminPassword = "";
        /// <summary>
        /// Indica si el servidor escucha el puerto.
        /// </summary>
        public bool ServerIsActive = false;

        public TSiteAdminServerConfiguration()
        {
            this.Load();
        }

        /// <summary>
        /// Carga la configuración del servidor.
        /// </summary>
        public void Load()
        {
            // Any failure is swallowed and stops reading at that key. An empty or non-numeric
            // MaxConnections, for example, leaves ProtocolVersion, SiteAdminPassword and
            // ServerIsActive at their defaults, while ListeningPort keeps its loaded value.
            try
            {
                // CFG is looked up as a sibling of the application's base folder.
                Utils.IniFile INIFile = new Utils.IniFile(System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/SiteAdminServer.ini");
                ListeningPort = Convert.ToInt32(INIFile.IniReadValue("START", "ListeningPort"));
                MaxConnections = Convert.ToInt32(INIFile.IniReadValue("START", "MaxConnections"));
                ProtocolVersion = Convert.ToInt32(INIFile.IniReadValue("START", "ProtocolVersion"));
                SiteAdminPassword = INIFile.IniReadValue("START", "SiteAdminPassword");
                string Aux = INIFile.IniReadValue("START", "ServerIsActive");
                // Convert.ToInt32 throws on an empty string, so a missing key keeps the current
                // value; only 1 activates the server.
                if (Aux != "")
                    ServerIsActive = (Convert.ToInt32(Aux) == 1);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Actualiza la opción ServerIsActive en el archivo de configuración
        /// </summary>
        public void ServerIsActive_Save()
        {
            Utils.IniFile INIFile = new Utils.IniFile(System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/SiteAdminServer.ini");
            int Value = 0;
            if (ServerIsActive)
                Value = 1;
            INIFile.IniWriteValue("START", "ServerIsActive", Value.ToString());
        }
    }

    /// <summary>
    /// Servidor de conexiones de Administración de Medio.
    /// Crea una conexión del tipo TAdminConnection para cada conexión aceptada.
    /// </summary>
    public class TSiteAdminServer
    {
        internal DevicesServer.TDevicesServer DevicesServer = null;
        internal ExpertsServer.TExpertsServer ExpertsServer = null;
        public TSiteAdminServerConfiguration Configuration = null;
        private Thread Listening = null;
        public EvroVio.TDatabaseAdapter DatabaseAdapter = null;

        public TSiteAdminServer(DevicesServer.TDevicesServer pDevicesServer, ExpertsServer.TExpertsServer pExpertsServer)
        {
            DevicesServer = pDevicesServer;
            ExpertsServer = pExpertsServer;
            Configuration = new TSiteAdminServerConfiguration();
            DatabaseAdapter = new EvroVio.TDatabaseAdapter();
            // The thread starts in this constructor and reads Configuration, so Configuration must
            // be assigned before Start.
            ThreadStart MyThread = new ThreadStart(this.Listen);
            Listening = new Thread(MyThread);
            Listening.IsBackground = true;
            Listening.Start();
        }

        /// <summary>
        /// Derriba el thread y el servidor de conexiones.
        /// </summary>
        public void Dispose()
        {
            if (Listening != null)
            {
                // Exceptions from Abort are ignored so that the database adapter is still closed.
                try
                {
                    Listening.Abort();
                }
                catch (Exception) { }
                Listening = null;
            }
            if (DatabaseAdapter != null)
            {
                DatabaseAdapter.Close();
                DatabaseAdapter = null;
            }
        }

        /// <summary>
        /// El thread queda escuchando el puerto destinado a las conexiones con 
        /// los clientes AdminMedio. 
        /// Cada vez que asigna una conexión crea un objeto TAdminConnection que queda
        /// a la espera de datos.
        /// </summary>
        private void Listen()
        {
            // An abort from Dispose ends here silently; other failures, such as a port already in
            // use at Bind, are only traced.
            try
            {
                // Fixes number and date formatting for code running on this thread, whatever the
                // machine culture.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                IPEndPoint EndPoint = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);
                Socket Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    Listener.Bind(EndPoint);
                    Listener.Listen(Configuration.MaxConnections);
                    while (true)
                    {
                        Socket NewSocket = Listener.Accept();
                        // Checked per accepted socket, so changing ServerIsActive takes effect
                        // without rebinding. While inactive, connections are accepted and closed
                        // at once rather than refused.
                        if (Configuration.ServerIsActive)
                        {
                            try
                            {
                                TAdminConnection Connection = new TAdminConnection(this, new TSocketConnection(new TClientSocket(NewSocket)));
                            }
                            catch (Exception ConnectionError)
                            {
                                // A connection that fails to construct is closed here so the
                                // listener keeps accepting.
                                System.Diagnostics.Trace.WriteLine(ConnectionError.ToString());
                                NewSocket.Close();
                            }
                        }
                        else
                            NewSocket.Close();
                    }
                }
                finally
                {
                    Listener.Close();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ListenError)
            {
                System.Diagnostics.Trace.WriteLine(ListenError.ToString());
            }
        }
    }
} // TSiteAdminServer.cs
