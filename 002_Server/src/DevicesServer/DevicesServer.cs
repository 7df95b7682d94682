using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Utils;
using ExpertsServer;
using ItemsDataServer;

using EvroVio;
using SocketConnection;
using MeasurementObjects;
using System.Globalization;


namespace DevicesServer
{

/// <summary>
/// Class TDevicesServer.
/// </summary>
public class TDevicesServer
{
	public TDevicesServerConfiguration Configuration;
	public TDevices Devices;
	public TExpertsServer ExpertsServer;
	public TItemsDataServer ItemsDataServer;
	public TESNServer ESNServer;

	public string ESNServerIP = "127.0.0.1";

	public CopyOnWriteArrayList
	<TDeviceSession> DeviceSessions;
	private Thread Listening;
	private Socket Connection = null;
	protected Socket ListeningSocket = null;
	public bool flLogging = false;
	/// <summary>
	//  таймер для удалениия объектов старее определенной даты
	/// </summary>
	private Timer MeasurementObjectsCleanerTimer;

	/// <summary>
	/// Initializes a new instance of the <see cref="TDevicesServer" /> class.
	/// </summary>
	/// <param name="pExpertsServer">The p experts server.</param>
	/// <param name="pItemsDataServer">The p items data server.</param>
	/// <param name="pDevices">The p devices.</param>
	public TDevicesServer (
		TExpertsServer pExpertsServer,
		TItemsDataServer pItemsDataServer,
		TDevices pDevices
	)
	{
		ExpertsServer = pExpertsServer;
		ItemsDataServer = pItemsDataServer;
		Configuration = new TDevicesServerConfiguration();
		// Devices and the ESN server are created here only when no Devices is passed in; a shared
		// Devices instance comes with no ESNServer.
		if (pDevices == null) Devices = new TDevices(this);
		else Devices = pDevices;
		if (pDevices == null) ESNServer = new TESNServer();
		DeviceSessions = new CopyOnWriteArrayList<TDeviceSession>();
		ThreadStart ListeningThreadStart = new ThreadStart(this.Listen);
		Listening = new	Thread(ListeningThreadStart);
		// Created but not started; Start begins listening.
		Listening.IsBackground = true;
	}

	public void Dispose()
	{
		// удалить таймер с зачисткой старых объектов
		if (MeasurementObjectsCleanerTimer != null)
		{
			MeasurementObjectsCleanerTimer.Dispose();
			MeasurementObjectsCleanerTimer = null;
		}
		if (Listening != null)
		{
			try
			{
				Listening.Interrupt();
			}
			catch (Exception) { }
			Listening = null;
		}
		if (DeviceSessions != null)
		{
			// The loop ends only when Destroy makes the session leave DeviceSessions; indexing [0]
			// on each pass relies on that.
			while (DeviceSessions.Count > 0)
				DeviceSessions[0].Destroy();
			DeviceSessions = null;
		}

		if (ESNServer != null)
		{
			ESNServer.Destroy();
			ESNServer = null;
		}

		lock (this)
		{
			if (Devices != null)
			{
				Devices.Destroy();
				Devices = null;
			}
		}
	}

    /// <summary>
    /// Starts this instance.
    /// </summary>
    public void Start ()
	{
		// стартовать слушанье входящих
		Listening.Start ();
	}

	/// <summary>
	/// Stops this instance.
	/// </summary>
	public void Stop ()
	{
		try
		{
			Listening.Interrupt ();
		}
		catch (Exception) { }
		// ListeningSocket is cleared before closing, so the Accept failure this causes in Listen
		// is logged as a stop rather than an error.
		Socket L = ListeningSocket;
		ListeningSocket = null;
		if (L != null) L.Close ();
	}

