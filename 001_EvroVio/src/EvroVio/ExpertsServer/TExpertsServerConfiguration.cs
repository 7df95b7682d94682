using System;
using System.Linq;
using System.IO;
using Utils;

namespace ExpertsServer
{
  /// <summary>
  ///   Represents the configuration data of the cardiograms experts that we send in the <see cref="EvroVio.TEvroVio"/>.
  /// </summary>
  public class TExpertsServerConfiguration
  {
    public const string Option_CancelProcessDuplicatesByMeasurementID = "CancelProcessDuplicatesByMeasurementID";

    /// <summary>
    ///   Represents the object of TExpertsServerConfiguration.
    /// </summary>
    public TExpertsServerConfiguration()
    {
      Load();
    }


    /// <summary>
    ///   Reloads the configuration information from the configuration file.
    ///   The loading is from relative path "../CFG/ExpertsServer.ini"
    /// </summary>
    public void Load()
    {
      // Load data from the settings file:
      var INI = new IniFile(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/ExpertsServer.ini");

      // These keys have no try. A value Convert.ToInt32 cannot parse throws out of Load and,
      // through the constructor, out of object creation. Fields read before the failing key keep
      // their new values.
      ListeningPort = Convert.ToInt32(INI.IniReadValue("START", "ListeningPort"));
      MaxConnections = Convert.ToInt32(INI.IniReadValue("START", "MaxConnections"));
      ProtocolVersion = Convert.ToInt32(INI.IniReadValue("START", "ProtocolVersion"));

      // The default of Dispatcher_MaxProcessingTime is 30 * 24 * 60 * 60 = 2,592,000, which is 30
      // days in seconds.
      Dispatcher_MaxProcessingTime = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_MaxProcessingTime"));
      Dispatcher_ExpertQueueMaxLength = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_ExpertQueueMaxLength"));
      try
      {
        // Any integer is cast to the enum without a range check.
        Dispatcher_ExpertPolicy = (TDispatchExpertPolicy)Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_ExpertPolicy"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_ExpertPolicy_Options = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_ExpertPolicy_Options"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_CITOMeasurementTimeout = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_CITOMeasurementTimeout"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_CITODirectMeasurementTimeout = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_CITODirectMeasurementTimeout"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_NonCITOMeasurementTimeout = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_NonCITOMeasurementTimeout"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_NonCITODirectMeasurementTimeout = Convert.ToInt32(INI.IniReadValue("START", "Dispatcher_NonCITODirectMeasurementTimeout"));
      }
      catch (Exception)
      {
      }
      try
      {
        Dispatcher_NonCITOMeasurementProcessingDomains = INI.IniReadValue("START", "Dispatcher_NonCITOMeasurementProcessingDomains").Split(',');
      }
      catch (Exception)
      {
      }
      // An empty key gives the Split result { "" }, which is turned into null, meaning no domain
      // check. "dia,abc" gives two entries.
      if (Dispatcher_NonCITOMeasurementProcessingDomains != null && (Dispatcher_NonCITOMeasurementProcessingDomains.Length == 0 || Dispatcher_NonCITOMeasurementProcessingDomains[0].Length == 0)) Dispatcher_NonCITOMeasurementProcessingDomains = null;

      // One try covers all the database keys. A bad DBServerPort leaves DBName, DBUserName and
      // DBUserPassword at their defaults, while DBServerHost has already been read.
      try
      {
        DBServerHost = INI.IniReadValue("START", "DBServerHost");
        DBServerPort = Convert.ToInt32(INI.IniReadValue("START", "DBServerPort"));
        DBName = INI.IniReadValue("START", "DBName");
        DBUserName = INI.IniReadValue("START", "DBUserName");
        DBUserPassword = INI.IniReadValue("START", "DBUserPassword");
      }
      catch (Exception)
      {
      }

      // Outside any try: a lifetime value that cannot be parsed throws out of Load.
      Expert_LogFileLifeTime = Convert.ToInt32(INI.IniReadValue("START", "Expert_LogFileLifeTime"));
      Expert_ArchiveFolder = INI.IniReadValue("START", "Expert_ArchiveFolder");

      SMSNotifierPort = INI.IniReadValue("START", "SMSNotifierPort");

      try
      {
        Options = INI.IniReadValue("START", "Options");
      }
      catch (Exception)
      {
        Options = "";
      }

      // Substring match on the whole Options text: any value containing the option name turns the
      // flag on.
      Option_flCancelProcessDuplicatesByMeasurementID = Options.Contains(Option_CancelProcessDuplicatesByMeasurementID);
    }
    /// <summary>
    /// Field initializers run before the constructor body, so these defaults are in place when Load
    /// overwrites them. A key that fails inside a try keeps its default.
    /// </summary>
    public int ListeningPort = 5000;  // port
    public int MaxConnections = 100;  // maximal amount of connections
    public int ProtocolVersion = 1;   // protocol version

    // dispatcher related configuration:
    public Int32 Dispatcher_MaxProcessingTime = ((int)(30.00 * 24 * 60 * 60));  // 30.00 days
    public Int32 Dispatcher_ExpertQueueMaxLength = 3; // maximal amount of measurements in the experts queue
    public TDispatchExpertPolicy Dispatcher_ExpertPolicy = TDispatchExpertPolicy.FFZEP; // First Free ZEP
    public Int32 Dispatcher_ExpertPolicy_Options = 0;
    public Int32 Dispatcher_CITOMeasurementTimeout = 60; // maxmimal queueing of CITO measurements
    public Int32 Dispatcher_CITODirectMeasurementTimeout = -1; // [sec] maxmimal queueing of CITO measurements for ZEP (-1 - unused)
    /// <summary>
    /// 60 * 60 = 3600, one hour if counted in seconds like the Direct timeouts.
    /// </summary>
    public Int32 Dispatcher_NonCITOMeasurementTimeout = 60 * 60; // maxmimal queueing of unimportant measurements
    public Int32 Dispatcher_NonCITODirectMeasurementTimeout = -1; // [sec] maxmimal queueing of non-CITO measurements for ZEP (-1 - unused)
    public string[] Dispatcher_NonCITOMeasurementProcessingDomains = null; // [dia...] null means that the dispatcher will not check the domains


    public string DBServerHost = "127.0.0.1"; // the database server host
    public int DBServerPort = 1;              // the database server port
    public string DBName = "";                // the name of the database
    public string DBUserName = "";            // User name
    public string DBUserPassword = "";        // User password

    public int Expert_LogFileLifeTime = 30; // log file lifetime in days
    public string Expert_ArchiveFolder = "";  // folder for archived experts measurements
    public string SMSNotifierPort = "";       // the SMS provoder port

    public string Options = "";
    public bool Option_flCancelProcessDuplicatesByMeasurementID = false; // = true if we should check for duplicate measurments by MeasurementID
  }
}
