/*
 * Handles one HTTP request per session object, on a background thread started by the constructor.
 * Process first offers the request to ProcessRequest, which serves the authenticated routes:
 * version, configuration and data files, device and expert registration, patients, measurements,
 * dispatching status and the MIS proxies. If ProcessRequest declines, Process handles CORS
 * preflight, public GET downloads, and finally an authenticated zip upload whose results stream
 * back after progress frames. The measurement route unpacks an archive into a device folder and
 * calls ProcessMeasurement, whose dispatcher callbacks read the session fields DeviceItem,
 * MeasurementType, MeasurementID and Order set earlier in that chain. Shared files are guarded by
 * TNamedLock keyed on their paths, and flCancel is passed by reference into long server calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Xml;
using Utils;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using EvroVio;
using DevicesServer;
using ExpertsServer;
using MeasurementDevices;
using MeasurementExperts;
using MeasurementObjects;
using ElviTro.MIS;
using ElviTro.MIS.ECP;
using System.Net.Http;
using System.Collections;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using File = System.IO.File;
using TMeasurementExpertStatus = ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus;

namespace ItemsDataServer
{
  /// <summary>
  /// Each instance serves exactly one HttpListenerContext; its fields carry state between the route
  /// handler, ProcessMeasurement and the dispatcher callbacks of that one request, so an instance
  /// is not reused.
  /// </summary>
  public class THTTPClientSession
  {
    /// <summary>
    /// Owning server; through it the session reaches the credentials provider, the devices server
    /// (ESNServer, device list), the experts server (dispatcher, database adapter) and the managers
    /// configuration that holds the manager password.
    /// </summary>
    private TItemsDataHTTPServer Server = null;
    /// <summary>
    /// Request and response of this session; handlers write the reply body and then close the
    /// output stream, so each request gets a single reply.
    /// </summary>
    private HttpListenerContext Connection = null;
    /// <summary>
    /// Thread running Process; kept only as a reference, nothing joins it.
    /// </summary>
    private Thread Processing = null;
    /// <summary>
    /// Taken from the request's Accept header in ProcessRequest; "2" and "3" switch patient IDs to
    /// conversion through the devices server, and SendMeasurementProcessResultFile returns the
    /// result file as XML only when it is "1".
    /// </summary>
    private string Version = null;
    /// <summary>
    /// Device of the authenticated item, set by Patient/Create and CGM/Process; the dispatcher
    /// callbacks read its DeviceID when they create or complete an order.
    /// </summary>
    private TDeviceItem DeviceItem = null;

    /// <summary>
    /// Level reported by the /Version route, e.g. the reply body
    /// &lt;Version&gt;&lt;Level&gt;3&lt;/Level&gt;&lt;/Version&gt;.
    /// </summary>
    public const int Version_Level = 3;

    /// <summary>
    /// When set, an exception caught at the end of Process is not logged, though an error reply is
    /// still attempted.
    /// </summary>
    public bool flTerminated = false;
    /// <summary>
    /// Set from the MeasurementType query parameter in CGM/Process and read by
    /// DoOnExpertIsDispatched and DoOnExpertIsProcessing when they record the order.
    /// </summary>
    private TMeasurementType MeasurementType = TMeasurementType.Standard;
    /// <summary>
    /// Set by ProcessMeasurement from the measurement processing result; the callbacks pass it to
    /// the database adapter, so it must be assigned before the dispatcher is called.
    /// </summary>
    private int MeasurementID = 0;
    /// <summary>
    /// Billing order filled by StartMeasurementOrder in DoOnExpertIsDispatched; a zero OrderID
    /// there or in DoOnExpertIsProcessing raises an exception.
    /// </summary>
    private TBillingOrder Order = new();

    /// <summary>
    /// Written by the worker thread of the upload flow and polled by the session thread; volatile
    /// so the poll sees the write, and null means processing has not returned yet.
    /// </summary>
    public volatile string ResultFolder = null;
    /// <summary>
    /// Cancellation flag passed by reference to every long devices-server and dispatcher call of
    /// this session.
    /// </summary>
    public bool flCancel = false;

    /// <summary>
    /// Creating the object is enough to serve the request; no other call is needed after
    /// construction.
    /// </summary>
    public THTTPClientSession(TItemsDataHTTPServer pServer, HttpListenerContext pConnection)
    {
      Server = pServer;
      Connection = pConnection;

      Processing = new Thread(Process);
      // A background thread does not keep the process alive, so a shutdown does not wait for
      // sessions still in progress.
      Processing.IsBackground = true;
      Processing.Start();
    }

    /// <summary>
    /// Top-level handler: every exception thrown by the routes lands in the catch at the end and
    /// becomes a 500 reply whose text is the exception message.
    /// </summary>
    private void Process()
    {
      // With en-US the decimal separator is a dot, so numbers turned into text below, such as the
      // OLE-date timestamps, parse the same way on every host.
      Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
      // Stays empty until basic authentication is read, so log lines of unauthenticated paths show
      // "[]".
      String ClientID = "";

      try
      {
        // Authenticated routes are tried first; only when ProcessRequest returns false do the
        // preflight, public GET and upload paths below run.
        if (ProcessRequest()) return;

        // CORS preflight: the allow headers go out with the default 200 status and an empty body.
        if (Connection.Request.HttpMethod == HttpMethod.Options.Method)
        {
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");

          Connection.Response.Close();

          return;
        }

        // Public downloads: GET requests that ProcessRequest declined are served here without
        // checking credentials.
        if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
        {
          Uri RequestURL = Connection.Request.Url;
          // The path is URL-decoded and the APP_PATH prefix is cut off when present, e.g.
          // "/miocard/GUID/abc" becomes "/GUID/abc".
          string url = HttpUtility.UrlDecode(RequestURL.AbsolutePath);
          string APP_PATH = "/miocard";
          if (url.StartsWith(APP_PATH)) url = url.Substring(APP_PATH.Length);
          // Splitting a path that starts with "/" leaves an empty first element, so "/GUID/abc"
          // gives ["", "GUID", "abc"] and the route name is F[1].
          string[] F = url.Split('/');
          string S1 = F[1];
          // A path with fewer than two segments has no F[2]; the index error goes to the outer
          // catch and the client gets 500.
          string S2 = F[2];

          // GUID route: the second segment is a measurement GUID whose diagnosis is returned as
          // XML.
          if (S1.Equals("GUID"))
          {
            // The GUID is turned into a numeric measurement ID by the devices server; 0 is treated
            // as unknown and answered with 400.
            int ID = Measurement_ID_Convert(S2);

            if (ID != 0)
            {
              string strDiag = "";
              // Fills strDiag with the diagnosis XML of that measurement.
              Server.DevicesServer.ESNServer.GetMeasurementDiagnosys(ID, out strDiag, ref flCancel);
              // An empty diagnosis or one holding the <TaktCode>0</TaktCode> element is answered
              // with 404; unlike the authenticated Diagnosis route there is no option to return it
              // anyway.
              if ((strDiag.Length > 0) && (!strDiag.Contains("<TaktCode>0</TaktCode>")))
              {
                // The body is encoded with code page 1251, and ContentLength64 is set to the byte
                // count before anything is written.
                byte[] byresult = Encoding.GetEncoding(1251).GetBytes(strDiag);
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                Connection.Response.ContentLength64 = byresult.Length;
                Connection.Response.ContentType = "application/xml";
                // The finally closes the output stream even if the write fails, which ends the
                // reply.
                try { Connection.Response.OutputStream.Write(byresult, 0, byresult.Length); }
                finally { Connection.Response.OutputStream.Close(); }
              }
              else SendError(HttpStatusCode.NotFound, "");
            }
            else SendError(HttpStatusCode.BadRequest, "GUID is not found");

            return;
          }

          // FileName is the name of the lock taken while copying; flPath records that a known DATA
          // sub-route matched.
          string FileName = null;
          bool flPath = false;
          if (S1.Equals("DATA"))
          {
            // DATA/Objects/<GUID>/...: the file path is the URL placed under the parent of
            // RootFolder, and the lock is named after the object folder of that GUID, so copying
            // waits for other holders of that folder's lock.
            if (S2.Equals("Objects"))
            {
              url = TElviTro.RootFolder + "/.." + url;
              // F[3] must exist for an Objects path; "/DATA/Objects" alone fails here and is
              // answered with 500.
              var GUID = F[3];
              FileName = TElviTro.ObjectsFolder + "/" + GUID;
              flPath = true;
            }
            else if (S2.Equals("Programs"))
            {
              // DATA/Programs/...: the same mapping, but the lock is named after the file itself.
              url = TElviTro.RootFolder + "/.." + url;
              FileName = url;
              flPath = true;
            }
          }

          // Any other route, or a path that resolves outside <RootFolder>/../DATA/<S2>, gets 404;
          // e.g. "/DATA/Programs/../../x" resolves above the Programs folder and is refused, and
          // the folder itself is refused because flAllowSame is false.
          if (!flPath || !IsPathInside(url, TElviTro.RootFolder + "/../DATA/" + S2, false))
          {
            TLog.Instance.WriteInfo("ItemsDataHTTPServer.Session", "[" + ClientID + "] error, unknown URL: " + url);
            SendError(HttpStatusCode.NotFound, url);

            return;
          }

          // A path inside the allowed folder that names no existing file also gets 404.
          if (!File.Exists(url))
          {
            SendError(HttpStatusCode.NotFound, url);

            return;
          }

          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          // The content type is chosen from the file name by MIMEAssistant.
          Connection.Response.ContentType = MIMEAssistant.GetMIMEType(url);
          FileStream src;
          // Disposing the output stream at the end of this block completes the reply.
          using (var st = Connection.Response.OutputStream)
          {
            // The named lock is held only while the file is copied into the response.
            TNamedLock Lock = TNamedLock.Lock(FileName);
            try
            {
              using (src = File.Open(url, FileMode.Open)) src.CopyTo(st);
            }
            finally { Lock.Unlock(); }
          }

          return;
        }

        // Authenticated upload: the body is a zip handed to the devices server, and the reply is a
        // stream of progress frames followed by a zip of the results.
        if ((Connection.User != null) && Connection.User.Identity.IsAuthenticated)
        {
          HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)Connection.User.Identity;
          ClientID = identity.Name;

          string DeviceName, DevicePassword;
          // An unknown item is reported with an exception, so the client gets 500 rather than 401.
          if (Server.Provider.Item_GetCredentials(ClientID, out DeviceName, out DevicePassword) == null) { throw new Exception("!!! item is not found: " + ClientID); }

          // The password from the basic-authentication header must equal the stored one exactly.
          if (!DevicePassword.Equals(identity.Password)) { throw new Exception("!!! authentication failed for item: " + ClientID); }

          // The Type and ResponseType headers are stored in Request.xml for the devices server to
          // read; a missing header becomes an empty element.
          string RequestType = Connection.Request.Headers["Type"];
          string ResponseType = Connection.Request.Headers["ResponseType"];

          // Создать временную папку для результатов обработки
          string TempMeasurementFolder = Path.GetFullPath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
          // The finally at the end removes the temporary folder with everything written or
          // unpacked into it.
          try
          {
            Directory.CreateDirectory(TempMeasurementFolder);

            // Записать параметры запроса в файл Request.xml
            string RequestFileName = TempMeasurementFolder + "/Request.xml";
            // Request.xml has the form <ROOT><Type>…</Type><ResponseType>…</ResponseType></ROOT>
            // in code page 1251.
            XmlTextWriter RequestWriter = new(RequestFileName, Encoding.GetEncoding(1251));
            try
            {
              RequestWriter.WriteStartDocument();
              RequestWriter.WriteStartElement("ROOT");

              RequestWriter.WriteStartElement("Type");
              RequestWriter.WriteString(RequestType);
              RequestWriter.WriteEndElement();

              RequestWriter.WriteStartElement("ResponseType");
              RequestWriter.WriteString(ResponseType);
              RequestWriter.WriteEndElement();

              RequestWriter.WriteEndElement();
              RequestWriter.WriteEndDocument();
              RequestWriter.Flush();
            }
            finally { RequestWriter.Close(); }

            // Создать файл Progress.xml
            string ProgressFileName = TempMeasurementFolder + "/Progress.xml";
            // Progress.xml starts at <Value>0</Value> with an empty description; the poll loop
            // below reports each later rewrite of this file.
            RequestWriter = new(ProgressFileName, Encoding.GetEncoding(1251));
            try
            {
              RequestWriter.WriteStartDocument();
              RequestWriter.WriteStartElement("ROOT");

              RequestWriter.WriteStartElement("Value");
              RequestWriter.WriteString("0");
              RequestWriter.WriteEndElement();

              RequestWriter.WriteStartElement("Description");
              RequestWriter.WriteString("");
              RequestWriter.WriteEndElement();

              RequestWriter.WriteEndElement();
              RequestWriter.WriteEndDocument();
              RequestWriter.Flush();
            }
            finally { RequestWriter.Close(); }

            // Получить время последней записи файла прогресса
            DateTime ProgressFileTimestamp = File.GetLastWriteTime(ProgressFileName);

            // Открыть поток данных
            using (Stream S = Connection.Request.InputStream)
            {
              // Разархивировать пришедшие файлы во временную папку
              using (ZipInputStream src = new(S))
              {
                // Each uploaded entry is copied into the temporary folder under its file name
                // only.
                ZipEntry entry = null;

                // GetNextEntry returns null after the last entry, which ends the loop.
                while ((entry = src.GetNextEntry()) != null)
                {
                  DateTime modifyDateTime;
                  try
                  {
                    // The entry's DOS time becomes the file's write time; an invalid value falls
                    // back to the current time.
                    modifyDateTime = TMSDosTimeConverter.ToDateTime(entry.DosTime);
                  }
                  catch (Exception)
                  {
                    modifyDateTime = DateTime.Now;
                  }
                  // Folder parts are dropped, e.g. "a/b/c.xml" becomes "c.xml", so two entries
                  // with the same file name in different folders end up in one file and the later
                  // one wins.
                  string FileName = Path.GetFileName(TElviTro.FileSystem_Path_Normalize(entry.Name));
                  // Directory entries have no file name and are skipped.
                  if ((FileName != string.Empty) && (FileName != ""))
                  {
                    string DestFileName = TempMeasurementFolder + "/" + FileName;
                    // File.Create truncates an existing file of the same name.
                    var dst = File.Create(DestFileName);
                    try
                    {
                      // The entry is copied in 2048-byte chunks; Read returns 0 at the end of the
                      // current entry, not of the whole archive.
                      int size = 2048;
                      byte[] buffer = new byte[size];
                      while (true)
                      {
                        size = src.Read(buffer, 0, buffer.Length);
                        if (size > 0) dst.Write(buffer, 0, size);
                        else break;
                      }
                    }
                    finally { dst.Close(); }
                    // Set after the stream is closed so the write time stays at the archive's
                    // value.
                    File.SetLastWriteTime(DestFileName, modifyDateTime);
                  }
                }
              }
            }

            // Передать ответ
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            // This header value does not describe the binary frames actually written below.
            Connection.Response.ContentType = "application/x-www-form-urlencoded";
            MemoryStream RequestStream;
            // Disposing the stream at the end of this block closes the reply.
            using (var ResponseStream = Connection.Response.OutputStream)
            {
              // Передать обратно информацию о ходе обработки в цикле, используя файл прогресса обработки
              Thread processingThread = new(() =>
              {
                // The worker runs the devices server on the unpacked folder; the folder it returns
                // holds the result files.
                try
                {
                  ResultFolder = Server.DevicesServer.ESNServer.ProcessRequest(TempMeasurementFolder, ref flCancel);
                }
                catch (Exception E)
                {
                  // When the worker fails, ResultFolder stays null and the poll loop waits until
                  // its timeout.
                  TLog.Instance.WriteError("ItemsDataHTTPServer.Session", "[" + ClientID + "] ProcessRequest error: " + E.Message, E);
                }
              });
              // The session thread keeps the connection and reports progress while the worker
              // runs.
              processingThread.Start();

              // At most 300 passes with a 1000 ms sleep each, so the worker gets roughly five
              // minutes before the timeout below.
              for (int i = 0; i < 300; i++)
              {
                // Checked before each pass, so the loop ends on the first pass after the worker
                // sets ResultFolder.
                if (ResultFolder != null) break;

                // The named lock on the progress file path is held while its time stamp is checked
                // and its content read.
                TNamedLock Lock = TNamedLock.Lock(ProgressFileName);
                try
                {
                  if (Utils.File.Exists(ProgressFileName))
                  {
                    DateTime fileTimestamp = File.GetLastWriteTime(ProgressFileName);
                    // A frame is sent only when the file's write time differs from the last one
                    // seen, so an unchanged file sends nothing.
                    if (fileTimestamp != ProgressFileTimestamp)
                    {
                      ProgressFileTimestamp = fileTimestamp;
                      XmlDocument xmlDoc = new();
                      xmlDoc.Load(ProgressFileName);
                      // A progress value p is sent as the 4-byte integer -1000 - p in the machine
                      // byte order, e.g. 45 gives -1045; frames are at most -1000 while the final
                      // length prefix is never negative, which lets the client tell them apart.
                      int Progress = int.Parse(xmlDoc.DocumentElement.SelectSingleNode("Value").InnerText);
                      int messageLength = -1000 - Progress;
                      byte[] message = BitConverter.GetBytes(messageLength);
                      ResponseStream.Write(message, 0, message.Length);
                      ResponseStream.Flush();
                    }
                  }
                }
                finally { Lock.Unlock(); }

                // One second between polls; the sleep also runs on the pass that ends with the
                // worker done.
                Thread.Sleep(1000);
              }

              if (ResultFolder == null)
              {
                // The worker is interrupted and the exception ends the session with a 500 attempt;
                // frames already written stay in the reply.
                processingThread.Interrupt();
                throw new Exception("ProcessRequest() timeout");
              }

              // The whole result zip is built in memory because its length has to be sent before
              // its bytes.
              using (RequestStream = new())
              {
                // Поместить файлы результата обработки в поток
                using (ZipOutputStream dst = new(RequestStream))
                {
                  Crc32 crc = new();
                  // Compression level 7 on the 0 to 9 scale of the zip library.
                  dst.SetLevel(7);

                  // Only the top level of the result folder is packed; subfolders are not
                  // included.
                  string[] files = Directory.GetFiles(ResultFolder);
                  foreach (string file in files)
                  {
                    using (FileStream fileStream = File.OpenRead(file))
                    {
                      // The file is read in one call into a buffer from TMemoryAllocator, and that
                      // buffer is returned to the allocator in the finally.
                      int size = (int)fileStream.Length;
                      byte[] buffer = TMemoryAllocator.Allocate(size);
                      try
                      {
                        ZipEntry entry = new(Path.GetFileName(file));
                        fileStream.Read(buffer, 0, size);
                        entry.Size = size;
                        crc.Reset();
                        // Size and CRC are set on the entry before PutNextEntry so they go into
                        // its header.
                        crc.Update(new ArraySegment<byte>(buffer, 0, size));
                        entry.Crc = crc.Value;
                        dst.PutNextEntry(entry);
                        dst.Write(buffer, 0, size);
                      }
                      finally { TMemoryAllocator.Deallocate(ref buffer); }
                    }
                  }

                  // Finish writes the central directory, so the memory stream length measured next
                  // covers the complete archive.
                  dst.Finish();

                  // Передать длину файла
                  byte[] length = BitConverter.GetBytes((int)RequestStream.Length);
                  ResponseStream.Write(length, 0, length.Length);
                  ResponseStream.Flush();

                  // Записать файл
                  RequestStream.Position = 0;
                  RequestStream.CopyTo(ResponseStream);
                  ResponseStream.Flush();
                }
              }
            }
          }
          finally
          {
            // Runs whether processing succeeded, timed out or failed.
            Directory.Delete(TempMeasurementFolder, true);
          }
        }
        else SendError(HttpStatusCode.Unauthorized, "authentication is required");
      }
      catch (Exception E)
      {
        // The error is logged with the client ID when one was read, unless the session is flagged
        // as terminated.
        if (!flTerminated) TLog.Instance.WriteError("ItemsDataHTTPServer.Session", "[" + ClientID + "] error: " + E.Message, E);
        try
        {
          // Sending fails when the reply has already started or been closed; that failure is
          // ignored so the thread ends quietly.
          SendError(HttpStatusCode.InternalServerError, E.Message);
        }
        catch (Exception) { }
      }
    }

    // Return True for processed requests, or False to process through standard methods
    private bool ProcessRequest()
    {
      // Returns true once a reply has been written; false sends the request on to Process. Every
      // route here needs basic authentication, and an unauthenticated request returns false at
      // once.
      if ((Connection.User != null) && Connection.User.Identity.IsAuthenticated)
      {
        HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)Connection.User.Identity;
        string ItemID = identity.Name;

        string ItemName, ItemPassword;
        // Lookup and password check repeat those in Process; an unknown item or wrong password
        // throws, which Process answers with 500.
        if (Server.Provider.Item_GetCredentials(ItemID, out ItemName, out ItemPassword) == null) throw new Exception("!!! item is not found: " + ItemID);
        if (!ItemPassword.Equals(identity.Password)) throw new Exception("!!! authentication failed for item: " + ItemID);

        Uri RequestURL = Connection.Request.Url;
        // The APP_PATH prefix here differs from the one in Process, e.g. "/myocardsmp/DATA/a.xml"
        // becomes "/DATA/a.xml".
        string url = HttpUtility.UrlDecode(RequestURL.AbsolutePath);
        string APP_PATH = "/myocardsmp";
        if (url.StartsWith(APP_PATH)) url = url.Substring(APP_PATH.Length);
        string[] F = url.Split('/');
        // Query parameters such as Password, Pattern, ID and Process are read from this
        // collection.
        NameValueCollection Parameters = HttpUtility.ParseQueryString(RequestURL.Query);

        // Stored in the Version field for later use by the patient ID routes and the measurement
        // result reply.
        Version = Connection.Request.Headers["Accept"];

        // A bare "/" gives F = ["", ""], so S is empty and no route matches.
        if (F.Length > 1)
        {
          string S = F[1];

          // Replies with the protocol level as a small UTF-8 XML document.
          if (S.Equals("Version"))
          {
            XmlDocument xmlResponse = new();
            XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement Element = xmlResponse.CreateElement("Version");
            xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

            XmlNode ResponseElement = xmlResponse.CreateElement("Level");
            ResponseElement.InnerText = Convert.ToString(THTTPClientSession.Version_Level);
            Element.AppendChild(ResponseElement);

            xmlResponse.AppendChild(Element);

            byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/xml";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

            return true;
          }

          // CFG route: GET returns a file under the parent of RootFolder; any other method returns
          // false and goes on to Process.
          if (S.Equals("CFG"))
          {
            // Built from the full decoded path, prefix included, not from the trimmed url.
            string cFile = TElviTro.RootFolder + "/.." + HttpUtility.UrlDecode(RequestURL.AbsolutePath);
            string FileName = cFile;
            if (Connection.Request.HttpMethod == HttpMethod.Get.Method)        //client доступен только на получение
            {
              if (File.Exists(cFile))
              {
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
                Connection.Response.ContentType = MIMEAssistant.GetMIMEType(cFile);
                using (var Stream = Connection.Response.OutputStream)
                {
                  TNamedLock Lock = TNamedLock.Lock(FileName);
                  try
                  {
                    using (var src = File.Open(cFile, FileMode.Open)) src.CopyTo(Stream);
                  }
                  finally { Lock.Unlock(); }
                }
              }
              else SendError(HttpStatusCode.NotFound, "");

              return true;
            }

            return false;
          }

          // DATA route: POST stores the body as a file, GET returns a file or lists a folder,
          // DELETE removes a file.
          if (S.Equals("DATA"))
          {
            string cFile = TElviTro.RootFolder + "/.." + HttpUtility.UrlDecode(RequestURL.AbsolutePath);
            string FileName = cFile;
            // The allowed base is cFile minus the trimmed url plus "/DATA"; e.g. with RootFolder
            // "/app/root" and path "/myocardsmp/DATA/x/y.bin", cFile is
            // "/app/root/../myocardsmp/DATA/x/y.bin" and the base "/app/root/../myocardsmp/DATA";
            // anything resolving outside it gets 400.
            if (!IsPathInside(cFile, cFile.Substring(0, cFile.Length - url.Length) + "/DATA", true)) { SendError(HttpStatusCode.BadRequest, ""); return true; }
            if (Connection.Request.HttpMethod == HttpMethod.Post.Method)       //client только передаёт
            {
              // The lock is named after the target path, the same name the GET and DELETE branches
              // use.
              TNamedLock Lock = TNamedLock.Lock(FileName);
              try
              {
                // Missing parent folders are created, and FileMode.Create replaces an existing
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(cFile));
                using (var dst = new FileStream(cFile, FileMode.Create)) Connection.Request.InputStream.CopyTo(dst);
              }
              finally { Lock.Unlock(); }
              // Sent after the lock is released; the reply has no body.
              SendSuccess(HttpStatusCode.OK);

              return true;
            }
            else if (Connection.Request.HttpMethod == HttpMethod.Get.Method)   //client только получает
            {
              // A file path is streamed back with its MIME type while the file's lock is held.
              if (File.Exists(cFile))
              {
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
                Connection.Response.ContentType = MIMEAssistant.GetMIMEType(cFile);
                using (var Stream = Connection.Response.OutputStream)
                {
                  TNamedLock Lock = TNamedLock.Lock(FileName);
                  try
                  {
                    using (var src = File.Open(cFile, FileMode.Open)) src.CopyTo(Stream);
                  }
                  finally { Lock.Unlock(); }
                }
              }
              else if (Directory.Exists(cFile))
              {
                var pattern = Parameters.Get("Pattern");

                TNamedLock Lock = TNamedLock.Lock(FileName);
                try
                {
                  DirectoryInfo Dir = new(cFile);
                  FileInfo[] Files = Dir.GetFiles(pattern);
                  StringBuilder resStr = new();
                  // Names are joined with commas and no spaces, e.g. "a.xml,b.xml"; an empty
                  // folder gives an empty body.
                  int cFilesCount = Files != null ? Files.Length : 0;
                  for (var i = 0; i < cFilesCount; i++)
                  {
                    if (i == 0) resStr.Append(Files[i].Name);
                    else resStr.Append("," + Files[i].Name);
                  }
                  byte[] byresult = Encoding.UTF8.GetBytes(resStr.ToString());
                  Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                  Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                  Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                  Connection.Response.ContentLength64 = byresult.Length;
                  Connection.Response.ContentType = "text/plain";
                  using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
                }
                finally { Lock.Unlock(); }
              }
              else SendError(HttpStatusCode.NotFound, "");

              return true;
            }
            else if (Connection.Request.HttpMethod == HttpMethod.Delete.Method)  //client только удаляет
            {
              // Only files are deleted; a folder or missing path gets 404.
              if (File.Exists(cFile))
              {
                TNamedLock Lock = TNamedLock.Lock(FileName);
                try
                {
                  File.Delete(cFile);
                }
                finally { Lock.Unlock(); }
                SendSuccess(HttpStatusCode.OK);
              }
              else SendError(HttpStatusCode.NotFound, "");

              return true;
            }

            // Other methods return false and are handled further by Process.
            return false;
          }

          if (S.Equals("Items"))
          {
            if (F.Length > 2)
            {
              string D = F[2];
              if (D.Equals("IDs"))
              {
              }
            }
          }
          else if (S.Equals("Devices"))
          {
            if (F.Length > 2)
            {
              string D = F[2];
              // Device registration: the body is a zip whose entries sit in a folder named after
              // the device, and the query must carry the manager password.
              if (D.Equals("Registration") || D.Equals("Register"))
              {
                string Password = Parameters.Get("Password");
                // Compared with the manager password of the managers server configuration; a
                // mismatch gets 401.
                if (!Password.Equals(Server.ManagersServer.Configuration.ManagerPassword))
                {
                  SendError(HttpStatusCode.Unauthorized, "manager password error");   // Ошибка в пароле менеджера
                  return true;
                }
                string origin = "";
                ZipInputStream src = new(Connection.Request.InputStream);
                try
                {
                  string sDeviceFolder = "";
                  bool flLocked = false;
                  EvroVio.TNamedLock Lock = null;
                  try
                  {
                    ZipEntry entry;
                    while ((entry = src.GetNextEntry()) != null)
                    {
                      // The entry's folder names the device, e.g. "DEV1/Device.xml" gives origin
                      // "DEV1" and file name "Device.xml".
                      origin = Path.GetDirectoryName(EvroVio.TElviTro.FileSystem_Path_Normalize(entry.Name));
                      sDeviceFolder = EvroVio.TElviTro.DevicesFolder + "/" + origin;
                      // The device folder must resolve inside DevicesFolder; the folder itself is
                      // accepted.
                      if (!IsPathInside(sDeviceFolder, EvroVio.TElviTro.DevicesFolder, true)) throw new Exception("invalid device folder: " + origin);
                      string FileName = Path.GetFileName(EvroVio.TElviTro.FileSystem_Path_Normalize(entry.Name));
                      if ((FileName != string.Empty) && (FileName != ""))
                      {
                        // The lock is taken and the folder created on the first file entry;
                        // flLocked keeps this from repeating, and the finally below releases the
                        // lock.
                        if (!flLocked)
                        {
                          Lock = TNamedLock.Lock(sDeviceFolder);
                          if (!Directory.Exists(sDeviceFolder))
                            Directory.CreateDirectory(sDeviceFolder);
                          flLocked = true;
                        }
                        // Existing files of the same name are overwritten.
                        FileStream dst = File.Create(sDeviceFolder + "/" + FileName);
                        try
                        {
                          int size = 2048;
                          byte[] buffer = new byte[size];
                          while (true)
                          {
                            size = src.Read(buffer, 0, buffer.Length);
                            if (size > 0) dst.Write(buffer, 0, size);
                            else break;
                          }
                        }
                        finally { dst.Close(); }
                      }
                      /////////////////////////////////////////////////////
                      // insert in database
                      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                      {
                        // The descriptor is read back from the folder as written so far; this runs
                        // inside the entry loop, so it happens once per entry while the database
                        // is connected.
                        TMeasurementDevice Device = new(sDeviceFolder);
                        try
                        {
                          Server.ExpertsServer.DatabaseAdapter.RegisterDevice(origin, Device.Name, Device.Password, Device.Zone, Device.PhoneNumber, Device.TextDescription);
                        }
                        finally { Device.Dispose(); }
                      }
                      /////////////////////////////////////////////////////
                    }
                  }
                  finally { if (Lock != null) Lock.Unlock(); }
                }
                finally { src.Close(); }

                // The in-memory device list is refreshed after all files are written.
                Server.DevicesServer.Devices.UpdateDevices();

                SendSuccess(HttpStatusCode.OK);

                TLog.Instance.WriteInfo("ItemsDataHTTPServer", "device is registered: " + origin);

                return true;
              }
              else if (D.Equals("List"))
              {
                // Lists every device known to the devices server as XML.
                string result = Devices_List(ItemID);
                byte[] byresult = Encoding.UTF8.GetBytes(result);
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                Connection.Response.ContentLength64 = byresult.Length;
                Connection.Response.ContentType = "application/xml";
                using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                return true;
              }
            }
          }
          else if (S.Equals("Device"))
          {
            if (F.Length > 2)
            {
              string DeviceID = F[2];
              if (F.Length > 3)
              {
                string C = F[3];
                if (C.Equals("Descriptor"))
                {
                  // Device descriptor: the file is read into memory under the device folder's
                  // lock, and the reply is sent after the lock is released.
                  string DevicePath = EvroVio.TElviTro.DevicesFolder + "/" + DeviceID;
                  string descFileName = DevicePath + "/" + TMeasurementDevice.DeviceFileName;
                  byte[] descFile;
                  TNamedLock Lock = TNamedLock.Lock(DevicePath);
                  try
                  {
                    // A missing descriptor leaves descFile null, which becomes 404.
                    if (File.Exists(descFileName)) descFile = File.ReadAllBytes(descFileName); else descFile = null;
                  }
                  finally { Lock.Unlock(); }
                  if (descFile != null)
                  {
                    Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                    Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    Connection.Response.ContentLength64 = descFile.Length;
                    Connection.Response.ContentType = "application/xml";
                    using (var st = Connection.Response.OutputStream)
                      st.Write(descFile, 0, descFile.Length);
                  }
                  else SendError(HttpStatusCode.NotFound, "");

                  return true;
                }
              }
            }
          }
          else if (S.Equals("Experts"))
          {
            if (F.Length > 2)
            {
              string E = F[2];
              // Expert registration follows the same steps as device registration, into
              // ExpertsFolder, then refreshes the dispatcher's expert list.
              if (E.Equals("Registration") || E.Equals("Register"))
              {
                string Password = Parameters.Get("Password");
                if (!Password.Equals(Server.ManagersServer.Configuration.ManagerPassword))
                {
                  SendError(HttpStatusCode.Unauthorized, "manager password error");   // Ошибка в пароле менеджера
                  return true;
                }

                string origin = "";
                ZipInputStream src = new(Connection.Request.InputStream);
                try
                {
                  string sExpertFolder = "";
                  bool flLocked = false;
                  TNamedLock Lock = null;
                  try
                  {
                    ZipEntry entry;
                    while ((entry = src.GetNextEntry()) != null)
                    {
                      origin = Path.GetDirectoryName(EvroVio.TElviTro.FileSystem_Path_Normalize(entry.Name));
                      // Unlike the device branch, the folder is not checked against ExpertsFolder
                      // here.
                      sExpertFolder = EvroVio.TElviTro.ExpertsFolder + "/" + origin;
                      string FileName = Path.GetFileName(EvroVio.TElviTro.FileSystem_Path_Normalize(entry.Name));
                      if ((FileName != string.Empty) && (FileName != ""))
                      {
                        if (!flLocked)
                        {
                          Lock = TNamedLock.Lock(sExpertFolder);
                          if (!Directory.Exists(sExpertFolder))
                            Directory.CreateDirectory(sExpertFolder);
                          flLocked = true;
                        }
                        FileStream dst = File.Create(sExpertFolder + "/" + FileName);
                        try
                        {
                          int size = 2048;
                          byte[] buffer = new byte[size];
                          while (true)
                          {
                            size = src.Read(buffer, 0, buffer.Length);
                            if (size > 0) dst.Write(buffer, 0, size);
                            else break;
                          }
                        }
                        finally { dst.Close(); }
                      }
                      /////////////////////////////////////////////////////
                      // insert in database
                      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                      {
                        // Registered from the descriptor once per entry while the database is
                        // connected.
                        TMeasurementExpert Expert = new(sExpertFolder);
                        try
                        {
                          Server.ExpertsServer.DatabaseAdapter.RegisterExpert(origin, Expert.Name, Expert.Password, Expert.Zone, Expert.PhoneNumber, Expert.TextDescription);
                        }
                        finally { Expert.Dispose(); }
                      }
                      /////////////////////////////////////////////////////
                    }
                  }
                  finally { if (Lock != null) Lock.Unlock(); }
                }
                finally { src.Close(); }

                // Refreshes the dispatcher's list after the files are in place.
                Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();

                SendSuccess(HttpStatusCode.OK);

                TLog.Instance.WriteInfo("ItemsDataHTTPServer", "expert is registered: " + origin);

                return true;
              }

              if (E.Equals("Status"))
              {
                // Status of the experts whose domains mutually match the caller's domains, with
                // their queues.
                string result = Experts_Status_List(ItemID);
                byte[] byresult = Encoding.UTF8.GetBytes(result);
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                Connection.Response.ContentLength64 = byresult.Length;
                Connection.Response.ContentType = "application/xml";
                using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                return true;
              }
            }
          }
          else if (S.Equals("Expert"))
          {
            if (F.Length > 2)
            {
              string ExpertID = F[2];
              if (F.Length > 3)
              {
                string exS = F[3];
                if (exS.Equals("Descriptor"))
                {
                  // Expert descriptor: read under the expert folder's lock and sent after it is
                  // released, like the device descriptor.
                  string ExpertPath = EvroVio.TElviTro.ExpertsFolder + "/" + ExpertID;
                  string descFileName = ExpertPath + "/" + TMeasurementExpert.ExpertFileName;
                  byte[] descFile;
                  TNamedLock Lock = TNamedLock.Lock(ExpertPath);
                  try
                  {
                    if (File.Exists(descFileName)) descFile = File.ReadAllBytes(descFileName); else descFile = null;
                  }
                  finally { Lock.Unlock(); }
                  if (descFile != null)
                  {
                    Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                    Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    Connection.Response.ContentLength64 = descFile.Length;
                    Connection.Response.ContentType = "application/xml";
                    using (var st = Connection.Response.OutputStream)
                      st.Write(descFile, 0, descFile.Length);
                  }
                  else SendError(HttpStatusCode.NotFound, "");

                  return true;
                }
                else if (exS.Equals("Queue"))
                {
                  if (F.Length > 4)
                  {
                    string exQ = F[4];
                    if (exQ.Equals("Process"))
                    {
                      if (F.Length > 5)
                      {
                        string exQP = F[5];
                        if (exQP.Equals("Redirect"))
                        {
                          // Route
                          // Expert/<ExpertID>/Queue/Process/Redirect?Process=<n>&DestinationExpert=<id>;
                          // a missing Process parameter converts to 0.
                          int ProcessID = Convert.ToInt32(Parameters.Get("Process"));
                          string DestinationExpertID = Parameters.Get("DestinationExpert");
                          // The dispatcher moves the process to the destination expert and returns
                          // the resulting process, or null.
                          TExpertMeasurementProcess Process = Server.ExpertsServer.ExpertsDispatcher.RedirectProcess(ExpertID, ProcessID, DestinationExpertID, ref flCancel);
                          int OutputProcessID;
                          if (Process != null)
                          {
                            bool flDeleted;
                            // On success the measurement's processes at the destination expert are
                            // cancelled through CancelMeasurementProcessesOfExperts; the flDeleted
                            // result is not used.
                            Server.ExpertsServer.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(Process.MeasurementID, DestinationExpertID, out flDeleted);
                            // The reply carries the ID of the returned process, or the requested
                            // ID when the redirect returned null.
                            OutputProcessID = Process.GetID();
                          }
                          else OutputProcessID = ProcessID;
                          XmlDocument xmlResponse = new();
                          XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
                          XmlElement Element = xmlResponse.CreateElement("ROOT");
                          xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

                          XmlNode ResponseElement = xmlResponse.CreateElement("Result");
                          ResponseElement.InnerText = Convert.ToString(OutputProcessID);
                          Element.AppendChild(ResponseElement);

                          xmlResponse.AppendChild(Element);

                          byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                          Connection.Response.ContentLength64 = byresult.Length;
                          Connection.Response.ContentType = "application/xml";
                          using (var st = Connection.Response.OutputStream)
                            st.Write(byresult, 0, byresult.Length);

                          return true;
                        }
                        else if (exQP.Equals("Delete"))
                        {
                          // Route Expert/<ExpertID>/Queue/Process/Delete?Process=<n>; an unknown
                          // expert gets 404.
                          int ProcessID = Convert.ToInt32(Parameters.Get("Process"));
                          TDispatchExpertItem Expert = Server.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertID);
                          if (Expert != null)
                          {
                            bool flDeleted;
                            bool flHasProcess = Expert.CancelProcessByID(ProcessID, out flDeleted);
                            XmlDocument xmlResponse = new();
                            XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
                            XmlElement Element = xmlResponse.CreateElement("ROOT");
                            xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

                            XmlNode ResponseElement = xmlResponse.CreateElement("Result");
                            // The result echoes the ID only if the process was found and deleted,
                            // e.g. Process=7 gives 7 when both hold and -1 otherwise.
                            ResponseElement.InnerText = Convert.ToString((flHasProcess && flDeleted) ? ProcessID : -1);
                            Element.AppendChild(ResponseElement);

                            xmlResponse.AppendChild(Element);

                            byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                            Connection.Response.ContentLength64 = byresult.Length;
                            Connection.Response.ContentType = "application/xml";
                            using (var st = Connection.Response.OutputStream)
                              st.Write(byresult, 0, byresult.Length);
                          }
                          else SendError(HttpStatusCode.NotFound, "expert is not found");

                          return true;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
          else if (S.Equals("Domains"))
          {
            if (F.Length > 2)
            {
              string D = F[2];
              if (D.Equals("Registration") || D.Equals("Register"))
              {
                // The domain name comes from the query and its data from the request body.
                string Name = Parameters.Get("Name");

                Domains.TDomains.RegisterDomain(Name, Connection.Request.InputStream);

                SendSuccess(HttpStatusCode.OK);

                TLog.Instance.WriteInfo("ItemsDataHTTPServer", "domain is registered: " + Name);

                return true;
              }
              else if (D.Equals("Tree"))
              {
                // This local shadows the Version field: it is the query parameter, not the Accept
                // header.
                int Version = Convert.ToInt32(Parameters.Get("Version"));

                string result = Domains.TDomains.ListDomains(Version);
                byte[] byresult = Encoding.UTF8.GetBytes(result);
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                Connection.Response.ContentLength64 = byresult.Length;
                Connection.Response.ContentType = "application/xml";
                using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                return true;
              }
            }
          }
          else if (S.Equals("Domain"))
          {
            if (F.Length > 2)
            {
              string S2 = F[2];
              if (S2.Equals("Descriptor"))
              {
                // The domain name is read from the Name query parameter; a null descriptor becomes
                // 404.
                string DomainName = Parameters.Get("Name");
                string DomainDescriptor = Domains.TDomains.GetDomainDescriptor(DomainName);
                if (DomainDescriptor != null)
                {
                  byte[] descFile = Encoding.UTF8.GetBytes(DomainDescriptor);
                  Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                  Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                  Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                  Connection.Response.ContentLength64 = descFile.Length;
                  Connection.Response.ContentType = "application/xml";
                  using (var st = Connection.Response.OutputStream) st.Write(descFile, 0, descFile.Length);
                }
                else SendError(HttpStatusCode.NotFound, "");

                return true;
              }
            }
          }
          else if (S.Equals("Dispatcher"))
          {
            if (F.Length > 2)
            {
              string E = F[2];
              if (E.Equals("Dispatching"))
              {
                if (F.Length > 3)
                {
                  string D = F[3];
                  if (D.Equals("Status"))
                  {
                    // Lists pending dispatchings from the dispatcher and the devices server as
                    // XML.
                    string result = Dispatcher_Dispatching_Status_List(ItemID);
                    byte[] byresult = Encoding.UTF8.GetBytes(result);
                    Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                    Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    Connection.Response.ContentLength64 = byresult.Length;
                    Connection.Response.ContentType = "application/xml";
                    using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                    return true;
                  }
                }
              }
            }
          }
          else if (S.Equals("Patient"))
          {
            if (F.Length > 2)
            {
              string P = F[2];
              if (P.Equals("Create"))
              {
                // Only an authenticated item that is also a registered device may create patients;
                // others get 401.
                DeviceItem = Server.DevicesServer.Devices.Devices_GetItem(ItemID);
                if (DeviceItem == null)
                {
                  SendError(HttpStatusCode.Unauthorized, "Device not found: " + ItemID);
                  return true;
                }

                // The whole body is read as UTF-8 text and passed on as the patient XML.
                StreamReader reader = new(Connection.Request.InputStream, Encoding.UTF8);
                string cXML = reader.ReadToEnd();

                // The devices server returns the new object ID; null or empty means creation
                // failed and gets 404.
                string ObjectID = Server.DevicesServer.ESNServer.CreatePatient(cXML, ref flCancel);
                if ((ObjectID != null) && (ObjectID != ""))
                {
                  XmlDocument xmlResponse = new();
                  XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
                  XmlElement Element = xmlResponse.CreateElement("ROOT");
                  xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

                  XmlNode ResponseElement = xmlResponse.CreateElement("ID");
                  ResponseElement.InnerText = ObjectID;
                  Element.AppendChild(ResponseElement);

                  xmlResponse.AppendChild(Element);

                  byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                  Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                  Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                  Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                  Connection.Response.ContentLength64 = byresult.Length;
                  Connection.Response.ContentType = "application/xml";
                  using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                  // The creation is written to the device's log after the reply is sent.
                  DeviceItem.Log.WriteCreateNewObjectEvent(ObjectID);
                }
                else SendError(HttpStatusCode.NotFound, "");

                return true;
              }
              else if (P.Equals("CGM"))
              {
                if (F.Length > 3)
                {
                  string Z = F[3];
                  if (Z.Equals("List"))
                  {
                    // The ID query parameter is converted through the devices server for Accept
                    // "2" or "3" and parsed as a plain integer otherwise.
                    string ObjectIDString = Parameters.Get("ID");

                    int ObjectID;
                    if (Version.Equals("2")) ObjectID = Patient_ID_Convert(2, ObjectIDString);
                    else if (Version.Equals("3")) ObjectID = Patient_ID_Convert(3, ObjectIDString);
                    else ObjectID = Convert.ToInt32(ObjectIDString);
                    int MeasurementType = Convert.ToInt32(Parameters.Get("MeasurementType"));

                    // The lock uses the ID text as sent, not the converted number, so it names the
                    // object folder of that text.
                    string OFolder = EvroVio.TElviTro.ObjectsFolder + "/" + ObjectIDString;
                    string result;
                    TNamedLock Lock = TNamedLock.Lock(OFolder);
                    try
                    {
                      // The caller's domains are passed so the list can be limited to them.
                      string domain = Server.Provider.GetItemDomains(ItemID);
                      try
                      {
                        result = Server.DevicesServer.ESNServer.GetObjectMeasurementsList2(ObjectID, MeasurementType, domain, ref flCancel);
                      }
                      catch (Exception E)
                      {
                        // Returning inside the try still releases the lock through the outer
                        // finally.
                        SendError(HttpStatusCode.InternalServerError, "GetObjectMeasurementsList2() error: " + E.Message);
                        return true;
                      }
                    }
                    finally { Lock.Unlock(); }
                    byte[] byresult = Encoding.UTF8.GetBytes(result);
                    Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                    Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    Connection.Response.ContentLength64 = byresult.Length;
                    Connection.Response.ContentType = "application/xml";
                    using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                    return true;
                  }
                }
              }
              else if (P.Equals("ID"))
              {
                if (F.Length > 3)
                {
                  // Route Patient/ID/<X>: returns X converted the same way as in CGM/List, wrapped
                  // in <Root><ID>…</ID></Root>.
                  string X = F[3];

                  int ID;
                  if (Version.Equals("2")) ID = Patient_ID_Convert(2, X);
                  else if (Version.Equals("3")) ID = Patient_ID_Convert(3, X);
                  else ID = Convert.ToInt32(X);

                  XmlDocument xmlResponse = new();
                  XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
                  XmlElement Element = xmlResponse.CreateElement("Root");
                  xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

                  XmlNode ResponseElement = xmlResponse.CreateElement("ID");
                  ResponseElement.InnerText = Convert.ToString(ID);
                  Element.AppendChild(ResponseElement);

                  xmlResponse.AppendChild(Element);

                  byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                  Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                  Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                  Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                  Connection.Response.ContentLength64 = byresult.Length;
                  Connection.Response.ContentType = "application/xml";
                  using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);

                  return true;
                }
              }
            }
          }
          else if (S.Equals("CGM"))
          {
            if (F.Length > 2)
            {
              string Q = F[2];
              if (Q.Equals("Get"))
              {
                // ID query parameter of the measurement to fetch.
                string X = Parameters.Get("ID");

                // For Accept "2" the devices server returns the measurement as XML; any other
                // value gets a zip of the files.
                if (Version.Equals("2"))
                {
                  string result = Measurement_Get(X, Version);
                  byte[] byresult = Encoding.UTF8.GetBytes(result);

                  Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                  Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                  Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                  Connection.Response.ContentLength64 = byresult.Length;
                  Connection.Response.ContentType = "application/xml";
                  using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
                }
                else
                {
                  string ohex;
                  // Maps the measurement ID to the name of its folder under the object's
                  // measurements folder; an empty result gets 404.
                  Server.DevicesServer.ESNServer.ConvertMeasurementUIDToTimeID(X, out ohex, ref flCancel);
                  if (ohex == "") { SendError(HttpStatusCode.NotFound, ""); return true; }
                  int id = Convert.ToInt32(X);
                  int oid;
                  // Finds the object (patient) the measurement belongs to.
                  Server.DevicesServer.ESNServer.GetMeasurementObject(id, out oid, ref flCancel);
                  string objid = Convert.ToString(oid);
                  string objpath = EvroVio.TElviTro.ObjectsFolder + "/" + objid;
                  // sObjFilePath is the folder on disk, while sObjFileDesc is the same relative
                  // path used for the entry names inside the zip.
                  string sObjFilePath = objpath + "/" + TMeasurementObject.MeasurementsFolder + "/" + ohex;
                  string sObjFileDesc = objid + "/" + TMeasurementObject.MeasurementsFolder + "/" + ohex;
                  MemoryStream dst = new MemoryStream();
                  try
                  {
                    ZipOutputStream dst_stream = new ZipOutputStream(dst);
                    try
                    {
                      int count = -1;
                      // The object folder lock is held while the folder is refreshed and the zip
                      // is built from its files.
                      TNamedLock Lock = TNamedLock.Lock(objpath);
                      try
                      {
                        // Lets the devices server bring the object folder on disk up to date
                        // before it is read.
                        Server.DevicesServer.ESNServer.UpdatePatientFolder(objpath, true, true, ref flCancel);
                        // If the measurement folder is missing, count stays -1 and the reply is
                        // 404.
                        if (TObjectMeasurement.IsInstanceExists(sObjFilePath))
                        {
                          try
                          {
                            // Moving count from -1 to 0 marks that the measurement exists, even
                            // when its folder turns out to have no files.
                            count = 0;
                            int source_level = 1;
                            Crc32 crc = new Crc32();
                            // Level 1 favours speed over size, unlike level 7 in the upload flow.
                            dst_stream.SetLevel(source_level);
                            // складываем пациентский файл
                            string[] files = Directory.GetFiles(objpath);
                            foreach (string file in files)
                            {
                              using (FileStream fileStream = File.OpenRead(file))
                              {
                                int file_length = (int)fileStream.Length;
                                byte[] buffer = TMemoryAllocator.Allocate(file_length);
                                try
                                {
                                  // Entry names keep the object ID as their top folder, so the
                                  // client can unpack into its own objects folder.
                                  ZipEntry entry = new ZipEntry(objid + "/" + Path.GetFileName(file));
                                  fileStream.Read(buffer, 0, file_length);
                                  entry.Size = file_length;
                                  crc.Reset();
                                  crc.Update(new ArraySegment<byte>(buffer, 0, file_length));
                                  entry.Crc = crc.Value;
                                  dst_stream.PutNextEntry(entry);
                                  dst_stream.Write(buffer, 0, file_length);
                                }
                                finally { TMemoryAllocator.Deallocate(ref buffer); }
                              }
                            }

                            string[] files_meas = Directory.GetFiles(sObjFilePath);
                            foreach (var file_meas in files_meas)
                            {
                              using (FileStream fileStream = File.OpenRead(file_meas))
                              {
                                int file_length = (int)fileStream.Length;
                                byte[] buffer = TMemoryAllocator.Allocate(file_length);
                                try
                                {
                                  ZipEntry entry = new ZipEntry(sObjFileDesc + "/" + Path.GetFileName(file_meas));
                                  fileStream.Read(buffer, 0, file_length);
                                  // These entries get the current time, while the object files
                                  // above keep the zip library's default.
                                  entry.DateTime = DateTime.Now;
                                  entry.Size = file_length;
                                  crc.Reset();
                                  crc.Update(new ArraySegment<byte>(buffer, 0, file_length));
                                  entry.Crc = crc.Value;
                                  dst_stream.PutNextEntry(entry);
                                  dst_stream.Write(buffer, 0, file_length);
                                }
                                finally { TMemoryAllocator.Deallocate(ref buffer); }
                              }
                              count++;
                            }
                            // Finish completes the archive before its bytes are copied out below.
                            dst_stream.Finish();
                          }
                          catch (Exception E)
                          {
                            // The client gets 500 here; the rethrow then reaches Process, whose
                            // own attempt to reply fails and is ignored.
                            SendError(HttpStatusCode.InternalServerError, "GetObjectMeasurementsList2() error: " + E.Message);
                            throw;
                          }
                        }
                      }
                      finally { Lock.Unlock(); }
                      // Sent only if the measurement existed; the archive is copied into a pooled
                      // buffer so ContentLength64 can be set first.
                      if (count >= 0)
                      {
                        // осталось создать файл и передать клиенту
                        int byresLength = (int)dst.Length;
                        byte[] byresult = TMemoryAllocator.Allocate(byresLength);
                        try
                        {
                          // читаем файл результирующий
                          dst.Position = 0;
                          // Position is reset first because writing the archive left it at the
                          // end.
                          dst.Read(byresult, 0, byresLength);
                          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                          Connection.Response.ContentLength64 = byresLength;
                          Connection.Response.ContentType = "application/zip";
                          using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresLength);
                        }
                        finally { TMemoryAllocator.Deallocate(ref byresult); }
                      }
                      else SendError(HttpStatusCode.NotFound, "");
                    }
                    finally { dst_stream.Close(); }
                  }
                  finally { dst.Close(); };
                }

                return true;
              }
              else if (Q.Equals("Process"))
              {
                // Measurement processing route; the caller must be a registered device, otherwise
                // 401.
                DeviceItem = Server.DevicesServer.Devices.Devices_GetItem(ItemID);
                if (DeviceItem == null)
                {
                  SendError(HttpStatusCode.Unauthorized, "Device not found: " + ItemID);
                  return true;
                }

                // Проверить блокировку ресурса DeviceID (если есть - вернуть HTTP 423 "Locked")
                string path = EvroVio.TElviTro.DevicesFolder + "/" + DeviceItem.DeviceID;
                // Only one processing request per device at a time; TryLock gives up after its
                // 60000 timeout value and returns null, and the request is then answered with 423.
                TNamedLock Lock = TNamedLock.TryLock(path, 60000);
                if (Lock == null)
                {
                  SendError((HttpStatusCode)423, "Device is busy: " + DeviceItem.DeviceID);
                  return true;
                }
                try
                {
                  // An optional fourth segment is passed to ProcessMeasurement as the expert ID,
                  // e.g. ".../CGM/Process/COMPUTER" skips dispatching to experts.
                  var Operation = F.Length > 3 ? F[3] : null;

                  if (Connection.Request.HttpMethod == HttpMethod.Post.Method)       //client только передаёт замер
                  {
                    // MeasurementType is stored in the field so the dispatcher callbacks can read
                    // it.
                    MeasurementType = (TMeasurementType)Convert.ToInt32(Parameters.Get("MeasurementType"));
                    var S_cito = Parameters.Get("ProcessPriority");
                    // Missing ProcessPriority becomes priority value 0; ProcessMeasurement derives
                    // the priority from the diagnosis only for the Unknown value.
                    TMeasurementProcessPriority Cito = (TMeasurementProcessPriority)(S_cito != null ? Convert.ToInt32(S_cito) : 0);
                    var S_dispatch_expert_policy = Parameters.Get("DispatchExpertPolicy");
                    // Missing DispatchExpertPolicy defaults to ToAllSites.
                    TDispatchExpertPolicy DispatchExpertPolicy = (TDispatchExpertPolicy)(S_dispatch_expert_policy != null ? Convert.ToInt32(S_dispatch_expert_policy) : (int)TDispatchExpertPolicy.ToAllSites);
                    // Passed unchanged to the dispatcher; no query parameter sets it.
                    int DispatchExpertTimeout = -1;
                    int Options = Convert.ToInt32(Parameters.Get("Options"));
                    // Bit 0 of Options asks to ignore the expert-processed flag, e.g. Options=3
                    // sets it and Options=2 does not; a missing Options converts to 0.
                    bool flIgnoreExpertProcessed = (Options & 1) > 0;
                    string FileName = "";
                    string MeasurementFolder = "";
                    try
                    {
                      try
                      {
                        // The archive is unpacked into a temporary folder first and copied into
                        // the device folder only once the folder name is known from its content.
                        string TempMeasurementFolder = Path.GetFullPath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
                        Directory.CreateDirectory(TempMeasurementFolder);
                        try
                        {
                          // Разархивировать пришедшие файлы во временную папку
                          using (Stream Input = Connection.Request.InputStream)
                          {
                            using (ZipInputStream src = new(Input))
                            {
                              ZipEntry entry = null;

                              while ((entry = src.GetNextEntry()) != null)
                              {
                                DateTime modifyDateTime;
                                try
                                {
                                  modifyDateTime = TMSDosTimeConverter.ToDateTime(entry.DosTime);
                                }
                                catch (Exception)
                                {
                                  modifyDateTime = DateTime.Now;
                                }
                                // Folders in entry names are dropped as in the upload flow, so
                                // only file names matter.
                                FileName = Path.GetFileName(TElviTro.FileSystem_Path_Normalize(entry.Name));
                                if ((FileName != string.Empty) && (FileName != ""))
                                {
                                  string DestFileName = TempMeasurementFolder + "/" + FileName;
                                  var dst = File.Create(DestFileName);
                                  try
                                  {
                                    int size = 2048;
                                    byte[] buffer = new byte[size];
                                    while (true)
                                    {
                                      size = src.Read(buffer, 0, buffer.Length);
                                      if (size > 0) dst.Write(buffer, 0, size);
                                      else break;
                                    }
                                  }
                                  finally { dst.Close(); }
                                  File.SetLastWriteTime(DestFileName, modifyDateTime);
                                }
                              }
                            }
                          }

                          // Обработать  измерение
                          /// Получить имя папки измерения - для этого разобрать файл обмена
                          string File_ObjectMeasurement = TempMeasurementFolder + "/" + TObjectMeasurement.ObjectMeasurementFileName;
                          XmlDocument doc = new();
                          // The object-measurement exchange file from the archive gives the
                          // measurement's TimeID and object ID.
                          doc.Load(File_ObjectMeasurement);
                          string timeID = doc.DocumentElement.SelectSingleNode("TimeID").InnerText;
                          int oID = int.Parse(doc.DocumentElement.SelectSingleNode("Object/ID").InnerText);

                          // The measurement folder is <device folder>/<measurements
                          // folder>/<TimeID>; a TimeID that resolves outside the measurements
                          // folder, or equals it, is refused.
                          MeasurementFolder = path + "/" + TMeasurementDevice.MeasurementsFolder + "/" + timeID;
                          if (!IsPathInside(MeasurementFolder, path + "/" + TMeasurementDevice.MeasurementsFolder, false)) throw new Exception("invalid TimeID: " + timeID);
                          if (!Directory.Exists(MeasurementFolder)) Directory.CreateDirectory(MeasurementFolder);
                          /// Переместить в папку измерения
                          string[] files = Directory.GetFiles(TempMeasurementFolder, "*.*", SearchOption.TopDirectoryOnly);
                          // Files are copied with overwrite by swapping the folder prefix of each
                          // path.
                          foreach (string file in files)
                            File.Copy(file, file.Replace(TempMeasurementFolder, MeasurementFolder), true);
                        }
                        finally { Directory.Delete(TempMeasurementFolder, true); }

                      }
                      catch (ZipException)
                      {
                        // Any zip error while reading the body is answered as 401 with an
                        // authentication message.
                        SendError(HttpStatusCode.Unauthorized, "Authentication is failed");
                        return true;
                      }
                      catch (Exception E)
                      {
                        // Other failures, including a missing or malformed exchange file, are
                        // answered with 500 and the request ends here.
                        SendError(HttpStatusCode.InternalServerError, E.Message);
                        return true;
                      }

                      bool flContinue = true;
                      try
                      {
                        // Runs processing and dispatching on the stored measurement; a
                        // cancellation ends it quietly.
                        ProcessMeasurement(DeviceItem, MeasurementFolder, MeasurementType, Operation, Cito,
                          DispatchExpertPolicy, DispatchExpertTimeout, flIgnoreExpertProcessed, ref flCancel);
                      }
                      catch (CancelException) { }
                    }
                    finally
                    {
                      // The measurement folder is removed once processing ends, whether it
                      // succeeded or not.
                      if ((MeasurementFolder != "") && Directory.Exists(MeasurementFolder))
                        Directory.Delete(MeasurementFolder, true);
                    }
                  }

                  else SendError(HttpStatusCode.BadRequest, "POST method is required for this operation");

                  // Reached for every method, so other routes never see a CGM/Process request; the
                  // device lock is released by the finally.
                  return true;
                }
                finally { Lock.Unlock(); }
              }
              else if (Q.Equals("Processing"))
              {
                if (F.Length > 3)
                {
                  string W = F[3];
                  if (W.Equals("Status"))
                  {
                    // Route CGM/Processing/Status/<id>; a missing or zero ID gets 400, an unknown
                    // one 404.
                    int MeasurementID = F.Length > 4 ? Convert.ToInt32(F[4]) : 0;
                    if (MeasurementID != 0)
                    {
                      TMeasurementProcessStatusInfo StatusInfo;
                      if (Server.ExpertsServer.ExpertsDispatcher.GetMeasurementProcessStatusInfo(MeasurementID, out StatusInfo))
                      {
                        XmlDocument xmlResponse = new();
                        XmlDeclaration dec = xmlResponse.CreateXmlDeclaration("1.0", "UTF-8", null);
                        XmlElement Element = xmlResponse.CreateElement("ROOT");
                        xmlResponse.InsertBefore(dec, xmlResponse.DocumentElement);

                        XmlNode ResponseElement = xmlResponse.CreateElement("Timestamp");
                        // The time stamp is sent as an OLE Automation date, a number of days.
                        ResponseElement.InnerText = Convert.ToString(StatusInfo.Timestamp.ToOADate());
                        Element.AppendChild(ResponseElement);
                        ResponseElement = xmlResponse.CreateElement("Status");
                        ResponseElement.InnerText = Convert.ToString((int)StatusInfo.Status);
                        Element.AppendChild(ResponseElement);
                        XmlNode ExpertElement = xmlResponse.CreateElement("Expert");
                        ResponseElement = xmlResponse.CreateElement("ID");
                        ResponseElement.InnerText = StatusInfo.ExpertID;
                        ExpertElement.AppendChild(ResponseElement);
                        ResponseElement = xmlResponse.CreateElement("Name");
                        ResponseElement.InnerText = StatusInfo.ExpertName;
                        ExpertElement.AppendChild(ResponseElement);
                        ResponseElement = xmlResponse.CreateElement("Zone");
                        ResponseElement.InnerText = StatusInfo.ExpertZone;
                        ExpertElement.AppendChild(ResponseElement);
                        Element.AppendChild(ExpertElement);

                        xmlResponse.AppendChild(Element);

                        byte[] byresult = Encoding.UTF8.GetBytes(xmlResponse.OuterXml);
                        Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                        Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                        Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                        Connection.Response.ContentLength64 = byresult.Length;
                        Connection.Response.ContentType = "application/xml";
                        using (var st = Connection.Response.OutputStream)
                          st.Write(byresult, 0, byresult.Length);
                      }
                      else SendError(HttpStatusCode.NotFound, "");
                    }
                    else SendError(HttpStatusCode.BadRequest, "measurement ID is empty");

                    return true;
                  }
                  else if (W.Equals("Cancel"))
                  {
                    int MeasurementID = F.Length > 4 ? Convert.ToInt32(F[4]) : 0;
                    if (MeasurementID != 0)
                    {
                      bool flCurrentCancelled;
                      // Cancels processing of the measurement for this item; 404 when no process
                      // was found, 406 when one was found but could not be cancelled, otherwise
                      // 200.
                      bool flCancelled = Server.ExpertsServer.ExpertsDispatcher.CancelMeasurementProcessing(ItemID, MeasurementID, out flCurrentCancelled, ref flCancel);
                      if (!flCancelled)
                        SendError(HttpStatusCode.NotFound, "Process not found");
                      else if (!flCurrentCancelled)
                        SendError(HttpStatusCode.NotAcceptable, "Process not cancelled, maybe busy");
                      else
                        SendSuccess(HttpStatusCode.OK);
                    }
                    else SendError(HttpStatusCode.BadRequest, "measurement ID is empty");

                    return true;
                  }
                }
              }
              else if (Q.Equals("Diagnosis"))
              {
                // Route CGM/Diagnosis/<id>, answered like the public GUID route.
                int MeasurementID = F.Length > 3 ? Convert.ToInt32(F[3]) : 0;

                if (MeasurementID != 0)
                {
                  var Options = Parameters.Get("Options");
                  bool withComputerDiagnosis = false;
                  if (Options != null)
                  {
                    // Options holding "ComputerDiagnosis" lets a diagnosis with the
                    // <TaktCode>0</TaktCode> element through instead of answering 404.
                    withComputerDiagnosis = Options.Contains("ComputerDiagnosis");
                  }

                  string result;
                  Server.DevicesServer.ESNServer.GetMeasurementDiagnosys(MeasurementID, out result, ref flCancel);
                  if ((result.Length > 0) && (!result.Contains("<TaktCode>0</TaktCode>") || withComputerDiagnosis))
                  {
                    byte[] byresult = Encoding.GetEncoding(1251).GetBytes(result);
                    Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                    Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    Connection.Response.ContentLength64 = byresult.Length;
                    Connection.Response.ContentType = "application/xml";
                    using (var st = Connection.Response.OutputStream)
                      st.Write(byresult, 0, byresult.Length);
                  }
                  else SendError(HttpStatusCode.NotFound, "");
                }
                else SendError(HttpStatusCode.BadRequest, "measurement ID is empty");

                return true;
              }
            }
          }
          else if (S.Equals("LOG"))
          {
            // LOG route: GET returns a file under the parent of RootFolder, as the CFG route does;
            // other methods return false.
            string cFile = TElviTro.RootFolder + "/.." + HttpUtility.UrlDecode(RequestURL.AbsolutePath);
            string FileName = cFile;
            if (Connection.Request.HttpMethod == HttpMethod.Get.Method)        //client доступен только на получение
            {
              if (File.Exists(cFile))
              {
                Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
                Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
                Connection.Response.ContentType = MIMEAssistant.GetMIMEType(cFile);
                using (var Stream = Connection.Response.OutputStream)
                {
                  TNamedLock Lock = TNamedLock.Lock(FileName);
                  try
                  {
                    using (var src = File.Open(cFile, FileMode.Open)) src.CopyTo(Stream);
                  }
                  finally { Lock.Unlock(); }
                }
              }
              else SendError(HttpStatusCode.NotFound, "");

              return true;
            }
            return false;
          }
          else if (S.Equals("MIS"))
          {
            // Proxy routes to external systems; the system name is the next segment.
            return MIS_ProcessRequest(F, Parameters);
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Forwards requests to the external system named in Addresses[2], with connection data read
    /// from an ini file for that system; it returns false for a system it does not know or a method
    /// it does not handle. A non-success reply from the external system becomes an exception, which
    /// Process answers with 500.
    /// </summary>
    private bool MIS_ProcessRequest(string[] Addresses, NameValueCollection Parameters)
    {
      Uri RequestURL = Connection.Request.Url;

      // Addresses is the split path, e.g. "/MIS/ECP/Login" gives ["", "MIS", "ECP", "Login"].
      if (Addresses[2].Equals("ECP"))
      {
        string ServerAddress = "";
        string UserName = "";
        string UserPassword = "";

        try
        {
          // A missing or unreadable ini leaves the address and credentials empty, because the
          // exception is swallowed.
          IniFile cfg = new(TECPProcessor.Configuration_File);
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserName = cfg.IniReadValue("Request", "UserName");
          UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        // The fourth segment selects Login, Logout, Directions, or a pass-through to the external
        // system.
        string ECP_Method = Addresses[3];
        if (ECP_Method.Equals("Login"))
        {
          string Response;
          using (var httpClient = new HttpClient())
          {
            // Logs in with the configured user name and password as query parameters and returns
            // the external reply as JSON.
            Response = httpClient.GetStringAsync(ServerAddress + "/api/user/login?Login=" + UserName + "&Password=" + UserPassword).Result;
          }
          byte[] byresult = Encoding.UTF8.GetBytes(Response);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else if (ECP_Method.Equals("Logout"))
        {
          // The session ID is the fifth path segment, e.g. ".../ECP/Logout/<sess>".
          string SessionID = Addresses[4];
          string Response;
          using (var httpClient = new HttpClient())
          {
            Response = httpClient.GetStringAsync(ServerAddress + "/api/user/logout?sess_id=" + SessionID).Result;
          }
          byte[] byresult = Encoding.UTF8.GetBytes(Response);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else if (ECP_Method.Equals("Directions"))
        {
          // Directions is answered locally by the MIS processor; when it is not created the reply
          // is 204 with an error text.
          if (ElviTro.MIS.TMISProcessor.ECPProcessor == null)
          {
            SendError(HttpStatusCode.NoContent, "ECPProcessor is null");
            return true;
          }
          string Lpu_id = Parameters.Get("Lpu_id");
          string Person_id = Parameters.Get("Person_id");
          string result = ElviTro.MIS.TMISProcessor.ECPProcessor.Directions_Search(Lpu_id, Person_id);
          byte[] byresult = Encoding.UTF8.GetBytes(result);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else
        {
          using (var httpClient = new HttpClient())
          {
            // The remaining segments and the query are appended to the server address, e.g.
            // ".../ECP/api/x?a=1" becomes ServerAddress + "/api/x?a=1".
            string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

            if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
            {
              string response;
              // .Result blocks this session thread until the external reply arrives.
              response = httpClient.GetStringAsync(MIS_URL).Result;

              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else if (Connection.Request.HttpMethod == HttpMethod.Post.Method || Connection.Request.HttpMethod == HttpMethod.Put.Method)
            {
              // The body must be JSON; it is parsed and re-serialized as the content of the
              // forwarded request, and a parse error ends in 500.
              var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
              JsonElement root = jsonDoc.RootElement;
              string json = root.ToString();
              string response;

              using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
              {
                Task<HttpResponseMessage> responseTask;
                // POST and PUT are forwarded with the matching HttpClient call; the final else is
                // never reached because of the check above.
                if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
                  responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                else if (Connection.Request.HttpMethod == HttpMethod.Put.Method)
                  responseTask = Task.Run(() => httpClient.PutAsync(MIS_URL, content));
                else throw new Exception("unknown HTTP method: " + Connection.Request.HttpMethod);

                // The reply body is read before the status check so it can be put into the error
                // message.
                response = responseTask.Result.Content.ReadAsStringAsync().Result;
                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }

              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else return false;

            return true;
          }
        }
      }
      else if (Addresses[2].Equals("ODII"))
      {
        string ServerAddress = "";
        string UserToken = "";
        try
        {
          // ODII: a fixed user token from ODII.ini is sent in an Authorization header with the N3
          // scheme.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/ODII.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserToken = cfg.IniReadValue("Request", "UserToken");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("N3", UserToken);
          string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;
          // The target URL and the request and response bodies are written to the trace log.
          EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "MIS.ODII request: " + MIS_URL);

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            string response;
            response = httpClient.GetStringAsync(MIS_URL).Result;
            EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "MIS.ODII GET response: " + response);
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
            EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "MIS.ODII POST request body: " + jsonDoc.RootElement.ToString());
            JsonElement root = jsonDoc.RootElement;

            string response;
            using (var content = new StringContent(root.ToString(), Encoding.UTF8, "application/json"))
            {
              Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
              response = responseTask.Result.Content.ReadAsStringAsync().Result;

              if (!responseTask.Result.IsSuccessStatusCode)
                throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
            }
            EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "MIS.ODII POST response: " + response);
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }
      else if (Addresses[2].Equals("ADIS"))
      {
        string ServerAddress = "";
        string UserName = "";
        string UserPassword = "";

        try
        {
          // ADIS: each request first logs in with the configured name and password, then forwards
          // with the returned session token.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/ADIS.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserName = cfg.IniReadValue("Request", "UserName");
          UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          string response;
          using (var content = new MultipartFormDataContent())
          {
            // Credentials go as multipart form fields named username and password.
            content.Add(new StringContent(UserName), "username");
            content.Add(new StringContent(UserPassword), "password");

            Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(ServerAddress + "/api/authenticate", content));
            response = responseTask.Result.Content.ReadAsStringAsync().Result;

            if (!responseTask.Result.IsSuccessStatusCode)
              throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + ", ADIS Login error" + (response.Length > 0 ? ": " + response : ""));
          }
          // The login reply must contain a sessionToken property; otherwise GetProperty throws and
          // the request ends in 500.
          var jsonDoc = JsonDocument.Parse(response);
          var jsonRoot = jsonDoc.RootElement;
          jsonRoot = jsonRoot.GetProperty("sessionToken");
          string sesToken = jsonRoot.ToString();

          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sesToken);
          string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            response = httpClient.GetStringAsync(MIS_URL).Result;
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            byte[] byresult;
            // The body is buffered in memory and forwarded unchanged, with the client's content
            // type and length.
            using (var ms = new MemoryStream())
            {
              Connection.Request.InputStream.CopyTo(ms);
              ms.Position = 0;
              using (var content = new StreamContent(ms))
              {
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(Connection.Request.ContentType);
                content.Headers.ContentLength = Connection.Request.ContentLength64;
                // Clears any content encoding on the forwarded content so none is announced for
                // the buffered bytes.
                content.Headers.ContentEncoding.Clear();
                Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                response = responseTask.Result.Content.ReadAsStringAsync().Result;

                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }
            }
            byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }
      else if (Addresses[2].Equals("EK"))
      {
        string ServerAddress = "";
        string UserName = "";
        string UserPassword = "";

        try
        {
          // EK: logs in with a JSON body on every request and forwards with the returned token.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/EK.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserName = cfg.IniReadValue("Request", "UserName");
          UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          // The JSON is assembled by concatenation into an object with username and password
          // fields.
          string jsonRequest = "{\"username\": \"" + UserName + "\", \"password\": \"" + UserPassword + "\"}";
          string response;
          using (var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json"))
          {
            Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(ServerAddress + "/rsb/api/auth/login", content));
            response = responseTask.Result.Content.ReadAsStringAsync().Result;

            if (!responseTask.Result.IsSuccessStatusCode)
              throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
          }
          var jsonDoc = JsonDocument.Parse(response);
          var jsonRoot = jsonDoc.RootElement;
          // The login reply must contain a token property.
          jsonRoot = jsonRoot.GetProperty("token");
          string sesToken = jsonRoot.ToString();

          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sesToken);
          string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            response = httpClient.GetStringAsync(MIS_URL).Result;
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            byte[] byresult;
            using (var ms = new MemoryStream())
            {
              Connection.Request.InputStream.CopyTo(ms);
              ms.Position = 0;
              using (var content = new StreamContent(ms))
              {
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(Connection.Request.ContentType);
                content.Headers.ContentLength = Connection.Request.ContentLength64;
                Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                response = responseTask.Result.Content.ReadAsStringAsync().Result;

                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }
            }
            byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }
      else if (Addresses[2].Equals("TORLEBEX"))
      {
        string ServerAddress = "";
        string UserName = "";
        string UserPassword = "";

        try
        {
          // TORLEBEX: same pattern with name and passwd fields, and the token read from
          // access_token.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/TORLEBEX.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserName = cfg.IniReadValue("Request", "UserName");
          UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          string jsonRequest = "{\"name\": \"" + UserName + "\", \"passwd\": \"" + UserPassword + "\"}";
          string response;
          using (var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json"))
          {
            Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(ServerAddress + "/api/v1/auth/login", content));
            response = responseTask.Result.Content.ReadAsStringAsync().Result;

            if (!responseTask.Result.IsSuccessStatusCode)
              throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
          }
          var jsonDoc = JsonDocument.Parse(response);
          var jsonRoot = jsonDoc.RootElement;
          jsonRoot = jsonRoot.GetProperty("access_token");
          string sesToken = jsonRoot.ToString();

          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sesToken);
          string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            response = httpClient.GetStringAsync(MIS_URL).Result;
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            byte[] byresult;
            using (var ms = new MemoryStream())
            {
              Connection.Request.InputStream.CopyTo(ms);
              ms.Position = 0;
              using (var content = new StreamContent(ms))
              {
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(Connection.Request.ContentType);
                content.Headers.ContentLength = Connection.Request.ContentLength64;
                Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                response = responseTask.Result.Content.ReadAsStringAsync().Result;

                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }
            }
            byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }
      else if (Addresses[2].Equals("CLIS"))
      {
        string cliss_ServerAddress = "";
        string cliss_UserToken = "";

        try
        {
          // CLIS: forwards with a fixed token from CLIS.ini.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/CLIS.ini");
          cliss_ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          cliss_UserToken = cfg.IniReadValue("Request", "UserToken");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          // The token is set as the scheme of the Authorization header, with no parameter after
          // it.
          httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(cliss_UserToken);
          string MIS_URL = cliss_ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            string response;
            response = httpClient.GetStringAsync(MIS_URL).Result;
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
            JsonElement root = jsonDoc.RootElement;

            string response;
            using (var content = new StringContent(root.ToString(), Encoding.UTF8, "application/json"))
            {
              Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
              response = responseTask.Result.Content.ReadAsStringAsync().Result;

              if (!responseTask.Result.IsSuccessStatusCode)
                throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
            }
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }
      else if (Addresses[2].Equals("KKB"))
      {
        string ServerAddress = "";
        string UserName = "";
        string UserPassword = "";

        try
        {
          // KKB: Login, Logout and pass-through work as in the ECP branch, without the Directions
          // route.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/KKB.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          UserName = cfg.IniReadValue("Request", "UserName");
          UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        string METHOD = Addresses[3];
        if (METHOD.Equals("Login"))
        {
          string Response;
          using (var httpClient = new HttpClient())
          {
            Response = httpClient.GetStringAsync(ServerAddress + "/api/user/login?Login=" + UserName + "&Password=" + UserPassword).Result;
          }
          byte[] byresult = Encoding.UTF8.GetBytes(Response);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else if (METHOD.Equals("Logout"))
        {
          string SessionID = Addresses[4];
          string Response;
          using (var httpClient = new HttpClient())
          {
            Response = httpClient.GetStringAsync(ServerAddress + "/api/user/logout?sess_id=" + SessionID).Result;
          }
          byte[] byresult = Encoding.UTF8.GetBytes(Response);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else
        {
          using (var httpClient = new HttpClient())
          {
            string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

            if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
            {
              string response;
              response = httpClient.GetStringAsync(MIS_URL).Result;
              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
            {
              var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
              JsonElement root = jsonDoc.RootElement;

              string response;
              using (var content = new StringContent(root.ToString(), Encoding.UTF8, "application/json"))
              {
                Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                response = responseTask.Result.Content.ReadAsStringAsync().Result;

                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }
              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else return false;

            return true;
          }
        }
      }
      else if (Addresses[2].Equals("BARS"))
      {
        string ServerAddress = "";
        string TokenServerAddress = "";
        string ClientID = "";
        string ClientSecret = "";

        try
        {
          // BARS: the UserName and UserPassword keys of BARS.ini hold the client ID and secret,
          // and TokenServerAddress is a separate server used only for Login.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/BARS.ini");
          TokenServerAddress = cfg.IniReadValue("Request", "TokenServerAddress");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
          ClientID = cfg.IniReadValue("Request", "UserName");
          ClientSecret = cfg.IniReadValue("Request", "UserPassword");
        }
        catch (Exception) { }

        string METHOD = Addresses[3];
        if (METHOD.Equals("Login"))
        {
          string Response;
          using (var httpClient = new HttpClient())
          {
            // Login posts a form-encoded client-credentials grant to the token server and returns
            // its JSON reply to the client.
            string requestBody = "grant_type=client_credentials&client_id=" + ClientID + "&client_secret=" + ClientSecret;

            using (var content = new StringContent(requestBody, Encoding.UTF8, "application/x-www-form-urlencoded"))
            {
              Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(TokenServerAddress + "/auth/realms/zenbenix.ru/protocol/openid-connect/token", content));
              Response = responseTask.Result.Content.ReadAsStringAsync().Result;

              if (!responseTask.Result.IsSuccessStatusCode)
                throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (Response.Length > 0 ? ", " + Response : ""));
            }
          }
          byte[] byresult = Encoding.UTF8.GetBytes(Response);
          Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
          Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
          Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/json";
          using (Stream st = Connection.Response.OutputStream)
            st.Write(byresult, 0, byresult.Length);

          return true;
        }
        else if (METHOD.Equals("Logout"))
        {
          // Logout sends nothing upstream and only answers 200.
          SendSuccess(HttpStatusCode.OK);
          return true;          //no routes for such logout
        }
        else
        {
          // Pass-through calls use the token the client sends in the MISAuthorization header; the
          // client is expected to obtain it through Login.
          string auth = Connection.Request.Headers["MISAuthorization"];

          using (var httpClient = new HttpClient())
          {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth);
            // Each forwarded call gets a fresh GUID as its X-Request-ID.
            httpClient.DefaultRequestHeaders.Add("X-Request-ID", Guid.NewGuid().ToString());
            string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

            string response;
            if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
            {
              response = httpClient.GetStringAsync(MIS_URL).Result;
              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else if (Connection.Request.HttpMethod == HttpMethod.Post.Method || Connection.Request.HttpMethod == HttpMethod.Put.Method)
            {
              var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
              JsonElement root = jsonDoc.RootElement;

              using (var content = new StringContent(root.ToString(), Encoding.UTF8, "application/json"))
              {
                Task<HttpResponseMessage> responseTask;
                if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
                  responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
                else if (Connection.Request.HttpMethod == HttpMethod.Put.Method)
                  responseTask = Task.Run(() => httpClient.PutAsync(MIS_URL, content));
                else throw new Exception("unknown HTTP method: " + Connection.Request.HttpMethod);

                response = responseTask.Result.Content.ReadAsStringAsync().Result;
                if (!responseTask.Result.IsSuccessStatusCode)
                  throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
              }
              byte[] byresult = Encoding.UTF8.GetBytes(response);
              Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
              Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
              Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS");
              Connection.Response.ContentLength64 = byresult.Length;
              Connection.Response.ContentType = "application/json";
              using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
            }
            else return false;

            return true;
          }
        }
      }
      else if (Addresses[2].Equals("GITSMP"))
      {
        string ServerAddress = "";

        try
        {
          // GITSMP: forwards without any authorization header; POST bodies and replies are written
          // to the trace log.
          IniFile cfg = new(TMISProcessor.Configuration_Folder + "/GITSMP.ini");
          ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
        }
        catch (Exception) { }

        using (var httpClient = new HttpClient())
        {
          string MIS_URL = ServerAddress + "/" + String.Join("/", Addresses, 3, Addresses.Length - 3) + RequestURL.Query;

          if (Connection.Request.HttpMethod == HttpMethod.Get.Method)
          {
            string response;
            response = httpClient.GetStringAsync(MIS_URL).Result;
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else if (Connection.Request.HttpMethod == HttpMethod.Post.Method)
          {
            var jsonDoc = JsonDocument.Parse(Connection.Request.InputStream);
            EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "GITSMP POST request: " + jsonDoc.RootElement.ToString());
            JsonElement root = jsonDoc.RootElement;

            string response;
            using (var content = new StringContent(root.ToString(), Encoding.UTF8, "application/json"))
            {
              Task<HttpResponseMessage> responseTask = Task.Run(() => httpClient.PostAsync(MIS_URL, content));
              response = responseTask.Result.Content.ReadAsStringAsync().Result;

              if (!responseTask.Result.IsSuccessStatusCode)
                throw new Exception("HTTP Error: " + responseTask.Result.StatusCode.ToString() + (response.Length > 0 ? ", " + response : ""));
            }
            EvroVio.TLog.Instance.WriteTrace("ItemsDataHTTPServer", "GITSMP POST response: " + response);
            byte[] byresult = Encoding.UTF8.GetBytes(response);
            Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
            Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            Connection.Response.ContentLength64 = byresult.Length;
            Connection.Response.ContentType = "application/json";
            using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
          }
          else return false;

          return true;
        }
      }

      // Unknown system names return false and are handled further by Process.
      return false;
    }

    /// <summary>
    /// Replies with the given status, the CORS headers and no body; closing the output stream ends
    /// the reply.
    /// </summary>
    private void SendSuccess(HttpStatusCode Code)
    {
      Connection.Response.StatusCode = (int)Code;
      Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
      Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
      Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
      Connection.Response.OutputStream.Close();
    }

    /// <summary>
    /// The message is put into the status description as base64 of its UTF-8 bytes, so messages
    /// with Cyrillic or other non-ASCII text fit in the status line; clients must decode it.
    /// </summary>
    private void SendError(HttpStatusCode ErrorCode, string ErrorText)
    {
      Connection.Response.StatusCode = (int)ErrorCode;
      Connection.Response.StatusDescription = Convert.ToBase64String(Encoding.UTF8.GetBytes(ErrorText));

      Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
      Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
      Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
      Connection.Response.OutputStream.Close();
    }

    /// <summary>
    /// Tells whether pPath lies inside pFolder after both are resolved to full paths with trailing
    /// separators trimmed. E.g. with folder "/d/DATA": "/d/DATA/x" is inside, "/d/DATAX/y" is not,
    /// because the separator is appended before the prefix test, and "/d/DATA/../x" resolves to
    /// "/d/x" and is not; a path equal to the folder returns flAllowSame. The comparison is
    /// ordinal, so letter case counts.
    /// </summary>
    private static bool IsPathInside(string pPath, string pFolder, bool flAllowSame)
    {
      string full = Path.GetFullPath(pPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string root = Path.GetFullPath(pFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      if (full.Equals(root, StringComparison.Ordinal)) return flAllowSame;
      return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private void Measurement_SaveFileStream(Stream S, string DeviceID, string DeviceFolder, out string Measurement)
    {
      ZipInputStream src = new(S);
      try
      {
        Measurement = "";
        string DestFolder = "";
        bool flLocked = false;

        ZipEntry entry;
        while ((entry = src.GetNextEntry()) != null)
        {
          DateTime modifyDateTime;
          try
          {
            modifyDateTime = TMSDosTimeConverter.ToDateTime(entry.DosTime);
          }
          catch (Exception)
          {
            modifyDateTime = DateTime.Now;
          }
          Measurement = Path.GetDirectoryName(TElviTro.FileSystem_Path_Normalize(entry.Name));
          string FileName = Path.GetFileName(TElviTro.FileSystem_Path_Normalize(entry.Name));
          if ((FileName != string.Empty) && (FileName != ""))
          {
            if (!flLocked)
            {
              DestFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + Measurement;
              if (Directory.Exists(DestFolder)) Directory.Delete(DestFolder, true);
              Directory.CreateDirectory(DestFolder);

              flLocked = true;
            }
            string DestFileName = DestFolder + "/" + FileName;
            var dst = File.Create(DestFileName);
            try
            {
              int size = 2048;
              byte[] buffer = new byte[size];
              while (true)
              {
                size = src.Read(buffer, 0, buffer.Length);
                if (size > 0) dst.Write(buffer, 0, size);
                else break;
              }
            }
            finally { dst.Close(); }
            File.SetLastWriteTime(DestFileName, modifyDateTime);
          }
        }
      }
      finally { src.Close(); }
    }

    private void DoOnMeasurementIsStored(int MeasurementID)
    {
    }

    /// <summary>
    /// Dispatcher callback run when a measurement is handed to an expert; it opens a billing order
    /// for this device and measurement using fields set earlier by CGM/Process and
    /// ProcessMeasurement.
    /// </summary>
    private void DoOnExpertIsDispatched(TExpertItem Expert, TMeasurementExpertStatus ExpertStatus)
    {
      TExpertItem D = Expert;
      // Redispatcher experts only pass measurements on, so no order is created for them.
      if (D.ExpertRole == TMeasurementExpertRole.Redispatcher)
        return;

      string ExpertName = D.ExpertName;
      string ExpertSiteName = "";
      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
      {
        // Fills Order; without a database connection nothing is recorded and Order keeps its
        // OrderID.
        Server.ExpertsServer.DatabaseAdapter.StartMeasurementOrder(Order, DeviceItem.DeviceID, MeasurementType, MeasurementID, Expert.ExpertID);
        // A zero OrderID after creation throws from inside the dispatcher call.
        if (Order.OrderID == 0)
          throw new Exception("error of creating order of device - " + DeviceItem.DeviceID);
      }
    }

    private void DoOnMeasurementIsArrived(TExpertItem Expert)
    {
    }

    /// <summary>
    /// Dispatcher callback run when an expert starts on the measurement; it marks the order created
    /// in DoOnExpertIsDispatched as completed.
    /// </summary>
    private void DoOnExpertIsProcessing(TExpertItem Expert)
    {
      string ExpertName = Expert.ExpertName;
      if (Server.ExpertsServer.DatabaseAdapter.IsConnected() && !(Expert.ExpertRole == TMeasurementExpertRole.Redispatcher))
      {
        // Needs the order from DoOnExpertIsDispatched; if none was set, the callback throws.
        if (Order.OrderID != 0)
        {
          Server.ExpertsServer.DatabaseAdapter.SetOrderStatus(Order.OrderID, TMeasurementOrderStatus.Completed, MeasurementType, MeasurementID);
        }
        else throw new Exception("order is not set for device - " + DeviceItem.DeviceID);
        // Looks up the expert's site name into a local copy of the name.
        Server.ExpertsServer.DatabaseAdapter.GetExpertSiteName(Expert.ExpertID, ref ExpertName);
      }
    }

    /// <summary>
    /// Processes a stored measurement and, unless told otherwise, sends it to experts: it checks
    /// the patient, runs the devices server's processing, calls the plugin, replies with the result
    /// file, derives the priority, checks the account and calls the dispatcher. A measurement ID of
    /// 0 from processing stops it before anything else is sent.
    /// </summary>
    private void ProcessMeasurement(TDeviceItem MeasurementDevice, string MeasurementFolder, TMeasurementType MeasurementType,
      string ExpertID, TMeasurementProcessPriority pProcessPriority, TDispatchExpertPolicy DispatchExpertPolicy, int DispatchExpertTimeout,
      bool flIgnoreExpertProcessed, ref bool flCancel)
    {
      // Kept separate from the parameter because it may be replaced by the priority derived from
      // the diagnosis.
      TMeasurementProcessPriority Cito = pProcessPriority;
      try
      {
        int ObjectID;
        bool flExpertProcessed = false;
        // Reads the measurement's description from its folder; disposed in the finally below.
        TObjectMeasurement ObjectMeasurementInfo = new(MeasurementFolder);
        try
        {
          string sObjectID = ObjectMeasurementInfo.Object_ID;
          try
          {
            // A non-numeric object ID becomes 0, which is what the dispatcher then receives.
            ObjectID = Convert.ToInt32(sObjectID);
          }
          catch (Exception)
          {
            ObjectID = 0;
          }

          string OFolder = TElviTro.ObjectsFolder + "/" + sObjectID;
          // The object folder lock keeps other readers and writers of that patient folder waiting
          // while it is refreshed and read.
          TNamedLock Lock = TNamedLock.Lock(OFolder);
          try
          {
            // Refreshes the patient folder on disk; a patient still missing afterwards throws,
            // which ends the request in 500.
            Server.DevicesServer.ESNServer.UpdatePatientFolder(OFolder, true, false, ref flCancel);
            if (!TMeasurementObject.IsInstanceExists(OFolder))
              throw new Exception("пациент для данной ЭКГ не найден.");
            // Copies the patient's data from the objects folder into the measurement description.
            ObjectMeasurementInfo.SupplySelfWithObjectDATA(TElviTro.ObjectsFolder);
          }
          finally { Lock.Unlock(); }
          // An old result file is removed so the one fetched after processing comes from this run.
          if (Utils.File.Exists(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName))
            File.Delete(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName);

          flExpertProcessed = false;
          // Stores the ID in the field so the dispatcher callbacks use it; 0 means processing
          // reported an error and has already replied with 500.
          MeasurementID = EvroVio_ProcessMeasurement(MeasurementFolder, out flExpertProcessed);

          // The type and ID are set on the description before it is passed to the plugin.
          ObjectMeasurementInfo.Type = MeasurementType;
          ObjectMeasurementInfo.ID = MeasurementID.ToString();
          TPlugin Plugin = TPlugin.Instance;
          // Plugin errors are logged and do not stop processing.
          if (Plugin != null)
          {
            try
            {
              Plugin.DoOnMeasurement(ObjectMeasurementInfo);
              Plugin.DoOnMeasurementResult(ObjectMeasurementInfo);
            }
            catch (Exception E)
            {
              TLog.Instance.WriteError("Plugin.DoOnMeasurement()", "[" + MeasurementDevice.DeviceID + "] Plugin '" + Plugin.GetTypeID() + "' error: " + E.Message, E);
            }
          }

          // With bit 0 of Options set the measurement goes to experts even if processing marked it
          // as expert-processed.
          if (flIgnoreExpertProcessed) flExpertProcessed = false;
          if (MeasurementID == 0)
          {
            return;
          }
        }
        finally
        {
          ObjectMeasurementInfo.Dispose();
        }

        // Replies with the result file; a missing file throws, which reaches Process as a 500
        // attempt.
        SendMeasurementProcessResultFile(MeasurementFolder);
        // The expert ID "COMPUTER" means the computed result is enough and nothing is dispatched.
        if ((ExpertID != null) && ExpertID.Equals("COMPUTER"))
        {
          return;
        }
        if (!flExpertProcessed)
        {
          if (MeasurementType == TMeasurementType.Standard)
          {
            // Only a standard measurement with an Unknown priority gets a priority derived from
            // the diagnosis.
            if (Cito == TMeasurementProcessPriority.Unknown)
            {
              // Определить категорию СИТО из диагноза КЭС (Cito)
              string Description;
              // Reads the measurement's description as XML and takes its Cito element.
              Server.DevicesServer.ESNServer.GetMeasurementInfo(MeasurementID, 1, out Description, ref flCancel);

              XmlDocument xmlDoc = new();
              xmlDoc.LoadXml(Description);
              XmlNode Root = xmlDoc.DocumentElement;
              int CITO = Convert.ToInt32(Root.SelectSingleNode("Cito").InnerText);
              // Maps Cito to a priority: 0 and 1 to Normal, 2 to Minor, 3 to Major, 4, 5 and any
              // other value to Critical; e.g. a Cito of 7 becomes Critical.
              switch (CITO)
              {
                case 0:
                case 1:
                  Cito = TMeasurementProcessPriority.Normal;
                  break;
                case 2:
                  Cito = TMeasurementProcessPriority.Minor;
                  break;
                case 3:
                  Cito = TMeasurementProcessPriority.Major;
                  break;
                case 4:
                case 5:
                  Cito = TMeasurementProcessPriority.Critical;
                  break;
                default:
                  Cito = TMeasurementProcessPriority.Critical;
                  break;
              }
            }
          }

          if (Server.ExpertsServer.DatabaseAdapter.IsConnected() &&
            Server.ExpertsServer.DatabaseAdapter.Configuration.flCheckAccount)
          {
            // Bit 0 of the device's billing flags skips the account check, e.g. flags 1 skip it
            // and flags 2 do not.
            int SiteUserBillingFlags = Server.ExpertsServer.DatabaseAdapter.GetSiteUserBillingFlags(MeasurementDevice.DeviceID);
            bool SkipBilling = (SiteUserBillingFlags & 1) > 0;
            if (!SkipBilling)
            {
              // The threshold is -200, or -1000 for a priority that counts as CITO; an account
              // below it is refused with 403.
              decimal sum = -200.0M;
              if (TMeasurementProcessPriorityClass.IsCITOPriority(Cito)) sum = -1000.0M;
              decimal curacc = Server.ExpertsServer.DatabaseAdapter.GetUserAccount(Server.ExpertsServer.DatabaseAdapter.GetUIDByGUID(MeasurementDevice.DeviceID));
              // E.g. an account of -300 fails the normal -200 threshold but passes the CITO -1000
              // one.
              if (curacc < sum)
              {
                SendError(HttpStatusCode.Forbidden, "На счёте недостаточно средств");
                return;
              }
            }
          }

          TMeasurementProcessResult ProcessResult;
          // Without an expert ID the dispatcher chooses experts by the policy; with one, the
          // measurement goes to that expert. Both calls get the three callbacks of this session.
          if ((ExpertID == null) || (ExpertID == ""))
            ProcessResult = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurement(MeasurementDevice, ObjectID, MeasurementID,
              MeasurementType, Order, TMeasurementProcessType.Diagnose, DispatchExpertPolicy, DispatchExpertTimeout, Cito, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);
          else
            ProcessResult = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurementWithSpecifiedExpert(MeasurementDevice, ObjectID, MeasurementID,
              MeasurementType, Order, TMeasurementProcessType.Diagnose, ExpertID, DispatchExpertTimeout, Cito, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);

          // если успешно обработано, то вывести результаты обработки
          if (MeasurementType == TMeasurementType.Standard)
          {
            // After a successful expert result the folder is processed again; the ID from this
            // second run is discarded.
            if (ProcessResult.Code == TMeasurementProcessResultCode.Succeeded)
              EvroVio_ProcessMeasurement(MeasurementFolder, out flExpertProcessed);

            // Only standard measurements get this closing 200 from here.
            SendSuccess(HttpStatusCode.OK);
          }
        }
      }
      catch (CancelException)
      {
        // A cancellation is passed on unchanged to the caller, which ignores it.
        throw;
      }
    }

    /// <summary>
    /// Runs the devices server on the measurement folder and returns the measurement ID it reports,
    /// or 0 when processing left a Text.err file.
    /// </summary>
    private int EvroVio_ProcessMeasurement(string MeasurementFolder, out bool flExpertProcessed)
    {
      int result = Server.DevicesServer.ESNServer.ProcessMeasurementFolder(MeasurementFolder, out flExpertProcessed, ref flCancel);
      byte[] Err;

      // A Text.err file signals an error: it is deleted, its UTF-8 text is sent as a 500 message,
      // and 0 is returned.
      if (FetchMeasurementFile(MeasurementFolder + "/Text.err", out Err))
      {
        File.Delete(MeasurementFolder + "/Text.err");
        SendError(HttpStatusCode.InternalServerError, Encoding.UTF8.GetString(Err, 0, Err.Length));

        return 0;
      }
      else
      {
        return result;
      }
    }

    /// <summary>
    /// Sends the processed result file as the reply when the Accept header was "1"; an unknown
    /// version gets 400, and a missing file throws.
    /// </summary>
    private void SendMeasurementProcessResultFile(string MeasurementFolder)
    {
      byte[] byresult;

      // The result file sits in the measurement folder under the default processed-result name.
      if (FetchMeasurementFile(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName, out byresult))
      {
        Connection.Response.Headers.Add("Access-Control-Allow-Origin", "*");
        Connection.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Origin, X-Requested-With, Content-Type, Accept, Type, ResponseType");
        Connection.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");

        if (Version.Equals("1"))  // ECGPlusClient version (not the protocol version)
        {
          Connection.Response.ContentLength64 = byresult.Length;
          Connection.Response.ContentType = "application/xml";
          using (var st = Connection.Response.OutputStream) st.Write(byresult, 0, byresult.Length);
        }
        else if (Version.Equals("2"))
        {
        }
        else
        {
          SendError(HttpStatusCode.BadRequest, "unknown request version");
        }
      }
      else throw new Exception("нет результатов анализа ЭКГ");
    }

    /// <summary>
    /// Reads a whole file into memory; any failure, including a missing file, gives false and a
    /// null array.
    /// </summary>
    private bool FetchMeasurementFile(string FileName, out byte[] FileArray)
    {
      FileArray = null;
      try
      {
        FileStream src = new(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        try
        {
          // The array is sized from the stream length and filled by a single Read.
          FileArray = new byte[src.Length];
          src.Read(FileArray, 0, FileArray.Length);
        }
        finally { src.Close(); }

        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Builds ROOT/Timestamp plus Items/I0, I1, … with each device's ID, state, name, domains,
    /// phone number and description, in list order.
    /// </summary>
    private string Devices_List(string ClientID)
    {
      List<TDeviceItem> items = Server.DevicesServer.Devices.Devices.List();

      XmlDocument xmlresponse = new();
      xmlresponse.PreserveWhitespace = true;
      xmlresponse.AppendChild(xmlresponse.CreateNode(XmlNodeType.XmlDeclaration, "1.0", "UTF-8"));
      XmlNode root = xmlresponse.CreateElement("", "ROOT", "");
      XmlNode timestamp = xmlresponse.CreateElement("Timestamp");
      // The time stamp is written as an OLE Automation date with the dot decimal separator set by
      // the culture in Process.
      timestamp.InnerText = DateTime.Now.ToOADate().ToString();
      root.AppendChild(timestamp);
      XmlNode itemsList = xmlresponse.CreateElement("Items");
      for (var i = 0; i < items.Count; i++)
      {
        XmlNode item = xmlresponse.CreateElement("I" + Convert.ToString(i));
        XmlNode element = xmlresponse.CreateElement("ID");
        element.InnerText = items[i].DeviceID;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("State");
        element.InnerText = Convert.ToString(items[i].DeviceState);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Name");
        element.InnerText = items[i].DeviceName;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Domains");
        element.InnerText = items[i].DeviceZone;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("PhoneNumber");
        element.InnerText = items[i].DevicePhoneNumber;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("TextDescription");
        element.InnerText = items[i].DeviceTextDescription;
        item.AppendChild(element);
        itemsList.AppendChild(item);
      }
      root.AppendChild(itemsList);
      xmlresponse.AppendChild(root);

      return xmlresponse.OuterXml;
    }

    /// <summary>
    /// Builds the expert status XML: each expert whose domains mutually match the caller's, with
    /// its fields, counters and the processes queued for it, and the sender and patient of each
    /// queued process.
    /// </summary>
    private string Experts_Status_List(string ClientID)
    {
      // The caller's domains, taken from the provider, are the filter for experts.
      ExpertsServer.TDomains cds = new ExpertsServer.TDomains(Server.Provider.GetItemDomains(ClientID));

      List<TDispatchExpertItem> items = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

      // One slot per expert; slots skipped by the domain filter keep a null ExpertID and are left
      // out when the XML is written.
      TClientSession.TExpertStatusItem2[] Experts = new TClientSession.TExpertStatusItem2[items.Count];
      for (int i = 0; i < items.Count; i++)
      {
        List<TExpertMeasurementProcess> ProcessItems;
        // Locking the expert object keeps its fields and queue consistent while they are copied.
        lock (items[i])
        {
          if (!items[i].ExpertDomains_CheckMutualAccess(cds)) continue;

          Experts[i].ExpertID = items[i].ExpertID;
          Experts[i].ExpertState = items[i].ExpertState;
          Experts[i].ExpertName = items[i].ExpertName;
          Experts[i].ExpertZone = items[i].ExpertZone;
          Experts[i].ExpertRole = items[i].ExpertRole;
          Experts[i].ExpertPhoneNumber = items[i].ExpertPhoneNumber();
          Experts[i].ExpertTextDescription = items[i].ExpertTextDescription;
          Experts[i].ExpertAddress = "";
          Experts[i].ExpertExtra = "";
          if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
          {
            try
            {
              // With a database connected, the name is replaced by first, second and last name
              // from the site user record, and Extra is filled; a lookup error puts "?, " and the
              // message in the name.
              Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(Experts[i].ExpertID, out _, out string ExpFirstName, out string ExpSecondName, out string ExpLastName, out Experts[i].ExpertExtra);
              Experts[i].ExpertName = ExpFirstName + " " + ExpSecondName + " " + ExpLastName;
            }
            catch (Exception E)
            {
              Experts[i].ExpertName = "?, " + E.Message;
            }
          }

          // A clone of the queue is taken inside the lock so the slower work below runs without
          // holding it.
          ProcessItems = items[i].ProcessQueue.Clone();

          Experts[i].Status = items[i].Status;
          Experts[i].WorkMode = (int)items[i].WorkMode;
          Experts[i].OnlineStatusTimestamp = items[i].OnlineStatusTimestamp;
          Experts[i].OfflineStatusTimestamp = items[i].OfflineStatusTimestamp;
          Experts[i].ProcessQueueItemsToStart = items[i].ProcessQueue_NotStartedCount();
          Experts[i].ProcessedCount = items[i].ProcessedCount;
        }

        // Adds processes dispatched to this expert that the devices server keeps, after the lock
        // is released.
        ProcessItems.AddRange(EvroVio.TMeasurementState.Dispatched_Queue(Server.DevicesServer.ESNServer, items[i].ExpertID, ref flCancel));
        Experts[i].ProcessQueue = ProcessItems.Count;

        Experts[i].QueueItems = new TClientSession.TExpertQueueItem1[ProcessItems.Count];
        for (int j = 0; j < Experts[i].QueueItems.Length; j++)
        {
          TClientSession.TExpertQueueItem1 QueueItem = new();
          QueueItem.ID = ProcessItems[j].ID;
          QueueItem.TimeStamp = ProcessItems[j].TimeStamp.ToOADate();

          QueueItem.SenderID = ProcessItems[j].SenderID;
          // Sender name and zone from the process are kept when present, then replaced by the
          // provider's data when the sender ID is known, and by the database name when connected.
          if (ProcessItems[j].SenderName != null) QueueItem.SenderName = ProcessItems[j].SenderName;
          if (ProcessItems[j].SenderZone != null) QueueItem.SenderZone = ProcessItems[j].SenderZone;
          if (QueueItem.SenderID != null)
          {
            Server.Provider.Item_GetInfo(QueueItem.SenderID, out QueueItem.SenderName, out QueueItem.SenderZone, out _, out QueueItem.SenderPhoneNumber);
            QueueItem.SenderExtra = "";
            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
              try
              {
                Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(QueueItem.SenderID, out _, out string SendFirstName, out string SendSecondName, out string SendLastName, out QueueItem.SenderExtra);
                QueueItem.SenderName = SendFirstName + " " + SendSecondName + " " + SendLastName;
              }
              catch (Exception) { QueueItem.SenderName = "?"; }
            }
            else { QueueItem.SenderExtra = ""; }
          }

          QueueItem.ObjectID = ProcessItems[j].ObjectID;
          // The patient name is looked up by measurement ID for each queue entry, as last name,
          // name and surname separated by spaces.
          Server.DevicesServer.ESNServer.GetPatientInfo(ProcessItems[j].MeasurementID, out string P_lastName, out string P_name, out string P_surName, ref flCancel);
          QueueItem.ObjectName = P_lastName + " " + P_name + " " + P_surName;
          QueueItem.MeasurementType = (int)ProcessItems[j].MeasurementType;
          QueueItem.MeasurementID = ProcessItems[j].MeasurementID;

          QueueItem.ProcessType = (int)ProcessItems[j].ProcessType;
          QueueItem.Priority = (int)ProcessItems[j].Priority;
          QueueItem.flStarted = ProcessItems[j].flStarted;
          QueueItem.flProcessing = ProcessItems[j].flProcessing;
          QueueItem.flFinished = ProcessItems[j].flFinished;
          QueueItem.flCancelled = ProcessItems[j].flCancelled;
          QueueItem.ProcessResultCode = (int)ProcessItems[j].ProcessResult.Code;

          Experts[i].QueueItems[j] = QueueItem;
        }
      }

      XmlDocument xmlresponse = new();
      xmlresponse.PreserveWhitespace = true;
      xmlresponse.AppendChild(xmlresponse.CreateNode(XmlNodeType.XmlDeclaration, "1.0", "UTF-8"));
      XmlNode root = xmlresponse.CreateElement("", "ROOT", "");
      XmlNode timestamp = xmlresponse.CreateElement("Timestamp");
      timestamp.InnerText = DateTime.Now.ToOADate().ToString();
      root.AppendChild(timestamp);
      XmlNode itemsList = xmlresponse.CreateElement("Items");
      for (var i = 0; i < Experts.Length; i++)
      {
        // Skips slots left empty by the domain filter; element names keep the slot index, so they
        // can have gaps such as I0, I2.
        if ((Experts[i].ExpertID == null) || (Experts[i].ExpertID.Length == 0))
          continue;

        XmlNode item = xmlresponse.CreateElement("I" + Convert.ToString(i));
        XmlNode element = xmlresponse.CreateElement("ID");
        element.InnerText = Experts[i].ExpertID;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("State");
        element.InnerText = Convert.ToString(Experts[i].ExpertState);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Name");
        element.InnerText = Experts[i].ExpertName;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Domains");
        element.InnerText = Experts[i].ExpertZone;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("PhoneNumber");
        element.InnerText = Experts[i].ExpertPhoneNumber;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("TextDescription");
        element.InnerText = Experts[i].ExpertTextDescription;
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Role");
        element.InnerText = Convert.ToString((int)Experts[i].ExpertRole);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Status");
        element.InnerText = Convert.ToString((int)Experts[i].Status);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("WorkMode");
        element.InnerText = Convert.ToString(Experts[i].WorkMode);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("OnlineStatusTimestamp");
        element.InnerText = Convert.ToString(Experts[i].OnlineStatusTimestamp);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("OfflineStatusTimestamp");
        element.InnerText = Convert.ToString(Experts[i].OfflineStatusTimestamp);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("ProcessQueue");
        element.InnerText = Convert.ToString(Experts[i].ProcessQueue);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("ProcessQueueItemsToStart");
        element.InnerText = Convert.ToString(Experts[i].ProcessQueueItemsToStart);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("ProcessedCount");
        element.InnerText = Convert.ToString(Experts[i].ProcessedCount);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("Extra");
        element.InnerText = Experts[i].ExpertExtra;
        item.AppendChild(element);

        XmlNode queue = xmlresponse.CreateElement("Queue");
        for (int j = 0; j < Experts[i].QueueItems.Length; j++)
        {
          // Queue entries are named J0, J1, … in queue order.
          XmlNode qitem = xmlresponse.CreateElement("J" + Convert.ToString(j));
          TClientSession.TExpertQueueItem1 queueitem = Experts[i].QueueItems[j];

          element = xmlresponse.CreateElement("ID");
          element.InnerText = Convert.ToString(queueitem.ID);
          qitem.AppendChild(element);
          element = xmlresponse.CreateElement("TimeStamp");
          element.InnerText = Convert.ToString(queueitem.TimeStamp);
          qitem.AppendChild(element);
          XmlNode sender = xmlresponse.CreateElement("Sender");
          // Sender fields that are null are left out rather than written empty.
          if (queueitem.SenderID != null)
          {
            element = xmlresponse.CreateElement("ID");
            element.InnerText = queueitem.SenderID;
            sender.AppendChild(element);
          }
          if (queueitem.SenderName != null)
          {
            element = xmlresponse.CreateElement("Name");
            element.InnerText = queueitem.SenderName;
            sender.AppendChild(element);
          }
          if (queueitem.SenderZone != null)
          {
            element = xmlresponse.CreateElement("Zone");
            element.InnerText = queueitem.SenderZone;
            sender.AppendChild(element);
          }
          if (queueitem.SenderPhoneNumber != null)
          {
            element = xmlresponse.CreateElement("PhoneNumber");
            element.InnerText = queueitem.SenderPhoneNumber;
            sender.AppendChild(element);
          }
          if (queueitem.SenderExtra != null)
          {
            element = xmlresponse.CreateElement("Extra");
            element.InnerText = queueitem.SenderExtra;
            sender.AppendChild(element);
          }
          qitem.AppendChild(sender);
          XmlNode qobj = xmlresponse.CreateElement("Object");
          element = xmlresponse.CreateElement("ID");
          element.InnerText = Convert.ToString(queueitem.ObjectID);
          qobj.AppendChild(element);
          element = xmlresponse.CreateElement("Name");
          element.InnerText = queueitem.ObjectName;
          qobj.AppendChild(element);
          qitem.AppendChild(qobj);
          XmlNode measurement = xmlresponse.CreateElement("Measurement");
          element = xmlresponse.CreateElement("Type");
          element.InnerText = Convert.ToString(queueitem.MeasurementType);
          measurement.AppendChild(element);
          element = xmlresponse.CreateElement("ID");
          element.InnerText = Convert.ToString(queueitem.MeasurementID);
          measurement.AppendChild(element);
          qitem.AppendChild(measurement);
          XmlNode process = xmlresponse.CreateElement("Process");
          element = xmlresponse.CreateElement("Type");
          element.InnerText = Convert.ToString(queueitem.ProcessType);
          process.AppendChild(element);
          element = xmlresponse.CreateElement("Priority");
          element.InnerText = Convert.ToString(queueitem.Priority);
          process.AppendChild(element);
          element = xmlresponse.CreateElement("Started");
          element.InnerText = queueitem.flStarted ? "1" : "0";
          process.AppendChild(element);
          element = xmlresponse.CreateElement("Processing");
          element.InnerText = queueitem.flProcessing ? "1" : "0";
          process.AppendChild(element);
          element = xmlresponse.CreateElement("Finished");
          element.InnerText = queueitem.flFinished ? "1" : "0";
          process.AppendChild(element);
          element = xmlresponse.CreateElement("Cancelled");
          element.InnerText = queueitem.flCancelled ? "1" : "0";
          process.AppendChild(element);
          XmlNode processresult = xmlresponse.CreateElement("Result");
          element = xmlresponse.CreateElement("Code");
          element.InnerText = Convert.ToString(queueitem.ProcessResultCode);
          processresult.AppendChild(element);
          process.AppendChild(processresult);
          qitem.AppendChild(process);
          queue.AppendChild(qitem);
        }
        item.AppendChild(queue);

        itemsList.AppendChild(item);
      }
      root.AppendChild(itemsList);
      xmlresponse.AppendChild(root);

      return xmlresponse.OuterXml;
    }

    /// <summary>
    /// Builds XML of measurements waiting for dispatch: those held by the dispatcher followed by
    /// those from the devices server, each with sender, patient, measurement and process fields.
    /// </summary>
    private string Dispatcher_Dispatching_Status_List(string ClientID)
    {
      ArrayList dispatchings = Server.ExpertsServer.ExpertsDispatcher.ExpertDispatching.Items_Get();
      // Entries from both sources are treated as TExpertDispatchingItem by the cast below; any
      // other type would throw.
      dispatchings.AddRange(EvroVio.TMeasurementState.Dospatching_Queue(Server.DevicesServer.ESNServer, ref flCancel));

      XmlDocument xmlresponse = new();
      xmlresponse.PreserveWhitespace = true;
      xmlresponse.AppendChild(xmlresponse.CreateNode(XmlNodeType.XmlDeclaration, "1.0", "UTF-8"));
      XmlNode root = xmlresponse.CreateElement("", "ROOT", "");
      XmlNode timestamp = xmlresponse.CreateElement("Timestamp");
      timestamp.InnerText = DateTime.Now.ToOADate().ToString();
      root.AppendChild(timestamp);
      XmlNode itemsList = xmlresponse.CreateElement("Items");
      int k = 0;
      foreach (object o in dispatchings)
      {
        // Elements are named I0, I1, … in list order.
        XmlNode item = xmlresponse.CreateElement("I" + Convert.ToString(k));
        TExpertDispatchingItem d = (TExpertDispatchingItem)o;

        string D_name = null;
        string D_zone = null;
        string D_textdescription = null;
        string D_phonenumber = null;
        string D_extra = null;

        // A known device gets its info from the provider and, when connected, its name and extra
        // data from the database; otherwise the name and zone stored with the dispatching are
        // used.
        if (d.MeasurementDevice != null)
        {
          Server.Provider.Item_GetInfo(d.MeasurementDevice.DeviceID, out D_name, out D_zone, out D_textdescription, out D_phonenumber);
          if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
          {
            try
            {
              Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(d.MeasurementDevice.DeviceID, out _, out string FirstName, out string SecondName, out string LastName, out D_extra);
              D_name = FirstName + " " + SecondName + " " + LastName;
            }
            catch (Exception) { D_name = "?"; }
          }
          else
          {
            // Without a database, Extra is a small XML document in code page 1251 with the
            // device's phone number and text description and empty contact fields.
            using (MemoryStream ms = new())
            {
              XmlTextWriter writer = new(ms, Encoding.GetEncoding(1251));
              try
              {
                writer.WriteStartDocument();
                writer.WriteStartElement("ROOT");
                writer.WriteStartElement("Version");
                writer.WriteString("1");
                writer.WriteEndElement();
                writer.WriteStartElement("ConnectionInfo");
                writer.WriteStartElement("Address");
                writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteStartElement("Phone");
                writer.WriteString(D_phonenumber);
                writer.WriteEndElement();
                writer.WriteStartElement("HomePhone");
                writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteStartElement("CellularPhone");
                writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteStartElement("Skype");
                writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteStartElement("City");
                writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("TextDescription");
                if (!D_textdescription.Equals(""))
                  writer.WriteString(D_textdescription);
                else
                  writer.WriteString("");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                byte[] streamarray = ms.ToArray();
                D_extra = Encoding.GetEncoding(1251).GetString(streamarray, 0, streamarray.Length);
              }
              finally { writer.Close(); }
            }
          }
        }
        else
        {
          D_name = d.MeasurementDeviceName;
          D_zone = d.MeasurementDeviceZone;
        }
        // The patient name is looked up by measurement ID.
        Server.DevicesServer.ESNServer.GetPatientInfo(d.MeasurementID, out string P_lastName, out string P_name, out string P_surName, ref flCancel);
        string ObjectName = P_lastName + " " + P_name + " " + P_surName;
        XmlNode element = xmlresponse.CreateElement("TimeStamp");
        element.InnerText = Convert.ToString(d.TimeStamp.ToOADate());
        item.AppendChild(element);
        element = xmlresponse.CreateElement("DispatchExpertPolicy");
        element.InnerText = Convert.ToString((int)d.DispatchExpertPolicy);
        item.AppendChild(element);
        element = xmlresponse.CreateElement("DispatchOption");
        element.InnerText = Convert.ToString((int)d.DispatchOption);
        item.AppendChild(element);
        XmlNode sender = xmlresponse.CreateElement("Sender");
        if (d.MeasurementDevice != null)
        {
          element = xmlresponse.CreateElement("ID");
          element.InnerText = d.MeasurementDevice.DeviceID;
          sender.AppendChild(element);
        }
        // Null sender fields are left out rather than written empty.
        if (D_name != null)
        {
          element = xmlresponse.CreateElement("Name");
          element.InnerText = D_name;
          sender.AppendChild(element);
        }
        if (D_zone != null)
        {
          element = xmlresponse.CreateElement("Zone");
          element.InnerText = D_zone;
          sender.AppendChild(element);
        }
        if (D_phonenumber != null)
        {
          element = xmlresponse.CreateElement("PhoneNumber");
          element.InnerText = D_phonenumber;
          sender.AppendChild(element);
        }
        if (D_extra != null)
        {
          element = xmlresponse.CreateElement("Extra");
          element.InnerText = D_extra;
          sender.AppendChild(element);
        }
        item.AppendChild(sender);
        XmlNode obj = xmlresponse.CreateElement("Object");
        element = xmlresponse.CreateElement("ID");
        element.InnerText = Convert.ToString(d.ObjectID);
        obj.AppendChild(element);
        element = xmlresponse.CreateElement("Name");
        element.InnerText = ObjectName;
        obj.AppendChild(element);
        item.AppendChild(obj);
        XmlNode measurement = xmlresponse.CreateElement("Measurement");
        element = xmlresponse.CreateElement("Type");
        element.InnerText = Convert.ToString((int)d.MeasurementType);
        measurement.AppendChild(element);
        element = xmlresponse.CreateElement("ID");
        element.InnerText = Convert.ToString(d.MeasurementID);
        measurement.AppendChild(element);
        item.AppendChild(measurement);
        XmlNode process = xmlresponse.CreateElement("Process");
        element = xmlresponse.CreateElement("Type");
        element.InnerText = Convert.ToString(d.ProcessType);
        process.AppendChild(element);
        element = xmlresponse.CreateElement("Priority");
        element.InnerText = Convert.ToString((int)d.Priority);
        process.AppendChild(element);
        item.AppendChild(process);

        itemsList.AppendChild(item);
        k++;
      }
      root.AppendChild(itemsList);
      xmlresponse.AppendChild(root);

      return xmlresponse.OuterXml;
    }

    /// <summary>
    /// Asks the devices server to convert a patient ID for protocol version 2 or 3; the request
    /// looks like
    /// &lt;ROOT&gt;&lt;Version&gt;2&lt;/Version&gt;&lt;Type&gt;Patient.ID.Convert&lt;/Type&gt;&lt;ID&gt;…&lt;/ID&gt;&lt;/ROOT&gt;,
    /// and the numeric ID element of the reply is returned.
    /// </summary>
    private int Patient_ID_Convert(int Version, string ID)
    {
      // преобразование ID пациента при необходимости
      XmlDocument xmlQuery = new();
      xmlQuery.PreserveWhitespace = true;
      xmlQuery.AppendChild(xmlQuery.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
      XmlNode root = xmlQuery.CreateElement("", "ROOT", "");

      XmlNode VersionNode = xmlQuery.CreateElement("Version");
      VersionNode.InnerText = Convert.ToString(Version);
      root.AppendChild(VersionNode);
      XmlNode instruction = xmlQuery.CreateElement("Type");
      instruction.InnerText = "Patient.ID.Convert";
      root.AppendChild(instruction);
      XmlNode objn = xmlQuery.CreateElement("ID");
      objn.InnerText = ID;
      root.AppendChild(objn);

      xmlQuery.AppendChild(root);
      XmlDocument xml = new();
      xml.LoadXml(Server.DevicesServer.ESNServer.ProcessRequest(xmlQuery.OuterXml, ref flCancel));
      root = xml.DocumentElement;

      // A reply without an ID element, or with a non-numeric one, throws and ends the request in
      // 500.
      return int.Parse(root.SelectSingleNode("ID").InnerText);
    }

    /// <summary>
    /// Asks the devices server to turn a measurement GUID into a numeric ID with a version 1
    /// Measurement.ID.Convert request; the public GUID route treats a result of 0 as unknown.
    /// </summary>
    private int Measurement_ID_Convert(string GUID)
    {
      // преобразование ID заключения при необходимости
      XmlDocument xmlQuery = new();
      xmlQuery.PreserveWhitespace = true;
      xmlQuery.AppendChild(xmlQuery.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
      XmlNode root = xmlQuery.CreateElement("", "ROOT", "");

      XmlNode Version = xmlQuery.CreateElement("Version");
      Version.InnerText = "1";
      root.AppendChild(Version);
      XmlNode instruction = xmlQuery.CreateElement("Type");
      instruction.InnerText = "Measurement.ID.Convert";
      root.AppendChild(instruction);
      XmlNode objn = xmlQuery.CreateElement("GUID");
      objn.InnerText = GUID;
      root.AppendChild(objn);

      xmlQuery.AppendChild(root);
      XmlDocument xml = new();
      xml.LoadXml(Server.DevicesServer.ESNServer.ProcessRequest(xmlQuery.OuterXml, ref flCancel));
      root = xml.DocumentElement;

      return int.Parse(root.SelectSingleNode("ID").InnerText);
    }

    /// <summary>
    /// Asks the devices server for a measurement with a Measurement.Get request carrying the given
    /// version and ID, and returns its XML reply unchanged.
    /// </summary>
    private string Measurement_Get(string ID, string Version)
    {
      // Получение измерения
      XmlDocument xmlQuery = new();
      xmlQuery.PreserveWhitespace = true;
      xmlQuery.AppendChild(xmlQuery.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
      XmlNode root = xmlQuery.CreateElement("", "ROOT", "");

      XmlNode VersionNode = xmlQuery.CreateElement("Version");
      VersionNode.InnerText = Version;
      root.AppendChild(VersionNode);
      XmlNode Instruction = xmlQuery.CreateElement("Type");
      Instruction.InnerText = "Measurement.Get";
      root.AppendChild(Instruction);
      XmlNode objn = xmlQuery.CreateElement("MEASUREMENTID");
      objn.InnerText = ID;
      root.AppendChild(objn);

      xmlQuery.AppendChild(root);

      return Server.DevicesServer.ESNServer.ProcessRequest(xmlQuery.OuterXml, ref flCancel);
    }
  }
}