	/// <summary>
	/// Listens this instance.
	/// </summary>
	virtual protected void Listen ()
	{
		try
		{
			// формат вывода дробных всегда англо-американский
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
			IPEndPoint	ServerIPEndPoint = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);

			// Socket for Accepting
			Socket listeningSocket =
				new Socket (
					AddressFamily.InterNetwork,
					SocketType.Stream,
					ProtocolType.Tcp
				);
			try
			{
				// Published before Bind so Stop can close the socket at any point after this.
				ListeningSocket = listeningSocket;
				// Bind forAccepting
				listeningSocket.Bind (ServerIPEndPoint);
				listeningSocket.Listen (Configuration.MaxConnections);
				TLog.Instance.WriteInfo ("DevicesServer", "server is listening, port: " + Configuration.ListeningPort.ToString());
				while (true)
				{
					// Each accepted socket overwrites Connection; the new session object is not
					// kept here.
					Connection = listeningSocket.Accept ();
					new	TDeviceSession (
						this,
						new TSocketConnection (new TClientSocket(Connection))
					);
				}
			}
			finally
			{
				listeningSocket.Close ();
			}
		}
		catch (Exception E)
		{
			if (ListeningSocket == null) TLog.Instance.WriteInfo ("DevicesServer", "server is stopped");
			else TLog.Instance.WriteError ("DevicesServer", "server listening error, " +
				E.Message, E);
		}
	}

	/// <summary>
	/// Удаляет  объекты пациентов с датой последней записи измерений ранее указанной даты
	/// </summary>
	/// <param name="stateObject"></param>
	private void RemoveOldMeasurementObjects(Object stateObject)
	{
		string ObjectsFolderName = TElviTro.ObjectsFolder;
		// With MeasurementObjectLifeTime 30, for example, measurement folders last written more
		// than 30 days before now are removed.
		DateTime dtCheckTime = DateTime.Now.AddDays(-Configuration.MeasurementObjectLifeTime);
		DirectoryInfo objectsFolder = new DirectoryInfo(ObjectsFolderName);
		DirectoryInfo[] objectDirs = objectsFolder.GetDirectories("*.*");
		foreach (DirectoryInfo objectDir in objectDirs)
		{
			string PatientGUIDFolderName = TElviTro.ObjectsFolder + "/" + objectDir.Name;
			try
			{
				// блокирование папки пациентов
				TNamedLock PatientLock = TNamedLock.Lock(PatientGUIDFolderName);
				try
				{
					// проверить папку измерений и перепись измерений
					string MeasurementsFolderName = PatientGUIDFolderName + "/" + TMeasurementObject.MeasurementsFolder;
					bool flErase;
					flErase = false;
					DirectoryInfo mesurementsFolder = new DirectoryInfo(MeasurementsFolderName);
					if (mesurementsFolder.Exists)
					{
						DirectoryInfo[] objectDirsOfMesurements = mesurementsFolder.GetDirectories("*.*");
						// определить возможность удаления
						foreach (DirectoryInfo objectDirOfMesurements in objectDirsOfMesurements)
						{
							string MeasurementPath = MeasurementsFolderName + "/" + objectDirOfMesurements.Name;
							TObjectMeasurement ObjectMeasurement = new TObjectMeasurement(MeasurementPath);
							try
							{
								// Long-term measurements are never deleted, whatever their age.
								if (!ObjectMeasurement.IsLongTermMeasurement())
								{
									// Strictly earlier, so a folder written exactly at the cutoff
									// is kept; the age is the directory's own LastWriteTime.
									if (objectDirOfMesurements.LastWriteTime.Ticks < dtCheckTime.Ticks)
									{
										objectDirOfMesurements.Delete(true);
									}
								}
								else
								{
									// если хоть что-то не удаляется, то папку с пациентом удалять нельзя
									flErase = true;
								}

							}
							finally
							{
								// Disposed before the next measurement is opened, also when Delete
								// throws.
								ObjectMeasurement.Dispose();
							}
						}
					}
				}
				finally
				{
					// разблокировать папку пациентов
					PatientLock.Unlock();
				}
			}
			catch (Exception E)
			{
				// A failure is logged per patient and the sweep continues with the next folder.
				TLog.Instance.WriteError("DevicesServer.RemoveOldMeasurementObjects()", "error: " + E.Message, E);
			}
		}
	}
}

