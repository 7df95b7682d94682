/*
 * Loads the experts server settings from an INI file and runs a TCP listener that wraps each
 * accepted socket in an expert session. TExpertsServerConfiguration fills its fields from the
 * START section when it is constructed, and TExpertsServer reads them for the port, backlog and
 * database details. The server owns the database adapter, the dispatcher and the session list.
 * Start runs the background accept loop, and Dispose tears these parts down in turn. The standby
 * and role setters update the dispatcher first and then the expert's folder, under a named lock.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Net.Sockets;
using System.Xml;
using MeasurementExperts;
using EvroVio;
using SocketConnection;
using ItemsDataServer;
using DevicesServer;

namespace ExpertsServer
{
  public class TExpertsServerConfiguration
  {
    /// <summary>
    /// Token looked for anywhere in the Options string. A plain substring match, so
    /// "A,CancelProcessDuplicatesByMeasurementID" sets the flag.
    /// </summary>
    public const String Option_CancelProcessDuplicatesByMeasurementID = "CancelProcessDuplicatesByMeasurementID";

    public int     ListeningPort = 5000; //server listening port
    public int     MaxConnections = 100; //server max connections

    public int ProtocolVersion = 1;

    /// <summary>
    /// 30 * 24 * 3600 = 2,592,000, which is 30 days counted in seconds.
    /// </summary>
    public int     Dispatcher_MaxProcessingTime = 30 * 24 * 3600; //*** 30 days
    public int     Dispatcher_ExpertQueueMaxLength = 3; //expert queue max length
    public TDispatchExpertPolicy Dispatcher_ExpertPolicy = TDispatchExpertPolicy.FFZEP;
    public int     Dispatcher_ExpertPolicy_Options = 0;
    public int     Dispatcher_CITOMeasurementTimeout = 60;
    public int     Dispatcher_CITODirectMeasurementTimeout = -1;
    public int     Dispatcher_NonCITOMeasurementTimeout = 3600;
    public int     Dispatcher_NonCITODirectMeasurementTimeout = -1;
    public String[]  Dispatcher_NonCITOMeasurementProcessingDomains = null;

    public String  DBServerHost = "127.0.0.1";
    public int     DBServerPort = 1;
    public String  DBName = "";
    public String  DBUserName = "";
    public String  DBUserPassword = "";

    public int Expert_LogFileLifeTime = 30;
    public String Expert_ArchiveFolder = "";

    public String  SMSNotifierPort = "";

    public String Options = "";
    public bool Option_flCancelProcessDuplicatesByMeasurementID = false;

    public TExpertsServerConfiguration()
    {
      // The settings are read as soon as the object is built, so any conversion error not caught
      // inside Load escapes from the constructor.
      Load();
    }

    public void Load()
    {
      // The path is resolved from the application base directory, going up one level into
      // CFG/ExpertsServer.ini.
      Utils.IniFile ini = new Utils.IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/" + "ExpertsServer" + ".ini");

      // These reads have no try block, so a value Convert.ToInt32 cannot parse stops Load and the
      // constructor with an exception.
      ListeningPort = Convert.ToInt32(ini.IniReadValue("START", "ListeningPort"));
      MaxConnections = Convert.ToInt32(ini.IniReadValue("START", "MaxConnections"));

      ProtocolVersion = Convert.ToInt32(ini.IniReadValue("START", "ProtocolVersion"));

      Dispatcher_MaxProcessingTime = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_MaxProcessingTime"));
      Dispatcher_ExpertQueueMaxLength = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_ExpertQueueMaxLength"));
      // Reads in a try block keep the field's initial default when the key cannot be converted.
      try {Dispatcher_ExpertPolicy = (TDispatchExpertPolicy)Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_ExpertPolicy"));} catch (Exception) {}
      try {Dispatcher_ExpertPolicy_Options = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_ExpertPolicy_Options"));} catch (Exception) {}
      try {Dispatcher_CITOMeasurementTimeout = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_CITOMeasurementTimeout"));} catch (Exception) {}
      try {Dispatcher_CITODirectMeasurementTimeout = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_CITODirectMeasurementTimeout"));} catch (Exception) {}
      try {Dispatcher_NonCITOMeasurementTimeout = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_NonCITOMeasurementTimeout"));} catch (Exception) {}
      try {Dispatcher_NonCITODirectMeasurementTimeout = Convert.ToInt32(ini.IniReadValue("START", "Dispatcher_NonCITODirectMeasurementTimeout"));} catch (Exception) {}
      try
      {
        Dispatcher_NonCITOMeasurementProcessingDomains = ini.IniReadValue("START", "Dispatcher_NonCITOMeasurementProcessingDomains").Split(',');
      }
      catch (Exception) {}
      // An empty setting collapses to null: "" splits into [""] and ",a" has an empty first item,
      // so both become null, while "a,b" stays as two domains.
      if ((Dispatcher_NonCITOMeasurementProcessingDomains != null)&&((Dispatcher_NonCITOMeasurementProcessingDomains.Length == 0)||(Dispatcher_NonCITOMeasurementProcessingDomains[0].Length == 0))) Dispatcher_NonCITOMeasurementProcessingDomains = null;

      try
      {
        // One try covers all five database keys, so a bad port stops the block halfway. The host
        // is then already read, but the port keeps 1 and the name, user and password keep "".
        DBServerHost = ini.IniReadValue("START", "DBServerHost");
        DBServerPort = Convert.ToInt32(ini.IniReadValue("START", "DBServerPort"));
        DBName = ini.IniReadValue("START", "DBName");
        DBUserName = ini.IniReadValue("START", "DBUserName");
        DBUserPassword = ini.IniReadValue("START", "DBUserPassword");
      }
      catch (Exception) {}

      Expert_LogFileLifeTime = Convert.ToInt32(ini.IniReadValue("START", "Expert_LogFileLifeTime"));
      Expert_ArchiveFolder = ini.IniReadValue("START", "Expert_ArchiveFolder");

      SMSNotifierPort = ini.IniReadValue("START", "SMSNotifierPort");

      try {Options = ini.IniReadValue("START", "Options");} catch (Exception) {Options = "";}
      // Derived once here, so changing Options later does not update the flag.
      Option_flCancelProcessDuplicatesByMeasurementID = Options.Contains(Option_CancelProcessDuplicatesByMeasurementID);
    }
  }

  public class TExpertsServer
  {
    public bool flLogging = false;

    public TExpertsServerConfiguration Configuration;
    public TItemsDataServer ItemsDataServer;
    public TDatabaseAdapter DatabaseAdapter = null;
    public TExpertsDispatcher ExpertsDispatcher;
    /// <summary>
    /// Copy-on-write list: the session list can be read while sessions are added or removed.
    /// </summary>
    public Utils.CopyOnWriteArrayList<TExpertSession> ExpertSessions;

    private Thread Listening;

    public TDevicesServer DevicesServer;

    public TExpertsServer(TItemsDataServer pItemsDataServer)
    {
      ItemsDataServer = pItemsDataServer;

      Configuration = new TExpertsServerConfiguration();
      DatabaseAdapter = new TDatabaseAdapter();
      ExpertsDispatcher = new TExpertsDispatcher(this);
      ExpertSessions = new Utils.CopyOnWriteArrayList<TExpertSession>();

      ThreadStart ThreadDelegate = new ThreadStart(this.Listen);
      Listening = new Thread(ThreadDelegate);
      // The thread is only created here. It runs once Start is called, and as a background thread
      // it does not keep the process alive.
      Listening.IsBackground = true;
    }

    public void Dispose()
    {
      if (Listening != null)
      {
        try
        {
          Listening.Interrupt();
        }
        catch (Exception) {}
        Listening = null;
      }
      if (ExpertSessions != null)
      {
        // This loop ends only if each Destroy call takes that session out of ExpertSessions.
        // Otherwise index 0 never changes.
        while (ExpertSessions.Count > 0)
          ExpertSessions[0].Destroy();
        ExpertSessions = null;
      }
      if (ExpertsDispatcher != null)
      {
        ExpertsDispatcher.Destroy();
        ExpertsDispatcher = null;
      }
      if (DatabaseAdapter != null)
      {
        DatabaseAdapter.Close();
        DatabaseAdapter = null;
      }
    }

    public void Start()
    {
      // Listening is null after Dispose, and a thread that has already started cannot start again,
      // so Start belongs between construction and Dispose.
      Listening.Start();
    }

    public void Stop()
    {
      try
      {
        // Exceptions from Interrupt are swallowed, so Stop never throws.
        Listening.Interrupt();
      }
      catch (Exception) {}
    }

    public void Initialize()
    {
      ExpertsDispatcher.Initialize();
    }

    public void Finalize()
    {
      ExpertsDispatcher.Finalize();
    }

    private void Listen()
    {
      try
      {
        // Gives this thread an en-US culture, so number and date formatting done on it does not
        // depend on the machine's settings.
        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");

        // Binds to every IPv4 interface on the configured port, with MaxConnections as the backlog
        // of pending connections.
        IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);
        Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
          listener.Bind(localEndPoint);
          listener.Listen(Configuration.MaxConnections);

          TLog.Instance.WriteInfo("ExpertsServer", "server is listening, port: " + Configuration.ListeningPort.ToString());

          // The loop has no exit: it stops only through an exception, which reaches the finally
          // that closes the socket and then the catch that logs it.
          while (true)
          {
            Socket handler = listener.Accept();
            // The session is built around the accepted socket and not kept in this method.
            TExpertSession sess = new TExpertSession(this, new TSocketConnection(new TClientSocket(handler)));
          }
        }
        finally
        {
          listener.Close();
        }
      }
      catch (Exception Excp)
      {
        TLog.Instance.WriteError("ExpertsServer", "server listening error, port: " + Configuration.ListeningPort.ToString() + ", " + Excp.Message, Excp);
      }
    }

    public byte[] GetDatabaseInfo()
    {
      byte[] result;

      // Locking on the server instance lets only one caller build the buffer at a time.
      lock (this)
      {
        MemoryStream MStream = new MemoryStream();
        try
        {
          // Produces a UTF-8 document with ROOT holding five elements: host, port as a decimal
          // string, database name, user name and password.
          XmlTextWriter writer = new XmlTextWriter(MStream, Encoding.UTF8);
          try
          {
            writer.WriteStartDocument();
            writer.WriteStartElement("ROOT");

            writer.WriteStartElement("DBServerHost");
            writer.WriteString(Configuration.DBServerHost);
            writer.WriteEndElement();

            writer.WriteStartElement("DBServerPort");
            writer.WriteString(Configuration.DBServerPort.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("DBName");
            writer.WriteString(Configuration.DBName);
            writer.WriteEndElement();

            writer.WriteStartElement("DBUserName");
            writer.WriteString(Configuration.DBUserName);
            writer.WriteEndElement();

            writer.WriteStartElement("DBUserPassword");
            writer.WriteString(Configuration.DBUserPassword);
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();

            // Flush has to run before reading, or bytes still held in the writer's buffer would be
            // missing from MStream.
            writer.Flush();

            // The stream is rewound to the start because writing left the position at the end, and
            // the whole length is copied out.
            MStream.Position = 0;
            result = new Byte[MStream.Length];
            MStream.Read(result, 0, result.Length);
          }
          finally
          {
            writer.Close();
          }
        }
        finally
        {
          MStream.Close();
        }
      }

      return result;
    }

    public void Expert_SetStandbyStatus(String ExpertGUID, bool flStandby)
    {
      // The dispatcher's in-memory item is changed first. When it reports false, the expert folder
      // is left alone.
      if (!ExpertsDispatcher.Experts_SetItemStandbyStatus(ExpertGUID, flStandby)) return;

      String ExpertFolder = TElviTro.ExpertsFolder + "/" + ExpertGUID;
      DirectoryInfo dir = new DirectoryInfo(ExpertFolder);
      // Named lock on the folder path string, so code that locks the same name cannot touch this
      // expert while the flag is set. The finally releases it even if loading the expert throws.
      TNamedLock Locking = TNamedLock.Lock(ExpertFolder);
      try
      {
        TMeasurementExpert expert = new TMeasurementExpert(dir.FullName);
        expert.flStandby = flStandby;
      }
      finally
      {
        Locking.Unlock();
      }
    }

    public bool Expert_GetStandbyStatus(String ExpertGUID)
    {
      bool flStandby = false;
      // A failed lookup throws instead of returning the default false, so callers cannot mistake
      // an unknown expert for one that is not on standby.
      if (!ExpertsDispatcher.Experts_GetItemStandbyStatus(ExpertGUID, out flStandby)) throw new System.Exception("could not get expert Standby flag");
      return flStandby;
    }

    public void Expert_SetRole(String ExpertGUID, MeasurementExperts.TMeasurementExpertRole ExpertRole)
    {
      // Same order as the standby setter: the dispatcher first, then the expert folder under its
      // named lock.
      if (!ExpertsDispatcher.Experts_SetItemRole(ExpertGUID, ExpertRole)) return;

      String ExpertFolder = TElviTro.ExpertsFolder + "/" + ExpertGUID;
      DirectoryInfo dir = new DirectoryInfo(ExpertFolder);
      TNamedLock Locking = TNamedLock.Lock(ExpertFolder);
      try
      {
        TMeasurementExpert expert = new TMeasurementExpert(dir.FullName);
        expert.Role = ExpertRole;
      }
      finally
      {
        Locking.Unlock();
      }
    }
  }
}
