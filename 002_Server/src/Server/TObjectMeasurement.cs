/*
 * Wraps the data.xml file of one measurement folder. The constructor takes MTID and ID from the
 * folder name and DeviceID from the folder two levels up, writes a default data.xml when none
 * exists, and loads it once into XmlDoc. Getters read that in-memory copy, so later edits by other
 * writers are not seen. Each setter changes the copy and immediately saves the whole file.
 * SupplySelfWithObjectDATA copies the linked object's personal fields into Object/DATA while
 * holding a named lock on the object folder.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

using MeasurementObjects;
using Utils;

//-----------------------------------------------------------------------------
namespace EvroVio
{
    //-----------------------------------------------------------------------------
    public class TObjectMeasurement : IDisposable
    {
        //---------------------------------------------------------------------
        public static string ObjectMeasurementFileName = "data.xml";
        /// <summary>
        /// Default file names written into a newly created data.xml, and the name
        /// MeasurementData_GetFileName relies on.
        /// </summary>
        public static string DefaultDATAFileName = "data.bin";
        public static string DefaultAudioDescriptionFileName = "data.wav";
        public static string DefaultProcessedResultFileName = "Result.xml";
        //---------------------------------------------------------------------
        public static bool IsInstanceExists(string pMeasurementFolder)
        {
            // Tests only that the folder exists; data.xml may still be missing, and the
            // constructor then creates it.
            return System.IO.Directory.Exists(pMeasurementFolder);
        }
        //---------------------------------------------------------------------
        public string MTID = "";
        public string ID = "";
        /// <summary>
        /// Two directory levels above the measurement folder: for "root/D1/x/M5" the inner call
        /// gives "root/D1/x", the outer "root/D1", and GetFileName returns "D1".
        /// </summary>
        public string DeviceID = "";
        public string MeasurementFolder = "";
        public string ObjectMeasurementFile = "";
        /// <summary>
        /// Loaded once in the constructor and used by every property afterwards.
        /// </summary>
        private XmlDocument XmlDoc = null;

        //---------------------------------------------------------------------
        public TObjectMeasurement(string pMeasurementFolder)
        {
            MTID = System.IO.Path.GetFileName(pMeasurementFolder);
            ID = MTID;
            DeviceID = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(pMeasurementFolder)));

            MeasurementFolder = pMeasurementFolder;
            //---------------------------------------------------------------------
            ObjectMeasurementFile = MeasurementFolder + "/" + ObjectMeasurementFileName;
            // Must run before Load so that a missing data.xml is first created with defaults
            // instead of making Load throw.
            Check();
            //---------------------------------------------------------------------
            XmlDoc = new XmlDocument();
            XmlDoc.Load(ObjectMeasurementFile);
            //---------------------------------------------------------------------
        }
        //---------------------------------------------------------------------
        public void Dispose()
        {
        }
        //---------------------------------------------------------------------
        private void Check()
        {
            // Absence of the file is the only trigger, so an existing but damaged file is left as
            // is and Load then fails on it.
            if (!Utils.File.Exists(ObjectMeasurementFile)) Init();
        }
        //---------------------------------------------------------------------
        private void Init()
        {
            // Creates or overwrites data.xml in UTF-8. The measurement folder must already exist,
            // otherwise the writer throws.
            XmlTextWriter XmlWriter = new XmlTextWriter(ObjectMeasurementFile, System.Text.Encoding.UTF8);
            try
            {
                XmlWriter.WriteStartDocument();
                //----------------------------------------------
                XmlWriter.WriteStartElement("ROOT");
                //----------------------------------------------
                XmlWriter.WriteStartElement("DATAFile");
                XmlWriter.WriteString(DefaultDATAFileName);
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteStartElement("Type");
                // A new file is a Standard measurement, stored as the enum's integer value.
                XmlWriter.WriteString(((int)TMeasurementType.Standard).ToString());
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteStartElement("AudioDescriptionFile");
                XmlWriter.WriteString(DefaultAudioDescriptionFileName);
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteStartElement("TextDescription");
                XmlWriter.WriteString("");
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteStartElement("Object");
                // Object/ID starts empty, so Object_ID returns "" until a caller sets it.
                XmlWriter.WriteStartElement("ID");
                XmlWriter.WriteString("");
                XmlWriter.WriteEndElement();
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteEndElement();
                //----------------------------------------------
                XmlWriter.WriteEndDocument();
            }
            finally
            {
                // Closing in finally releases the file handle even if a write fails part way.
                XmlWriter.Close();
            }
        }
        //---------------------------------------------------------------------
        public string DATAFile
        {
            // Throws NullReferenceException if the DATAFile element is missing. The same holds for
            // the other non-nullable getters and setters below.
            get { return XmlDoc.DocumentElement.SelectSingleNode("DATAFile").InnerText; }
            set
            {
                XmlDoc.DocumentElement.SelectSingleNode("DATAFile").InnerText = value;
                // Every set rewrites the whole file at once, so several assignments mean several
                // saves.
                XmlDoc.Save(ObjectMeasurementFile);
            }
        }
        //---------------------------------------------------------------------
        public TMeasurementType Type
        {
            get 
            {
                XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Type");
                // A missing Type element is read as Standard, and the setter then ignores
                // assignments instead of adding the element.
                if (Node == null) return TMeasurementType.Standard;

                // Throws FormatException if the stored text is not an integer.
                return (TMeasurementType)Convert.ToInt32(Node.InnerText);
            }
            set
            {
                XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Type");
                if (Node == null) return;

                Node.InnerText = ((int)value).ToString();
                XmlDoc.Save(ObjectMeasurementFile);
            }
        }
        //---------------------------------------------------------------------
        public bool IsLongTermMeasurement()
        {
            // Any type other than Standard counts as long-term, including values with no named
            // member. A missing Type element counts as Standard, giving false.
            return Type != TMeasurementType.Standard;
        }
        //---------------------------------------------------------------------
        public string AudioDescriptionFile
        {
            get { return XmlDoc.DocumentElement.SelectSingleNode("AudioDescriptionFile").InnerText; }
            set 
            {
                XmlDoc.DocumentElement.SelectSingleNode("AudioDescriptionFile").InnerText = value;
                XmlDoc.Save(ObjectMeasurementFile);
            }
        }
        //---------------------------------------------------------------------
        public string TextDescription
        {
            get { return XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText; }
            set 
            {
                XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText = value;
                XmlDoc.Save(ObjectMeasurementFile);
            }
        }
        //---------------------------------------------------------------------
        public string Object_ID
        {
            get { return XmlDoc.DocumentElement.SelectSingleNode("Object/ID").InnerText; }
            set
            { 
                XmlDoc.DocumentElement.SelectSingleNode("Object/ID").InnerText = value;
                XmlDoc.Save(ObjectMeasurementFile);
            }
        }
        //---------------------------------------------------------------------
        public string Object_Name
        {
            get 
            {
                // Returns null until SupplySelfWithObjectDATA has added the Object/DATA section.
                // Birth date and gender below behave the same.
                XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/Name");
                if (Node != null) return Node.InnerText;

                return null;
            }
        }
        //---------------------------------------------------------------------
        public string Object_BirthDate
        {
            get 
            {
                XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/BirthDate");
                if (Node != null) return Node.InnerText;

                return null;
            }
        }
        //---------------------------------------------------------------------
        public string Object_Gender
        {
            get 
            {
                XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Object/DATA/Gender");
                if (Node != null) return Node.InnerText;

                return null;
            }
        }
        //---------------------------------------------------------------------
        public void SupplySelfWithObjectDATA(string ObjectsFolder)
        {
            // With an empty Object_ID the path is just the objects folder plus a trailing slash.
            string ObjectFolder = ObjectsFolder + "/" + Object_ID;

            // The lock is keyed by the folder path and released in the outer finally, after the
            // object has been disposed.
            TNamedLock NamedLock = TNamedLock.Lock(ObjectFolder);
            try
            {
                TMeasurementObject MeasurementObject = new TMeasurementObject(ObjectFolder);
                try
                {
                    XmlNode ObjectNode = XmlDoc.DocumentElement.SelectSingleNode("Object");

                    XmlNode DATANode = ObjectNode.SelectSingleNode("DATA");
                    // DATA is filled only when absent, so an existing section is never refreshed
                    // from the object folder.
                    if (DATANode == null)
                    { 
                        DATANode = XmlDoc.CreateElement("DATA");

                        XmlNode TempNode = XmlDoc.CreateElement("DateOfCreated");
                        TempNode.InnerText = MeasurementObject.DateOfCreated;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Name");
                        TempNode.InnerText = MeasurementObject.Name;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("BirthDate");
                        TempNode.InnerText = MeasurementObject.BirthDate;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Gender");
                        TempNode.InnerText = MeasurementObject.Gender;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Address");
                        TempNode.InnerText = MeasurementObject.Address;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Constitution");
                        TempNode.InnerText = MeasurementObject.Constitution;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Diagnose1");
                        TempNode.InnerText = MeasurementObject.Diagnose1;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("Diagnose2");
                        TempNode.InnerText = MeasurementObject.Diagnose2;
                        DATANode.AppendChild(TempNode);

                        TempNode = XmlDoc.CreateElement("TextDescription");
                        TempNode.InnerText = MeasurementObject.TextDescription;
                        DATANode.AppendChild(TempNode);
                    
                        // Attached under Object only after all nine children are filled in.
                        ObjectNode.AppendChild(DATANode);
                    }
                }
                finally
                {
                    MeasurementObject.Dispose();
                }
            }
            finally
            { 
                NamedLock.Unlock();
            }

            // Saves even when DATA already existed and nothing changed, and this happens after the
            // lock has been released.
            XmlDoc.Save(ObjectMeasurementFile);
        }
        //---------------------------------------------------------------------
        public string MeasurementData_GetFileName()
        {
            // Always builds the path from the default data.bin name, not from the DATAFile value
            // stored in data.xml.
            return MeasurementFolder + "/" + DefaultDATAFileName;
        }
        //---------------------------------------------------------------------
    }
    //-----------------------------------------------------------------------------
}
