using System;
using System.IO;
using System.Collections.Generic;
using Utils;
using EvroVio;
using ExpertsServer;
using MeasurementDevices;

namespace DevicesServer
{

/// <summary>
/// Настройки сервера устройств (CFG/DevicesServer.ini)
/// </summary>
public class TDevicesServerConfiguration
{
	public int ListeningPort = 5002;
	public int ListeningSecurePort = 5003;
	public int MaxConnections = 100;
	public string SecureServerCertificateName = "ElviTro.pfx";
	public string SecureServerCertificatePassword = "";
	/// <summary>
	/// срок хранения измерений пациентов, дней
	/// </summary>
	public int MeasurementObjectLifeTime = 365;

	public TDevicesServerConfiguration()
	{
		// Load runs from the constructor, so every field ends up either with the default above or
		// with the value from the INI file.
		Load();
	}

	public void Load()
	{
		IniFile ini = new IniFile(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/DevicesServer.ini");
		// Each numeric key is parsed on its own; a value that does not parse throws inside Convert
		// and leaves only that field at its default.
		try { ListeningPort = Convert.ToInt32(ini.IniReadValue("START", "ListeningPort")); } catch (Exception) { }
		try { ListeningSecurePort = Convert.ToInt32(ini.IniReadValue("START", "ListeningSecurePort")); } catch (Exception) { }
		try { MaxConnections = Convert.ToInt32(ini.IniReadValue("START", "MaxConnections")); } catch (Exception) { }
		try { MeasurementObjectLifeTime = Convert.ToInt32(ini.IniReadValue("START", "MeasurementObjectLifeTime")); } catch (Exception) { }
		string S = ini.IniReadValue("START", "SecureServerCertificateName");
		// An empty certificate name keeps the default file name. The password has no such guard
		// and always takes the INI value, even an empty one.
		if (S.Length > 0) SecureServerCertificateName = S;
		SecureServerCertificatePassword = ini.IniReadValue("START", "SecureServerCertificatePassword");
	}
}

/// <summary>
/// Устройство, известное серверу (карточка DATA/Devices/ID/DATA.xml)
/// </summary>
public class TDeviceItem
{
	public string DeviceID;
	public string DeviceName;
	public string DevicePassword;
	public string DeviceZone;
	public string DevicePhoneNumber;
	public string DeviceTextDescription;
	public TMeasurementDeviceRole DeviceRole;
	/// <summary>
	/// состояние устройства: меньше нуля - неактивно
	/// </summary>
	public int DeviceState;
	/// <summary>
	/// текущая сессия устройства
	/// </summary>
	public TDeviceSession DeviceSession = null;
	public TDeviceLog Log;

	public TDeviceItem(string pDeviceFolder)
	{
		// The folder name is the device ID; TDevices.Devices_GetItem and UpdateDevices match items
		// by it.
		DeviceID = Path.GetFileName(pDeviceFolder);
		Log = new TDeviceLog(pDeviceFolder + "/" + TMeasurementDevice.LogFolderName);
		Load(pDeviceFolder);
	}

	public void Load(string pDeviceFolder)
	{
		// The card is read before the lock is taken, so only the assignments below run under it. A
		// reader that also locks the item sees either all old or all new values.
		TMeasurementDevice Device = new TMeasurementDevice(pDeviceFolder);
		lock (this)
		{
			DeviceName = Device.Name;
			DevicePassword = Device.Password;
			DeviceZone = Device.Zone;
			DevicePhoneNumber = Device.PhoneNumber;
			DeviceTextDescription = Device.TextDescription;
			DeviceRole = Device.Role;
			string State = Device.GetProperty("State");
			// A missing or empty State counts as 0, which is not below zero and so active. A
			// non-numeric State throws out of Load.
			DeviceState = String.IsNullOrEmpty(State) ? 0 : Convert.ToInt32(State);
		}
	}
}

/// <summary>
/// Список устройств из папки DATA/Devices
/// </summary>
public class TDevices
{
	private TDevicesServer Server;
	public CopyOnWriteArrayList<TDeviceItem> Devices = new CopyOnWriteArrayList<TDeviceItem>();

	public TDevices(TDevicesServer pServer)
	{
		Server = pServer;
		UpdateDevices();
	}

	public void Destroy()
	{
		// The logs are finalized before the list is cleared, because cleared items can no longer
		// be reached from here.
		foreach (TDeviceItem Item in Devices) Item.Log.Finalize();
		Devices.Clear();
	}

