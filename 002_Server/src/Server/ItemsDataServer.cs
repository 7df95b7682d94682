/*
 * Serves item data (experts and devices) over four listeners: plain TCP, TLS, HTTP and HTTPS, all
 * configured from one INI file. TItemsDataProvider resolves an item ID first among experts
 * registered through SetItem, then among devices of the attached devices server. It reads and
 * writes item properties in the item's DATA file and mirrors some of them into memory. Each server
 * runs a background listening thread: the TCP variants make a TClientSession per accepted
 * connection, and the HTTP variants make a THTTPClientSession per request. Stop clears or stops
 * the listener so the failing accept call is logged as a stop rather than as an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using EvroVio;
using SocketConnection;
using ExpertsServer;
using DevicesServer;
using MeasurementDevices;
using MeasurementExperts;

namespace ItemsDataServer
{
  /// <summary>
  /// Настройки сервера данных (CFG/ItemsDataServer.ini)
  /// </summary>
  public class TItemsDataServerConfiguration
  {
    public int ProtocolVersion = 1;
    public int ListeningPort = 5004;
    public int ListeningSecurePort = 5005;
    public int HTTPListeningPort = 5006;
    public int HTTPSListeningPort = 5007;
    public int MaxConnections = 100;
    public string SecureServerCertificateName = "ElviTro.pfx";
    public string SecureServerCertificatePassword = "";

    public TItemsDataServerConfiguration()
    {
      Load();
    }

    /// <summary>
    /// Each number is parsed on its own. A value Convert.ToInt32 cannot parse, such as an empty
    /// string, throws and is swallowed, so that field keeps its default, for example ListeningPort
    /// stays 5004.
    /// </summary>
    public void Load()
    {
      // The path leads to the CFG folder that sits beside the folder of the application's base
      // directory.
      Utils.IniFile ini = new Utils.IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/ItemsDataServer.ini");
      try { ProtocolVersion = Convert.ToInt32(ini.IniReadValue("START", "ProtocolVersion")); } catch (Exception) { }
      try { ListeningPort = Convert.ToInt32(ini.IniReadValue("START", "ListeningPort")); } catch (Exception) { }
      try { ListeningSecurePort = Convert.ToInt32(ini.IniReadValue("START", "ListeningSecurePort")); } catch (Exception) { }
      try { HTTPListeningPort = Convert.ToInt32(ini.IniReadValue("START", "HTTPListeningPort")); } catch (Exception) { }
      try { HTTPSListeningPort = Convert.ToInt32(ini.IniReadValue("START", "HTTPSListeningPort")); } catch (Exception) { }
      try { MaxConnections = Convert.ToInt32(ini.IniReadValue("START", "MaxConnections")); } catch (Exception) { }
      string S = ini.IniReadValue("START", "SecureServerCertificateName");
      // An empty certificate name keeps the default file name, but the password is taken as read,
      // even when empty.
      if (S.Length > 0) SecureServerCertificateName = S;
      SecureServerCertificatePassword = ini.IniReadValue("START", "SecureServerCertificatePassword");
    }

    /// <summary>
    /// Loads a new certificate object from the CFG folder on every call; TItemsDataSecureServer
    /// keeps the first one it gets.
    /// </summary>
    public X509Certificate2 Certificate()
    {
      return new X509Certificate2(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/" + SecureServerCertificateName, SecureServerCertificatePassword);
    }
  }

  /// <summary>
  /// Справочник элементов (устройств и экспертов), которые обслуживает сервер данных
  /// </summary>
  public class TItemsDataProvider
  {
    /// <summary>
    /// Type codes returned by Item_GetInfo1, where 0 means the item was not found.
    /// </summary>
    public const int ItemType_Device = 1;
    public const int ItemType_Expert = 2;

    private TItemsDataServer Server;
    /// <summary>
    /// Experts are held here by ID and filled only through SetItem; devices are not stored and are
    /// looked up in the devices server on each call.
    /// </summary>
    private Dictionary<string, TDispatchExpertItem> Experts = new Dictionary<string, TDispatchExpertItem>();

    public TItemsDataProvider(TItemsDataServer pServer)
    {
      Server = pServer;
    }

    // эксперт диспетчера; null - эксперт удалён
    public void SetItem(string ItemID, TDispatchExpertItem Item)
    {
      lock (Experts)
      {
        if (Item == null) Experts.Remove(ItemID);
        else Experts[ItemID] = Item;
      }
    }

    private TDispatchExpertItem GetExpert(string ItemID)
    {
      lock (Experts)
      {
        TDispatchExpertItem Item;
        return Experts.TryGetValue(ItemID, out Item) ? Item : null;
      }
    }

    private TDeviceItem GetDevice(string ItemID)
    {
      // Before a devices server is attached, or while it has no device list, no device is found
      // and the lookup falls through to null.
      TDevicesServer DevicesServer = Server.DevicesServer;
      if (DevicesServer == null || DevicesServer.Devices == null) return null;
      return DevicesServer.Devices.Devices_GetItem(ItemID);
    }

    // элемент (устройство или эксперт) с именем и паролем; null - не найден
    public object Item_GetCredentials(string ItemID, out string ItemName, out string ItemPassword)
    {
      // Experts are checked before devices, so an ID present in both resolves to the expert.
      ItemName = null; ItemPassword = null;
      TDispatchExpertItem Expert = GetExpert(ItemID);
      if (Expert != null)
      {
        // The item's lock is the same one SetItemProperty holds while it updates the fields, so
        // the name and password are read as a consistent pair.
        lock (Expert) { ItemName = Expert.ExpertName; ItemPassword = Expert.ExpertPassword; }
        return Expert;
      }
      TDeviceItem Device = GetDevice(ItemID);
      if (Device != null)
      {
        lock (Device) { ItemName = Device.DeviceName; ItemPassword = Device.DevicePassword; }
        return Device;
      }
      return null;
    }

    public bool Item_GetInfo(string ItemID, out string ItemName, out string ItemZone, out string ItemTextDescription, out string ItemPhoneNumber)
    {
      int ItemType;
      return Item_GetInfo1(ItemID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber, out ItemType);
    }

    public bool Item_GetInfo1(string ItemID, out string ItemName, out string ItemZone, out string ItemTextDescription, out string ItemPhoneNumber, out int ItemType)
    {
      // The outputs start empty and ItemType starts at 0, so for an unknown ID the caller gets
      // empty strings, type 0 and false.
      ItemName = ""; ItemZone = ""; ItemTextDescription = ""; ItemPhoneNumber = ""; ItemType = 0;
      TDispatchExpertItem Expert = GetExpert(ItemID);
      if (Expert != null)
      {
        lock (Expert)
        {
          ItemName = Expert.ExpertName; ItemZone = Expert.ExpertZone; ItemTextDescription = Expert.ExpertTextDescription; ItemPhoneNumber = Expert.ExpertPhone;
        }
        ItemType = ItemType_Expert;
        return true;
      }
      TDeviceItem Device = GetDevice(ItemID);
      if (Device != null)
      {
        lock (Device)
        {
          ItemName = Device.DeviceName; ItemZone = Device.DeviceZone; ItemTextDescription = Device.DeviceTextDescription; ItemPhoneNumber = Device.DevicePhoneNumber;
        }
        ItemType = ItemType_Device;
        return true;
      }
      return false;
    }

    // домены элемента (его зона); "" - элемент не найден
    public string GetItemDomains(string ItemID)
    {
      string Name, Zone, TextDescription, PhoneNumber;
      // An unknown item and an item whose zone is empty both give "".
      if (!Item_GetInfo(ItemID, out Name, out Zone, out TextDescription, out PhoneNumber)) return "";
      return Zone;
    }

    public bool SetItemDomains(string ItemID, string Domains)
    {
      // An unknown ID returns false without writing; for a known one, the domains are stored as
      // its "Zone" property.
      if (GetExpert(ItemID) == null && GetDevice(ItemID) == null) return false;
      SetItemProperty(ItemID, "Zone", Domains);
      return true;
    }

    public string GetItemProperty(string ItemID, string PropertyName)
    {
      // The value is read from the item's card on disk rather than from memory, and an unknown ID
      // gives null.
      if (GetExpert(ItemID) != null) return new TMeasurementExpert(TElviTro.ExpertsFolder + "/" + ItemID).GetProperty(PropertyName);
      if (GetDevice(ItemID) != null) return new TMeasurementDevice(TElviTro.DevicesFolder + "/" + ItemID).GetProperty(PropertyName);
      return null;
    }

    // пишет значение в карточку элемента (DATA.xml) и обновляет элемент в памяти
    public void SetItemProperty(string ItemID, string XmlPath, string Value)
    {
      TDispatchExpertItem Expert = GetExpert(ItemID);
      if (Expert != null)
      {
        // The card on disk is written first. Only "Zone" and "PhoneNumber" are copied into the
        // in-memory expert, and a new zone also rebuilds the expert's domains through
        // ExpertDomains_Create. Any other property changes only the file.
        new TMeasurementExpert(TElviTro.ExpertsFolder + "/" + ItemID).SetProperty(XmlPath, Value);
        lock (Expert)
        {
          if (XmlPath == "Zone") { Expert.ExpertZone = Value; Expert.ExpertDomains_Create(); }
          else if (XmlPath == "PhoneNumber") Expert.ExpertPhone = Value;
        }
        return;
      }
      TDeviceItem Device = GetDevice(ItemID);
      if (Device != null)
      {
        new TMeasurementDevice(TElviTro.DevicesFolder + "/" + ItemID).SetProperty(XmlPath, Value);
        // A device is reloaded whole from its folder, so every property written to its card shows
        // up in memory.
        Device.Load(TElviTro.DevicesFolder + "/" + ItemID);
      }
    }
  }

  /// <summary>
  /// Сервер данных (TCP): один TClientSession на соединение
  /// </summary>
  public class TItemsDataServer
  {
    public TItemsDataServerConfiguration Configuration;
    public TItemsDataProvider Provider;
    public TExpertsServer ExpertsServer;
    public TDevicesServer DevicesServer;

    protected Thread Listening;
    protected TcpListener Listener = null;

    public TItemsDataServer()
    {
      Configuration = new TItemsDataServerConfiguration();
      Provider = new TItemsDataProvider(this);
      Listening = new Thread(new ThreadStart(this.Listen));
      Listening.IsBackground = true;
    }

    /// <summary>
    /// With a provider passed in, one provider can serve several listeners (TCP, TLS, HTTP).
    /// </summary>
    public TItemsDataServer(TItemsDataProvider pProvider)
    {
      Configuration = new TItemsDataServerConfiguration();
      Provider = pProvider;
      Listening = new Thread(new ThreadStart(this.Listen));
      Listening.IsBackground = true;
    }

    public void Start()
    {
      Listening.Start();
    }

    public void Stop()
    {
      // The field is cleared before the listener stops, so when AcceptTcpClient then throws in
      // Listen, the catch sees null and logs a stop instead of an error.
      TcpListener L = Listener;
      Listener = null;
      if (L != null) L.Stop();
    }

    public void Dispose()
    {
      Stop();
      Listening = null;
    }

    protected virtual int ListeningPort()
    {
      return Configuration.ListeningPort;
    }

    protected virtual TAbstractClientSocket ClientSocket(TcpClient Client)
    {
      return new TClientSocket(Client.Client);
    }

    protected void Listen()
    {
      // The log source is the class name without its first letter, so TItemsDataServer logs as
      // "ItemsDataServer".
      string Name = GetType().Name.Substring(1);
      try
      {
        // The culture is set to en-US on the listening thread, so formatting done there does not
        // depend on the machine's locale.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
        TcpListener L = new TcpListener(IPAddress.Any, ListeningPort());
        Listener = L;
        // MaxConnections is passed as the backlog of pending connections and does not limit how
        // many sessions are open.
        L.Start(Configuration.MaxConnections);
        TLog.Instance.WriteInfo(Name, "server is listening, port: " + ListeningPort().ToString());
        while (true)
        {
          TcpClient Client = L.AcceptTcpClient();
          // The session object is not kept here, and the loop goes straight back to accept the
          // next client.
          new TClientSession(this, new TSocketConnection(ClientSocket(Client)));
        }
      }
      catch (Exception E)
      {
        if (Listener == null) TLog.Instance.WriteInfo(Name, "server is stopped");
        else TLog.Instance.WriteError(Name, "server listening error, " + E.Message, E);
      }
    }
  }

  /// <summary>
  /// Сервер данных (TLS)
  /// </summary>
  public class TItemsDataSecureServer : TItemsDataServer
  {
    private X509Certificate Certificate = null;

    public TItemsDataSecureServer(TItemsDataProvider pProvider) : base(pProvider)
    {
    }

    protected override int ListeningPort()
    {
      return Configuration.ListeningSecurePort;
    }

    protected override TAbstractClientSocket ClientSocket(TcpClient Client)
    {
      // The certificate is loaded on the first accepted connection. A missing file or a wrong
      // password throws into Listen's catch, which logs an error, and listening ends.
      if (Certificate == null) Certificate = Configuration.Certificate();
      return new TClientSecureSocket(Client, Certificate);
    }
  }

  /// <summary>
  /// Сервер данных (HTTP): Basic-аутентификация, анонимные запросы тоже принимаются; один THTTPClientSession на запрос
  /// </summary>
  public class TItemsDataHTTPServer
  {
    public TItemsDataServerConfiguration Configuration;
    public TItemsDataProvider Provider;
    public TExpertsServer ExpertsServer;
    public TDevicesServer DevicesServer;
    public ManagersServer.TManagersServer ManagersServer;

    private HttpListener Listener = null;
    private Thread Listening;

    public TItemsDataHTTPServer(TItemsDataProvider pProvider)
    {
      Configuration = new TItemsDataServerConfiguration();
      Provider = pProvider;
      Listening = new Thread(new ThreadStart(this.Listen));
      Listening.IsBackground = true;
    }

    protected virtual string Prefix()
    {
      return "http://*:" + Configuration.HTTPListeningPort.ToString() + "/";
    }

    protected virtual void Certificate_Install()
    {
    }

    public void Start()
    {
      try
      {
        // A certificate failure is only logged, and the listener is started anyway.
        Certificate_Install();
      }
      catch (Exception E)
      {
        TLog.Instance.WriteError(GetType().Name.Substring(1), "certificate is not installed: " + E.Message, E);
      }
      Listener = new HttpListener();
      Listener.Prefixes.Add(Prefix());
      // Requests that carry an Authorization header must pass Basic authentication; all other
      // requests are let through anonymously.
      Listener.AuthenticationSchemeSelectorDelegate = Request =>
        Request.Headers["Authorization"] != null ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
      Listening.Start();
    }

    public void Stop()
    {
      HttpListener L = Listener;
      // Stopping makes GetContext throw; IsListening is then false, so Listen logs a stop. The
      // listener object is kept until Dispose closes it.
      if (L != null && L.IsListening) L.Stop();
    }

    public void Dispose()
    {
      Stop();
      if (Listener != null) Listener.Close();
      Listener = null;
    }

    private void Listen()
    {
      string Name = GetType().Name.Substring(1);
      try
      {
        Listener.Start();
        TLog.Instance.WriteInfo(Name, "server is listening: " + Prefix());
        while (Listener.IsListening)
        {
          // GetContext blocks until a request arrives, and each request gets its own session
          // object.
          HttpListenerContext Context = Listener.GetContext();
          new THTTPClientSession(this, Context);
        }
      }
      catch (Exception E)
      {
        if (Listener == null || !Listener.IsListening) TLog.Instance.WriteInfo(Name, "server is stopped");
        else TLog.Instance.WriteError(Name, "server listening error, " + E.Message, E);
      }
    }
  }

  /// <summary>
  /// Сервер данных (HTTPS)
  /// </summary>
  public class TItemsDataHTTPSecureServer : TItemsDataHTTPServer
  {
    public TItemsDataHTTPSecureServer(TItemsDataProvider pProvider) : base(pProvider)
    {
    }

    protected override string Prefix()
    {
      return "https://*:" + Configuration.HTTPSListeningPort.ToString() + "/";
    }

    // Mono's HttpListener takes the certificate of a port from <application data>/.mono/httplistener/<port>.cer and .pvk
    protected override void Certificate_Install()
    {
      X509Certificate2 Certificate = Configuration.Certificate();
      // The files are named after the HTTPS port, for example 5007.cer and 5007.pvk, in the folder
      // Mono reads them from.
      string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
      Directory.CreateDirectory(Folder);
      File.WriteAllBytes(Path.Combine(Folder, Configuration.HTTPSListeningPort + ".cer"), Certificate.Export(X509ContentType.Cert));
      // The cast requires an RSA private key, and ExportCspBlob(true) includes its private part in
      // the blob.
      byte[] Key = ((System.Security.Cryptography.RSACryptoServiceProvider)Certificate.PrivateKey).ExportCspBlob(true);
      using (BinaryWriter PVK = new BinaryWriter(File.Create(Path.Combine(Folder, Configuration.HTTPSListeningPort + ".pvk"))))
      {
        // PVK header: magic, reserved, key type (exchange), not encrypted, no salt, key blob length
        foreach (uint Value in new uint[] { 0xb0b5f11e, 0, 1, 0, 0, (uint)Key.Length }) PVK.Write(Value);
        // The key blob follows the header unencrypted; BinaryWriter writes each header value as
        // four little-endian bytes.
        PVK.Write(Key);
      }
    }
  }

  /// <summary>
  /// Тип содержимого по расширению файла
  /// </summary>
  public static class MIMEAssistant
  {
    /// <summary>
    /// The comparer ignores case, so ".PNG" and ".png" give the same type.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { ".xml", "application/xml" }, { ".json", "application/json" }, { ".zip", "application/zip" }, { ".pdf", "application/pdf" },
      { ".htm", "text/html" }, { ".html", "text/html" }, { ".txt", "text/plain" }, { ".log", "text/plain" }, { ".ini", "text/plain" },
      { ".css", "text/css" }, { ".js", "application/javascript" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" },
      { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".wav", "audio/wav" }, { ".dcm", "application/dicom" }
    };

    public static string GetMIMEType(string FileName)
    {
      string Type;
      // Anything after "?" is cut off first, so "a/Report.PDF?x=1" gives ".PDF" and then
      // application/pdf; an unknown extension or none gives application/octet-stream.
      string Extension = Path.GetExtension(FileName.Split('?')[0]);
      return Types.TryGetValue(Extension, out Type) ? Type : "application/octet-stream";
    }
  }
}
