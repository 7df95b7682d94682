/*
 * Handles one kind of XML request, DICOM.File.Transmit. It decodes a base64 file from the request
 * into a new temporary folder and takes the DICOM destination either from the request or from
 * DICOM.ini. It sends the file with TDICOMTransceiver, then deletes the folder. The reply is a
 * ROOT document that gains a Result element holding Code -1 and the exception text only on
 * failure. A request with any other or missing Type yields null.
 */
using System;
using System.Xml;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using MeasurementObjects;

namespace EvroVio
{
    //-----------------------------------------------------------------------------
    public class TItemsDataServerRequestProcessor
    {
        /// <summary>
        /// Returns null when the root has no Type child or its text is not exactly
        /// DICOM.File.Transmit (case-sensitive Equals).
        /// </summary>
        public static XmlDocument ProcessRequest(XmlDocument Request)
        {
            XmlNode Node = Request.DocumentElement.SelectSingleNode("Type");
            if (Node != null)
            {
                string sType = Node.InnerText;

                if (sType.Equals("DICOM.File.Transmit"))
                {
                    int Error = 0;
                    string ErrorText = null;

                    try
                    {
                        //-----------------------------
                        string TempFileFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                        // A random folder name per call keeps two requests that carry files of the
                        // same name from overwriting each other.
                        Directory.CreateDirectory(TempFileFolder);
                        try
                        {
                            //-----------------------------
                            XmlNode FileNode = Request.DocumentElement.SelectSingleNode("File");
                            // GetFileName drops any directory part of the supplied name, so
                            // "a/b/x.dcm" is written as "x.dcm" directly inside the temporary
                            // folder.
                            string Name = System.IO.Path.GetFileName(FileNode.SelectSingleNode("Name").InnerText);
                            // Missing File, Name or Data nodes throw NullReferenceException, and
                            // bad base64 throws FormatException. Both are caught below and
                            // reported as Code -1.
                            string Data = FileNode.SelectSingleNode("Data").InnerText;
                            //-----------------------------
                            byte[] FileData = System.Convert.FromBase64String(Data);
                            string FileName = TempFileFolder + "/" + Name;
                            System.IO.File.WriteAllBytes(FileName, FileData);
                            //-----------------------------

                            string dicomRemoteHost;
                            int dicomRemoteHostPort;
                            // TLS is never requested on this path.
                            bool useTls = false;
                            string ClientAe;
                            string HostAe;

                            // When Host is present, Port, CAE and SAE must also be in the request.
                            // A missing one throws and is reported as an error, with no fallback
                            // to the ini file.
                            XmlNode HNode = Request.DocumentElement.SelectSingleNode("Host");
                            if (HNode != null)
                            {
                                dicomRemoteHost = HNode.InnerText;
                                dicomRemoteHostPort = System.Convert.ToInt32(Request.DocumentElement.SelectSingleNode("Port").InnerText);
                                ClientAe = Request.DocumentElement.SelectSingleNode("CAE").InnerText;
                                HostAe = Request.DocumentElement.SelectSingleNode("SAE").InnerText;
                            }
                            else
                            {
                                // Without a Host element, all four connection values come from the
                                // Request section of DICOM.ini in the configuration folder.
                                Utils.IniFile MyIni = new Utils.IniFile(ElviTro.MIS.TMISProcessor.Configuration_Folder + "/DICOM.ini");
                                dicomRemoteHost = MyIni.IniReadValue("Request", "Host");
                                dicomRemoteHostPort = System.Convert.ToInt32(MyIni.IniReadValue("Request", "Port"));
                                ClientAe = MyIni.IniReadValue("Request", "CAE");
                                HostAe = MyIni.IniReadValue("Request", "SAE"); ;
                            }
                            //-----------------------------
                            int TimeOut = System.Convert.ToInt32(Request.DocumentElement.SelectSingleNode("Timeout").InnerText);
                            //-----------------------------
                            TDICOMTransceiver trnsvr = new TDICOMTransceiver();
                            // Blocks until the remote store answers or Timeout milliseconds pass.
                            // The Timeout element is required whichever branch supplied the host.
                            trnsvr.Transmit(FileName, dicomRemoteHost, dicomRemoteHostPort, useTls, ClientAe, HostAe, TimeOut);
                            //-----------------------------
                        }
                        finally
                        {
                            // The folder and the written file are removed whether or not the
                            // transmit succeeded. An exception from the delete itself also ends in
                            // the catch below.
                            Directory.Delete(TempFileFolder, true);
                        }
                    }
                    catch (Exception E)
                    {
                        // Every failure maps to the single code -1, and only the exception message
                        // distinguishes causes.
                        Error = -1;
                        ErrorText = E.Message;
                    }

                    XmlDocument RetDoc = new XmlDocument();
                    RetDoc.PreserveWhitespace = true;
                    RetDoc.AppendChild(RetDoc.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
                    XmlNode RootNode = RetDoc.CreateElement("", "ROOT", "");

                    // On success ROOT stays empty, so the absence of Result is what signals
                    // success.
                    if (Error != 0)
                    {
                        XmlNode ResultNode = RetDoc.CreateElement("Result");
                        XmlNode CodeNode = RetDoc.CreateElement("Code");
                        CodeNode.InnerText = Convert.ToString(Error);
                        ResultNode.AppendChild(CodeNode);
                        if (ErrorText != null)
                        {
                            XmlNode MessageNode = RetDoc.CreateElement("Text");
                            MessageNode.InnerText = ErrorText;
                            ResultNode.AppendChild(MessageNode);
                        }
                        RootNode.AppendChild(ResultNode);
                    }

                    RetDoc.AppendChild(RootNode);

                    return RetDoc;
                }
            }

            return null;
        }
    }
    //-----------------------------------------------------------------------------
}