/// <summary>
/// Class TDevicesSecureServer.
/// </summary>
public class TDevicesSecureServer:TDevicesServer
{
	/// <summary>
	/// Initializes a new instance of the <see cref="TDevicesSecureServer"/> class.
	/// </summary>
	/// <param name="pExpertsServer">The p experts server.</param>
	/// <param name="pItemsDataServer">The p items data server.</param>
	/// <param name="pDevices">The p devices.</param>
	public TDevicesSecureServer(
		TExpertsServer pExpertsServer,
		TItemsDataServer pItemsDataServer,
		TDevices pDevices
		):base(pExpertsServer, pItemsDataServer, pDevices)
	{}

	/// <summary>
	/// Listens the specified configuration.
	/// </summary>
	protected override void Listen()
	{
		try
		{
			// формат вывода дробных всегда англо-американский
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
			// взять сертификат
			string CertFileName = Path.GetDirectoryName( 
		    	System.AppDomain.CurrentDomain.BaseDirectory) +@"/../CFG/" + 
			    Configuration.SecureServerCertificateName;
			// Loaded once and shared by every secure session; a wrong file or password ends Listen
			// before any port is opened.
			X509Certificate serverCertificate = new X509Certificate2(
				CertFileName,
				Configuration.SecureServerCertificatePassword
			);
			// Listening port
			TcpListener secureListener = new TcpListener (
				IPAddress.Any,
				Configuration.ListeningSecurePort);
			secureListener.Start();
			// Set after Start so Stop can close it; Stop clears it first for the same logging
			// reason as in the plain server.
			ListeningSocket = secureListener.Server;
			try
			{
				// TcpListener.Start already listens with its default backlog; this call applies
				// MaxConnections instead.
				secureListener.Server.Listen(Configuration.MaxConnections);
				TLog.Instance.WriteInfo ("DevicesSecureServer", "secure server is listening, port: " + 
				    Configuration.ListeningSecurePort.ToString());
				while (true)
				{
					try
					{
						TcpClient cl = secureListener.AcceptTcpClient();
						new TDeviceSession (
							this,
							new TSocketConnection (new TClientSecureSocket (cl,serverCertificate))
						);
					}
					catch(Exception E)
					{
						if (ListeningSocket == null) TLog.Instance.WriteInfo ("DevicesSecureServer", "secure server is stopped");
						else TLog.Instance.WriteError("DevicesSecureServer","listening error: " + E.Message,E);
						// Any exception here, from Accept or from creating the session, ends the
						// accept loop and stops the listener.
						break;
					}
				}
			}
			finally
			{
				secureListener.Stop();
			}
		}
		catch (Exception E)
		{
			TLog.Instance.WriteError ("DevicesSecureServer", "secure server listening error, " +
				E.Message, E);
		}
	}
}

/// <summary>
/// Класс элемента отражающего существующего на досках контента
/// </summary>
public class TFolderContentItem
{
	/// <summary>
	/// имя
	/// </summary>
	public string ItemName;
	/// <summary>
	/// Метка даты последнего изменения контента досок
	/// </summary>
	public DateTime ChangeTimeStamp;
	/// <summary>
	/// смещение элемента
	/// </summary>
	public int Offset;

	/// <summary>
	/// проверка что элемент устаревший
	/// </summary>
	/// <param name="_ChangeTimeStamp"></param>
	/// <returns></returns>
	public bool IsNew(DateTime _ChangeTimeStamp)
	{
		// Strict comparison: equal timestamps count as not new.
		return this.ChangeTimeStamp.Ticks < _ChangeTimeStamp.Ticks;
	}

}

