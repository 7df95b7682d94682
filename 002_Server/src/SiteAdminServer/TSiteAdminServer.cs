/*
 * Runs a TCP listener for site-administration clients on a background thread. Its settings come
 * from SiteAdminServer.ini in a CFG folder beside the application directory: port, backlog,
 * protocol version, password and an active flag. The server is built with references to the
 * devices and experts servers and opens a database adapter. Start launches the listening thread.
 * While ServerIsActive is true, each accepted socket is wrapped in a TSocketConnection and handed
 * to a new TAdminConnection; otherwise it is closed at once. Stop and Dispose interrupt that
 * thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using SocketConnection;
using EvroVio;
using Utils;

namespace SiteAdminServer {
  public class TSiteAdminServerConfiguration {
    public int ListeningPort = 5003;
    public int MaxConnections = 3;
    public int ProtocolVersion = 1;
    public string SiteAdminPassword = "";
    public bool ServerIsActive = false;

    public TSiteAdminServerConfiguration() {
      // Load runs here, so the field initialisers above are only the values left when the file
      // cannot be read.
      Load();
    }

    public void Load() {
      try {
        IniFile Ini = new IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/SiteAdminServer.ini");

        // Keys are read in this order, and any conversion failure ends Load silently. For example,
        // a missing numeric key returns an empty string, which Convert.ToInt32 rejects, so every
        // later key keeps its current value.
        ListeningPort = Convert.ToInt32(Ini.IniReadValue("START", "ListeningPort"));
        MaxConnections = Convert.ToInt32(Ini.IniReadValue("START", "MaxConnections")); 
        ProtocolVersion = Convert.ToInt32(Ini.IniReadValue("START", "ProtocolVersion")); 
        SiteAdminPassword = Ini.IniReadValue("START", "SiteAdminPassword");

        string SValue = Ini.IniReadValue("START", "ServerIsActive");
        // An empty ServerIsActive value keeps the current flag, and any number other than 1 turns
        // it off.
        if (SValue != "") ServerIsActive = Convert.ToInt32(SValue) == 1;
      } catch (Exception) {
      }
    }
    
    /// <summary>
    /// Writes only the active flag back, as 1 or 0, to the same file; the other settings are left
    /// as they are.
    /// </summary>
    public void ServerIsActive_Save() {
      IniFile Ini = new IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/SiteAdminServer.ini");
      int Val = 0;
      if (ServerIsActive) Val = 1;
      Ini.IniWriteValue("START", "ServerIsActive", Val.ToString());
    }
  }

  public class TSiteAdminServer {
    internal DevicesServer.TDevicesServer DevicesServer;
    internal ExpertsServer.TExpertsServer ExpertsServer;
    public TSiteAdminServerConfiguration Configuration;
    private Thread Listening;
    public TDatabaseAdapter DatabaseAdapter = null;
    public TfmSiteAdminServer Form = null;

    public TSiteAdminServer(TfmSiteAdminServer pForm, DevicesServer.TDevicesServer pDevicesServer, ExpertsServer.TExpertsServer pExpertsServer) : this(pDevicesServer, pExpertsServer) {
      Form = pForm;
    }

    public TSiteAdminServer(DevicesServer.TDevicesServer pDevicesServer, ExpertsServer.TExpertsServer pExpertsServer) {
      this.DevicesServer = pDevicesServer;
      this.ExpertsServer = pExpertsServer;
      Configuration = new TSiteAdminServerConfiguration();
      DatabaseAdapter = new TDatabaseAdapter();

      // The thread is created here but not started, and Start must be called only once, since
      // starting a Thread twice throws.
      ThreadStart Start = new ThreadStart(Listen);
      Listening = new Thread(Start);
      Listening.IsBackground = true;
    }

    public void Dispose() {
      if (Listening != null) {
        try {
          Listening.Interrupt();
        } catch (Exception) {
        }
        // The thread reference is cleared here, so Start must not be called after Dispose.
        Listening = null;
      }

      if (DatabaseAdapter != null) {
        DatabaseAdapter.Close();
        DatabaseAdapter = null;
      }
    }

    public void Start() {
      Listening.Start();
    }

    public void Stop() {
      try {
        Listening.Interrupt();
      } catch (Exception) {
      }
    }

    private void Listen() {
      try {
        // Fixes the en-US culture on the listening thread, so formatting done on it does not
        // depend on the machine locale.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

				// create the listening socket...
				IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);
				Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				
        try {
					listenSocket.Bind(localEP);
					// MaxConnections is passed as the backlog of pending connections, not as a cap
					// on open admin sessions.
					listenSocket.Listen(Configuration.MaxConnections);
					TLog.Instance.WriteInfo("SiteAdminServer", "server is listening, port: " + Configuration.ListeningPort.ToString());
					
					while (true) {
						// Wait for the client's request
						Socket handlerSocket = listenSocket.Accept();

            // The flag is checked for each accepted client, so changing ServerIsActive takes
            // effect for the next connection without rebinding the port.
            if (Configuration.ServerIsActive) {
              // Create the state object.
              TAdminConnection AdminConnection = new TAdminConnection(this, new SocketConnection.TSocketConnection(new TClientSocket(handlerSocket)));
            } else handlerSocket.Close();
					}
				} finally {
          // Runs when the accept loop ends by an exception, so the port is released before the
          // error is logged.
          listenSocket.Close();
        }
      } catch (Exception E) {
        // Any failure, including a Bind on a port already in use, is logged and ends the thread,
        // and listening is not restarted.
        TLog.Instance.WriteError("SiteAdminServer", "server listening error, port: " + Configuration.ListeningPort.ToString() + ", " + E.Message, E);
      }
    }
  }
}
