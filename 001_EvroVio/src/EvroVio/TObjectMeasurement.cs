/*
 * Wraps the metadata XML file kept in a measurement folder. The constructor derives identifiers
 * from the folder path and writes a default metadata file if none exists. It then loads that file
 * into one in-memory XmlDocument, which all properties read. Setters change a node and save the
 * whole document at once. SupplySelfWithObjectDATA copies the linked object's details into an
 * Object/DATA element while holding a named lock on the object folder, then saves.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Utils;

using Utils.Xml;

namespace EvroVio
{
    // Класс описывает метаинформацию по измерению
    public class TObjectMeasurement
    {
        /// <summary>
        /// These defaults are written into a new metadata file by Init. MeasurementData_GetFileName
        /// uses DefaultDATAFileName directly, not the DATAFile value stored in the XML.
        /// </summary>
        public static string DefaultDATAFileName = "DATA.bin";
        public static string DefaultAudioDescriptionFileName = "DATA.wav";
        public static string DefaultProcessedResultFileName = "Result.xml";

        // Имя файла метаинформации
        public static string ObjectMeasurementFileName = "DATA.xml";

        // Признак наличия объекта
        public static bool IsInstanceExists(string pMeasurementFolder)
        {
            // Checks only that the folder exists. The metadata file inside it is created on demand
            // by the constructor.
            return Directory.Exists(pMeasurementFolder);
        }

        /// <summary>
        /// MTID and ID both receive the last segment of the measurement folder path.
        /// </summary>
        public string MTID = "";
        public string ID = "";
        public string DeviceID = "";
        public string MeasurementFolder = "";
        public string ObjectMeasurementFile = "";

        // для метаинформации 
        System.Xml.XmlDocument XmlDoc = null;

        public TObjectMeasurement(string pMeasurementFolder)
        {
            // For example, "/data/D7/X/M42" gives MTID "M42". With a trailing separator,
            // GetFileName returns an empty string instead.
            this.MTID = Path.GetFileName(pMeasurementFolder);
            this.ID = this.MTID;
            // DeviceID is the folder name two levels above the measurement folder. For
            // "/data/D7/X/M42", the two GetDirectoryName calls give "/data/D7", so DeviceID is
            // "D7".
            this.DeviceID = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(pMeasurementFolder)));
            this.MeasurementFolder = pMeasurementFolder;
            this.ObjectMeasurementFile = this.MeasurementFolder + "/" + ObjectMeasurementFileName;
            
            // Check must run before Load so that a missing file is created first. Load throws if
            // the file is unreadable or is not well-formed XML.
            Check();
            XmlDoc = new System.Xml.XmlDocument();
            XmlDoc.Load(this.ObjectMeasurementFile);
        }
        
        /// <summary>
        /// Nothing stays open between calls, because the file is read in full by Load and each save
        /// opens and closes it again.
        /// </summary>
        public void Dispose()
        {
        }
        
        private void Check()
        {
            if (!Utils.File.Exists(this.ObjectMeasurementFile)) Init();
        }
        
        // Создание файла по умолчанию
        private void Init()
        {
            // Writes the skeleton ROOT element with DATAFile, Type, AudioDescriptionFile,
            // TextDescription and Object/ID. The getters for these elements expect them to be
            // present, since SelectSingleNode returns null and reading InnerText on null throws
            // NullReferenceException.
            XmlTextWriter x = new XmlTextWriter(this.ObjectMeasurementFile, System.Text.Encoding.UTF8);
            try
            {
                x.WriteStartDocument();
                x.WriteStartElement("ROOT");
                 x.WriteStartElement("DATAFile");
                  x.WriteString(DefaultDATAFileName);
                  x.WriteEndElement();
                 x.WriteStartElement("Type");
                  // Type is stored as the integer value of the enum, and the Type property reads
                  // it back the same way.
                  x.WriteString(((int)TMeasurementType.Standard).ToString());
                  x.WriteEndElement();
                 x.WriteStartElement("AudioDescriptionFile");
                  x.WriteString(DefaultAudioDescriptionFileName);
                  x.WriteEndElement();
                 x.WriteStartElement("TextDescription");
                  x.WriteString("");
                  x.WriteEndElement();
                 x.WriteStartElement("Object");
                   x.WriteStartElement("ID");
                     x.WriteString("");
                     x.WriteEndElement();
                   x.WriteEndElement();
                 x.WriteEndElement();
                x.WriteEndDocument();
            }
            finally
            {
                // Closing in finally releases the file even if a write fails, so the constructor's
                // Load can open it afterwards.
                x.Close();
            }
        }

        #region Настройки
        public string DATAFile
        {
            get
            {
                return this.XmlDoc.DocumentElement.SelectSingleNode("DATAFile").InnerText;
            }
            set
            {
                this.XmlDoc.DocumentElement.SelectSingleNode("DATAFile").InnerText = value;
                // Each change writes the entire document back to ObjectMeasurementFile.
                this.XmlDoc.Save(this.ObjectMeasurementFile);
            }
        }
        
        public TMeasurementType Type
        {
            get
            {
                XmlNode node = this.XmlDoc.DocumentElement.SelectSingleNode("Type");
                // A file without a Type element reads as Standard, and the setter then does
                // nothing and does not save.
                if (node == null) return TMeasurementType.Standard;
                
                // Convert.ToInt32 throws FormatException on non-numeric text. A number outside the
                // named enum values is cast through unchanged.
                return (TMeasurementType)System.Convert.ToInt32(node.InnerText);
            }
            set
            {
                XmlNode node = this.XmlDoc.DocumentElement.SelectSingleNode("Type");
                if (node == null) return;
                
                node.InnerText = ((int)value).ToString();
                this.XmlDoc.Save(this.ObjectMeasurementFile);
            }
        }

        public bool IsLongTermMeasurement()
        {
            // Any type other than Standard counts as long-term, including integer values that have
            // no name in the enum.
            return this.Type != TMeasurementType.Standard;
        }
        
        public string AudioDescriptionFile
        {
            get
            {
                return this.XmlDoc.DocumentElement.SelectSingleNode("AudioDescriptionFile").InnerText;
            }
            set
            {
                this.XmlDoc.DocumentElement.SelectSingleNode("AudioDescriptionFile").InnerText = value;
                this.XmlDoc.Save(this.ObjectMeasurementFile);
            }
        }
        
        public string TextDescription
        {
            get
            {
                return this.XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText;
            }
            set
            {
                this.XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText = value;
                this.XmlDoc.Save(this.ObjectMeasurementFile);
            }
        }

        public string Object_ID
        {
            get
            {
                // The XPath "Object/ID" is relative to ROOT and is the ID element written by Init.
                return this.XmlDoc.DocumentElement.SelectSingleNode("Object/ID").InnerText;
            }
            set
            {
                this.XmlDoc.DocumentElement.SelectSingleNode("Object/ID").InnerText = value;
                this.XmlDoc.Save(this.ObjectMeasurementFile);
            }
        }
        public string Object_Name
        {
            get
            {
                // Returns null until SupplySelfWithObjectDATA has added the Object/DATA element.
                XmlNode node = this.XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/Name");
                if (node != null) return node.InnerText; else return null;
            }
        }
        public string Object_BirthDate
        {
            get
            {
                XmlNode node = this.XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/BirthDate");
                if (node != null) return node.InnerText; else return null;
            }
        }
        public string Object_Gender
        {
            get
            {
                XmlNode node = this.XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/Gender");
                if (node != null) return node.InnerText; else return null;
            }
        }
        /// <summary>
        /// Copies name, birth date, gender, address, constitution, both diagnoses and text
        /// description from the object folder into this metadata file.
        /// </summary>
        public void SupplySelfWithObjectDATA(string ObjectsFolder)
        {
            // The object folder is found through the stored Object_ID. With the default empty ID,
            // the path becomes ObjectsFolder followed by "/".
            string ObjectFolder = ObjectsFolder + "/" + this.Object_ID;
            // The lock is keyed by the object folder path and is released in the outer finally,
            // even if building or reading the object throws.
            TNamedLock Lock = TNamedLock.Lock(ObjectFolder);
            try
            {
                MeasurementObjects.TMeasurementObject o = new MeasurementObjects.TMeasurementObject(ObjectFolder);
                try
                {
                    // записать данные объекта в текущий XML
                    // если элемент DATA уже существует, то ничего делать не надо
                    XmlNode x0_Object = this.XmlDoc.DocumentElement.SelectSingleNode("Object");
                    XmlNode x0_Data = x0_Object.SelectSingleNode("DATA");
                    // If DATA already exists, nothing is copied, so later changes to the object
                    // are not reflected here.
                    if (x0_Data == null)
                    {
                        // The DATA element is filled completely in memory and attached to Object
                        // only after all nine children are added.
                        x0_Data = this.XmlDoc.CreateElement("DATA");
                        {
                            XmlNode x = this.XmlDoc.CreateElement("DateOfCreated");
                            x.InnerText = o.DateOfCreated;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Name");
                            x.InnerText = o.Name;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("BirthDate");
                            x.InnerText = o.BirthDate;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Gender");
                            x.InnerText = o.Gender;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Address");
                            x.InnerText = o.Address;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Constitution");
                            x.InnerText = o.Constitution;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Diagnose1");
                            x.InnerText = o.Diagnose1;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("Diagnose2");
                            x.InnerText = o.Diagnose2;
                            x0_Data.AppendChild(x);
                        }
                        {
                            XmlNode x = this.XmlDoc.CreateElement("TextDescription");
                            x.InnerText = o.TextDescription;
                            x0_Data.AppendChild(x);
                        }
                        x0_Object.AppendChild(x0_Data);
                    }
                }
                finally
                {
                    // The object is disposed before the lock is released.
                    o.Dispose();
                }
            }
            finally
            {
                Lock.Unlock();
            }
            // The save runs after the lock is released. It runs even when DATA already existed,
            // rewriting the file with the same content.
            this.XmlDoc.Save(this.ObjectMeasurementFile);
        }
        #endregion

        #region Выходные файлы
        public string MeasurementData_GetFileName()
        {
            // Always builds the path from DefaultDATAFileName, whatever the DATAFile property
            // holds.
            return MeasurementFolder + "/" + DefaultDATAFileName;
        }
        #endregion
    }
}
