/*
 * Holds the managers server settings read from the START section of ManagersServer.ini in a CFG
 * folder beside the application folder, and reloads them whenever the watcher reports a change
 * there. The constructor loads before starting the watcher, so a failure at startup throws to the
 * caller. A failure on a later reload is only logged and leaves whatever fields were already
 * assigned.
 */
using System;
using System.IO;

namespace ManagersServer
{
    public class TManagersServerConfiguration
    {
        private FileSystemWatcher fileSystemWatcher;
        public int ListeningPort = 5000;
        public int MaxConnections = 100;
        public int ProtocolVersion = 1;
        public string ManagerPassword = "";
        public bool ServerIsActive = false;
        public TManagersServerConfiguration()
        {
            Load();
            fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.Path = File_Folder();
            fileSystemWatcher.Filter = "*.*";
            // The filter covers every file in CFG, so writing to any of them reloads this one. A
            // single save can raise several Changed events, each reloading, and the handlers run
            // on another thread than the listener that reads these fields.
            fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            fileSystemWatcher.Changed += new FileSystemEventHandler(File_DoOnChanged);
            fileSystemWatcher.EnableRaisingEvents = true;
        }
        private string File_Folder()
        {
            // BaseDirectory ends with a separator, so GetDirectoryName returns the base folder
            // itself, and CFG is a sibling of that folder.
            string xFolder = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG";
            return xFolder;
        }
        private string File_Name()
        {
            return "ManagersServer.ini";
        }
        private string File()
        {
            return File_Folder() + "/" + File_Name();
        }
        private void File_DoOnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                Load();
            }
            catch (Exception ex)
            {
                EvroVio.TLog.Instance.WriteError("ManagersServer.File_DoOnChanged()", "error: " + ex.Message, ex);
            }
        }
        public void Load()
        {
            Utils.IniFile xIniFile = new Utils.IniFile(File());
            ListeningPort = Convert.ToInt32(xIniFile.IniReadValue("START", "ListeningPort"));
            MaxConnections = Convert.ToInt32(xIniFile.IniReadValue("START", "MaxConnections"));
            ProtocolVersion = Convert.ToInt32(xIniFile.IniReadValue("START", "ProtocolVersion"));
            ManagerPassword = xIniFile.IniReadValue("START", "ManagerPassword");
            string xValue = xIniFile.IniReadValue("START", "ServerIsActive");
            // An empty value keeps the current ServerIsActive, and only 1 means active. The
            // numeric keys above have no such guard.
            if (xValue != "") ServerIsActive = (Convert.ToInt32(xValue) == 1);
        }
        public void ServerIsActive_Save()
        {
            // Rebuilds the same path as File() and writes only this key, leaving the rest of the
            // file as it was. The write also fires the watcher, which reloads all the settings.
            Utils.IniFile xIniFile = new Utils.IniFile(
                Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/ManagersServer.ini");
            int xValue = 0;
            if (ServerIsActive) xValue = 1;
            xIniFile.IniWriteValue("START", "ServerIsActive", xValue.ToString());
        }
    }
}
