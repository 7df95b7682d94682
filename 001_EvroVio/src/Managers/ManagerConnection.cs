/*
 * Serves one manager client over a socket on its own background thread. It sends the protocol
 * version and an acknowledgement, then reads integer command codes and answers each one until the
 * client sends 4 or an exception ends the session, and then it closes the socket. Commands upload
 * zipped device or expert folders, delete or edit them, list devices and experts, return one day
 * of an item's log, or return the zone tree file. Payloads travel as an integer length plus bytes
 * run through DecryptDataV1 or EncryptDataV1 with the manager password. Folder work is guarded by
 * TNamedLock locks named by folder paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Xml;

using EvroVio;
using MeasurementDevices;
using MeasurementExperts;
using SocketConnection;
using ICSharpCode.SharpZipLib.Zip;

namespace ManagersServer
{
    /// <summary>
    /// One instance exists per accepted manager socket. All work happens in DoProcess on the thread
    /// the constructor starts, and the instance owns its connection until that thread closes the
    /// socket.
    /// </summary>
    public class TManagerConnection
    {
        /// <summary>
        /// Owning server. It supplies the configuration (protocol version and manager password),
        /// the database adapter, and the devices and experts servers whose lists are refreshed and
        /// queried here.
        /// </summary>
        private TManagersServer Server;
        /// <summary>
        /// Socket wrapper passed to every TConnection read and write call. DoProcess closes its
        /// socket when the session ends.
        /// </summary>
        private TSocketConnection Connection;
        /// <summary>
        /// Worker thread running DoProcess. It is created and started in the constructor.
        /// </summary>
        private System.Threading.Thread Processing;
        // флаг, об окончании работы с подключением планировщика задач
        public bool flTerminated = false;
        

        /// <summary>
        /// Both fields are stored before the thread starts, because DoProcess reads them as soon as
        /// it runs. The constructor returns at once while the session continues in the background.
        /// </summary>
        public TManagerConnection(TManagersServer pServer, TSocketConnection pConnection)
        {
            Server = pServer;
            Connection = pConnection;
            // DoProcess is the thread's entry point, so everything the session does runs on this
            // thread.
            Processing = new System.Threading.Thread(DoProcess);
            // A background thread does not keep the process alive, so an open manager session does
            // not hold up shutdown.
            Processing.IsBackground = true;
            Processing.Start();
        }

        /// <summary>
        /// Session loop: a handshake, then one command per iteration. Each handler reads its own
        /// payloads and writes its own reply, so the client must send and read fields in exactly
        /// the order coded here. Replies used below: 1 success, -1 handler error, -2 unknown
        /// command, -4 failure while unpacking an upload, -5 item folder not found, -6 no log data
        /// for the requested day.
        /// </summary>
        private void DoProcess()
        {
            // Pins this thread's culture so that culture-sensitive formatting and parsing on it,
            // here or in called code, follow en-US rules whatever the machine's regional settings
            // are.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

            // Placed in brackets at the start of every log line this session writes.
            string ClientIP = "";
            // цикл обработки на подключенных порта
            try
            {
                // This inner try exists so that its finally closes the socket on every way out of
                // the loop, whether logout or an exception. The outer catch then only has to log.
                try
                {
                    // Runs before the handshake writes, so the socket is prepared before any
                    // descriptor goes out.
                    Connection.socket.Init();
                    // ASCII encoding used to decode item names in the delete and day-log handlers.
                    // Bytes above 127 decode as '?', so a name only matches a folder if it is
                    // plain ASCII.
                    System.Text.Encoding To1251 = System.Text.Encoding.ASCII;
                    System.Net.IPEndPoint ep = (System.Net.IPEndPoint)Connection.socket.RemoteEndPoint;

                    // отправка версии протокола
                    TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);
                    // подтверждение
                    TConnection.Connection_WriteDescriptor(Connection, 1);

                    // Reached after the server has sent the protocol version and then 1. From here
                    // the client drives the exchange, and the loop leaves only through the logout
                    // branch or an exception.
                    while (true)
                    {
                        // Every command starts with one integer descriptor. The payloads that
                        // follow depend on the code, and an unknown code gets -2 without anything
                        // further being read.
                        int readCode = TConnection.Connection_ReadDescriptor(Connection);
                        // выход
                        if (readCode == 4)
                        {
                            // Logout sends no reply. The break lets the finally below close the
                            // socket.
                            TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] is logged out");
                            break;
                        }
                        // добавить устройство
                        else if(readCode == 5)
                        {
                            // получить пароль
                            string zoneItemName = "??";
                            // Upload payload: a length, then that many encrypted bytes which hold
                            // a zip archive after DecryptDataV1. These reads sit outside the
                            // handler's try, so a socket failure, or a negative length that makes
                            // new byte[] throw OverflowException, reaches the outer catch and ends
                            // the session.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            // Decrypts in place. The same array is then copied into the memory
                            // stream for the zip reader.
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);

                            // получить zip
                            try
                            {
                                // Copies the decrypted bytes into a memory stream and rewinds it,
                                // so the zip reader starts at the first byte of the archive.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    ms.Write(pass_read, 0, pass_read.Length);
                                    ms.Position = 0;
                                    // Failures while unpacking, registering or refreshing land in
                                    // the catch below and are answered with -4. The outer catch
                                    // answers -1 only when something fails outside this block or
                                    // inside that catch.
                                    try
                                    {
                                        // ZipInputStream walks the entries in archive order.
                                        // GetNextEntry positions it at the start of each entry's
                                        // data and returns null after the last one.
                                        ZipInputStream zStream = new ZipInputStream(ms);
                                        try
                                        {
                                            // Each entry overwrites zoneFolder and zoneItemName.
                                            // After the loop they hold the last entry's values,
                                            // and those drive registration and the success log.
                                            string zoneFolder = "";
                                            // Set when the first entry that carries a file name
                                            // has taken the folder lock and made sure the folder
                                            // exists. It also gates registration, so an archive
                                            // with only directory entries, or with none, registers
                                            // nothing.
                                            bool flCreated = false;
                                            ZipEntry entry;
                                            // Stays null until a file entry is seen, which is why
                                            // the finally checks it before unlocking.
                                            TNamedLock zoneItemLock = null;
                                            try
                                            {
                                                while ((entry = zStream.GetNextEntry()) != null)
                                                {
                                                    // The directory part of the entry name is the item
                                                    // name. For the entry "Zone1/device.xml" the item is
                                                    // "Zone1" and the file is written to
                                                    // DevicesFolder/Zone1/device.xml.
                                                    zoneItemName = Path.GetDirectoryName(entry.Name);
                                                    zoneFolder = EvroVio.TEvroVio.DevicesFolder + "/" + zoneItemName;
                                                    string fileName = Path.GetFileName(entry.Name);
                                                    // Rejects an entry whose resolved path falls outside
                                                    // DevicesFolder, such as "../x.xml". The exception
                                                    // stops the whole upload, files already written stay
                                                    // on disk, and the client gets -4.
                                                    if (!IsInsideFolder(EvroVio.TEvroVio.DevicesFolder, zoneFolder + "/" + fileName))
                                                        throw new Exception("invalid entry name: " + entry.Name);
                                                    // записать файл
                                                    if (fileName != string.Empty && fileName != "")
                                                    {
                                                        // блокировка на папку
                                                        if (!flCreated)
                                                        {
                                                            // Locks the folder of the first file entry and
                                                            // creates it if needed. The lock is held until
                                                            // registration is done, and no further lock is taken
                                                            // for later entries.
                                                            zoneItemLock = TNamedLock.Lock(zoneFolder);
                                                            if (!Directory.Exists(zoneFolder))
                                                                Directory.CreateDirectory(zoneFolder);
                                                            flCreated = true;
                                                        }
                                                        // File.Create truncates an existing file, so
                                                        // re-uploading an item overwrites its files one by
                                                        // one. Files not in the archive are left as they
                                                        // were.
                                                        FileStream fStream = File.Create(zoneFolder + "/" + fileName);
                                                        try
                                                        {
                                                            // Copies the current entry in 2048-byte chunks. Read
                                                            // returns 0 at the end of the entry, so a 5000-byte
                                                            // entry is read as 2048, 2048, 904, then 0.
                                                            int size = 2048;
                                                            byte[] buffer = new byte[size];
                                                            while (true)
                                                            {
                                                                size = zStream.Read(buffer, 0, buffer.Length);
                                                                if (size > 0)
                                                                    fStream.Write(buffer, 0, size);
                                                                else
                                                                    break;
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            // Closed in finally, so a failed read or write does
                                                            // not leave the file handle open.
                                                            fStream.Close();
                                                        }
                                                    }
                                                }
                                                // зарегистрировать устройство
                                                if (flCreated && Server.DatabaseAdapter.IsConnected())
                                                {
                                                    // Only runs when at least one file was written and
                                                    // the database adapter reports a connection.
                                                    // Otherwise the files stay on disk and the client
                                                    // still gets 1. The device object is built from the
                                                    // last entry's folder and supplies name, password,
                                                    // zone, phone and description, with zoneItemName as
                                                    // the key.
                                                    TMeasurementDevice NewDevice = new TMeasurementDevice(zoneFolder);
                                                    try
                                                    {
                                                        Server.DatabaseAdapter.RegisterDevice(zoneItemName, NewDevice.Name, NewDevice.Password, NewDevice.Zone, NewDevice.PhoneNumber,
                                                            NewDevice.TextDescription);
                                                    }
                                                    finally
                                                    {
                                                        // Disposed in finally, so it is released even when
                                                        // RegisterDevice throws.
                                                        NewDevice.Dispose();
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                // Unlocks only if a lock was taken. It runs whether
                                                // the loop, the path check or registration threw.
                                                if (zoneItemLock != null)
                                                    zoneItemLock.Unlock();
                                            }
                                        }
                                        finally
                                        {
                                            // The zip stream is closed after the folder lock is
                                            // released and before the device list is refreshed.
                                            zStream.Close();
                                        }
                                        // обновить список наблюдателей
                                        Server.DevicesServer.Devices.UpdateDevices();
                                        // подтверждение
                                        TConnection.Connection_WriteDescriptor(Connection, 1);
                                        // Reached only when every step above succeeded: the device
                                        // list has been refreshed and 1 sent. With an empty
                                        // archive, the name logged is still "??".
                                        TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] registered a device: " + zoneItemName.ToString());
                                    }
                                    catch (Exception E)
                                    {
                                        // Answers -4. The log line carries the item name reached
                                        // so far, or "??" if no entry was read.
                                        TConnection.Connection_WriteDescriptor(Connection, -4);
                                        TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] password error: " + zoneItemName.ToString() + ", " + E.Message, E);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                // Reached when setting up the memory stream fails or the -4 reply
                                // itself throws. If the socket is gone, this write throws as well,
                                // and the session ends through the outer catch.
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while registering device: " + zoneItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // удалить устройство
                        else if (readCode == 6)
                        {
                            // Device delete payload: a length and encrypted bytes holding the
                            // folder name. As in the upload, these reads come before the try, so
                            // failures here end the session.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            string zoneItemName = "??";
                            try
                            {
                                // Decoded as ASCII. A name of "Zone1" targets DevicesFolder/Zone1.
                                zoneItemName = To1251.GetString(pass_read, 0, pass_read.Length);
                                bool flDeleted = false;
                                // удалить устройство
                                TNamedLock deviceLock = TNamedLock.Lock(EvroVio.TEvroVio.DevicesFolder);
                                // The devices-folder lock is taken before the item lock, the same
                                // order the device day-log handler uses. The finally blocks
                                // release them in reverse order.
                                try
                                {
                                    // удалить устройство
                                    string zFolder = EvroVio.TEvroVio.DevicesFolder + "/" + zoneItemName;
                                    // An empty name gives DevicesFolder/ itself, which
                                    // IsInsideFolder rejects because the path is not longer than
                                    // the root, so the client gets -1. A name such as "../x" is
                                    // rejected the same way.
                                    if (!IsInsideFolder(EvroVio.TEvroVio.DevicesFolder, zFolder))
                                        throw new Exception("invalid device name: " + zoneItemName);
                                    // блокировка на папку
                                    TNamedLock zoneItemLock = TNamedLock.Lock(zFolder);
                                    // Existence is tested and the folder deleted under the item
                                    // lock, the same lock the upload holds while writing into that
                                    // folder.
                                    try
                                    {
                                        if (Directory.Exists(zFolder))
                                        {
                                            flDeleted = true;
                                            // Recursive delete removes the folder together with
                                            // every file and subfolder in it.
                                            Directory.Delete(zFolder, true);
                                        }
                                    }
                                    finally
                                    {
                                        // The item lock is released first, then the devices-folder
                                        // lock in the outer finally.
                                        zoneItemLock.Unlock();
                                    }
                                }
                                finally
                                {
                                    deviceLock.Unlock();
                                }
                                // если был удален
                                if (flDeleted)
                                {
                                    // обновить список наблюдателей
                                    Server.DevicesServer.Devices.UpdateDevices();
                                    // подтверждение
                                    TConnection.Connection_WriteDescriptor(Connection, 1);
                                    // After a successful delete, the devices list is refreshed and
                                    // 1 sent, both after the locks are released.
                                    TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] unregistered a device: " + zoneItemName.ToString());
                                }
                                else
                                {
                                    // A missing folder is not treated as an exception. The client
                                    // gets -5, which is distinct from -1.
                                    TConnection.Connection_WriteDescriptor(Connection, -5);
                                    TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] device is not found while unregistering: " + zoneItemName.ToString());
                                }
                            }
                            catch (Exception E)
                            {
                                // Path rejections, lock failures and delete errors, for example a
                                // file that is in use, all land here and are answered with -1.
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while un-registering device: " + zoneItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // изменить состояние устройства
                        else if(readCode == 17)
                        {
                            // Device modify, first payload: the folder name, read before the try
                            // like the other handlers.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            string zoneItemName = "??";
                            try
                            {
                                // The name is decoded here. The state payload below is read inside
                                // the try, so a failure there is answered with -1 if the
                                // connection still works.
                                zoneItemName = System.Text.Encoding.ASCII.GetString(pass_read, 0, pass_read.Length);
                                // Second payload: encrypted ASCII text of an XML document whose
                                // root may hold PhoneNumber and Zone child elements.
                                int stateSize = TConnection.Connection_ReadDescriptor(Connection);
                                byte[] stateBytes = new byte[stateSize];
                                TConnection.Connection_ReadData(Connection, stateBytes);
                                TConnection.DecryptDataV1(stateBytes, Server.Configuration.ManagerPassword);
                                string itemState = System.Text.Encoding.ASCII.GetString(stateBytes, 0, stateBytes.Length);
                                // Set as soon as the folder exists, so a document with neither
                                // element still earns reply 1.
                                bool flChanged = false;
                                // изменить устройство
                                string zFolder = EvroVio.TEvroVio.DevicesFolder + "/" + zoneItemName;
                                // Only the folder's existence is checked here. This handler takes
                                // no TNamedLock.
                                if (Directory.Exists(zFolder))
                                {
                                    flChanged = true;
                                    System.Xml.XmlDocument xDocRequest = new System.Xml.XmlDocument();
                                    // With no resolver, external DTDs and entities named in the
                                    // document are not fetched while loading.
                                    xDocRequest.XmlResolver = null;
                                    // Malformed XML throws here and the client gets -1. Nothing
                                    // has been changed at that point.
                                    xDocRequest.LoadXml(itemState);
                                    // телефон
                                    string propName = "PhoneNumber";
                                    // SelectSingleNode with a bare name matches a direct child of
                                    // the root. For "<Item><PhoneNumber>123</PhoneNumber></Item>"
                                    // the property becomes "123", while a more deeply nested
                                    // PhoneNumber would not be found.
                                    System.Xml.XmlNode xPhone =
                                        xDocRequest.DocumentElement.SelectSingleNode(propName);
                                    // The property is written through the experts server's items
                                    // data provider, keyed by the folder name. A missing element
                                    // leaves that property unchanged.
                                    if(xPhone != null)
                                        Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(zoneItemName, propName,
                                            xPhone.InnerText);
                                    // зона
                                    propName = "Zone";
                                    // Zone is handled the same way as PhoneNumber. If the phone
                                    // write succeeded and this one throws, the phone change stays
                                    // and the client gets -1.
                                    System.Xml.XmlNode xZone =
                                        xDocRequest.DocumentElement.SelectSingleNode(propName);
                                    if (xZone != null)
                                        Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(zoneItemName, propName,
                                            xZone.InnerText);
                                }
                                // если был изменении
                                if (flChanged)
                                {
                                    // подтверждение
                                    TConnection.Connection_WriteDescriptor(Connection, 1);
                                    // Logged only after 1 has been written.
                                    TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] has modified the device: " + zoneItemName.ToString());
                                }
                                else
                                {
                                    // -5 means the named device folder does not exist.
                                    TConnection.Connection_WriteDescriptor(Connection, -5);
                                    TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] device is not found while modifying: " + zoneItemName.ToString());
                                }
                            }
                            catch (Exception E)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                // Covers decode, second-payload, XML and provider failures alike.
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while modifying the device: " + zoneItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // добавить эксперта
                        else if (readCode == 7)
                        {
                            // получить пароль
                            string expertItemName = "??";
                            // Expert upload payload, read and decrypted before the try, the same
                            // way as the device upload.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);

                            // получить zip
                            try
                            {
                                // Same unpacking as the device upload, except that the
                                // experts-folder lock below is held around the whole archive as
                                // well as the item folder lock.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    ms.Write(pass_read, 0, pass_read.Length);
                                    ms.Position = 0;
                                    try
                                    {
                                        ZipInputStream zStream = new ZipInputStream(ms);
                                        try
                                        {
                                            // глобальная блокировка
                                            TNamedLock expertsLock = TNamedLock.Lock(EvroVio.TEvroVio.ExpertsFolder);
                                            // The global experts lock is taken first and the item
                                            // lock inside it. The expert delete and expert day-log
                                            // handlers use the same order, so these handlers never
                                            // wait on the two locks in opposite orders.
                                            try
                                            {
                                                // After the loop, this and expertItemName hold the
                                                // last entry's values, which registration and the
                                                // log use.
                                                string expertFolder = "";
                                                bool flCreated = false;
                                                ZipEntry entry;
                                                TNamedLock expertItemLock = null;
                                                try
                                                {
                                                    while ((entry = zStream.GetNextEntry()) != null)
                                                    {
                                                        // For the entry "Expert1/rules.xml" the item is
                                                        // "Expert1" and the file goes to
                                                        // ExpertsFolder/Expert1/rules.xml.
                                                        expertItemName = Path.GetDirectoryName(entry.Name);
                                                        expertFolder = EvroVio.TEvroVio.ExpertsFolder + "/" + expertItemName;
                                                        string fileName = Path.GetFileName(entry.Name);
                                                        // An entry that resolves outside ExpertsFolder
                                                        // aborts the upload with -4. Files written before it
                                                        // stay on disk.
                                                        if (!IsInsideFolder(EvroVio.TEvroVio.ExpertsFolder, expertFolder + "/" + fileName))
                                                            throw new Exception("invalid entry name: " + entry.Name);
                                                        // записать файл
                                                        if (fileName != string.Empty && fileName != "")
                                                        {
                                                            // блокировка на папку
                                                            if (!flCreated)
                                                            {
                                                                // The folder of the first file entry is locked once
                                                                // and created if missing. Later entries reuse this
                                                                // lock.
                                                                expertItemLock = TNamedLock.Lock(expertFolder);
                                                                if (!Directory.Exists(expertFolder))
                                                                    Directory.CreateDirectory(expertFolder);
                                                                flCreated = true;
                                                            }
                                                            // An existing file with the same name is
                                                            // overwritten. Files absent from the archive remain.
                                                            FileStream fStream = File.Create(expertFolder + "/" + fileName);
                                                            try
                                                            {
                                                                // Same 2048-byte chunked copy as for devices. It
                                                                // ends when Read returns 0 for the current entry.
                                                                int size = 2048;
                                                                byte[] buffer = new byte[size];
                                                                while (true)
                                                                {
                                                                    size = zStream.Read(buffer, 0, buffer.Length);
                                                                    if (size > 0)
                                                                        fStream.Write(buffer, 0, size);
                                                                    else
                                                                        break;
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                fStream.Close();
                                                            }
                                                        }
                                                    }
                                                    // зарегистрировать эксперта
                                                    if (flCreated && Server.DatabaseAdapter.IsConnected())
                                                    {
                                                        // Registration happens only if at least one file was
                                                        // written and the database is connected. The expert
                                                        // object read from the last entry's folder supplies
                                                        // the fields, and expertItemName is sent as the key.
                                                        TMeasurementExpert NewExpert = new TMeasurementExpert(expertFolder);
                                                        try
                                                        {
                                                            Server.DatabaseAdapter.RegisterExpert(expertItemName, NewExpert.Name, NewExpert.Password, NewExpert.Zone, 
                                                                NewExpert.PhoneNumber, NewExpert.TextDescription);
                                                        }
                                                        finally
                                                        {
                                                            // Disposed even when RegisterExpert throws.
                                                            NewExpert.Dispose();
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    if (expertItemLock != null)
                                                        expertItemLock.Unlock();
                                                }
                                            }
                                            finally
                                            {
                                                // The global experts lock is released after the item
                                                // lock, in reverse of the order they were taken.
                                                expertsLock.Unlock();
                                            }
                                        }
                                        finally
                                        {
                                            zStream.Close();
                                        }
                                        // обновить список
                                        Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();
                                        // подтверждение
                                        TConnection.Connection_WriteDescriptor(Connection, 1);
                                        // The experts list is refreshed after all locks are
                                        // released and the zip stream is closed. Then 1 is sent
                                        // and the upload logged.
                                        TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] registered an expert: " + expertItemName.ToString());
                                    }
                                    catch (Exception E)
                                    {
                                        // Unpack, registration or refresh failures are answered
                                        // with -4.
                                        TConnection.Connection_WriteDescriptor(Connection, -4);
                                        TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] password error: " + expertItemName.ToString() + ", " + E.Message, E);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                // Reached only for failures outside the inner block or inside its
                                // catch. Answers -1.
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error: " + E.Message, E);
                            }
                        }
                        // удалить эксперта
                        else if (readCode == 8)
                        {
                            // Expert delete: the name payload is read and decrypted before the
                            // try.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            string expertItemName = "??";
                            try
                            {
                                // The name is decoded as ASCII. "Expert1" targets
                                // ExpertsFolder/Expert1.
                                expertItemName = To1251.GetString(pass_read, 0, pass_read.Length);
                                bool flDeleted = false;
                                // удалить эксперта
                                TNamedLock expertsLock = TNamedLock.Lock(EvroVio.TEvroVio.ExpertsFolder);
                                // The global experts lock, then the item lock. The finally blocks
                                // release them in reverse order.
                                try
                                {
                                    // удалить эксперта
                                    string expFolder = EvroVio.TEvroVio.ExpertsFolder + "/" + expertItemName;
                                    // Empty names, and names whose ".." parts escape
                                    // ExpertsFolder, are rejected with -1 before the item lock is
                                    // taken.
                                    if (!IsInsideFolder(EvroVio.TEvroVio.ExpertsFolder, expFolder))
                                        throw new Exception("invalid expert name: " + expertItemName);
                                    // блокировка на папку
                                    TNamedLock expertItemLock = TNamedLock.Lock(expFolder);
                                    try
                                    {
                                        if (Directory.Exists(expFolder))
                                        {
                                            flDeleted = true;
                                            // Recursive delete of the expert folder and everything
                                            // inside it.
                                            Directory.Delete(expFolder, true);
                                        }
                                    }
                                    finally
                                    {
                                        // The item lock is released before the global experts
                                        // lock.
                                        expertItemLock.Unlock();
                                    }
                                }
                                finally
                                {
                                    expertsLock.Unlock();
                                }
                                // если был удален
                                if (flDeleted)
                                {
                                    // обновить список экспертов
                                    Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();
                                    // подтверждение
                                    TConnection.Connection_WriteDescriptor(Connection, 1);
                                    // The experts list is refreshed and 1 sent, after both locks
                                    // are released.
                                    TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] unregistered an expert: " + expertItemName.ToString());
                                }
                                else
                                {
                                    // -5 means the expert folder was not found.
                                    TConnection.Connection_WriteDescriptor(Connection, -5);
                                    TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] expert is not found while unregistering: " + expertItemName.ToString());
                                }
                            }
                            catch (Exception E)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                // Path, lock and delete failures are all answered with -1.
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while un-registering expert: " + expertItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // изменение состояния эксперта
                        else if (readCode == 18)
                        {
                            // Expert modify: same two-payload layout and XML handling as the
                            // device modify, with the name payload read before the try.
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            string expertItemName = "??";
                            try
                            {
                                // The name is decoded here. The state payload that follows is read
                                // inside the try, so its failures are answered with -1.
                                expertItemName = System.Text.Encoding.ASCII.GetString(pass_read, 0, pass_read.Length);
                                int stateSize = TConnection.Connection_ReadDescriptor(Connection);
                                byte[] stateBytes = new byte[stateSize];
                                TConnection.Connection_ReadData(Connection, stateBytes);
                                TConnection.DecryptDataV1(stateBytes, Server.Configuration.ManagerPassword);
                                string itemState = System.Text.Encoding.ASCII.GetString(stateBytes, 0, stateBytes.Length);
                                bool flChanged = false;
                                // изменить эксперта
                                string expFolder = EvroVio.TEvroVio.ExpertsFolder + "/" + expertItemName;
                                // No lock is taken. Properties are written only if the expert
                                // folder exists, and reply 1 follows even when the document has
                                // neither element.
                                if (Directory.Exists(expFolder))
                                {
                                    flChanged = true;
                                    System.Xml.XmlDocument xDocRequest = new System.Xml.XmlDocument();
                                    // External resources named in the document are not resolved
                                    // while loading.
                                    xDocRequest.XmlResolver = null;
                                    xDocRequest.LoadXml(itemState);
                                    // телефон
                                    string propName = "PhoneNumber";
                                    // Only a direct child PhoneNumber of the root element is read.
                                    System.Xml.XmlNode xPhone =
                                        xDocRequest.DocumentElement.SelectSingleNode(propName);
                                    if (xPhone != null)
                                        Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(expertItemName, propName,
                                            xPhone.InnerText);
                                    // зона
                                    propName = "Zone";
                                    // Zone is set after PhoneNumber. If this write fails, the
                                    // phone change stays applied and the client gets -1.
                                    System.Xml.XmlNode xZone =
                                        xDocRequest.DocumentElement.SelectSingleNode(propName);
                                    if (xZone != null)
                                        Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(expertItemName, propName,
                                            xZone.InnerText);
                                }
                                // если был изменен
                                if (flChanged)
                                {
                                    // подтверждение
                                    TConnection.Connection_WriteDescriptor(Connection, 1);
                                    TLog.Instance.WriteInfo("ManagersServer.Session", "[" + ClientIP + "] has modified the expert: " + expertItemName.ToString());
                                }
                                else
                                {
                                    // -5 means the expert folder was not found.
                                    TConnection.Connection_WriteDescriptor(Connection, -5);
                                    TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] expert is not found while modifying: " + expertItemName.ToString());
                                }
                            }
                            catch (Exception E)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                // Malformed XML, a failed payload read or a provider error ends up
                                // here.
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while modifying the expert: " + expertItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // запрос списка экспертов версии 1
                        else if (readCode == 10)
                        {
                            // получить список экспертов
                            List<ExpertsServer.TDispatchExpertItem> experts = Server.ExpertsServer.ExpertsDispatcher.Experts.List();
                            // Version 1 expert list. Experts are copied from the dispatcher's list
                            // into structs holding ID, name and zone. The reply is the count, then
                            // three fields per expert, each sent as a length followed by that many
                            // encrypted bytes. With no experts, only 0 is sent.
                            TExpertListItem[] arExperts = new TExpertListItem[experts.Count];
                            for (int i = 0; i < experts.Count; i++)
                            {
                                arExperts[i].ExpertID = experts[i].ExpertID;
                                arExperts[i].ExpertName = experts[i].ExpertName;
                                arExperts[i].ExpertZone = experts[i].ExpertZone;
                            }
                            // отправить размер
                            TConnection.Connection_WriteDescriptor(Connection, arExperts.Length);
                            // отправить саом лист
                            for (int j = 0; j < arExperts.Length; j++)
                            {
                                // Each field is encoded with code page 1251 and encrypted in
                                // place, and the length written is that array's length. A null
                                // field makes GetBytes throw, and because this handler has no try,
                                // the exception ends the session.
                                System.Text.Encoding TEncoding1251 = System.Text.Encoding.GetEncoding(1251);
                                // id
                                byte[] b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertID);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // имя
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertName);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // зона
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertZone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                            }
                        }
                        // запрос списка экспертов
                        else if(readCode == 15)
                        {
                            // получить список экспертов
                            List<ExpertsServer.TDispatchExpertItem> experts = Server.ExpertsServer.ExpertsDispatcher.Experts.List();
                            // Current expert list: like command 10, but with phone and text
                            // description added. Each expert gets five length-prefixed fields in
                            // the order ID, name, zone, phone, description.
                            TExpertListItem1[] arExperts = new TExpertListItem1[experts.Count];
                            for (int i = 0; i < experts.Count; i++)
                            {
                                arExperts[i].ExpertID = experts[i].ExpertID;
                                arExperts[i].ExpertName = experts[i].ExpertName;
                                arExperts[i].ExpertZone = experts[i].ExpertZone;
                                arExperts[i].ExpertPhone = experts[i].ExpertPhone;
                                arExperts[i].ExpertTextDescription = experts[i].ExpertTextDescription;
                            }
                            // отправить размер
                            TConnection.Connection_WriteDescriptor(Connection, arExperts.Length);
                            // отправить саом лист
                            for (int j = 0; j < arExperts.Length; j++)
                            {
                                // Same encoding, in-place encryption and length prefix as command
                                // 10, again with no try around the handler.
                                System.Text.Encoding TEncoding1251 = System.Text.Encoding.GetEncoding(1251);
                                // id
                                byte[] b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertID);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // имя
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertName);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // зона
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertZone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // телефон
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertPhone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // тек
                                b1251 = TEncoding1251.GetBytes(arExperts[j].ExpertTextDescription);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                            }
                        }
                        // получить день эксперта по дате
                        else if (readCode == 9)
                        {
                            // получить пароль
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            // Expert day-log request: two payloads, the expert name and then the
                            // date. Both are read and decrypted before the try.
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            // получить дату
                            int dsz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] date_read = new byte[dsz];
                            TConnection.Connection_ReadData(Connection, date_read);
                            TConnection.DecryptDataV1(date_read, Server.Configuration.ManagerPassword);
                            string expertItemName = "??";
                            try
                            {
                                expertItemName = To1251.GetString(pass_read, 0, pass_read.Length);
                                // Reads the first 8 bytes of the date payload as a double in the
                                // machine's byte order. A payload shorter than 8 bytes throws and
                                // is answered with -1.
                                double dt = BitConverter.ToDouble(date_read, 0);
                                // получить день / локировки
                                TNamedLock expertsLock = TNamedLock.Lock(EvroVio.TEvroVio.ExpertsFolder);
                                // The experts-folder lock, then the item folder lock, as in the
                                // expert upload and delete. While the log is read, those handlers
                                // cannot replace or delete this expert's folder.
                                try
                                {
                                    string expFolder = EvroVio.TEvroVio.ExpertsFolder + "/" + expertItemName;
                                    // блокировка на папку
                                    TNamedLock expertItemLock = TNamedLock.Lock(expFolder);
                                    try
                                    {
                                        // получить эксперта
                                        ExpertsServer.TDispatchExpertItem Expert = Server.ExpertsServer.ExpertsDispatcher.Experts_GetItem(expertItemName);
                                        // The expert is looked up in the dispatcher by name. An
                                        // unknown name throws and is answered with -1, not -6.
                                        if(Expert == null)
                                            throw new Exception("expert item: " + expertItemName + " is not found");
                                        // получить дату
                                        byte[] dayLogData;
                                        // When data is found, the log bytes are encrypted in place
                                        // and sent as a length plus data. When there is none for
                                        // that day, only -6 is sent, so the client tells the cases
                                        // apart by the first descriptor.
                                        if (Expert.Log.GetSpecifiedDayLogData(dt, out dayLogData))
                                        {
                                            // зашифровать
                                            TConnection.EncryptDataV1(dayLogData, Server.Configuration.ManagerPassword);

                                            TConnection.Connection_WriteDescriptor(Connection, dayLogData.Length);
                                            TConnection.Connection_WriteData(Connection, dayLogData);
                                        }
                                        else
                                            TConnection.Connection_WriteDescriptor(Connection, -6);
                                    }
                                    finally
                                    {
                                        // The item lock is released before the experts lock, as in
                                        // the other expert handlers.
                                        expertItemLock.Unlock();
                                    }
                                }
                                finally
                                {
                                    expertsLock.Unlock();
                                }
                            }
                            catch (Exception E)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                // Failures of decoding, the date conversion, the lookup or the log
                                // read all answer -1.
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while getting expert day log data: " + expertItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // запрос списка устройств (версия 1)
                        else if (readCode == 12)
                        {
                            // получить список приборов
                            List<DevicesServer.TDeviceItem> Devices = Server.DevicesServer.Devices.Devices.List();
                            // Version 1 device list: ID, name and zone per device, copied from the
                            // devices server's list. They are sent after the count, each field as
                            // a length plus encrypted 1251 bytes.
                            TDeviceListItem[] arDevices = new TDeviceListItem[Devices.Count];
                            for (int i = 0; i < Devices.Count; i++)
                            {
                                arDevices[i].DeviceID = Devices[i].DeviceID;
                                arDevices[i].DeviceName = Devices[i].DeviceName;
                                arDevices[i].DeviceZone = Devices[i].DeviceZone;
                            }
                            // отправить размер
                            TConnection.Connection_WriteDescriptor(Connection, arDevices.Length);
                            // отправить саом лист
                            for (int j = 0; j < arDevices.Length; j++)
                            {
                                // As with the expert lists, a null field makes GetBytes throw and,
                                // with no try here, ends the session.
                                System.Text.Encoding TEncoding1251 = System.Text.Encoding.GetEncoding(1251);
                                // id
                                byte[] b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceID);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // имя
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceName);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // зона
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceZone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                            }
                        }
                        // запрос списка устройств
                        else if (readCode == 16)
                        {
                            // получить список приборов
                            List<DevicesServer.TDeviceItem> Devices = Server.DevicesServer.Devices.Devices.List();
                            // Current device list: five fields per device, in the order ID, name,
                            // zone, phone, description. DevicePhoneNumber from the source item is
                            // copied into DevicePhone.
                            TDeviceListItem1[] arDevices = new TDeviceListItem1[Devices.Count];
                            for (int i = 0; i < Devices.Count; i++)
                            {
                                arDevices[i].DeviceID = Devices[i].DeviceID;
                                arDevices[i].DeviceName = Devices[i].DeviceName;
                                arDevices[i].DeviceZone = Devices[i].DeviceZone;
                                arDevices[i].DevicePhone = Devices[i].DevicePhoneNumber;
                                arDevices[i].DeviceTextDescription = Devices[i].DeviceTextDescription;
                            }
                            // отправить размер
                            TConnection.Connection_WriteDescriptor(Connection, arDevices.Length);
                            // отправить саом лист
                            for (int j = 0; j < arDevices.Length; j++)
                            {
                                // Same per-field encoding, in-place encryption and length prefix
                                // as command 12.
                                System.Text.Encoding TEncoding1251 = System.Text.Encoding.GetEncoding(1251);
                                // id
                                byte[] b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceID);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // имя
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceName);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // зона
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceZone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // телефон
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DevicePhone);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                                // комментарии
                                b1251 = TEncoding1251.GetBytes(arDevices[j].DeviceTextDescription);
                                // зашифровать
                                TConnection.EncryptDataV1(b1251, Server.Configuration.ManagerPassword);
                                TConnection.Connection_WriteDescriptor(Connection, b1251.Length);
                                TConnection.Connection_WriteData(Connection, b1251);
                            }
                        }
                        // получить день устройства по дате
                        else if (readCode == 11)
                        {
                            // получить пароль
                            int psz = TConnection.Connection_ReadDescriptor(Connection);
                            // Device day-log request, mirroring command 9: the name payload and
                            // the date payload are read before the try.
                            byte[] pass_read = new byte[psz];
                            TConnection.Connection_ReadData(Connection, pass_read);
                            TConnection.DecryptDataV1(pass_read, Server.Configuration.ManagerPassword);
                            //получить дату
                            int dsz = TConnection.Connection_ReadDescriptor(Connection);
                            byte[] date_read = new byte[dsz];
                            TConnection.Connection_ReadData(Connection, date_read);
                            TConnection.DecryptDataV1(date_read, Server.Configuration.ManagerPassword);
                            string deviceItemName = "??";
                            try
                            {
                                deviceItemName = To1251.GetString(pass_read, 0, pass_read.Length);
                                // The first 8 bytes of the date payload are read as a double. A
                                // shorter payload throws and is answered with -1.
                                double dt = BitConverter.ToDouble(date_read, 0);
                                // получить день / локировки
                                TNamedLock devicesLock = TNamedLock.Lock(EvroVio.TEvroVio.DevicesFolder);
                                // The devices-folder lock, then the item folder lock, the same
                                // order the device delete handler uses.
                                try
                                {
                                    string expFolder = EvroVio.TEvroVio.DevicesFolder + "/" + deviceItemName;
                                    // блокировка на папку
                                    TNamedLock deviceItemLock = TNamedLock.Lock(expFolder);
                                    try
                                    {
                                        // получить устройство
                                        DevicesServer.TDeviceItem Device = Server.DevicesServer.Devices.Devices_GetItem(deviceItemName);
                                        // An unknown device name throws and is answered with -1
                                        // through the catch.
                                        if (Device == null)
                                            throw new Exception("device item: " + deviceItemName + " is not found");
                                        // получить дату
                                        byte[] dayLogData;
                                        // Log bytes that are found are encrypted and sent as a
                                        // length plus data. Otherwise only -6 is sent.
                                        if (Device.Log.GetSpecifiedDayLogData(dt, out dayLogData))
                                        {
                                            // зашифровать
                                            TConnection.EncryptDataV1(dayLogData, Server.Configuration.ManagerPassword);

                                            TConnection.Connection_WriteDescriptor(Connection, dayLogData.Length);
                                            TConnection.Connection_WriteData(Connection, dayLogData);
                                        }
                                        else
                                            TConnection.Connection_WriteDescriptor(Connection, -6);
                                    }
                                    finally
                                    {
                                        // The item lock is released first, then the devices-folder
                                        // lock.
                                        deviceItemLock.Unlock();
                                    }
                                }
                                finally
                                {
                                    devicesLock.Unlock();
                                }
                            }
                            catch (Exception E)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while getting device day log data: " + deviceItemName.ToString() + ", " + E.Message, E);
                            }
                        }
                        // получить дерево зон
                        else if (readCode == 13)
                        {
                            try
                            {
                                // Resolves the zone tree file one level above the application base
                                // folder. With BaseDirectory "C:\App\Bin\", GetDirectoryName gives
                                // "C:\App\Bin", and the file opened is
                                // C:\App\Bin/../CFG/Domains.xml, that is C:\App\CFG\Domains.xml.
                                string fileName = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/Domains.xml";
                                // Opened read-only with FileShare.Read. Other readers may open it
                                // at the same time, but if a writer holds it open, this open fails
                                // and the client gets -1.
                                FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                                try
                                {
                                    // The whole file is read into an array sized by the stream
                                    // length, encrypted in place, and sent as a length plus data.
                                    byte[] tree = new byte[fs.Length];
                                    fs.Read(tree, 0, tree.Length);
                                    TConnection.EncryptDataV1(tree, Server.Configuration.ManagerPassword);
                                    // дерево
                                    TConnection.Connection_WriteDescriptor(Connection, tree.Length);
                                    TConnection.Connection_WriteData(Connection, tree);
                                }
                                finally
                                {
                                    // Closed in finally, even if encryption or sending throws.
                                    fs.Close();
                                }
                            }
                            catch (Exception E)
                            {
                                // A missing or unreadable file is answered with -1 and the session
                                // continues.
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error while getting zone tree, " + E.Message, E);
                            }
                        }
                        else
                        {
                            // неизвестная команда
                            TConnection.Connection_WriteDescriptor(Connection, -2);
                        }
                    }
                }
                finally
                {
                    // Closes the socket on every way out of the loop, including logout and
                    // exceptions thrown by any handler.
                    Connection.socket.Close();
                }
            }
            catch (Exception E)
            {
                // Last stop for exceptions that escape a handler, such as a broken socket or a
                // failed payload read. After this log line the thread ends.
                TLog.Instance.WriteError("ManagersServer.Session", "[" + ClientIP + "] error: " + E.Message, E);
            }
        }

        /// <summary>
        /// Returns true only when path resolves strictly below baseFolder. Both are made absolute,
        /// stripped of trailing separators and given exactly one, so a sibling such as "Devices2"
        /// does not match the prefix "Devices\", and the base folder itself fails the length test.
        /// For example, "Devices/Zone1/a.xml" gives true, while "Devices/../x" resolves beside the
        /// base and gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Relative arguments both resolve against the same current directory, so a relative
            // base compares consistently with paths built from it.
            string root = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Ordinal comparison, so the prefix match is case-sensitive.
            return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Row of the version 1 device list (command 12). As a struct, each array element exists as
        /// soon as the array is created, so the fields are assigned in place before being encoded
        /// and sent.
        /// </summary>
        private struct TDeviceListItem
        {
            public string DeviceID;
            public string DeviceName;
            public string DeviceZone;
        }

        /// <summary>
        /// Row of the current device list (command 16), adding phone and description to the version
        /// 1 fields.
        /// </summary>
        private struct TDeviceListItem1
        {
            public string DeviceID;
            public string DeviceName;
            public string DeviceZone;
            public string DevicePhone;
            public string DeviceTextDescription;
        }

        /// <summary>
        /// Row of the version 1 expert list (command 10), filled in place like the device rows.
        /// </summary>
        private struct TExpertListItem
        {
            public string ExpertID;
            public string ExpertName;
            public string ExpertZone;
        }

        /// <summary>
        /// Row of the current expert list (command 15), adding phone and description.
        /// </summary>
        private struct TExpertListItem1
        {
            public string ExpertID;
            public string ExpertName;
            public string ExpertZone;
            public string ExpertPhone;
            public string ExpertTextDescription;
        }
    }
}