	public TDeviceItem Devices_GetItem(string DeviceID)
	{
		foreach (TDeviceItem Item in Devices)
			if (Item.DeviceID.Equals(DeviceID)) return Item;
		return null;
	}

	/// <summary>
	/// перечитать папку устройств: новые добавить, изменённые обновить, удалённые убрать
	/// </summary>
	public void UpdateDevices()
	{
		lock (this)
		{
			// Creating the folder on first start keeps GetDirectories from throwing.
			if (!Directory.Exists(TElviTro.DevicesFolder)) Directory.CreateDirectory(TElviTro.DevicesFolder);
			List<string> Found = new List<string>();
			foreach (string DeviceFolder in Directory.GetDirectories(TElviTro.DevicesFolder))
			{
				// A folder without the device file is skipped and not added to Found, so an item
				// loaded earlier for it is dropped by the sweep below.
				if (!System.IO.File.Exists(DeviceFolder + "/" + TMeasurementDevice.DeviceFileName)) continue;
				string DeviceID = Path.GetFileName(DeviceFolder);
				try
				{
					TDeviceItem Item = Devices_GetItem(DeviceID);
					if (Item == null) Devices.Add(new TDeviceItem(DeviceFolder));
					else Item.Load(DeviceFolder);
					// An ID is added only after its card loads. A device whose card now fails is
					// logged, and if it was loaded before, it is removed below.
					Found.Add(DeviceID);
				}
				catch (Exception E)
				{
					TLog.Instance.WriteError("DevicesServer", "device [" + DeviceID + "] is not loaded: " + E.Message, E);
				}
			}
			// The sweep runs after the whole scan, so Found already holds every folder that
			// loaded.
			foreach (TDeviceItem Item in Devices)
				if (!Found.Contains(Item.DeviceID)) Devices.Remove(Item);
			TLog.Instance.WriteInfo("DevicesServer", "devices are loaded: " + Devices.Count.ToString());
		}
	}
}

/// <summary>
/// Журнал операций устройства (LOG/день.log), как журнал эксперта
/// </summary>
public class TDeviceLog : TExpertLog
{
	public enum TDeviceOperationMessageType
	{
		odevSendObjectMeasurementsList = 0,
		odevSendObject,
		odevCreateNewObject,
		odevMeasurementIsProcessedWithPriority,
		odevSendObjectMeasurement
	}

	public TDeviceLog(string pLogFolder) : base(pLogFolder)
	{
	}

	private void WriteEvent(TDeviceOperationMessageType Type, params string[] Fields)
	{
		lock (this)
		{
			System.Xml.XmlNode Records = OperationsLogNode();
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)Type).ToString(), "");
			System.Xml.XmlNode Record_Time = Records.OwnerDocument.CreateElement("", "Time", "");
			Record_Time.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_Time);
			for (int i = 0; i + 1 < Fields.Length; i += 2)
			{
				System.Xml.XmlNode Record = Records.OwnerDocument.CreateElement("", Fields[i], "");
				Record.InnerText = Fields[i + 1];
				MSG.AppendChild(Record);
			}
			Records.AppendChild(MSG);
		}
	}

	public void WriteSendObjectMeasurementsListEvent(string ObjectID)
	{
		WriteEvent(TDeviceOperationMessageType.odevSendObjectMeasurementsList, "ObjectID", ObjectID);
	}

	public void WriteSendObjectEvent(string ObjectID)
	{
		WriteEvent(TDeviceOperationMessageType.odevSendObject, "ObjectID", ObjectID);
	}

	public void WriteCreateNewObjectEvent(string ObjectID)
	{
		WriteEvent(TDeviceOperationMessageType.odevCreateNewObject, "ObjectID", ObjectID);
	}

	public void WriteSendObjectMeasurementEvent(string ObjectID, string MeasurementID)
	{
		WriteEvent(TDeviceOperationMessageType.odevSendObjectMeasurement, "ObjectID", ObjectID, "MeasurementID", MeasurementID);
	}

	public void WriteMeasurementIsProcessedWithPriorityEvent(EvroVio.TMeasurementType MeasurementType, int MeasurementID, TMeasurementProcessPriority Priority, TMeasurementProcessResult Result)
	{
		WriteEvent(TDeviceOperationMessageType.odevMeasurementIsProcessedWithPriority, "MeasurementType", ((int)MeasurementType).ToString(), "MeasurementID", MeasurementID.ToString(),
			"Priority", ((int)Priority).ToString(), "Result", ((int)Result.Code).ToString());
	}
}
}
