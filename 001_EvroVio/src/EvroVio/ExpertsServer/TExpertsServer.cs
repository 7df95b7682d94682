using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Globalization;
using EvroVio;
using MeasurementExperts;

namespace ExpertsServer
{
  /// <summary>
  ///   The singleton object of TExpertsServer class ensures the communication with 
  ///   “automatic described of the cardiograms” software (asynchronous calls) 
  ///   according to the TPDController interface - TCP/IP Connection of patients 
  ///   to the cardiograms archive and its processing by the experts system
  /// </summary>
  public class TExpertsServer
  {
    /// <summary>
    ///   The reference to the configuration of the cardiograms experts.
    /// </summary>
    public TExpertsServerConfiguration Configuration;


    /// <summary>
    ///   Provides access to items data.
    /// </summary>
    public ItemsDataServer.TItemsDataServer ItemsDataServer;


    /// <summary>
    ///   The reference to the experts dispatcher, that distributes cardigram analysis among experts.
    /// </summary>
    public TExpertsDispatcher ExpertsDispatcher;


    /// <summary>
    ///   The list of the expert sessions.
    /// </summary>
    public ArrayList ExpertSessions;


    /// <summary>
    ///   The property <c>Listening</c> represents
    ///   the reference to the tread of listening the selected port for incamming conections.
    /// </summary>
    private Thread Listening;


    /// <summary>
    ///   The property <c>DevicesServer</c> represents reference to the server that communicates with all devices.
    /// </summary>
    public DevicesServer.TDevicesServer DevicesServer; // communication with the devices related extended tables


    /// <summary>
    ///   The property <c>flLogging</c> indicates if to make records
    ///   to the console when data exchange (input / output) occures.
    /// </summary>
    public bool flLogging = false;


    /// <summary>
    ///   The property <c>DatabaseAdapter</c> is responsible for the database connection.
    /// </summary>
    public TDatabaseAdapter DatabaseAdapter = null;


    /// <summary>
    ///   Reference to the object of TExpertsServer.
    /// </summary>
    /// <param name="pItemsDataServer">
    ///   Provides access to items data.
    /// </param>
    /// <returns>
    ///   The reference to the object of TExpertsServer.
    /// </returns>
    public TExpertsServer(ItemsDataServer.TItemsDataServer pItemsDataServer)
    {
      ItemsDataServer = pItemsDataServer;

      // Configuration has to be loaded before the listening thread starts, because Listen reads
      // ListeningPort and MaxConnections from it.
      Configuration = new TExpertsServerConfiguration();
      Console.WriteLine("  ExpertsServer: configuration is loaded.");
      DatabaseAdapter = new TDatabaseAdapter();

      ExpertsDispatcher = new TExpertsDispatcher(this);
      Console.WriteLine("  ExpertsServer: ExpertsDispatcher is created.");

      ExpertSessions = new ArrayList();

      // The listener accepts connections from inside the constructor, before Initialize has
      // prepared the dispatcher.
      ThreadStart TS = new ThreadStart(Listen);
      Listening = new Thread(TS);
      // A background thread does not keep the process alive once the foreground threads have
      // ended.
      Listening.IsBackground = true;
      Listening.Start();
    }


