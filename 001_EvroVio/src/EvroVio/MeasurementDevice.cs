/*
 * Keeps each measuring device as a folder named by its ID, holding a DATA.xml settings file and a
 * Measurements subfolder. CreateInstance makes the folders and the default file, and the
 * constructor loads DATA.xml into memory, writing defaults first if the file is absent. Each
 * property reads one child element of the root element. Each setter changes that element and saves
 * the whole document straight back to disk, so the in-memory copy and the file stay in step. The
 * ID setter renames the device folder itself, and Measurements_GetList lists the measurement
 * subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Utils;

namespace MeasurementDevices
{
    public class TMeasurementDevice : IDisposable
    {
        public const string LogFolderName = "LOG";
        /// <summary>
        /// Returns the new ID, an upper-case GUID string with hyphens. The constructor already
        /// writes a default DATA.xml because the file is missing, and the following Init call
        /// writes the same defaults again. The caller gets only the ID and must join pDevicesFolder
        /// + "/" + ID to open the device.
        /// </summary>
        public static string CreateInstance(string pDevicesFolder)
        {
            string xID = Guid.NewGuid().ToString().ToUpper();
            Directory.CreateDirectory(pDevicesFolder + "/" + xID);
            Directory.CreateDirectory(pDevicesFolder + "/" + xID + "/" + TMeasurementDevice.MeasurementsFolder);
            TMeasurementDevice xDevice = new TMeasurementDevice(pDevicesFolder + "/" + xID);
            xDevice.Init();
            return xID;
        }
        /// <summary>
        /// Deletes the folder recursively, along with DATA.xml and every measurement in it, and
        /// throws if the folder does not exist.
        /// </summary>
        public static void DestroyInstance(string pDeviceFolder)
        {
            Directory.Delete(pDeviceFolder, true);
        }
        public static bool IsExists(string pDeviceFolder)
        {
            var xExists = Directory.Exists(pDeviceFolder);
            return xExists;
        }
        /// <summary>
        /// Static and writable, so changing it alters the path used by every device, both when
        /// creating folders and when listing measurements.
        /// </summary>
        public static string MeasurementsFolder = "Measurements";
        public static string MeasurementPortionsFolder = "MeasurementPortions";
        public string DeviceFolder = "";
        /// <summary>
        /// Backing value for ID, taken from the last segment of the device folder path.
        /// </summary>
        public string FID = "";
        public string DeviceFile = "";
        /// <summary>
        /// Loaded once in the constructor and read by every property, so edits made to DATA.xml
        /// outside this instance are not seen.
        /// </summary>
        private XmlDocument XmlDoc = null;
        public static string DeviceFileName = "DATA.xml";
        /// <summary>
        /// The path is joined with "/" and used as given. A missing DATA.xml is created with
        /// defaults before loading, but a missing folder makes the writer throw.
        /// </summary>
        public TMeasurementDevice(string pDeviceFolder)
        {
            DeviceFolder = pDeviceFolder;
            FID = Path.GetFileName(DeviceFolder);
            DeviceFile = DeviceFolder + "/" + TMeasurementDevice.DeviceFileName;
            Check();
            XmlDoc = new XmlDocument();
            XmlDoc.Load(DeviceFile);
        }
        /// <summary>
        /// Nothing to release: the document lives only in memory, and each save opens and closes
        /// the file itself.
        /// </summary>
        public void Dispose()
        {
        }
        private void Check()
        {
            if (!Utils.File.Exists(DeviceFile)) Init();
        }
        private void Init()
        {
            // Creates or overwrites DATA.xml with a ROOT element and nine child elements. All are
            // empty except Name ("Device") and Role, which holds the integer value of Ambulance.
            // The finally block closes the writer, so the file is flushed and not left open even
            // when a write fails.
            XmlTextWriter xWriter = new XmlTextWriter(DeviceFile, Encoding.UTF8);
            try
            {
                xWriter.WriteStartDocument();
                xWriter.WriteStartElement("ROOT");

                xWriter.WriteStartElement("Name");
                xWriter.WriteString("Device");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("Password");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("TextDescription");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("Zone");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("PhoneNumber");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("LastSynchronizedTime");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("Role");
                xWriter.WriteString(((int)TMeasurementDeviceRole.Ambulance).ToString());
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("CryptoContainer");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteStartElement("MyServers");
                xWriter.WriteString("");
                xWriter.WriteEndElement();

                xWriter.WriteEndElement();
                xWriter.WriteEndDocument();
            }
            finally
            {
                xWriter.Close();
            }
        }
        public string ID
        {
            get { return FID; }
            set
            {
                // Moves the folder to a sibling named by the new value, carrying DATA.xml and
                // Measurements with it. Directory.Move throws if that name already exists. XmlDoc
                // is not reloaded, so later saves go to the new path with the current contents.
                string xDeviceFolder = Path.GetDirectoryName(DeviceFolder) + "/" + value;
                Directory.Move(DeviceFolder, xDeviceFolder);
                DeviceFolder = xDeviceFolder;
                this.DeviceFile = DeviceFolder + "/" + TMeasurementDevice.DeviceFileName;
                this.FID = value;
            }
        }
        public string Name
        {
            get
            {
                // Name, Password, TextDescription and Zone assume their element exists. If it is
                // missing, SelectSingleNode returns null and both get and set throw
                // NullReferenceException.
                return XmlDoc.DocumentElement.SelectSingleNode("Name").InnerText;
            }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("Name").InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string Password
        {
            get
            {
                return XmlDoc.DocumentElement.SelectSingleNode("Password").InnerText;
            }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("Password").InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string TextDescription
        {
            get
            {
                return XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText;
            }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string Zone
        {
            get
            {
                return XmlDoc.DocumentElement.SelectSingleNode("Zone").InnerText;
            }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("Zone").InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string LastSynchronizedTime
        {
            get
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("LastSynchronizedTime");
                string xValue = "";
                // Unlike the setter, this getter tolerates a missing element and returns an empty
                // string.
                if (xNode != null) xValue = xNode.InnerText;
                return xValue;
            }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("LastSynchronizedTime").InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string PhoneNumber
        {
            get
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("PhoneNumber");
                if (xNode == null) return ""; else return xNode.InnerText;
            }
            set
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("PhoneNumber");
                // A missing element is not created: the value is silently dropped and nothing is
                // saved. Role, CryptoContainer and MyServers behave the same way.
                if (xNode == null) return;
                xNode.InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public TMeasurementDeviceRole Role
        {
            get
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("Role");
                // Stored as integer text. A missing element yields Ambulance, but empty or
                // non-numeric text makes Convert.ToInt32 throw. Any integer is cast without
                // checking that it is a defined role.
                if (xNode == null) return TMeasurementDeviceRole.Ambulance; else return (TMeasurementDeviceRole)(Convert.ToInt32(xNode.InnerText));
            }
            set
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("Role");
                if (xNode == null) return;
                xNode.InnerText = ((int)value).ToString();
                XmlDoc.Save(DeviceFile);
            }
        }
        public string CryptoContainer{
            get
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("CryptoContainer");
                if (xNode == null) return ""; else return xNode.InnerText;
            }
            set
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("CryptoContainer");
                if (xNode == null) return;
                xNode.InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string MyServers
        {
            get
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("MyServers");
                if (xNode == null) return ""; else return xNode.InnerText;
            }
            set
            {
                XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode("MyServers");
                if (xNode == null) return;
                xNode.InnerText = value;
                XmlDoc.Save(DeviceFile);
            }
        }
        public string GetProperty(string PropertyName)
        {
            // PropertyName is evaluated as an XPath relative to ROOT, so it can reach any element,
            // not only the typed ones above. Null means the element is absent, as distinct from an
            // empty string for an empty element.
            XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode(PropertyName);
            if (xNode == null) return null; else return xNode.InnerText;
        }
        public void SetProperty(string PropertyName, string Value)
        {
            // As with the typed setters, a missing element is ignored rather than added.
            XmlNode xNode = XmlDoc.DocumentElement.SelectSingleNode(PropertyName);
            if (xNode == null) return;
            xNode.InnerText = Value;
            XmlDoc.Save(DeviceFile);
        }
        public void Measurements_GetList(out string[] List)
        {
            string xFolder = DeviceFolder + "/" + MeasurementsFolder;
            DirectoryInfo xDir = new DirectoryInfo(xFolder);
            // Returns only the immediate subfolder names, in the order the file system gives them:
            // a Measurements folder holding A and B gives ["A","B"]. Files are ignored, an empty
            // folder gives an empty array, and a missing Measurements folder throws
            // DirectoryNotFoundException.
            DirectoryInfo[] xDirs = xDir.GetDirectories("*.*");
            List = new string[xDirs.Length];
            for (int i = 0; i < xDirs.Length; i++) List[i] = xDirs[i].Name;
        }
    }
}