/// <summary>
/// Класс контента папки, либо FTP папки
/// </summary>
public class TFolderExistingContent
{
	private TFolderContentItem[] Items;
	/// <summary>
	/// конструктор класса, из переданного XML-а
	/// </summary>
	/// <param name="FolderExistingContent">Строка с XML - представлением</param>
	public TFolderExistingContent(string FolderExistingContent)
	{
		Items = null;
		// разобрать XML
		if(FolderExistingContent != "")
		{
			var xmlDoc = new System.Xml.XmlDocument();
			// Stops LoadXml from resolving external DTDs or entities named in the document.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(FolderExistingContent);
			System.Xml.XmlNode xmlRoot = xmlDoc.DocumentElement;
			if(xmlRoot.ChildNodes.Count>0)
			{
				Items = new  TFolderContentItem[xmlRoot.ChildNodes.Count];
				for(int i=0;i<xmlRoot.ChildNodes.Count;i++)
				{
					Items[i] = new  TFolderContentItem();
					System.Xml.XmlNode xmlItem = xmlRoot.ChildNodes[i];
					// Name and ChangeTimeStamp are required in every child, and a missing one
					// throws NullReferenceException; Offset is optional and defaults to 0.
					Items[i].ItemName = xmlItem.SelectSingleNode("Name").InnerText;
					string ChangeTimeStamp = xmlItem.SelectSingleNode("ChangeTimeStamp").InnerText;
					Items[i].ChangeTimeStamp = System.DateTime.FromOADate(Convert.ToDouble(ChangeTimeStamp));
					var n = xmlItem.SelectSingleNode("Offset");
					if(n!=null)
						Items[i].Offset = Convert.ToInt32(n.InnerText);
					else
						Items[i].Offset = 0;
				}
			}			
		}
	}

	/// <summary>
	/// Ищем элемент
	/// </summary>
	/// <param name="_Name"></param>
	public TFolderContentItem GetItem(string _Name)
	{
		if(Items == null)
			return null;
		for(int i=0;i<Items.Length;i++)
		{
			// Names compare case-insensitively via ToUpper; if names repeat, the first match wins.
			if(Items[i].ItemName.ToUpper() == _Name.ToUpper())
				return Items[i];
		}
		return null;
	}

	/// <summary>
	/// Проверка что элемент есть в папке
	/// </summary>
	/// <param name="_Name"></param>
	/// <returns></returns>
	public bool IsItemExist(string _Name)
	{
		if(Items == null)
			return false;
		for(int i=0;i<Items.Length;i++)
		{
			if(Items[i].ItemName.ToUpper() == _Name.ToUpper())
				return true;
		}
		return false;
	}

	/// <summary>
	/// Проверка что элемент не устаревший
	/// </summary>
	/// <param name="_Name"></param>
	/// <param name="_ChangeTimeStamp"></param>
	/// <returns></returns>
	public bool IsItemNew(string _Name, DateTime _ChangeTimeStamp)
	{
		if(Items == null)
			return true;
		for(int i=0;i<Items.Length;i++)
		{
			if(Items[i].ItemName.ToUpper() == _Name.ToUpper())
				return Items[i].ChangeTimeStamp.Ticks < _ChangeTimeStamp.Ticks;
		}
		return true;
	}

}

/// <summary>
/// Packed MS-DOS date/time: bits 0-4 seconds/2, 5-10 minutes, 11-15 hours, 16-20 day, 21-24 month,
/// 25-31 years since 1980.
/// </summary>
public class TMSDosTimeConverter
{
	public static DateTime ToDateTime (long DosTime)
	{
		// Seconds are stored halved, so only even values round-trip: 59 s encodes as 29 and
		// decodes as 58. A zero day or month makes the DateTime constructor throw
		// ArgumentOutOfRangeException.
		int	Seconds = (int)((DosTime & 0x0000001FL) << 1), 
			Minutes = (int)((DosTime & 0x000007E0L) >> 5),
			Hours	= (int)((DosTime & 0x0000F800L) >> 11),
			Day		= (int)((DosTime & 0x001F0000L) >> 16),
			Month	= (int)((DosTime & 0x01E00000L) >> 21),
			Year	= (int)(((DosTime & 0xFE000000L) >> 25) + 1980);
		return new DateTime (Year, Month, Day, Hours, Minutes, Seconds);
	}

	/// <summary>
	/// The year must be 1980 or later and fits in 7 bits, up to 2107; fractions of a second are
	/// dropped.
	/// </summary>
	public static long ToDosTime (DateTime DT)
	{
		int	Seconds	= ((DT.Second >> 1) & 0x0000001F), 
			Minutes	= ((DT.Minute << 5) & 0x000007E0),
			Hours	= ((DT.Hour << 11) & 0x0000F800),
			Day		= ((DT.Day << 16) & 0x001F0000),
			Month	= ((DT.Month << 21) & 0x01E00000),
			Year	= (int)(((DT.Year - 1980) << 25) & 0xFE000000L);
		return Year | Month | Day | Hours | Minutes | Seconds;
	}
}
}