    /// <summary>
    ///   Destructor.
    /// </summary>
    /// <returns>
    ///   The void result.
    /// </returns>
    public void Dispose()
    {
      // The listener is stopped first, so no new session is accepted while the existing ones are
      // being destroyed.
      if (Listening != null)
      {
        try
        {
          // Errors from Abort are ignored so that the rest of the cleanup still runs.
          Listening.Abort();
        }
        catch (System.Exception)
        {
        }
        Listening = null;
      }

      // The loop ends only if Destroy takes the session out of ExpertSessions; otherwise it keeps
      // calling Destroy on index 0.
      if (ExpertSessions != null)
      {
        while (ExpertSessions.Count > 0) ((TExpertSession)ExpertSessions[0]).Destroy();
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


    /// <summary>
    ///   That method initializes the experts server.
    ///   It is insufficient to create an object. It is necessary to connect <see cref="EvroVio.TEvroVio" />
    ///   to it (through experts dispatcher), load experts and only after that the experts server will be fully initialized.
    /// </summary>
    /// <returns>
    ///   The void result.
    /// </returns>
    public void Initialize()
    {
      ExpertsDispatcher.Initialize();
    }

    /// <summary>
    ///   Frees the dispatcher.
    /// </summary>
    /// <returns>
    ///   The void result.
    /// </returns>
    public void Finalize()
    {
      ExpertsDispatcher.Finalize();
    }

    /// <summary>
    ///   Starts the thread of listening and waiting for the requests of new connections.
    /// </summary>
    /// <returns>
    ///   The void result.
    /// </returns>
    private void Listen()
    {
      try
      {
        // Number and date formatting on this thread follows en-US whatever the machine locale is.
        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
        IPEndPoint EndPoint = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);
        Socket ListeningSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        {
          try
          {
            ListeningSocket.Bind(EndPoint);
            ListeningSocket.Listen(Configuration.MaxConnections);
            // Runs until Accept throws, for example when the thread is aborted. The finally then
            // closes the listening socket and the outer catch logs the reason.
            while (true)
            {
              Socket sck = ListeningSocket.Accept();
              try
              {
                // The created session is not kept here. If creating it throws, the accepted socket
                // is closed below so the client connection does not stay open.
                new TExpertSession(this, new SocketConnection.TSocketConnection(new SocketConnection.TClientSocket(sck)));
              }
              catch (System.Exception E)
              {
                Console.WriteLine("  ExpertsServer: expert session could not be created: " + E.Message);
                sck.Close();
              }
            }
          }
          finally
          {
            ListeningSocket.Close();
          }
        }
      }
      catch (System.Exception E)
      {
        Console.WriteLine("  ExpertsServer: listening is stopped: " + E.Message);
      }
    }


    /// <summary>
    ///   Returnss the configuration data of the database in XML format.
    /// </summary>
    /// <returns>
    ///   The configuration data of the database.
    /// </returns>
    public byte[] GetDatabaseInfo()
    {
      byte[] result;

      // Serializes concurrent callers. Each call builds its own stream and writer.
      lock (this)
      {
        MemoryStream XMLStream = new MemoryStream();
        try
        {
          XmlTextWriter XW = new XmlTextWriter(XMLStream, System.Text.Encoding.UTF8);
          try
          {
            XW.WriteStartDocument();
            XW.WriteStartElement("ROOT");
            {
              XW.WriteStartElement("DBServerHost");
              XW.WriteString(Configuration.DBServerHost);
              XW.WriteEndElement();

              XW.WriteStartElement("DBServerPort");
              XW.WriteString(Configuration.DBServerPort.ToString());
              XW.WriteEndElement();

              XW.WriteStartElement("DBName");
              XW.WriteString(Configuration.DBName);
              XW.WriteEndElement();

              XW.WriteStartElement("DBUserName");
              XW.WriteString(Configuration.DBUserName);
              XW.WriteEndElement();

              XW.WriteStartElement("DBUserPassword");
              XW.WriteString(Configuration.DBUserPassword);
              XW.WriteEndElement();
            }
            XW.WriteEndElement();
            XW.WriteEndDocument();
            // Flush moves the buffered XML into the stream before it is measured and copied. The
            // position is reset to 0 because writing left it at the end.
            XW.Flush();
            XMLStream.Position = 0;
            result = new byte[XMLStream.Length];
            XMLStream.Read(result, 0, result.Length);
          }
          finally
          {
            XW.Close();
          }
        }
        finally
        {
          XMLStream.Close();
        }
      }

      return result; // return the server report
    }


    /// <summary>
    ///   Sets if the expert is standby or not.
    /// </summary>
    /// <param name="ExpertGUID">
    ///   The GUID of the expert.
    /// </param>
    /// <param name="flStandby">
    ///   The new value of the Standby flag.
    /// </param>
    /// <returns>
    ///   The void result.
    /// </returns>
    public void Expert_SetStandbyStatus(string ExpertGUID, bool flStandby)
    {
      // Set the flag in the status in the list of the experts (CGM Server)
      if (!ExpertsDispatcher.Experts_SetItemStandbyStatus(ExpertGUID, flStandby)) return;

      // Reached only when the dispatcher reported success; otherwise the expert folder is left
      // untouched.
      string FolderName = EvroVio.TEvroVio.ExpertsFolder + "/" + ExpertGUID;
      DirectoryInfo DirI = new DirectoryInfo(FolderName);
      // The named lock on the folder path is held while the expert is loaded and its flag is set.
      // It is released in finally even if either step throws.
      TNamedLock NL = TNamedLock.Lock(FolderName); // lock the folder
      try
      {
        // Set the Standby flag of expert
        TMeasurementExpert Expert = new TMeasurementExpert(DirI.FullName);
        Expert.flStandby = flStandby;
      }
      finally
      {
        NL.Unlock();
      }
    }


    /// <summary>
    ///   Gets if the expert is standby or not.
    /// </summary>
    /// <param name="ExpertGUID">
    ///   The GUID of the expert.
    /// </param>
    /// <returns>
    ///   The current Standby flag.
    /// </returns>
    public bool Expert_GetStandbyStatus(string ExpertGUID)
    {
      // Answered from the dispatcher's list only. A false return becomes an exception instead of a
      // default value.
      bool result = false;

      // Get the flag from the status in the list of the experts (CGM Server)
      if (!ExpertsDispatcher.Experts_GetItemStandbyStatus(ExpertGUID, out result)) throw new Exception("could not get expert Standby flag");
      return result;
    }


    /// <summary>
    ///   Sets the role of the experts.
    /// </summary>
    /// <param name="ExpertGUID">
    ///   The GUID of the specified expert.
    /// </param>
    /// <param name="ExpertRole">
    ///   The new value of the experts role to set.
    /// </param>
    /// <returns>
    ///   The void result.
    /// </returns>
    public void Expert_SetRole(string ExpertGUID, TMeasurementExpertRole ExpertRole)
    {
      // Set the flag in the status in the list of the experts (CGM Server)
      if (!ExpertsDispatcher.Experts_SetItemRole(ExpertGUID, ExpertRole)) return;

      // Set the flag in the experts properties:
      string FolderName = EvroVio.TEvroVio.ExpertsFolder + "/" + ExpertGUID;
      // Same order as for Standby: the dispatcher list first, then the expert properties under the
      // folder lock.
      DirectoryInfo DirI = new DirectoryInfo(FolderName);
      TNamedLock NL = TNamedLock.Lock(FolderName); // lock the folder
      try
      {
        // Set the Role flag of expert
        TMeasurementExpert Expert = new TMeasurementExpert(DirI.FullName);
        Expert.Role = ExpertRole;
      }
      finally
      {
        NL.Unlock();
      }
    }
  }
}
