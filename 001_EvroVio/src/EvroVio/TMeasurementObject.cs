/*
 * Keeps one measured subject as a folder, named by an upper-case GUID, that holds a DATA.xml file
 * with a ROOT element and nine text child elements. CreateInstance makes the folder. The
 * constructor makes sure the file exists (Check, then Init if needed) and loads it into XmlDoc.
 * Every property reads or writes one child element of that shared document, and each setter saves
 * the whole file at once. The two Measurements_ methods list the subfolders under the object's
 * Measurements folder, either all of them or only those that are not long-term.
 */
using EvroVio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Utils;

namespace MeasurementObjects
{
    public class TMeasurementObject
    {
        /// <summary>
        /// Static and writable, so changing any of these names changes the paths used by every
        /// instance, including ones already built.
        /// </summary>
        public static string MeasurementObjectFileName = "DATA.xml";
        public static string MeasurementsFolder = "Measurements";
        /// <summary>
        /// Name of a further per-object subfolder; the shown methods build paths only from
        /// MeasurementsFolder.
        /// </summary>
        public static string MeasurementPortionsFolder = "MeasurementPortions";

        /// <summary>
        /// Returns only the new ID, not the object, so callers rebuild the folder path as
        /// pObjectsFolder + "/" + ID. The constructor already writes DATA.xml if it is missing, and
        /// the explicit Init then writes it again, so a new instance starts with all nine fields
        /// empty.
        /// </summary>
        public static string CreateInstance(string pObjectsFolder)
        {
            var objectID = System.Guid.NewGuid().ToString().ToUpper();

            System.IO.Directory.CreateDirectory(pObjectsFolder + "/" + objectID);
            var obj = new TMeasurementObject(pObjectsFolder + "/" + objectID);
            obj.Init();

            return objectID;
        }
        /// <summary>
        /// Takes the object's own folder, not the parent folder that CreateInstance takes. The
        /// recursive delete also removes the Measurements subfolders, and Directory.Delete throws
        /// if the folder does not exist.
        /// </summary>
        public static void DestroyInstance(string pObjectFolder)
        {
            System.IO.Directory.Delete(pObjectFolder, true);
        }
        public static bool IsInstanceExists(string pObjectFolder)
        {
            return System.IO.Directory.Exists(pObjectFolder);
        }

        /// <summary>
        /// ID is the last path segment, e.g. "Objects/ABC" gives "ABC". A trailing slash gives an
        /// empty ID, because Path.GetFileName returns "" for such a path.
        /// </summary>
        public string ObjectFolder = "";
        public string ID = "";
        public string ObjectFile = "";

        /// <summary>
        /// In-memory copy of DATA.xml, loaded once in the constructor and shared by all properties.
        /// Changes made to the file by anything else after that load are not seen, and the next
        /// setter overwrites them.
        /// </summary>
        private XmlDocument XmlDoc = null;

        public TMeasurementObject(string pObjectFolder)
        {
            ObjectFolder = pObjectFolder;
            ID = Path.GetFileName(ObjectFolder);
            ObjectFile = ObjectFolder + "/" + MeasurementObjectFileName;

            // Must run before Load, because XmlDocument.Load throws on a missing file. When
            // Utils.File.Exists reports no file, a fresh template is written first.
            Check();

            XmlDoc = new XmlDocument();
            XmlDoc.Load(ObjectFile);
        }
        /// <summary>
        /// Does nothing. The class declares no IDisposable, so a using block cannot call it.
        /// </summary>
        public void Dispose()
        {
        }
        private void Check()
        {
            if (!Utils.File.Exists(ObjectFile))
                Init();
        }
        /// <summary>
        /// Creating an XmlTextWriter on a path creates or truncates that file, so calling this on
        /// an existing object erases every stored field. The nine child elements are written with
        /// empty text, and DateOfCreated has no setter in this class, so nothing here ever fills
        /// it.
        /// </summary>
        private void Init()
        {
            XmlTextWriter XTW = new XmlTextWriter(ObjectFile, System.Text.Encoding.UTF8);
            try
            {
                XTW.WriteStartDocument();

                XTW.WriteStartElement("ROOT");
                XTW.WriteStartElement("DateOfCreated");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Name");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("BirthDate");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Gender");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Address");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Constitution");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Diagnose1");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("Diagnose2");
                XTW.WriteString("");
                XTW.WriteEndElement();
                XTW.WriteStartElement("TextDescription");
                XTW.WriteString("");
                XTW.WriteEndElement();

