// Stand-in for MiocService, the ECG worker of the ESN server pool (an outside program that can't be had).
// It listens on 127.0.0.1:30000+N, N being the name of its folder (bin/ESNServer/INSTANCEs/N), and answers
// one length-prefixed UTF-8 JSON request per connection as TESNServer sends them. It keeps patients and
// measurements in the program's DATA folders for real, with its own index of IDs (MiocService.xml there);
// only the ECG interpretation is plain: Result.xml holds what it computes from the measurement's own data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace MiocService
{
    public class TMiocService
    {
        static string ObjectsFolder;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static void Main(string[] Args)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string Folder = Path.GetDirectoryName(Path.GetFullPath(typeof(TMiocService).Assembly.Location));
            int N = Convert.ToInt32(Path.GetFileName(Folder));
            // the program's layout: INSTANCEs/N -> bin; bin/../CFG/ElviTro.ini may name the objects folder
            string Root = Path.GetFullPath(Folder + "/../../..");
            ObjectsFolder = Root + "/../DATA/Objects";
            string Ini = Root + "/../CFG/ElviTro.ini";
            if (File.Exists(Ini))
            {
                Match M = Regex.Match(File.ReadAllText(Ini), @"^\s*Data_Folder\s*=\s*(.+?)\s*$", RegexOptions.Multiline);
                if (M.Success) ObjectsFolder = M.Groups[1].Value;
            }
            Directory.CreateDirectory(ObjectsFolder);
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 30000 + N);
            Listener.Start();
            Console.WriteLine("MiocService " + N + " is listening, port " + (30000 + N) + ", objects: " + ObjectsFolder);
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                new Thread(() => Serve(Client)) { IsBackground = true }.Start();
            }
        }

        static byte[] Read(NetworkStream S, int Count)
        {
            byte[] B = new byte[Count];
            for (int Done = 0; Done < Count;)
            {
                int R = S.Read(B, Done, Count - Done);
                if (R <= 0) throw new IOException("connection is closed");
                Done += R;
            }
            return B;
        }

        static void Serve(TcpClient Client)
        {
            try
            {
                using (Client)
                using (NetworkStream S = Client.GetStream())
                {
                    int Length = BitConverter.ToInt32(Read(S, 4), 0);
                    if (Length <= 0) return;
                    string Request = Encoding.UTF8.GetString(Read(S, Length));
                    string Response;
                    try
                    {
                        Dictionary<string, object> R = Json.Deserialize<Dictionary<string, object>>(Request);
                        Dictionary<string, object> Answer = new Dictionary<string, object>();
                        using (new TIndexLock())
                            Process(Convert.ToString(R["Type"]), R, Answer);
                        Response = Json.Serialize(Answer);
                    }
                    catch (Exception E)
                    {
                        Response = Json.Serialize(new Dictionary<string, object> { { "Exception", new Dictionary<string, object> { { "Code", 1 }, { "Text", B64(E.Message) } } } });
                    }
                    byte[] Data = Encoding.UTF8.GetBytes(Response);
                    S.Write(BitConverter.GetBytes(Data.Length), 0, 4);
                    S.Write(Data, 0, Data.Length);
                    try { Read(S, 4); } catch (IOException) { }   // the client ends with -1
                }
            }
            catch (Exception E)
            {
                Console.WriteLine("MiocService: " + E.Message);
            }
        }

        //--- the index of patients and measurements ------------------------
        // one worker at a time changes the DATA folders (all workers share them)
        class TIndexLock : IDisposable
        {
            FileStream F;
            public TIndexLock()
            {
                for (int i = 0; ; i++)
                {
                    try { F = new FileStream(ObjectsFolder + "/MiocService.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return; }
                    catch (IOException) { if (i > 3000) throw; Thread.Sleep(10); }
                }
            }
            public void Dispose() { F.Close(); }
        }

        static string IndexFile { get { return ObjectsFolder + "/MiocService.xml"; } }

        static XmlDocument Index()
        {
            XmlDocument Doc = new XmlDocument();
            if (File.Exists(IndexFile)) Doc.Load(IndexFile);
            else Doc.LoadXml("<ROOT><LastPatientID>0</LastPatientID><LastMeasurementID>0</LastMeasurementID><Measurements/></ROOT>");
            return Doc;
        }

        static int NextID(XmlDocument Doc, string Name)
        {
            XmlNode N = Doc.DocumentElement.SelectSingleNode(Name);
            int ID = Convert.ToInt32(N.InnerText) + 1;
            N.InnerText = ID.ToString();
            return ID;
        }

        static XmlElement FindMeasurement(XmlDocument Doc, int MeasurementID)
        {
            return (XmlElement)Doc.DocumentElement.SelectSingleNode("Measurements/M[@ID='" + MeasurementID + "']");
        }

        static XmlElement MeasurementOf(int MeasurementID)
        {
            XmlElement M = FindMeasurement(Index(), MeasurementID);
            if (M == null) throw new Exception("measurement is not found: " + MeasurementID);
            return M;
        }

        static string MeasurementFolder(XmlElement M)
        {
            return ObjectsFolder + "/" + M.GetAttribute("PID") + "/Measurements/" + M.GetAttribute("TimeID");
        }

        // registers the measurement folder <patient>/Measurements/<TimeID>; the same folder keeps its ID
        static int Register(int PatientID, string TimeID, int Type, string Source)
        {
            XmlDocument Doc = Index();
            XmlElement M = (XmlElement)Doc.DocumentElement.SelectSingleNode("Measurements/M[@PID='" + PatientID + "' and @TimeID='" + TimeID + "']");
            if (M == null)
            {
                M = Doc.CreateElement("M");
                M.SetAttribute("ID", NextID(Doc, "LastMeasurementID").ToString());
                M.SetAttribute("PID", PatientID.ToString());
                M.SetAttribute("TimeID", TimeID);
                M.SetAttribute("Time", DateTime.Now.ToOADate().ToString(CultureInfo.InvariantCulture));
                Doc.DocumentElement.SelectSingleNode("Measurements").AppendChild(M);
            }
            M.SetAttribute("Type", Type.ToString());
            if (Source != null) M.SetAttribute("Source", Source);
            Doc.Save(IndexFile);
            return Convert.ToInt32(M.GetAttribute("ID"));
        }

        static void SetState(XmlElement M, string State)
        {
            M.SetAttribute("State", State);
            M.SetAttribute("StateTimestamp", DateTime.Now.ToOADate().ToString(CultureInfo.InvariantCulture));
        }

        //--- patients ------------------------------------------------------
        static XmlDocument Patient(int PatientID)
        {
            string File_ = ObjectsFolder + "/" + PatientID + "/DATA.xml";
            if (!File.Exists(File_)) throw new Exception("patient is not found: " + PatientID);
            XmlDocument Doc = new XmlDocument();
            Doc.Load(File_);
            return Doc;
        }

        static string Field(XmlDocument Doc, string Name)
        {
            XmlNode N = Doc.DocumentElement.SelectSingleNode(Name);
            return N == null ? "" : N.InnerText;
        }

        static IEnumerable<int> PatientIDs()
        {
            int ID;
            foreach (string D in Directory.GetDirectories(ObjectsFolder))
                if (int.TryParse(Path.GetFileName(D), out ID) && File.Exists(D + "/DATA.xml")) yield return ID;
        }

        // the patient's fields from a description (ROOT with Name, BirthDate, Gender, ..., Domains)
        static int CreatePatient(string Description)
        {
            XmlDocument Request = new XmlDocument();
            Request.LoadXml(Description);
            XmlDocument Doc = Index();
            int ID = NextID(Doc, "LastPatientID");
            while (Directory.Exists(ObjectsFolder + "/" + ID)) ID = NextID(Doc, "LastPatientID");
            Directory.CreateDirectory(ObjectsFolder + "/" + ID + "/Measurements");
            XmlDocument P = new XmlDocument();
            P.LoadXml("<ROOT/>");
            foreach (string Name in new[] { "DateOfCreated", "Name", "BirthDate", "Gender", "Address", "Constitution", "Diagnose1", "Diagnose2", "TextDescription", "Domains" })
                P.DocumentElement.AppendChild(P.CreateElement(Name)).InnerText = Field(Request, Name);
            foreach (XmlNode N in Request.DocumentElement.ChildNodes)
                if (N is XmlElement && P.DocumentElement.SelectSingleNode(N.Name) == null) P.DocumentElement.AppendChild(P.ImportNode(N, true));
            P.DocumentElement.SelectSingleNode("DateOfCreated").InnerText = DateTime.Now.ToOADate().ToString(CultureInfo.InvariantCulture);
            P.Save(ObjectsFolder + "/" + ID + "/DATA.xml");
            Doc.Save(IndexFile);
            return ID;
        }

        // user domains "A,B.C,-D": a patient of domain X is seen when X or a parent of X is allowed and none is denied; "" sees all
        static bool DomainAllowed(string PatientDomains, string UserDomains)
        {
            if (String.IsNullOrEmpty(UserDomains)) return true;
            string[] Parts = UserDomains.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            string[] Allowed = Parts.Where(s => !s.StartsWith("-")).ToArray(), Denied = Parts.Where(s => s.StartsWith("-")).Select(s => s.Substring(1)).ToArray();
            foreach (string D in (PatientDomains ?? "").Split(','))
            {
                List<string> Chain = new List<string>();
                for (string X = D.Trim(); X.Length > 0; X = X.LastIndexOf('.') > 0 ? X.Substring(0, X.LastIndexOf('.')) : "") Chain.Add(X);
                if (Chain.Any(Denied.Contains)) continue;
                if (Allowed.Length == 0 || Chain.Any(Allowed.Contains)) return true;
            }
            return false;
        }

        static bool PatientAllowed(int PatientID, string UserDomains)
        {
            return DomainAllowed(Field(Patient(PatientID), "Domains"), UserDomains);
        }

        //--- measurements --------------------------------------------------
        // a measurement's folder name: its TimeID, else the time stamp that its portions carry, else the folder's own name
        static string MeasurementTimeID(string Folder, XmlDocument Data)
        {
            string TimeID = Field(Data, "TimeID");
            if (TimeID.Length > 0) return TimeID;
            if (Field(Data, "MeasurementTimeStamp").Length > 0)
                return DateTime.FromOADate(Convert.ToDouble(Field(Data, "MeasurementTimeStamp"), CultureInfo.InvariantCulture)).ToString("yyyyMMddHHmmssfff");
            return Path.GetFileName(Folder);
        }

        static XmlDocument MeasurementData(string Folder)
        {
            XmlDocument Doc = new XmlDocument();
            string F = Directory.GetFiles(Folder).FirstOrDefault(x => Path.GetFileName(x).ToLower() == "data.xml");
            if (F == null) throw new Exception("the measurement has no data.xml: " + Folder);
            Doc.Load(F);
            return Doc;
        }

        static void CopyFolder(string Source, string Destination)
        {
            Directory.CreateDirectory(Destination);
            foreach (string F in Directory.GetFiles(Source)) File.Copy(F, Destination + "/" + Path.GetFileName(F), true);
        }

        // the plain interpretation: what the recording itself says (size, samples, duration), and the expert's conclusion
        static string Interpret(int MeasurementID, string Folder)
        {
            XmlDocument Data = MeasurementData(Folder);
            string DataFile = Folder + "/" + (Field(Data, "DATAFile").Length > 0 ? Field(Data, "DATAFile") : "data.bin");
            long Size = File.Exists(DataFile) ? new FileInfo(DataFile).Length : 0;
            int Channels = Field(Data, "Channels").Length > 0 ? Convert.ToInt32(Field(Data, "Channels")) : 1;
            int Rate = Field(Data, "SampleRate").Length > 0 ? Convert.ToInt32(Field(Data, "SampleRate")) : 500;
            long Samples = Size / 2 / Math.Max(1, Channels);
            double Duration = (double)Samples / Math.Max(1, Rate);
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT/>");
            Action<string, string> Add = (N, V) => R.DocumentElement.AppendChild(R.CreateElement(N)).InnerText = V;
            Add("MeasurementID", MeasurementID.ToString());
            Add("DataSize", Size.ToString());
            Add("Channels", Channels.ToString());
            Add("SampleRate", Rate.ToString());
            Add("SamplesCount", Samples.ToString());
            Add("Duration", Duration.ToString("0.###", CultureInfo.InvariantCulture));
            Add("Conclusion", Size == 0 ? "нет данных ЭКГ" : "ЭКГ: " + Channels + " отв., " + Samples + " отсчётов, " + Duration.ToString("0.#", CultureInfo.InvariantCulture) + " с");
            string Diagnosys = Folder + "/Diagnosys.xml";
            if (File.Exists(Diagnosys))
            {
                XmlDocument D = new XmlDocument();
                D.Load(Diagnosys);
                R.DocumentElement.AppendChild(R.ImportNode(D.DocumentElement, true));
            }
            R.Save(Folder + "/Result.xml");
            return R.OuterXml;
        }

        // takes in a measurement folder (a device's, or a patient's own): indexes it under its patient and interprets it
        static int ProcessMeasurementFolder(string Folder, out bool flExpertProcessed)
        {
            XmlDocument Data = MeasurementData(Folder);
            int PatientID = Convert.ToInt32(Field(Data, "Object/ID"));
            Patient(PatientID);
            string TimeID = MeasurementTimeID(Folder, Data);
            string Target = ObjectsFolder + "/" + PatientID + "/Measurements/" + TimeID;
            if (Path.GetFullPath(Target) != Path.GetFullPath(Folder)) CopyFolder(Folder, Target);
            int Type = Field(Data, "Type").Length > 0 ? Convert.ToInt32(Field(Data, "Type")) : 0;
            // a device's measurement: DATA/Devices/<device>/Measurements/<name>
            string Source = Path.GetFullPath(Target) != Path.GetFullPath(Folder) ? Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(Folder)))) : null;
            int ID = Register(PatientID, TimeID, Type, Source);
            flExpertProcessed = File.Exists(Target + "/Diagnosys.xml");
            string Result = Interpret(ID, Target);
            if (Path.GetFullPath(Target) != Path.GetFullPath(Folder)) File.WriteAllText(Folder + "/Result.xml", Result);
            if (new FileInfo(Target + "/" + (Field(Data, "DATAFile").Length > 0 ? Field(Data, "DATAFile") : "data.bin")).Exists == false)
                File.WriteAllText(Folder + "/Text.msg", "ЭКГ без данных записи", Encoding.GetEncoding(1251));
            return ID;
        }

        // a portion of a measurement: its data is appended to the measurement of the same patient and TimeID
        static int ProcessFragmentFolder(string Folder, out string Result)
        {
            XmlDocument Data = MeasurementData(Folder);
            int PatientID = Convert.ToInt32(Field(Data, "Object/ID"));
            Patient(PatientID);
            string TimeID = MeasurementTimeID(Folder, Data);
            string Target = ObjectsFolder + "/" + PatientID + "/Measurements/" + TimeID;
            bool flNew = !Directory.Exists(Target);
            Directory.CreateDirectory(Target);
            string DataName = Field(Data, "DATAFile").Length > 0 ? Field(Data, "DATAFile") : "data.bin";
            foreach (string F in Directory.GetFiles(Folder))
            {
                string Name = Path.GetFileName(F);
                if (Name == DataName && !flNew) using (FileStream S = new FileStream(Target + "/" + Name, FileMode.Append)) S.Write(File.ReadAllBytes(F), 0, (int)new FileInfo(F).Length);
                else File.Copy(F, Target + "/" + Name, true);
            }
            int Type = Field(Data, "Type").Length > 0 ? Convert.ToInt32(Field(Data, "Type")) : 0;
            int ID = Register(PatientID, TimeID, Type, null);
            XmlDocument Interpretation = new XmlDocument();
            Interpretation.LoadXml(Interpret(ID, Target));
            File.WriteAllText(Folder + "/Result.xml", Interpretation.OuterXml);
            // the decision on the portion (version 1): 0 - the measurement is complete, 1 - the next portion in NextPortionInterval seconds
            XmlDocument Decision = new XmlDocument();
            Decision.LoadXml("<ROOT><Version>1</Version><ResultCode>" + (Field(Data, "Final") == "1" ? 0 : 1) + "</ResultCode><NextPortionInterval>3</NextPortionInterval></ROOT>");
            foreach (string Name in new[] { "MeasurementID", "SamplesCount", "Duration" })
                Decision.DocumentElement.AppendChild(Decision.CreateElement(Name)).InnerText = Field(Interpretation, Name);
            Result = Decision.OuterXml;
            return ID;
        }

        static string DataFileOf(string Folder)
        {
            XmlDocument Data = MeasurementData(Folder);
            return Folder + "/" + (Field(Data, "DATAFile").Length > 0 ? Field(Data, "DATAFile") : "data.bin");
        }

        static IEnumerable<XmlElement> Measurements()
        {
            return Index().DocumentElement.SelectNodes("Measurements/M").Cast<XmlElement>();
        }

        static XmlDocument List(IEnumerable<XmlElement> Items)
        {
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT><Items/></ROOT>");
            XmlNode List_ = R.DocumentElement.SelectSingleNode("Items");
            int i = 0;
            foreach (XmlElement M in Items)
            {
                XmlElement I = (XmlElement)List_.AppendChild(R.CreateElement("I" + i++));
                XmlDocument P = Patient(Convert.ToInt32(M.GetAttribute("PID")));
                Action<string, string> Add = (N, V) => I.AppendChild(R.CreateElement(N)).InnerText = V;
                Add("ID", M.GetAttribute("ID"));
                Add("Pacient_ID", M.GetAttribute("PID"));
                Add("PacientName", Field(P, "Name"));
                Add("TimeID", M.GetAttribute("TimeID"));
                Add("HolterType", M.GetAttribute("Type"));
                Add("MeasurementType", M.GetAttribute("Type"));
                Add("Time", M.GetAttribute("Time"));
                Add("State", M.GetAttribute("State") == "" ? "0" : M.GetAttribute("State"));
                Add("StateTimestamp", M.GetAttribute("StateTimestamp") == "" ? M.GetAttribute("Time") : M.GetAttribute("StateTimestamp"));
                Add("Source", M.GetAttribute("Source"));
                Add("Domains", Field(P, "Domains"));
                Add("Diagnosys", File.Exists(MeasurementFolder(M) + "/Diagnosys.xml") ? "1" : "0");
            }
            return R;
        }

        static void SetDiagnosys(int MeasurementID, string Diagnosys, string ExpertName, string ExpertSignature, string ExpertID)
        {
            XmlElement M = MeasurementOf(MeasurementID);
            XmlDocument D = new XmlDocument();
            D.LoadXml("<Diagnosys/>");
            Action<string, string> Add = (N, V) => D.DocumentElement.AppendChild(D.CreateElement(N)).InnerText = V ?? "";
            Add("Text", Diagnosys);
            Add("ExpertName", ExpertName);
            Add("ExpertSignature", ExpertSignature);
            Add("ExpertID", ExpertID);
            Add("Time", DateTime.Now.ToOADate().ToString(CultureInfo.InvariantCulture));
            D.Save(MeasurementFolder(M) + "/Diagnosys.xml");
            Interpret(MeasurementID, MeasurementFolder(M));
        }

        static string DiagnosysText(int MeasurementID)
        {
            string F = MeasurementFolder(MeasurementOf(MeasurementID)) + "/Diagnosys.xml";
            if (!File.Exists(F)) return "";
            XmlDocument D = new XmlDocument();
            D.Load(F);
            return D.DocumentElement.SelectSingleNode("Text").InnerText;
        }

        static string MeasurementInfo(int MeasurementID, int Version)
        {
            XmlElement M = MeasurementOf(MeasurementID);
            string Folder = MeasurementFolder(M);
            XmlDocument Data = MeasurementData(Folder);
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT/>");
            Action<string, string> Add = (N, V) => R.DocumentElement.AppendChild(R.CreateElement(N)).InnerText = V;
            Add("Version", Version.ToString());
            Add("ID", MeasurementID.ToString());
            Add("Pacient_ID", M.GetAttribute("PID"));
            Add("TimeID", M.GetAttribute("TimeID"));
            Add("HolterType", M.GetAttribute("Type"));
            Add("Cito", Field(Data, "Cito").Length > 0 ? Field(Data, "Cito") : "0");
            Add("DataSize", File.Exists(DataFileOf(Folder)) ? new FileInfo(DataFileOf(Folder)).Length.ToString() : "0");
            Add("TaktikaText", Field(Data, "TaktikaText"));
            Add("Diagnosys", DiagnosysText(MeasurementID));
            return R.OuterXml;
        }

        static string Statistics(string Request)
        {
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT><Domains/></ROOT>");
            XmlDocument Q = new XmlDocument();
            Q.LoadXml(Request);
            R.DocumentElement.PrependChild(R.CreateElement("Version")).InnerText = Field(Q, "Version");
            List<XmlElement> All = Measurements().ToList();
            Dictionary<string, int[]> ByDomain = new Dictionary<string, int[]>();
            int Patients = 0;
            foreach (int PID in PatientIDs())
            {
                Patients++;
                foreach (string D in Field(Patient(PID), "Domains").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    if (!ByDomain.ContainsKey(D)) ByDomain[D] = new int[2];
                    ByDomain[D][0]++;
                    ByDomain[D][1] += All.Count(m => m.GetAttribute("PID") == PID.ToString());
                }
            }
            R.DocumentElement.AppendChild(R.CreateElement("PatientsCount")).InnerText = Patients.ToString();
            R.DocumentElement.AppendChild(R.CreateElement("MeasurementsCount")).InnerText = All.Count.ToString();
            foreach (KeyValuePair<string, int[]> D in ByDomain)
            {
                XmlElement E = (XmlElement)R.DocumentElement.SelectSingleNode("Domains").AppendChild(R.CreateElement("Domain"));
                E.SetAttribute("Name", D.Key);
                E.SetAttribute("Patients", D.Value[0].ToString());
                E.SetAttribute("Measurements", D.Value[1].ToString());
            }
            return R.OuterXml;
        }

        // XML requests of ProcessRequest, or a job folder (Request.xml in, a result folder out)
        static string ProcessRequest(string Request)
        {
            if (!Request.TrimStart().StartsWith("<")) return Job(Request);
            XmlDocument Q = new XmlDocument();
            Q.LoadXml(Request);
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT/>");
            string Type = Field(Q, "Type");
            switch (Type)
            {
                case "Measurements.List":
                    // Version 2: waiting for an expert (state 1); Version 1: the caller's (states 3, 4, 5)
                    string Caller = Field(Q, "CALLERID");
                    return List(Measurements().Where(m => Field(Q, "Version") == "2" ? m.GetAttribute("State") == "1"
                        : m.GetAttribute("Caller") == Caller && new[] { "3", "4", "5" }.Contains(m.GetAttribute("State")))).OuterXml;
                case "Measurement.State.Set":
                    {
                        XmlDocument Doc = Index();
                        XmlElement M = FindMeasurement(Doc, Convert.ToInt32(Field(Q, "MeasurementID")));
                        if (M == null) throw new Exception("measurement is not found: " + Field(Q, "MeasurementID"));
                        SetState(M, Field(Q, "State"));
                        M.SetAttribute("Caller", Field(Q, "CALLERID"));
                        Doc.Save(IndexFile);
                        R.DocumentElement.AppendChild(R.CreateElement("Result")).InnerText = "0";
                        return R.OuterXml;
                    }
                case "Patient.ID.Convert":
                    Patient(Convert.ToInt32(Field(Q, "ID")));
                    R.DocumentElement.AppendChild(R.CreateElement("ID")).InnerText = Field(Q, "ID");
                    return R.OuterXml;
                case "Measurement.ID.Convert":
                    {
                        // a measurement's GUID is its TimeID; a number is its ID
                        string GUID = Field(Q, "GUID");
                        XmlElement M = Measurements().FirstOrDefault(m => m.GetAttribute("TimeID") == GUID || m.GetAttribute("ID") == GUID);
                        if (M == null) throw new Exception("measurement is not found: " + GUID);
                        R.DocumentElement.AppendChild(R.CreateElement("ID")).InnerText = M.GetAttribute("ID");
                        return R.OuterXml;
                    }
                case "Measurement.Get":
                    return MeasurementInfo(Convert.ToInt32(Field(Q, "MEASUREMENTID")), Convert.ToInt32("0" + Field(Q, "Version")));
            }
            throw new Exception("unknown request: " + Type);
        }

        static string Job(string Folder)
        {
            XmlDocument Q = new XmlDocument();
            Q.Load(Folder + "/Request.xml");
            string ResultFolder = Folder + "/Result";
            Directory.CreateDirectory(ResultFolder);
            string[] Files = Directory.GetFiles(Folder).Where(f => !new[] { "Request.xml", "Progress.xml" }.Contains(Path.GetFileName(f))).ToArray();
            XmlDocument R = new XmlDocument();
            R.LoadXml("<ROOT/>");
            R.DocumentElement.AppendChild(R.CreateElement("Type")).InnerText = Field(Q, "Type");
            R.DocumentElement.AppendChild(R.CreateElement("ResponseType")).InnerText = Field(Q, "ResponseType");
            XmlNode FilesNode = R.DocumentElement.AppendChild(R.CreateElement("Files"));
            for (int i = 0; i < Files.Length; i++)
            {
                XmlElement F = (XmlElement)FilesNode.AppendChild(R.CreateElement("File"));
                F.SetAttribute("Name", Path.GetFileName(Files[i]));
                F.SetAttribute("Size", new FileInfo(Files[i]).Length.ToString());
                XmlDocument P = new XmlDocument();
                P.LoadXml("<ROOT><Value>" + (100 * (i + 1) / Files.Length) + "</Value><Description>" + SecurityElementEscape(Path.GetFileName(Files[i])) + "</Description></ROOT>");
                // the whole file at once (a reader never meets half of it)
                P.Save(Folder + "/Progress.xml.new");
                if (File.Exists(Folder + "/Progress.xml")) File.Replace(Folder + "/Progress.xml.new", Folder + "/Progress.xml", null);
                else File.Move(Folder + "/Progress.xml.new", Folder + "/Progress.xml");
            }
            R.Save(ResultFolder + "/Result.xml");
            return ResultFolder;
        }

        static string SecurityElementEscape(string S)
        {
            return System.Security.SecurityElement.Escape(S);
        }

        //--- the requests ----------------------------------------------------
        static string B64(string S) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(S ?? "")); }
        static string Text(Dictionary<string, object> R, string Name) { return Encoding.UTF8.GetString(Convert.FromBase64String(Convert.ToString(R[Name]))); }
        static int Int(Dictionary<string, object> R, string Name) { return Convert.ToInt32(R[Name]); }

        static void Process(string Type, Dictionary<string, object> R, Dictionary<string, object> A)
        {
            bool flExpertProcessed;
            string S;
            switch (Type)
            {
                case "Initialize":
                case "Finalize":
                    A["Result"] = 0; break;
                case "Check":
                    A["Result"] = Int(R, "Code"); break;
                case "CreatePatient":
                    A["Result"] = B64(CreatePatient(Text(R, "str")).ToString()); break;
                case "GetPatientIDsList":
                    {
                        // ROOT with Name (a part of it), BirthDate, Gender, UserDomains (or Domains)
                        XmlDocument Q = new XmlDocument();
                        Q.LoadXml(Text(R, "str"));
                        string Domains = Field(Q, "UserDomains").Length > 0 ? Field(Q, "UserDomains") : Field(Q, "Domains");
                        List<int> IDs = PatientIDs().Where(id =>
                        {
                            XmlDocument P = Patient(id);
                            return Field(P, "Name").IndexOf(Field(Q, "Name"), StringComparison.CurrentCultureIgnoreCase) >= 0
                                && (Field(Q, "BirthDate") == "" || Field(P, "BirthDate") == Field(Q, "BirthDate"))
                                && (Field(Q, "Gender") == "" || Field(P, "Gender") == Field(Q, "Gender"))
                                && DomainAllowed(Field(P, "Domains"), Domains);
                        }).OrderBy(id => id).ToList();
                        A["Result"] = B64(String.Join(",", IDs)); break;
                    }
                case "GetPatientInfo":
                    {
                        string[] Name = Field(Patient(Convert.ToInt32(MeasurementOf(Int(R, "MeasurementID")).GetAttribute("PID"))), "Name").Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        A["Fam"] = B64(Name.Length > 0 ? Name[0] : ""); A["Name"] = B64(Name.Length > 1 ? Name[1] : ""); A["PName"] = B64(Name.Length > 2 ? Name[2] : ""); break;
                    }
                case "UpdatePatientFolder":
                    {
                        // indexes the measurements found in the patient's folder
                        string Folder = Text(R, "PatientFolder");
                        int PID;
                        if (Convert.ToString(R["UpdateSubFolders"]) == "1" && int.TryParse(Path.GetFileName(Folder), out PID) && Directory.Exists(Folder + "/Measurements"))
                            foreach (string M in Directory.GetDirectories(Folder + "/Measurements"))
                                Register(PID, Path.GetFileName(M), 0, null);
                        A["Result"] = 0; break;
                    }
                case "GetMeasurementObject":
                    {
                        // an unknown measurement belongs to no patient (0); the callers check what they get
                        XmlElement M = FindMeasurement(Index(), Int(R, "MID"));
                        A["Result"] = M == null ? 0 : Convert.ToInt32(M.GetAttribute("PID")); break;
                    }
                case "CheckCreateMeasurement":
                    {
                        int PID = Int(R, "ObjectID");
                        Patient(PID);
                        DateTime Time = DateTime.FromOADate(Convert.ToDouble(R["MeasurementTimeID"], CultureInfo.InvariantCulture));
                        string TimeID = Time.ToString("yyyyMMddHHmmssfff");
                        string Folder = ObjectsFolder + "/" + PID + "/Measurements/" + TimeID;
                        if (!Directory.Exists(Folder))
                        {
                            Directory.CreateDirectory(Folder);
                            File.WriteAllText(Folder + "/data.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><ROOT><DATAFile>data.bin</DATAFile><Type>" + Int(R, "MeasurementType") +
                                "</Type><Format>" + Int(R, "MeasurementFormat") + "</Format><TimeID>" + TimeID + "</TimeID><Object><ID>" + PID + "</ID></Object></ROOT>");
                            File.WriteAllBytes(Folder + "/data.bin", new byte[0]);
                        }
                        A["Result"] = Register(PID, TimeID, Int(R, "MeasurementType"), null); break;
                    }
                case "ProcessMeasurementFolder":
                    A["Result"] = ProcessMeasurementFolder(Text(R, "MeasurementFolder"), out flExpertProcessed);
                    A["flExpertProcessed"] = flExpertProcessed; break;
                case "ProcessMeasurementFragment":
                    {
                        XmlElement M = MeasurementOf(Int(R, "MeasurementID"));
                        string Folder = MeasurementFolder(M);
                        byte[] Fragment = File.ReadAllBytes(Text(R, "MeasurementFragment"));
                        using (FileStream F = new FileStream(DataFileOf(Folder), FileMode.Append)) F.Write(Fragment, 0, Fragment.Length);
                        A["Result"] = B64(Interpret(Int(R, "MeasurementID"), Folder)); break;
                    }
                case "ProcessMeasurementFragmentFolder":
                    A["Result"] = ProcessFragmentFolder(Text(R, "MeasurementFragmentFolder"), out S);
                    A["ProcessResult"] = B64(S); break;
                case "ProcessMeasurementSpecifically":
                    A["Result"] = B64(Interpret(Int(R, "MeasurementID"), MeasurementFolder(MeasurementOf(Int(R, "MeasurementID"))))); break;
                case "UpdateObjectMeasurementFolder":
                    {
                        string Folder = Text(R, "PatientFolder");
                        string Measurement = Folder + "/Measurements/" + Text(R, "TimeID");
                        // a missing folder has nothing to update
                        if (!Directory.Exists(Measurement)) { A["Result"] = 0; break; }
                        XmlDocument Data = MeasurementData(Measurement);
                        int ID = Register(Convert.ToInt32(Path.GetFileName(Folder)), Text(R, "TimeID"), Field(Data, "Type").Length > 0 ? Convert.ToInt32(Field(Data, "Type")) : 0, null);
                        Interpret(ID, Measurement);
                        A["Result"] = ID; break;
                    }
                case "ConvertMeasurementUIDToTimeID":
                    {
                        int ID;
                        XmlElement M = int.TryParse(Text(R, "UID"), out ID) ? FindMeasurement(Index(), ID) : null;
                        A["Result"] = B64(M == null ? "" : M.GetAttribute("TimeID")); break;
                    }
                case "UploadNewCGMs":
                case "UploadNewCGMs1":
                case "UploadPacientsCGMs":
                case "UploadPacientsCGMs1":
                    {
                        // every measurement folder of the batch; a measurement of a patient without ID brings its patient (Object/...)
                        List<int> IDs = new List<int>();
                        foreach (string Folder in Directory.GetDirectories(Text(R, "MeasurementsFolder")).OrderBy(f => f))
                        {
                            XmlDocument Data = MeasurementData(Folder);
                            if (Type.StartsWith("UploadPacients") && Field(Data, "Object/ID").Length == 0)
                            {
                                XmlNode Object = Data.DocumentElement.SelectSingleNode("Object");
                                if (Object == null) Object = Data.DocumentElement.AppendChild(Data.CreateElement("Object"));
                                int PID = CreatePatient("<ROOT>" + Object.InnerXml + "</ROOT>");
                                if (Object.SelectSingleNode("ID") == null) Object.AppendChild(Data.CreateElement("ID"));
                                Object.SelectSingleNode("ID").InnerText = PID.ToString();
                                Data.Save(Directory.GetFiles(Folder).First(x => Path.GetFileName(x).ToLower() == "data.xml"));
                            }
                            IDs.Add(ProcessMeasurementFolder(Folder, out flExpertProcessed));
                        }
                        A["Result"] = B64(String.Join(",", IDs)); break;
                    }
                case "GetMeasurementInfo":
                    A["Result"] = B64(MeasurementInfo(Int(R, "MeasurementID"), Int(R, "Version"))); break;
                case "GetMeasurementsList":
                    {
                        // InData: ROOT with optional BeginTime, EndTime (OA dates) and HolterType
                        XmlDocument Q = new XmlDocument();
                        Q.LoadXml(Text(R, "InData"));
                        double Begin = Field(Q, "BeginTime").Length > 0 ? Convert.ToDouble(Field(Q, "BeginTime"), CultureInfo.InvariantCulture) : double.MinValue;
                        double End = Field(Q, "EndTime").Length > 0 ? Convert.ToDouble(Field(Q, "EndTime"), CultureInfo.InvariantCulture) : double.MaxValue;
                        string Domains = Text(R, "UserDomains");
                        A["Result"] = B64(List(Measurements().Where(m =>
                        {
                            double T = Convert.ToDouble(m.GetAttribute("Time"), CultureInfo.InvariantCulture);
                            return T >= Begin && T <= End && (Field(Q, "HolterType") == "" || m.GetAttribute("Type") == Field(Q, "HolterType"))
                                && PatientAllowed(Convert.ToInt32(m.GetAttribute("PID")), Domains);
                        })).OuterXml); break;
                    }
                case "GetObjectMeasurementsList":
                case "GetObjectMeasurementsList1":
                case "GetObjectMeasurementsList2":
                    {
                        // the patient's measurements: TimeIDs by commas; ...2 (of one type) as an XML list
                        int PID = Int(R, "ObjectID");
                        string Domains = R.ContainsKey("UserDomains") ? Text(R, "UserDomains") : "";
                        bool flAllowed = PatientAllowed(PID, Domains);
                        IEnumerable<XmlElement> Items = Measurements().Where(m => flAllowed && m.GetAttribute("PID") == PID.ToString()
                            && (!R.ContainsKey("MeasurementType") || m.GetAttribute("Type") == Convert.ToString(R["MeasurementType"])));
                        A["Result"] = B64(Type == "GetObjectMeasurementsList2" ? List(Items).OuterXml : String.Join(",", Items.Select(m => m.GetAttribute("TimeID")))); break;
                    }
                case "GetObjectMeasurementsList3":
                    {
                        // Params: ROOT with ObjectID, optional HolterType, UserDomains
                        XmlDocument Q = new XmlDocument();
                        Q.LoadXml(Text(R, "Params"));
                        A["Result"] = B64(List(Measurements().Where(m => m.GetAttribute("PID") == Field(Q, "ObjectID")
                            && (Field(Q, "HolterType") == "" || m.GetAttribute("Type") == Field(Q, "HolterType"))
                            && PatientAllowed(Convert.ToInt32(m.GetAttribute("PID")), Field(Q, "UserDomains")))).OuterXml); break;
                    }
                case "GetHolterMeasurementsList":
                    A["Result"] = B64(List(Measurements().Where(m => m.GetAttribute("Type") != "0").Reverse().Take(Int(R, "Count"))).OuterXml); break;
                case "GetHolterMeasurementsListByObjectName":
                case "GetHolterMeasurementsListByObjectName1":
                    {
                        string Name = Text(R, "ObjectName");
                        string Domains = R.ContainsKey("UserDomains") ? Text(R, "UserDomains") : "";
                        A["Result"] = B64(List(Measurements().Where(m =>
                        {
                            int PID = Convert.ToInt32(m.GetAttribute("PID"));
                            return m.GetAttribute("Type") != "0" && Field(Patient(PID), "Name").IndexOf(Name, StringComparison.CurrentCultureIgnoreCase) >= 0 && PatientAllowed(PID, Domains);
                        })).OuterXml); break;
                    }
                case "GetMeasurementDatabaseStatistics":
                    A["Result"] = B64(Statistics(Text(R, "Request"))); break;
                case "GetMeasurementDiagnosys":
                    A["Result"] = B64(DiagnosysText(Int(R, "MeasurementID"))); break;
                case "SetMeasurementDiagnosys":
                    SetDiagnosys(Int(R, "MeasurementID"), Text(R, "Diagnosys"), Text(R, "ExpertName"), Text(R, "ExpertSignature"), ""); A["Result"] = 0; break;
                case "SetMeasurementDiagnosys1":
                    SetDiagnosys(Int(R, "MeasurementID"), Text(R, "Diagnosys"), Text(R, "ExpertName"), Text(R, "ExpertSignature"), Text(R, "ExpertID")); A["Result"] = 0; break;
                case "SetMeasurementHolterDiagnosys":
                    {
                        XmlElement M = MeasurementOf(Int(R, "MeasurementID"));
                        File.Copy(Text(R, "Diagnosys"), MeasurementFolder(M) + "/HolterDiagnosys.bin", true);
                        SetDiagnosys(Int(R, "MeasurementID"), "HolterDiagnosys.bin", Text(R, "ExpertName"), Text(R, "ExpertSignature"), "");
                        A["Result"] = 0; break;
                    }
                case "AddExpertStatistic":
                    File.AppendAllText(ObjectsFolder + "/ExpertStatistic.log", Text(R, "str") + Environment.NewLine); A["Result"] = 0; break;
                case "ProcessRequest":
                    A["Result"] = B64(ProcessRequest(Text(R, "Request"))); break;
                default:
                    throw new Exception("unknown request type: " + Type);
            }
        }
    }
}
