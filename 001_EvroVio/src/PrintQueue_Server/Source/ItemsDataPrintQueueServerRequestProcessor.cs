/*
 * Handles an XML request whose Type is DICOM.File.Transmit by writing the base64 file from the
 * request into a fresh temporary folder, sending it to the DICOM host named in the request, and
 * then deleting the folder. Any failure is caught and reported in the returned document. Requests
 * of any other type, or without a Type node, yield null.
 */
using System;
using System.IO;
using System.Xml;

namespace EvroVio
{
  /// <summary>
  /// Summary description for TItemsDataServerRequestProcessor.
  /// </summary>
  public class TItemsDataServerRequestProcessor
  {
    public static XmlDocument ProcessRequest(XmlDocument request)
    {
      XmlNode typeNode = request.DocumentElement.SelectSingleNode("Type");
      if (typeNode != null)
      {
        string type = typeNode.InnerText;
        if (type.Equals("DICOM.File.Transmit"))
        {
          int Result = 0;
          string Message = null;
          try
          {
            // The random folder name gives each request its own directory, so two requests with
            // the same file name get separate paths.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
              XmlNode fileNode = request.DocumentElement.SelectSingleNode("File");
              string name = fileNode.SelectSingleNode("Name").InnerText;
              string data = fileNode.SelectSingleNode("Data").InnerText;
              byte[] bytes = Convert.FromBase64String(data);

              string filename = Path.GetFullPath(Path.Combine(folder, name));
              string folderRoot = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
              // Rejects names that resolve outside the folder: with the folder C:\Tmp\abc, the
              // name ..\x.dcm gives C:\Tmp\x.dcm, which lacks the C:\Tmp\abc\ prefix.
              if (!filename.StartsWith(folderRoot, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid file name: " + name);
              File.WriteAllBytes(filename, bytes);
              string dicomRemoteHost = request.DocumentElement.SelectSingleNode("Host").InnerText;
              int dicomRemoteHostPort = Convert.ToInt32(request.DocumentElement.SelectSingleNode("Port").InnerText);
              bool useTls = false;
              string ClientAe = request.DocumentElement.SelectSingleNode("CAE").InnerText;
              string HostAe = request.DocumentElement.SelectSingleNode("SAE").InnerText;
              int Timeout = Convert.ToInt32(request.DocumentElement.SelectSingleNode("Timeout").InnerText);
              TDICOMTransceiver dicomTransceiver = new TDICOMTransceiver();
              dicomTransceiver.Transmit(filename, dicomRemoteHost, dicomRemoteHostPort, useTls, ClientAe, HostAe, Timeout);
            }
            finally
            {
              // Runs on success and on failure alike, so the written file is removed whether the
              // transmission returns or throws.
              Directory.Delete(folder, true);
            }
          }
          catch (Exception err)
          {
            // Missing nodes, bad base64 or port text, a rejected name, a timeout and a rejected
            // association all end here as code -1 with the exception message.
            Result = -1;
            Message = err.Message;
          }

          XmlDocument document = new XmlDocument();
          document.PreserveWhitespace = true;
          document.AppendChild(document.CreateNode(XmlNodeType.XmlDeclaration, "", ""));

          XmlNode rootNode = document.CreateElement("", "ROOT", "");

          // On success ROOT stays empty; on failure it holds a Result element with a Code and,
          // when there is a message, a Text.
          if (Result != 0)
          {
            XmlNode resultNode = document.CreateElement("Result"); // create <Result>
            XmlNode codeNode = document.CreateElement("Code"); // create <Code>
            codeNode.InnerText = Convert.ToString(Result);
            resultNode.AppendChild(codeNode);
            if (Message != null)
            {
              XmlNode textNode = document.CreateElement("Text"); // create <Text>
              textNode.InnerText = Message;
              resultNode.AppendChild(textNode);
            }
            rootNode.AppendChild(resultNode);
          }

          document.AppendChild(rootNode);
          return document;
        }
      }
      return null;
    }


  }
}