                XTW.WriteEndElement();

                XTW.WriteEndDocument();
            }
            finally
            {
                // Closing in finally releases the file handle even if a write throws; a handle
                // left open could make the following XmlDoc.Load fail.
                XTW.Close();
            }
        }
        public string DateOfCreated
        {
            get
            {
                // GetElementsByTagName searches all descendants of ROOT. If the element is
                // missing, the list is empty and Nodes[0] yields null, so the getter returns "".
                // If the tag appears twice, the first one in document order wins.
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("DateOfCreated");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        public string Name
        {
            // If the element is absent, the value is dropped without saving or raising an error.
            // Each successful set rewrites the whole file, so setting five fields means five disk
            // writes.
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Name");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Name");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }

        /// <summary>
        /// Stored as free text; nothing here checks the date format.
        /// </summary>
        public string BirthDate
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("BirthDate");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("BirthDate");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        /// <summary>
        /// Free text as well; no set of allowed values is enforced here.
        /// </summary>
        public string Gender
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Gender");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Gender");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        public string Address
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Address");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Address");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        public string Constitution
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Constitution");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Constitution");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        /// <summary>
        /// Diagnose1 and Diagnose2 are independent elements with the same lookup, drop-if-absent
        /// and save-on-set behaviour as Name.
        /// </summary>
        public string Diagnose1
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Diagnose1");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Diagnose1");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        public string Diagnose2
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Diagnose2");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("Diagnose2");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }
        /// <summary>
        /// Last template field. Any text is kept as InnerText, which the XML writer escapes on
        /// save.
        /// </summary>
        public string TextDescription
        {
            set
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("TextDescription");
                if (Nodes == null)
                    return;
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return;
                Node.InnerText = value;
                XmlDoc.Save(ObjectFile);
            }
            get
            {
                XmlNodeList Nodes = XmlDoc.DocumentElement.GetElementsByTagName("TextDescription");
                if (Nodes == null)
                    return "";
                XmlNode Node = Nodes[0];
                if (Node == null)
                    return "";
                return Node.InnerText;
            }
        }

        /// <summary>
        /// Builds a comma-joined list of Measurements subfolder names whose TObjectMeasurement
        /// reports not long-term. For example, subfolders A (normal), B (long-term) and C (normal)
        /// give "A,C". The result is "" when the folder is missing or nothing matches, and the
        /// order follows GetDirectories, which is not guaranteed to be sorted.
        /// </summary>
        public void Measurements_GetStandardList(out string List)
        {
            List = "";

            string Folder = ObjectFolder + "/" + MeasurementObjects.TMeasurementObject.MeasurementsFolder;
            DirectoryInfo DI = new DirectoryInfo(Folder);
            if (DI.Exists)
            {
                DirectoryInfo[] DIs = DI.GetDirectories("*.*");
                foreach (var D1 in DIs)
                {
                    string MeasurementTypeFolder = D1.Name;
                    string path = Folder + "/" + MeasurementTypeFolder;
                    // One TObjectMeasurement is opened per subfolder. The finally block disposes
                    // it even when IsLongTermMeasurement throws, and the exception then leaves the
                    // whole method.
                    TObjectMeasurement M = new TObjectMeasurement(path);
                    try
                    {
                        if (!M.IsLongTermMeasurement())
                        {
                            // The comma goes only before the second and later names, so the list
                            // never begins with one.
                            if (List != "")
                                List += ("," + MeasurementTypeFolder);
                            else
                                List += MeasurementTypeFolder;
                        }
                    }
                    finally
                    {
                        M.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the standard list, this returns every subfolder, long-term ones included, as an
        /// array. It is null when the Measurements folder is missing and an empty array when the
        /// folder exists but has no subfolders, so callers must handle both cases.
        /// </summary>
        public void Measurements_GetList(out string[] List)
        {
            List = null;
            DirectoryInfo DI = new DirectoryInfo(ObjectFolder + "/" + MeasurementObjects.TMeasurementObject.MeasurementsFolder);
            if (DI.Exists)
            {
                DirectoryInfo[] DIs = DI.GetDirectories("*.*");
                List = new string[DIs.Length];
                for (int I = 0; I < DIs.Length; I++)
                {
                    string SubDirName = DIs[I].Name;
                    List[I] = SubDirName;
                }
            }
        }
    }
}
