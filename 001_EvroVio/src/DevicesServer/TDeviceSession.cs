/*
 * Runs one device connection on a background thread. After a confirm handshake it reads the device
 * ID and checks the registered name and password. It then claims the device's exclusive session
 * slot and a named lock on its folder, reads one command code, executes it and closes the socket.
 * Upload commands unpack decrypted zip archives into the device folder and pass them to server
 * processing and expert dispatch; query commands read object folders or server lists and write
 * zipped or text replies. ProcessMeasurement, ProcessMeasurementPortion and the dispatcher
 * callbacks share ProcessPriority, MeasurementType, MeasurementID and Order, and all write frames
 * to the same connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Imaging;
using System.Security.Principal;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using SocketConnection;
using ComponentAce.Compression.Libs.zlib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using MeasurementDevices;
using EvroVio;
using ExpertsServer;

namespace DevicesServer
{
    /// <summary>
    /// One instance per accepted device connection. Constructing it starts the worker thread at
    /// once, and that thread adds the instance to Server.DeviceSessions and removes it again on
    /// exit. Connection.flCancel and flTerminated are also set from other threads: by Destroy, and
    /// by a newer session for the same device that wants the exclusive slot. Every other field is
    /// written by the command handlers and by the callbacks that the dispatcher is given.
    /// </summary>
    public class TDeviceSession
    {
        /// <summary>
        /// Lowest account balance at which a user without the in-account billing flag may still
        /// have a measurement of non-CITO priority dispatched to an expert. The comparison in
        /// ProcessMeasurement and ProcessMeasurementPortion is strict: a balance of exactly -200.00
        /// passes, while -200.01 makes the session write -18 and return before any dispatch.
        /// </summary>
        public readonly static decimal NormalPriorityAccountLimit = -200.0m;
        /// <summary>
        /// Limit used instead of the normal one when
        /// TMeasurementProcessPriorityClass.IsCITOPriority accepts the current ProcessPriority. A
        /// balance of -500 is therefore refused at a normal priority but still dispatched at a CITO
        /// priority, and a balance below -1000 is refused at any priority.
        /// </summary>
        public readonly static decimal HighPriorityAccountLimit = -1000.0m;
        /// <summary>
        /// Seconds, used in three places: as the read timeout while receiving the device ID, as the
        /// limit of the wait for the device's exclusive session slot (DateTime.Now plus 30 s), and
        /// multiplied by 1000 as the 30000 ms wait given to TNamedLock.TryLock on the device
        /// folder. Changing it changes all three together.
        /// </summary>
        public const int CancelTimeout = 30;

        /// <summary>
        /// Owning server. It supplies the device registry, the shared session list, the experts
        /// server with its database adapter and dispatcher, the ESN server that stores and
        /// processes data, and the items data provider that returns a device user's domains.
        /// </summary>
        private TDevicesServer Server;

        /// <summary>
        /// Public because Destroy and a newer session for the same device set Connection.flCancel
        /// from other threads. The same field is passed by ref into every long ESN and dispatcher
        /// call in this class, so those calls see a stop request that arrives while they run.
        /// </summary>
        public SocketConnection.TSocketConnection Connection;

        /// <summary>
        /// Worker thread running DoProcess. Destroy joins it and then sets the reference to null,
        /// so a second Destroy call skips the join.
        /// </summary>
        private Thread Processing;

        /// <summary>
        /// Opened on the device folder only after the identification, password and enable checks
        /// pass, and disposed and set to null when the command ends. Its Password is the key for
        /// DecryptDataV1 and EncryptDataV1, so every frame-sending helper below may run only while
        /// a command is executing.
        /// </summary>
        private MeasurementDevices.TMeasurementDevice MeasurementDevice;
        /// <summary>
        /// Registry entry matched to the received device ID. Its DeviceSession field is the
        /// per-device exclusive slot, read and written only inside lock (DeviceItem); its Log
        /// receives the per-device event records, and its DeviceRole decides which query commands
        /// are allowed.
        /// </summary>
        private TDeviceItem DeviceItem = null;

        /// <summary>
        /// Priority used for expert dispatch. Commands overwrite it from the wire;
        /// ProcessMeasurement and ProcessMeasurementPortion overwrite it from their argument; and
        /// for standard measurements a value of Unknown is replaced by the Cito field of the
        /// server's measurement info.
        /// </summary>
        private TMeasurementProcessPriority ProcessPriority;
        /// <summary>
        /// Billing order shared with the dispatcher and the database adapter. DoProcess resets
        /// OrderID to 0, DoOnExpertIsDispatched lets StartMeasurementOrder fill it in, and
        /// DoOnExpertIsProcessing throws while OrderID is still 0. One order object serves the
        /// whole session.
        /// </summary>
        private EvroVio.TBillingOrder Order = new EvroVio.TBillingOrder();


        /// <summary>
        /// Expert last reported through DoOnExpertIsDispatched. Commands 32 and 35 and
        /// ProcessMeasurementPortion declare locals of the same name but of type
        /// TDispatchExpertItem, which hide this field inside their blocks, so reads there do not
        /// see this value.
        /// </summary>
        private ExpertsServer.TExpertItem DispatchedExpert = null;

        /// <summary>
        /// Type of the measurement being handled; Standard by default, overwritten by the typed
        /// upload and portion commands. DoOnExpertIsDispatched and DoOnExpertIsProcessing read this
        /// field, not the MeasurementType parameter of ProcessMeasurement, when they create and
        /// update the order.
        /// </summary>
        private TMeasurementType MeasurementType = TMeasurementType.Standard;
        /// <summary>
        /// Server-side measurement number, set from the result of folder processing or from
        /// CheckCreateMeasurement in command 32. ProcessMeasurement treats 0 as no stored
        /// measurement and stops before any expert work; the callbacks place this value into the
        /// XML and order records they produce.
        /// </summary>
        private int MeasurementID = 0;

        /// <summary>
        /// Set by Destroy before it cancels the connection, so any exception raised after the
        /// cancel still reaches the general catch in DoProcess but is not logged as a session
        /// error.
        /// </summary>
        private bool flTerminated = false;

        /// <summary>
        /// Deflate level for ordinary measurement folders and for whole object folders in command
        /// 9. Higher levels give smaller archives at greater CPU cost; the value goes straight to
        /// ZipOutputStream.SetLevel.
        /// </summary>
        private int ZipCompressionLevel = 7;
        /// <summary>
        /// Deflate level used when TObjectMeasurement.IsLongTermMeasurement is true. Level 1 is the
        /// fastest setting and compresses least, which shortens the time spent compressing large
        /// folders whose files are each buffered whole before being written.
        /// </summary>
        private int ZipCompressionLevelForBigData = 1;

        /// <summary>
        /// Stores the server and connection and starts DoProcess immediately. Nothing may be
        /// initialised after the Start call, because the new thread may already be reading the
        /// fields.
        /// </summary>
        public TDeviceSession(TDevicesServer pServer, SocketConnection.TSocketConnection pConnection)
        {
            Server = pServer;
            Connection = pConnection;

            ThreadStart ProcessingThreadStart = new ThreadStart(DoProcess);
            Processing = new Thread(ProcessingThreadStart);
            // Background, so a session still blocked on its socket does not keep the process alive
            // at shutdown.
            Processing.IsBackground = true;
            Processing.Start();
        }

        /// <summary>
        /// Stops the session from another thread and waits for it. flTerminated is set before
        /// flCancel so no exception raised after the cancel gets logged. Join returns only after
        /// DoProcess has run all its finally blocks: device disposed, folder lock released,
        /// exclusive slot cleared, socket closed and session removed from the list. Calling this on
        /// the session's own thread would make Join wait for itself.
        /// </summary>
        public void Destroy()
        {
            flTerminated = true;
            Connection.flCancel = true;
            if (Processing != null)
            {
                Processing.Join();
                Processing = null;
            }
        }

        /// <summary>
        /// Thread body holding the whole protocol for one connection, in a fixed order: confirm,
        /// device ID, registry reply, security descriptor and reply, exclusive slot, folder lock,
        /// existence and database checks, then one command code and its exchange. Each failing
        /// check writes a negative status before throwing, so the device learns the reason before
        /// the socket closes; the nested finally blocks undo the steps in reverse order.
        /// </summary>
        private void DoProcess()
        {
            // Registered before the try so the outer finally that removes the session runs on
            // every path, including failures before the socket is initialised.
            Server.DeviceSessions.Add(this);
            // Declared outside the try so the error log can name the device; it stays empty if the
            // failure happens before identification.
            string DeviceID = "";
            try
            {
                // Fixes the thread culture so double.ToString in the portion XML and the formatted
                // timestamps in the content list write '.' as decimal separator, whatever the
                // server's regional settings are.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");

                // Resets the per-session state before any exchange. Order.OrderID = 0 is what
                // DoOnExpertIsProcessing later tests to know whether an order was created in this
                // session.
                DeviceItem = null;
                Order.OrderID = 0;
                DispatchedExpert = null;

                try
                {
                    // Prepares the accepted socket; any exception from here on still reaches the
                    // finally that closes it.
                    Connection.socket.Init();

                    IPEndPoint RemoteAddress = ((IPEndPoint)(Connection.socket.RemoteEndPoint));

                    // connection established

                    // send confirm

                    int Confirm = 1;
                    // The confirmation is the 4-byte integer 1 in the machine's byte order,
                    // little-endian on x86 and x64, written as raw data rather than through
                    // Connection_WriteDescriptor.
                    byte[] ConfirmData = BitConverter.GetBytes(Confirm);
                    TConnection.Connection_WriteData(Connection, ConfirmData);

                    // read device identification

                    int IDLength = TConnection.Connection_ReadDescriptor(Connection, CancelTimeout);
                    // Length-prefixed ID: the descriptor gives the byte count, the read waits at
                    // most CancelTimeout seconds, and the bytes are decoded as ASCII, so any byte
                    // above 127 becomes '?'.
                    byte[] IDData = new byte[IDLength];
                    TConnection.Connection_ReadData(Connection, IDData, IDData.Length, CancelTimeout);
                    Encoding codepage = System.Text.Encoding.ASCII;
                    DeviceID = codepage.GetString(IDData);

                    // The device folder path is built from the raw ID string; the same path serves
                    // as the TNamedLock name and as the TMeasurementDevice location.
                    string DeviceFolder = TElviTro.DevicesFolder + "/" + DeviceID;
                    // Registry lookup by ID. An unknown ID gets -10 and the session ends; a known
                    // ID gets 0 and moves on to the password check.
                    DeviceItem = Server.Devices.Devices_GetItem(DeviceID);
                    if (DeviceItem == null)
                    {
                        TConnection.Connection_WriteDescriptor(Connection, -10);
                        throw new Exception("unknown device in local list - " + DeviceID);
                    }
                    else
                        TConnection.Connection_WriteDescriptor(Connection, 0);

                    // device security check

                    int DescriptorSize = TConnection.Connection_ReadDescriptor(Connection);
                    byte[] SecurityDescriptor;
                    // A size of 0 or less means the device sent no descriptor; null is then passed
                    // to TestSecurityDescriptorV1, which decides the result for that case.
                    if (DescriptorSize > 0)
                    {
                        SecurityDescriptor = new byte[DescriptorSize];
                        TConnection.Connection_ReadData(Connection, SecurityDescriptor);
                    }
                    else
                        SecurityDescriptor = null;

                    // Checks the descriptor against the name and password registered for this ID.
                    // Success is acknowledged with 0; failure gets -13 followed by an exception
                    // that ends the session.
                    if (TConnection.TestSecurityDescriptorV1(SecurityDescriptor, DeviceItem.DeviceName, DeviceItem.DevicePassword))
                        TConnection.Connection_WriteDescriptor(Connection, 0);
                    else
                    {
                        TConnection.Connection_WriteDescriptor(Connection, -13);
                        throw new Exception("wrong device name or password: " + DeviceID);
                    }

                    // wait for EXCLUSIVE access

                    DateTime WaitBegin = DateTime.Now.AddSeconds(CancelTimeout);
                    // Polls for the exclusive slot every 100 ms. Each pass, under the entry lock,
                    // either claims a free slot or sets the holding session's flCancel so that
                    // session aborts and its finally clears the slot. Example: an older connection
                    // holds the slot, this pass cancels it, the older thread exits within a few
                    // polls and a later pass claims the slot. After 30 s without success -12 is
                    // written.
                    while (true)
                    {
                        // The lock makes the null test and the assignment one step, so two new
                        // sessions for the same device cannot both claim the slot.
                        lock (DeviceItem)
                        {
                            if (DeviceItem.DeviceSession == null)
                            {
                                DeviceItem.DeviceSession = this;
                                break;
                            }
                            else
                                DeviceItem.DeviceSession.Connection.flCancel = true;
                        }

                        // Sleeps outside the lock so the holding session can take the same lock in
                        // its finally and release the slot.
                        Thread.Sleep(100);

                        // The deadline is checked only after a failed claim and a sleep, so a slot
                        // freed within the last poll is still taken.
                        if (DateTime.Now > WaitBegin)
                        {
                            TConnection.Connection_WriteDescriptor(Connection, -12);
                            throw new Exception("!!! Device is busy by another connection");
                        }
                    }

                    // Entered only after the slot is claimed; its finally is the only place this
                    // session clears DeviceItem.DeviceSession.
                    try
                    {
                        // Second lock, on the device folder by name, waited for up to 30000 ms. A
                        // null return means another holder kept it, and the device gets -12 as for
                        // a busy slot.
                        TNamedLock L2 = TNamedLock.TryLock(DeviceFolder, CancelTimeout * 1000);
                        if (L2 == null)
                        {
                            TConnection.Connection_WriteDescriptor(Connection, -12);
                            throw new Exception("server device is busy - " + DeviceID);
                        }
                        try
                        {
                            // The folder must hold a measurement device instance; otherwise -10,
                            // the same code as an unknown registry ID.
                            if (!TMeasurementDevice.IsExists(DeviceFolder))
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -10);
                                throw new Exception("unknown device - " + DeviceID);
                            }

                            // The database check applies only while the adapter is connected; with
                            // no connection any registered device with a valid folder is accepted.
                            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                            {
                                // A non-zero result is forwarded to the device unchanged as the
                                // status descriptor, and then the session ends.
                                int rc = Server.ExpertsServer.DatabaseAdapter.IsDeviceEnabled(DeviceID);
                                if (rc != 0)
                                {
                                    TConnection.Connection_WriteDescriptor(Connection, rc);
                                    throw new Exception("device is disabled in database - " + DeviceID + ", RC = " + rc.ToString());
                                }
                            }

                            // From here MeasurementDevice.Password is the key for payload
                            // decryption and reply encryption; the finally further down disposes
                            // the device after the command.
                            MeasurementDevice = new TMeasurementDevice(DeviceFolder);

                            try
                            {
                                // One command per connection: one code is read and handled, then
                                // cleanup closes the socket. Handlers use length-prefixed reads,
                                // mostly decrypted in place with the device password, and end with
                                // a status descriptor or with a length followed by data.
                                int eCommand = TConnection.Connection_ReadDescriptor(Connection);
                                switch (eCommand)
                                {
                                    // Codes 0, 37 and 38 do no work: the device is authenticated,
                                    // nothing more is exchanged, and the session closes.
                                    case 0:
                                        break;
                                    case 37:
                                        break;
                                    // Uploads one measurement archive and processes it at Normal
                                    // priority, with no named expert, policy Unknown and a
                                    // dispatch timeout argument of 1.
                                    case 1:
                                        {
                                            // The payload is read whole into B and decrypted in
                                            // place; its size comes from the preceding descriptor.
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            // The archive is copied into a memory stream because
                                            // Measurement_SaveFileStream rewinds its stream and
                                            // reads it as a zip.
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                // Both stay empty until unpacking returns, so the
                                                // finally below deletes only a folder whose unpack
                                                // completed.
                                                string MeasurementName = "";
                                                string MeasurementFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        // Zip format errors map to -13 and any other failure
                                                        // to -1. 0 is sent only after the files are on disk
                                                        // and before processing, so the device receives the
                                                        // storage result before any processing frames.
                                                        Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                        // Rebuilds the folder the unpack wrote: device
                                                        // folder, TMeasurementDevice.MeasurementsFolder,
                                                        // then the archive's directory name.
                                                        MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                        // sucessfully stored
                                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    // ProcessMeasurement catches its own exceptions and
                                                    // reports them to the device as error frames, so
                                                    // control normally comes back here and the folder is
                                                    // then removed.
                                                    ProcessMeasurement(DeviceItem, MeasurementFolder, TMeasurementType.Standard, "", TMeasurementProcessPriority.Normal, TDispatchExpertPolicy.Unknown, 1, false, false);
                                                }
                                                finally
                                                {
                                                    // The unpacked folder exists only for this command:
                                                    // it is deleted after processing whether or not
                                                    // processing succeeded.
                                                    if (MeasurementFolder != "")
                                                        Directory.Delete(MeasurementFolder, true);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Uploads an object archive into the objects folder. Failures
                                    // are reported as -13 or -1 but not rethrown, so the session
                                    // then closes normally without an error log entry.
                                    case 4:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                MemoryStream.Write(B, 0, B.Length);
                                                try
                                                {
                                                    // Writes into TElviTro.ObjectsFolder under the
                                                    // archive's directory name, replacing any existing
                                                    // folder of that name while holding that folder's
                                                    // named lock.
                                                    Object_SaveFileStream(MemoryStream, DeviceID);
                                                    // sucessfully stored
                                                    TConnection.Connection_WriteDescriptor(Connection, 0);
                                                }
                                                catch (ZipException)
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -13);
                                                }
                                                catch (Exception)
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Existence query for an object: the ID is decoded with code
                                    // page 1251 (Windows Cyrillic) and the reply is 0 if the
                                    // folder holds an object instance, otherwise -1. No exception
                                    // follows a -1 here.
                                    case 5:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string ObjectID = EncodingWin.GetString(B, 0, B.Length);
                                            string ObjectFolder = TElviTro.ObjectsFolder + "/" + ObjectID;
                                            int RC;
                                            // Uses the same lock name that Object_SaveFileStream
                                            // takes for this folder, so the check never sees a
                                            // folder being replaced; the lock is released before
                                            // the reply.
                                            TNamedLock L0 = TNamedLock.Lock(ObjectFolder);
                                            try
                                            {
                                                if (MeasurementObjects.TMeasurementObject.IsInstanceExists(ObjectFolder))
                                                    RC = 0 /* already exists */;
                                                else
                                                    RC = -1;
                                            }
                                            finally
                                            {
                                                L0.Unlock();
                                            }
                                            TConnection.Connection_WriteDescriptor(Connection, RC);
                                            break;
                                        }
                                    // Sends every file of one object measurement as an encrypted
                                    // zip. MID is a '/'-separated path under the objects folder:
                                    // for MID "123/456" the first part "123" names the patient
                                    // folder that is locked, and the last part "456" is the
                                    // measurement name handed to the ESN refresh.
                                    case 7:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string MID = EncodingWin.GetString(B, 0, B.Length);
                                            string MeasurementFolder = TElviTro.ObjectsFolder + "/" + MID;
                                            string[] v = MID.Split('/');
                                            string PID = v[0];
                                            string MeasurementName = v[v.Length - 1];
                                            string PatientFolder = TElviTro.ObjectsFolder + "/" + PID;
                                            // Devices with role Private are refused with -14
                                            // before any folder work; every other role proceeds to
                                            // the default branch.
                                            TMeasurementDeviceRole oper = DeviceItem.DeviceRole;
                                            switch (oper)
                                            {
                                                case TMeasurementDeviceRole.Private:
                                                    TConnection.Connection_WriteDescriptor(Connection, -14);
                                                    throw new Exception("cmdSendObjectMeasurement: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");

                                                default:
                                                    {
                                                        // The archive is built entirely in memory and sent
                                                        // only after the patient lock is released.
                                                        MemoryStream MS = new MemoryStream();
                                                        try
                                                        {
                                                            ZipOutputStream ZOS = new ZipOutputStream(MS);
                                                            try
                                                            {
                                                                // -1 means the measurement folder was not found; any
                                                                // value from 0 upward means it existed, even if
                                                                // empty, and that decides between the not-found
                                                                // error and a normal reply below.
                                                                int FilesCount = -1;
                                                                // The lock is on the patient folder, not the
                                                                // measurement folder, so it serialises with every
                                                                // other command and processing step that locks the
                                                                // same patient.
                                                                TNamedLock L1 = TNamedLock.Lock(PatientFolder);
                                                                try
                                                                {
                                                                    try
                                                                    {
                                                                        // Lets the ESN server refresh the measurement folder
                                                                        // before it is read; a failure answers -1 and ends
                                                                        // the session.
                                                                        this.Server.ESNServer.UpdateObjectMeasurementFolder(PatientFolder, MeasurementName, ref Connection.flCancel);
                                                                    }
                                                                    catch
                                                                    {
                                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                        throw;
                                                                    }
                                                                    // Existence is tested after the refresh, so the test
                                                                    // sees the folder as the refresh left it.
                                                                    if (TObjectMeasurement.IsInstanceExists(MeasurementFolder))
                                                                    {
                                                                        try
                                                                        {
                                                                            FilesCount = 0;

                                                                            // One CRC object is reused: it is reset before each
                                                                            // file, so every entry gets the CRC of its own bytes
                                                                            // only.
                                                                            Crc32 Checksum = new Crc32();
                                                                            // The measurement is opened only to choose the
                                                                            // compression level and is disposed before any file
                                                                            // is read.
                                                                            using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementFolder))
                                                                            {
                                                                                if (!Measurement.IsLongTermMeasurement())
                                                                                    ZOS.SetLevel(ZipCompressionLevel);
                                                                                else
                                                                                    ZOS.SetLevel(ZipCompressionLevelForBigData);
                                                                            }
                                                                            // Only files directly inside the folder are
                                                                            // included; Directory.GetFiles without a search
                                                                            // option does not walk subfolders.
                                                                            string[] sFiles = System.IO.Directory.GetFiles(MeasurementFolder);
                                                                            foreach (string FileName in sFiles)
                                                                            {
                                                                                FileStream FS = File.OpenRead(FileName);
                                                                                try
                                                                                {
                                                                                    int Size1 = (int)FS.Length;
                                                                                    // Each file is read whole into a buffer from
                                                                                    // TMemoryAllocator that the finally always returns,
                                                                                    // so peak memory is about one file plus the growing
                                                                                    // archive.
                                                                                    byte[] B1 = TMemoryAllocator.Allocate(Size1);
                                                                                    try
                                                                                    {
                                                                                        // Entry names repeat the MID path, so the device
                                                                                        // unpacks every file under the same relative path,
                                                                                        // for example "123/456/data.bin".
                                                                                        ZipEntry Entry = new ZipEntry(MID + "/" + Path.GetFileName(FileName));
                                                                                        FS.Read(B1, 0, Size1);
                                                                                        // Size and CRC are set on the entry before
                                                                                        // PutNextEntry writes its header.
                                                                                        Entry.Size = Size1;
                                                                                        Checksum.Reset();
                                                                                        Checksum.Update(new ArraySegment<byte>(B1, 0, Size1));
                                                                                        Entry.Crc = Checksum.Value;
                                                                                        ZOS.PutNextEntry(Entry);
                                                                                        ZOS.Write(B1, 0, Size1);
                                                                                    }
                                                                                    finally
                                                                                    {
                                                                                        TMemoryAllocator.Deallocate(ref B1);
                                                                                    }
                                                                                }
                                                                                finally
                                                                                {
                                                                                    FS.Close();
                                                                                }
                                                                                FilesCount++;
                                                                            }
                                                                            // Finish writes the zip central directory, so MS
                                                                            // holds a complete archive when its length is read
                                                                            // below.
                                                                            ZOS.Finish();
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            // Any read or zip failure answers -1 while the
                                                                            // patient lock is still held; the finally then
                                                                            // releases it.
                                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                            throw;
                                                                        }
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    // Released before the network write, so a slow
                                                                    // device does not keep other sessions away from this
                                                                    // patient.
                                                                    L1.Unlock();
                                                                }
                                                                // Reply: a length descriptor, then for FilesCount
                                                                // above 0 the encrypted archive. An existing but
                                                                // empty folder sends length 0 and no data; both
                                                                // cases log the send event.
                                                                if (FilesCount >= 0)
                                                                {
                                                                    if (FilesCount > 0)
                                                                        Length = (int)MS.Length;
                                                                    else
                                                                        Length = 0;
                                                                    TConnection.Connection_WriteDescriptor(Connection, Length);
                                                                    if (FilesCount > 0)
                                                                    {
                                                                        byte[] M = new byte[MS.Length];
                                                                        MS.Position = 0;
                                                                        MS.Read(M, 0, M.Length);
                                                                        // The length sent above is MS.Length, the size of
                                                                        // the archive before EncryptDataV1 is applied.
                                                                        TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(M, MeasurementDevice.Password));
                                                                    }
                                                                    DeviceItem.Log.WriteSendObjectMeasurementEvent(PID, MID);
                                                                }
                                                                else
                                                                {
                                                                    // Not found: -1, then an exception, so the session
                                                                    // ends with an error log entry.
                                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                    throw new Exception("cmdSendObjectMeasurement: object with ID " + MID + " is not found");
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                ZOS.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            MS.Close();
                                                        }
                                                    }
                                                    break;
                                            }
                                            break;
                                        }
                                    // Incremental variant of command 7. After the MID an optional
                                    // second payload describes the files the device already holds;
                                    // only files that TFolderExistingContent.IsItemNew reports as
                                    // new are zipped. No ESN refresh happens here.
                                    case 20:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string MID = EncodingWin.GetString(B, 0, B.Length);

                                            // Stays null when the device sends length 0 for the
                                            // second payload; every file is then sent.
                                            TFolderExistingContent ExistingContent = null;
                                            Length = TConnection.Connection_ReadDescriptor(Connection);
                                            if (Length > 0)
                                            {
                                                B = new byte[Length];
                                                TConnection.Connection_ReadData(Connection, B);
                                                TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                                string S = EncodingWin.GetString(B, 0, B.Length);
                                                ExistingContent = new TFolderExistingContent(S);
                                            }

                                            // MID is split exactly as in command 7: the first
                                            // segment names the patient folder that is locked.
                                            string MeasurementFolder = TElviTro.ObjectsFolder + "/" + MID;
                                            string[] v = MID.Split('/');
                                            string PID = v[0];
                                            string PatientFolder = TElviTro.ObjectsFolder + "/" + PID;
                                            TMeasurementDeviceRole oper = DeviceItem.DeviceRole;
                                            switch (oper)
                                            {
                                                case TMeasurementDeviceRole.Private:
                                                    TConnection.Connection_WriteDescriptor(Connection, -14);
                                                    throw new Exception("cmdSendObjectFDBMeasurement: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");

                                                default:
                                                    {
                                                        MemoryStream MS = new MemoryStream();
                                                        try
                                                        {
                                                            ZipOutputStream ZOS = new ZipOutputStream(MS);
                                                            try
                                                            {
                                                                int FilesCount = -1;
                                                                TNamedLock L1 = TNamedLock.Lock(PatientFolder);
                                                                try
                                                                {
                                                                    if (TObjectMeasurement.IsInstanceExists(MeasurementFolder))
                                                                    {
                                                                        try
                                                                        {
                                                                            FilesCount = 0;

                                                                            Crc32 Checksum = new Crc32();
                                                                            using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementFolder))
                                                                            {
                                                                                if (!Measurement.IsLongTermMeasurement())
                                                                                    ZOS.SetLevel(ZipCompressionLevel);
                                                                                else
                                                                                    ZOS.SetLevel(ZipCompressionLevelForBigData);
                                                                            }
                                                                            string[] sFiles = System.IO.Directory.GetFiles(MeasurementFolder);
                                                                            foreach (string FileName in sFiles)
                                                                            {
                                                                                // Each file's last write time is what IsItemNew
                                                                                // compares against the device's list.
                                                                                DateTime LastWriteTimeStamp = File.GetLastWriteTime(FileName);

                                                                                if (ExistingContent == null || ExistingContent.IsItemNew(Path.GetFileName(FileName), LastWriteTimeStamp))
                                                                                {
                                                                                    FileStream FS = File.OpenRead(FileName);
                                                                                    try
                                                                                    {
                                                                                        int Size1 = (int)FS.Length;
                                                                                        byte[] B1 = TMemoryAllocator.Allocate(Size1);
                                                                                        try
                                                                                        {
                                                                                            ZipEntry Entry = new ZipEntry(MID + "/" + Path.GetFileName(FileName));
                                                                                            FS.Read(B1, 0, Size1);
                                                                                            Entry.Size = Size1;
                                                                                            Checksum.Reset();
                                                                                            Checksum.Update(new ArraySegment<byte>(B1, 0, Size1));
                                                                                            Entry.Crc = Checksum.Value;
                                                                                            ZOS.PutNextEntry(Entry);
                                                                                            ZOS.Write(B1, 0, Size1);
                                                                                        }
                                                                                        finally
                                                                                        {
                                                                                            TMemoryAllocator.Deallocate(ref B1);
                                                                                        }
                                                                                    }
                                                                                    finally
                                                                                    {
                                                                                        FS.Close();
                                                                                    }
                                                                                    // FilesCount counts only included files, so a folder
                                                                                    // with nothing new answers length 0 and no data.
                                                                                    FilesCount++;
                                                                                }
                                                                            }
                                                                            ZOS.Finish();
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                            throw;
                                                                        }
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    L1.Unlock();
                                                                }
                                                                if (FilesCount >= 0)
                                                                {
                                                                    if (FilesCount > 0)
                                                                        Length = (int)MS.Length;
                                                                    else
                                                                        Length = 0;
                                                                    TConnection.Connection_WriteDescriptor(Connection, Length);
                                                                    if (FilesCount > 0)
                                                                    {
                                                                        byte[] M = new byte[MS.Length];
                                                                        MS.Position = 0;
                                                                        MS.Read(M, 0, M.Length);
                                                                        // In this command the archive bytes go out as
                                                                        // produced, without EncryptDataV1, so the device
                                                                        // side reads a plain zip here.
                                                                        TConnection.Connection_WriteData(Connection, M);
                                                                    }
                                                                    DeviceItem.Log.WriteSendObjectMeasurementEvent(PID, MID);
                                                                }
                                                                else
                                                                {
                                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                    throw new Exception("cmdSendObjectFDBMeasurement: object with ID " + MID + " is not found");
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                ZOS.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            MS.Close();
                                                        }
                                                    }
                                                    break;
                                            }
                                            break;
                                        }
                                    // Sends listed files with resume offsets. The optional second
                                    // payload is a comma-separated list of "name" or
                                    // "name:offset"; for "a.dat:100,b.xml" Files becomes a.dat and
                                    // b.xml and Sizes becomes 100 and 0, so a.dat is sent from
                                    // byte 100 to the end and b.xml whole.
                                    case 18:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string MID = EncodingWin.GetString(B, 0, B.Length);

                                            string[] Files = null;
                                            Length = TConnection.Connection_ReadDescriptor(Connection);
                                            if (Length > 0)
                                            {
                                                B = new byte[Length];
                                                TConnection.Connection_ReadData(Connection, B);
                                                TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                                string strFiles = EncodingWin.GetString(B, 0, B.Length);
                                                Files = strFiles.Split(',');
                                            }

                                            // Sizes defaults to 0 for names without a colon. A
                                            // non-numeric offset makes Convert.ToInt32 throw, and
                                            // the session ends without a reply descriptor.
                                            int[] Sizes = null;
                                            if (Files != null)
                                            {
                                                int L = Files.Length;
                                                Sizes = new int[L];
                                                for (int i = 0; i < L; i++)
                                                {
                                                    string F = Files[i];
                                                    if (F.Contains(":"))
                                                    {
                                                        string[] ff = F.Split(':');
                                                        Files[i] = ff[0];
                                                        Sizes[i] = Convert.ToInt32(ff[1]);
                                                    }
                                                }
                                            }

                                            string MeasurementFolder = TElviTro.ObjectsFolder + "/" + MID;
                                            string[] v = MID.Split('/');
                                            string PID = v[0];
                                            string PatientFolder = TElviTro.ObjectsFolder + "/" + PID;
                                            TMeasurementDeviceRole oper = DeviceItem.DeviceRole;
                                            switch (oper)
                                            {
                                                case TMeasurementDeviceRole.Private:
                                                    TConnection.Connection_WriteDescriptor(Connection, -14);
                                                    throw new Exception("cmdSendObjectFDBMeasurementByList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");

                                                default:
                                                    {
                                                        MemoryStream MS = new MemoryStream();
                                                        try
                                                        {
                                                            ZipOutputStream ZOS = new ZipOutputStream(MS);
                                                            try
                                                            {
                                                                int FilesCount = -1;
                                                                TNamedLock L1 = TNamedLock.Lock(PatientFolder);
                                                                try
                                                                {
                                                                    if (TObjectMeasurement.IsInstanceExists(MeasurementFolder))
                                                                    {
                                                                        try
                                                                        {
                                                                            FilesCount = 0;

                                                                            Crc32 Checksum = new Crc32();
                                                                            using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementFolder))
                                                                            {
                                                                                if (!Measurement.IsLongTermMeasurement())
                                                                                    ZOS.SetLevel(ZipCompressionLevel);
                                                                                else
                                                                                    ZOS.SetLevel(ZipCompressionLevelForBigData);
                                                                            }
                                                                            // With a list only the listed files are sent;
                                                                            // without one every file in the folder is sent
                                                                            // whole.
                                                                            if (Files != null)
                                                                            {
                                                                                for (int i = 0; i < Files.Length; i++)
                                                                                {
                                                                                    string S = MeasurementFolder + "/" + Files[i];
                                                                                    // A name is used only when both MID and the file
                                                                                    // name pass IsSafeRelativePath and the file exists;
                                                                                    // other names are skipped without counting, so a
                                                                                    // list of only missing files answers length 0.
                                                                                    if (IsSafeRelativePath(MID) && IsSafeRelativePath(Files[i]) && Utils.File.Exists(S))
                                                                                    {
                                                                                        using (FileStream FS = File.OpenRead(S))
                                                                                        {
                                                                                            // Seeks to the device's offset and sends only the
                                                                                            // remaining tail, so the entry size is the tail
                                                                                            // length: a 250-byte file with offset 100 gives a
                                                                                            // 150-byte entry.
                                                                                            FS.Position = (long)Sizes[i];

                                                                                            int Size1 = (int)(FS.Length - FS.Position);
                                                                                            byte[] B1 = TMemoryAllocator.Allocate(Size1);
                                                                                            try
                                                                                            {
                                                                                                ZipEntry Entry = new ZipEntry(MID + "/" + Path.GetFileName(S));
                                                                                                FS.Read(B1, 0, Size1);
                                                                                                Entry.Size = Size1;
                                                                                                Checksum.Reset();
                                                                                                Checksum.Update(new ArraySegment<byte>(B1, 0, Size1));
                                                                                                Entry.Crc = Checksum.Value;
                                                                                                // DosTime carries the server file's last write time,
                                                                                                // at the two-second resolution of the DOS time
                                                                                                // format.
                                                                                                Entry.DosTime = TMSDosTimeConverter.ToDosTime(File.GetLastWriteTime(S));
                                                                                                ZOS.PutNextEntry(Entry);
                                                                                                ZOS.Write(B1, 0, Size1);
                                                                                            }
                                                                                            finally
                                                                                            {
                                                                                                TMemoryAllocator.Deallocate(ref B1);
                                                                                            }
                                                                                        }
                                                                                        FilesCount++;
                                                                                    }
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // Without a list, files are sent whole, each with
                                                                                // its last write time as DosTime.
                                                                                string[] sFiles = System.IO.Directory.GetFiles(MeasurementFolder);
                                                                                foreach (string FileName in sFiles)
                                                                                {
                                                                                    using (FileStream FS = File.OpenRead(FileName))
                                                                                    {
                                                                                        int Size1 = (int)FS.Length;
                                                                                        byte[] B1 = TMemoryAllocator.Allocate(Size1);
                                                                                        try
                                                                                        {
                                                                                            ZipEntry Entry = new ZipEntry(MID + "/" + Path.GetFileName(FileName));
                                                                                            FS.Read(B1, 0, Size1);
                                                                                            Entry.DateTime = DateTime.Now;
                                                                                            Entry.Size = Size1;
                                                                                            Checksum.Reset();
                                                                                            Checksum.Update(new ArraySegment<byte>(B1, 0, Size1));
                                                                                            Entry.Crc = Checksum.Value;
                                                                                            Entry.DosTime = TMSDosTimeConverter.ToDosTime(File.GetLastWriteTime(FileName));
                                                                                            ZOS.PutNextEntry(Entry);
                                                                                            ZOS.Write(B1, 0, Size1);
                                                                                        }
                                                                                        finally
                                                                                        {
                                                                                            TMemoryAllocator.Deallocate(ref B1);
                                                                                        }
                                                                                    }
                                                                                    FilesCount++;
                                                                                }
                                                                            }
                                                                            ZOS.Finish();
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                            throw;
                                                                        }
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    L1.Unlock();
                                                                }
                                                                if (FilesCount >= 0)
                                                                {
                                                                    if (FilesCount > 0)
                                                                        Length = (int)MS.Length;
                                                                    else
                                                                        Length = 0;
                                                                    TConnection.Connection_WriteDescriptor(Connection, Length);
                                                                    if (FilesCount > 0)
                                                                    {
                                                                        byte[] M = new byte[MS.Length];
                                                                        MS.Position = 0;
                                                                        MS.Read(M, 0, M.Length);
                                                                        // As in command 20, the archive is written without
                                                                        // EncryptDataV1.
                                                                        TConnection.Connection_WriteData(Connection, M);
                                                                    }
                                                                    DeviceItem.Log.WriteSendObjectMeasurementEvent(PID, MID);
                                                                }
                                                                else
                                                                {
                                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                    throw new Exception("cmdSendObjectFDBMeasurementByList: object with ID " + MID + " is not found");
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                ZOS.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            MS.Close();
                                                        }
                                                    }
                                                    break;
                                            }
                                            break;
                                        }
                                    // Returns an XML listing of the measurement folder instead of
                                    // its files: one element per file, named Item0, Item1 and so
                                    // on, each holding Name and ChangeTimeStamp. A missing folder
                                    // and an empty one both answer 0.
                                    case 19:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string MID = EncodingWin.GetString(B, 0, B.Length);
                                            string MeasurementFolder = TElviTro.ObjectsFolder + "/" + MID;
                                            string[] v = MID.Split('/');
                                            string PID = v[0];
                                            string PatientFolder = TElviTro.ObjectsFolder + "/" + PID;
                                            TMeasurementDeviceRole oper = DeviceItem.DeviceRole;
                                            switch (oper)
                                            {
                                                case TMeasurementDeviceRole.Private:
                                                    TConnection.Connection_WriteDescriptor(Connection, -14);
                                                    throw new Exception("cmdSendObjectFDBMeasurementContentList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");

                                                default:
                                                    {
                                                        MemoryStream MS = new MemoryStream();
                                                        try
                                                        {
                                                            TNamedLock L1 = TNamedLock.Lock(PatientFolder);
                                                            try
                                                            {
                                                                if (TObjectMeasurement.IsInstanceExists(MeasurementFolder))
                                                                {
                                                                    try
                                                                    {
                                                                        int FilesCount = 0;
                                                                        // MetaInfo;
                                                                        XmlTextWriter XTW = new XmlTextWriter(MS, Encoding.GetEncoding(1251));
                                                                        try
                                                                        {
                                                                            XTW.WriteStartDocument();
                                                                            XTW.WriteStartElement("ROOT");

                                                                            string[] sFiles = System.IO.Directory.GetFiles(MeasurementFolder);
                                                                            foreach (string FileName in sFiles)
                                                                            {
                                                                                string S = Path.GetFileName(FileName);
                                                                                DateTime DT = File.GetLastWriteTime(FileName);
                                                                                // Element names carry the running index: the first
                                                                                // file is Item0, the second Item1.
                                                                                XTW.WriteStartElement("Item" + FilesCount.ToString());

                                                                                XTW.WriteStartElement("Name");
                                                                                XTW.WriteString(S);
                                                                                XTW.WriteEndElement();

                                                                                XTW.WriteStartElement("ChangeTimeStamp");
                                                                                // The timestamp is an OLE Automation date, a day
                                                                                // count with the time of day as fraction, written
                                                                                // with up to six decimals, so a time of noon ends in
                                                                                // .5. The en-US culture set at session start makes
                                                                                // the separator '.'.
                                                                                XTW.WriteString(DT.ToOADate().ToString("0.######"));
                                                                                XTW.WriteEndElement();

                                                                                XTW.WriteEndElement();
                                                                                FilesCount++;
                                                                            }
                                                                            XTW.WriteEndElement();
                                                                            XTW.WriteEndDocument();
                                                                            // Flush pushes the writer's buffered output into MS
                                                                            // before MS.Length is read.
                                                                            XTW.Flush();

                                                                            // Length and data are sent only when at least one
                                                                            // file was listed; the count never includes
                                                                            // subfolders.
                                                                            if (FilesCount > 0)
                                                                            {
                                                                                Length = (int)MS.Length;
                                                                                byte[] M = new byte[Length];
                                                                                MS.Position = 0;
                                                                                MS.Read(M, 0, M.Length);
                                                                                // Unlike commands 20 and 18, this reply is encrypted
                                                                                // with the device password.
                                                                                TConnection.Connection_WriteDescriptor(Connection, Length);
                                                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(M, MeasurementDevice.Password));
                                                                            }
                                                                            else
                                                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                                                        }
                                                                        finally
                                                                        {
                                                                            XTW.Close();
                                                                        }
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                        throw;
                                                                    }
                                                                }
                                                                else
                                                                    TConnection.Connection_WriteDescriptor(Connection, 0);
                                                            }
                                                            finally
                                                            {
                                                                L1.Unlock();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            MS.Close();
                                                        }
                                                    }
                                                    break;
                                            }
                                            break;
                                        }
                                    // Lists an object's measurements through the ESN server,
                                    // limited to the domains of this device's user. The object ID
                                    // must parse as an integer; otherwise Convert.ToInt32 throws
                                    // inside the try and the device gets -1.
                                    case 6:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string ObjectID = EncodingWin.GetString(B, 0, B.Length);
                                            string ObjectFolder = TElviTro.ObjectsFolder + "/" + ObjectID;

                                            // The Private role is refused before the object lock
                                            // is taken.
                                            if (DeviceItem.DeviceRole == TMeasurementDeviceRole.Private)
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -14);
                                                throw new Exception("cmdSendObjectMeasurementsList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");
                                            }

                                            string Result;
                                            // The object lock covers both the domain lookup and
                                            // the list query and is released before the reply.
                                            TNamedLock L0 = TNamedLock.Lock(ObjectFolder);
                                            try
                                            {
                                                string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                                try
                                                {
                                                    Result = Server.ESNServer.GetObjectMeasurementsList1(Convert.ToInt32(ObjectID), UserDomains, ref Connection.flCancel);
                                                }
                                                catch
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                            }
                                            finally
                                            {
                                                L0.Unlock();
                                            }
                                            // Null and empty results both answer length 0;
                                            // otherwise the text is encoded with code page 1251
                                            // and encrypted.
                                            if (Result != null && Result != "")
                                            {
                                                byte[] B1 = EncodingWin.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            DeviceItem.Log.WriteSendObjectMeasurementsListEvent(ObjectID);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObjectMeasurementsList, Object: " + ObjectID);
                                            break;
                                        }
                                    // Variant with list flags. The ESN result is XML whose Items
                                    // children each give a TimeID, and the reply is their
                                    // comma-separated list with the flags appended to each entry;
                                    // for TimeIDs t1 and t2 and flags 3 the text is "t1:3,t2:3".
                                    case 29:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string ObjectID = EncodingWin.GetString(B, 0, B.Length);
                                            string ObjectFolder = TElviTro.ObjectsFolder + "/" + ObjectID;
                                            // The flags are a bare descriptor after the ID and go
                                            // unchanged to GetObjectMeasurementsList2 and into
                                            // every reply entry.
                                            int ListFlags = TConnection.Connection_ReadDescriptor(Connection);

                                            if (DeviceItem.DeviceRole == TMeasurementDeviceRole.Private)
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -14);
                                                throw new Exception("cmdSendObjectMeasurementsList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");
                                            }

                                            string Result;
                                            TNamedLock L0 = TNamedLock.Lock(ObjectFolder);
                                            try
                                            {
                                                string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                                try
                                                {
                                                    Result = Server.ESNServer.GetObjectMeasurementsList2(Convert.ToInt32(ObjectID), ListFlags, UserDomains, ref Connection.flCancel);
                                                }
                                                catch
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                            }
                                            finally
                                            {
                                                L0.Unlock();
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                // Parsing expects a root with an Items child and a
                                                // TimeID in every item; a missing node makes
                                                // InnerText throw, and the session ends without a
                                                // reply descriptor.
                                                XmlDocument Doc = new XmlDocument();
                                                Doc.LoadXml(Result);
                                                XmlNode root = Doc.DocumentElement;
                                                XmlNode Items = root.SelectSingleNode("Items");

                                                StringBuilder MID = new StringBuilder();
                                                for (int i = 0; i < Items.ChildNodes.Count; i++)
                                                {
                                                    XmlNode Item = Items.ChildNodes[i];
                                                    string TimeID = Item.SelectSingleNode("TimeID").InnerText;
                                                    string MType = Item.SelectSingleNode("MeasurementType").InnerText;
                                                    if (i > 0)
                                                        MID.Append(",");
                                                    MID.Append(TimeID + ":" + ListFlags.ToString());
                                                }
                                                Result = MID.ToString();
                                                byte[] B1 = EncodingWin.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            DeviceItem.Log.WriteSendObjectMeasurementsListEvent(ObjectID);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObjectMeasurementsList1, Object: " + ObjectID);
                                            break;
                                        }
                                    // Same query as command 29, but the ESN XML is sent as it is,
                                    // UTF-8 encoded and encrypted, instead of as a TimeID list.
                                    case 31:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string ObjectID = EncodingWin.GetString(B, 0, B.Length);
                                            string ObjectFolder = TElviTro.ObjectsFolder + "/" + ObjectID;
                                            int ListFlags = TConnection.Connection_ReadDescriptor(Connection);

                                            if (DeviceItem.DeviceRole == TMeasurementDeviceRole.Private)
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -14);
                                                throw new Exception("cmdSendObjectMeasurementsList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");
                                            }

                                            string Result;
                                            TNamedLock L0 = TNamedLock.Lock(ObjectFolder);
                                            try
                                            {
                                                string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                                try
                                                {
                                                    Result = Server.ESNServer.GetObjectMeasurementsList2(Convert.ToInt32(ObjectID), ListFlags, UserDomains, ref Connection.flCancel);
                                                }
                                                catch
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                            }
                                            finally
                                            {
                                                L0.Unlock();
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                byte[] B1 = Encoding.UTF8.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            DeviceItem.Log.WriteSendObjectMeasurementsListEvent(ObjectID);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObjectMeasurementsList2, Object: " + ObjectID);
                                            break;
                                        }
                                    // Query built by the device: its XML request gets a
                                    // UserDomains element holding this device's user domains
                                    // appended to the root, and the whole document goes to
                                    // GetObjectMeasurementsList3. No object lock is taken.
                                    case 36:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string RequestContext = EncodingWin.GetString(B, 0, B.Length);

                                            if (DeviceItem.DeviceRole == TMeasurementDeviceRole.Private)
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -14);
                                                throw new Exception("cmdSendObjectMeasurementsList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");
                                            }

                                            string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                            XmlDocument Doc = new XmlDocument();
                                            // RequestContext must be well-formed XML; LoadXml
                                            // throws otherwise, and no reply descriptor is written
                                            // before the session ends.
                                            Doc.LoadXml(RequestContext);

                                            XmlNode root = Doc.DocumentElement;
                                            XmlNode nodeXMLParams = Doc.CreateElement("UserDomains");
                                            nodeXMLParams.InnerText = UserDomains;
                                            root.AppendChild(nodeXMLParams);

                                            RequestContext = Doc.OuterXml;

                                            // Errors from this call are not mapped to -1; they end
                                            // the session through the general catch.
                                            string Result = Server.ESNServer.GetObjectMeasurementsList3(RequestContext, ref Connection.flCancel);

                                            if (Result != null && Result != "")
                                            {
                                                byte[] B1 = System.Text.Encoding.UTF8.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            // Logged with an empty object ID, as the request names
                                            // no single object.
                                            DeviceItem.Log.WriteSendObjectMeasurementsListEvent("");
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObjectMeasurementsList3");
                                            break;
                                        }
                                    // Object search by description: the request XML gets a
                                    // CallerID element holding the device ID and a Domains element
                                    // holding the user's domains, then goes to the ESN patient
                                    // list query through GetObjectsByDescription. Replies are
                                    // UTF-8 and encrypted.
                                    case 8:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string RequestContext = EncodingWin.GetString(B, 0, B.Length);

                                            if (DeviceItem.DeviceRole == TMeasurementDeviceRole.Private)
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -14);
                                                throw new Exception("cmdSendObjectsList: operation is not allowed for device: " + DeviceItem.DeviceName + "(" + DeviceItem.DeviceID + ")");
                                            }

                                            string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                            XmlDocument Doc = new XmlDocument();
                                            Doc.LoadXml(RequestContext);
                                            
                                            XmlNode root = Doc.DocumentElement;
                                            XmlNode nodeXMLParams = Doc.CreateElement("CallerID");
                                            nodeXMLParams.InnerText = DeviceID;
                                            root.AppendChild(nodeXMLParams);

                                            XmlNode domains = Doc.CreateElement("Domains");
                                            domains.InnerText = UserDomains;
                                            root.AppendChild(domains);

                                            RequestContext = Doc.OuterXml;

                                            string Result;
                                            try
                                            {
                                                // Only failures of the query itself answer -1; XML
                                                // errors in the request end the session earlier
                                                // without a reply.
                                                GetObjectsByDescription(RequestContext, out Result);
                                            }
                                            catch
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                throw;
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                byte[] B1 = System.Text.Encoding.UTF8.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObjectsList");
                                            break;
                                        }
                                    // Downloads a whole object folder as an encrypted zip. Under
                                    // the object lock the ESN server refreshes the folder,
                                    // Measurements.txt is regenerated, and every top-level file,
                                    // the new Measurements.txt included, is zipped at
                                    // ZipCompressionLevel with entry names "ObjectID/filename".
                                    case 9:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string ObjectID = EncodingWin.GetString(B, 0, B.Length);
                                            string ObjectFolder = TElviTro.ObjectsFolder + "/" + ObjectID;
                                            MemoryStream MS = new MemoryStream();
                                            try
                                            {
                                                ZipOutputStream ZOS = new ZipOutputStream(MS);
                                                try
                                                {
                                                    int FilesCount = -1;
                                                    TNamedLock L1 = TNamedLock.Lock(ObjectFolder);
                                                    try
                                                    {
                                                        // The refresh runs before the existence test with
                                                        // both flags true; a failure here is not mapped to
                                                        // -1 and ends the session through the general catch.
                                                        Server.ESNServer.UpdatePatientFolder(ObjectFolder, true, true, ref Connection.flCancel);
                                                        if (MeasurementObjects.TMeasurementObject.IsInstanceExists(ObjectFolder))
                                                        {
                                                            // Формирование содержимого архива

                                                            // update Measurements.txt
                                                            MeasurementObjects.TMeasurementObject MObject = new MeasurementObjects.TMeasurementObject(ObjectFolder);
                                                            try
                                                            {
                                                                string S;
                                                                // Measurements.txt is rewritten from
                                                                // Measurements_GetStandardList as ASCII;
                                                                // FileMode.Create truncates an older copy, so the
                                                                // archive carries the list as built now.
                                                                MObject.Measurements_GetStandardList(out S);
                                                                using (FileStream FS1 = new FileStream(ObjectFolder + "/Measurements.txt", FileMode.Create))
                                                                {
                                                                    B = Encoding.ASCII.GetBytes(S);
                                                                    FS1.Write(B, 0, B.Length);
                                                                }
                                                            }
                                                            catch
                                                            {
                                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                throw;
                                                            }
                                                            // (end) update Measurements.txt

                                                            try
                                                            {
                                                                FilesCount = 0;

                                                                Crc32 Checksum = new Crc32();
                                                                // Whole object folders always use
                                                                // ZipCompressionLevel; there is no long-term check
                                                                // here.
                                                                ZOS.SetLevel(ZipCompressionLevel);
                                                                string[] sFiles = System.IO.Directory.GetFiles(ObjectFolder);
                                                                foreach (string FileName in sFiles)
                                                                {
                                                                    FileStream FS = File.OpenRead(FileName);
                                                                    try
                                                                    {
                                                                        int Size1 = (int)FS.Length;
                                                                        byte[] B1 = TMemoryAllocator.Allocate(Size1);
                                                                        try
                                                                        {
                                                                            ZipEntry Entry = new ZipEntry(ObjectID + "/" + Path.GetFileName(FileName));
                                                                            FS.Read(B1, 0, Size1);
                                                                            Entry.Size = Size1;
                                                                            Checksum.Reset();
                                                                            Checksum.Update(new ArraySegment<byte>(B1, 0, Size1));
                                                                            Entry.Crc = Checksum.Value;
                                                                            ZOS.PutNextEntry(Entry);
                                                                            ZOS.Write(B1, 0, Size1);
                                                                        }
                                                                        finally
                                                                        {
                                                                            TMemoryAllocator.Deallocate(ref B1);
                                                                        }
                                                                    }
                                                                    finally
                                                                    {
                                                                        FS.Close();
                                                                    }
                                                                    FilesCount++;
                                                                }
                                                                ZOS.Finish();
                                                            }
                                                            catch
                                                            {
                                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                throw;
                                                            }
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        L1.Unlock();
                                                    }
                                                    // Same reply pattern as command 7, reusing Size for
                                                    // the archive length.
                                                    if (FilesCount >= 0)
                                                    {
                                                        if (FilesCount > 0)
                                                            Size = (int)MS.Length;
                                                        else
                                                            Size = 0;
                                                        TConnection.Connection_WriteDescriptor(Connection, Size);
                                                        if (FilesCount > 0)
                                                        {
                                                            byte[] M = new byte[MS.Length];
                                                            MS.Position = 0;
                                                            MS.Read(M, 0, M.Length);
                                                            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(M, MeasurementDevice.Password));
                                                        }
                                                        DeviceItem.Log.WriteSendObjectEvent(ObjectID);
                                                        EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdSendObject, Object: " + ObjectID);
                                                    }
                                                    else
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw new Exception("cmdSendObject: object with ID " + ObjectID + " is not found");
                                                    }
                                                }
                                                finally
                                                {
                                                    ZOS.Close();
                                                }
                                            }
                                            finally
                                            {
                                                MS.Close();
                                            }
                                            break;
                                        }
                                    // Creates a new object from the device's description through
                                    // the ESN server and returns its result text, encoded with
                                    // code page 1251 and encrypted. The per-device creation event
                                    // is logged only for a non-empty result; the info line is
                                    // written either way.
                                    case 10:
                                        {
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Length];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding EncodingWin = Encoding.GetEncoding(1251);
                                            string RequestContext = EncodingWin.GetString(B, 0, B.Length);
                                            string Result;
                                            try
                                            {
                                                CreateNewObjectByDescription(RequestContext, out Result);
                                            }
                                            catch
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                throw;
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                B = EncodingWin.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B, MeasurementDevice.Password));
                                                DeviceItem.Log.WriteCreateNewObjectEvent(Result);
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);

                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdCreateNewObject, Object: " + Result);
                                            break;
                                        }
                                    // Upload with priority: the first descriptor is cast straight
                                    // to TMeasurementProcessPriority, then the archive size
                                    // follows.
                                    case 11:
                                        {
                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectMeasurementWithPriority, measurement data size is received = " + Length.ToString());
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                // The buffer comes from TMemoryAllocator and is
                                                // returned in the finally; the read, the decryption
                                                // and the stream copy all pass Length explicitly, so
                                                // only the first Length bytes are used even if the
                                                // allocated array is longer.
                                                byte[] B = TMemoryAllocator.Allocate(Length);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, B, Length);
                                                        TConnection.DecryptDataV1(B, Length, MeasurementDevice.Password);
                                                        MemoryStream.Write(B, 0, Length);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        // Processes with the priority from the wire, policy
                                                        // Unknown and a dispatch timeout argument of 1.
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, TMeasurementType.Standard, "", ProcessPriority, TDispatchExpertPolicy.Unknown, 1, false, false);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "")
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref B);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 11 with one more descriptor,
                                    // DispatchExpertPriority, read before the size and passed to
                                    // ProcessMeasurement in its DispatchExpertTimeout parameter.
                                    case 12:
                                        {
                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);
                                            int DispatchExpertPriority = TConnection.Connection_ReadDescriptor(Connection);
                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectMeasurementWithPriorityWithDispatchExpertTimeout, measurement data size is received = " + Length.ToString());
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                byte[] B = TMemoryAllocator.Allocate(Length);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, B, Length);
                                                        TConnection.DecryptDataV1(B, Length, MeasurementDevice.Password);
                                                        MemoryStream.Write(B, 0, Length);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, TMeasurementType.Standard, "", ProcessPriority, TDispatchExpertPolicy.Unknown, DispatchExpertPriority, false, false);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "")
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref B);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Upload for a named expert: an encrypted ASCII expert ID
                                    // comes first, then the priority, the dispatch value and the
                                    // archive. An ID of "COMPUTER" stops ProcessMeasurement after
                                    // the automatic result; an empty ID selects the general
                                    // dispatcher.
                                    case 13:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectMeasurementWithSpecifiedExpert, measurement data size is received = " + Length.ToString());
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                byte[] C = TMemoryAllocator.Allocate(Length);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, C, Length);
                                                        TConnection.DecryptDataV1(C, Length, MeasurementDevice.Password);
                                                        MemoryStream.Write(C, 0, Length);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, TMeasurementType.Standard, SpecifiedExpertID, ProcessPriority, TDispatchExpertPolicy.Unknown, Priority, false, false);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "")
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref C);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Raw-data upload. Instead of a zip the device sends an object
                                    // number, an 8-byte OLE Automation timestamp and
                                    // zlib-compressed data, and the server builds the measurement
                                    // folder itself. An expert-ID size of 0 leaves the ID empty,
                                    // which selects general dispatch.
                                    case 16:
                                        {
                                            string SpecifiedExpertID = "";

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            if (Size > 0)
                                            {
                                                byte[] B = new byte[Size];
                                                TConnection.Connection_ReadData(Connection, B);
                                                TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                                Encoding Encoding = System.Text.Encoding.ASCII;
                                                SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);
                                            }

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int ObjectID = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] B1 = new byte[8];
                                            TConnection.Connection_ReadData(Connection, B1);
                                            // Eight raw bytes read as a double in machine byte
                                            // order; the value is an OLE Automation date used
                                            // below for the folder name.
                                            double wDateTime = BitConverter.ToDouble(B1, 0);

                                            byte[] Data = null;
                                            Size = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectMeasurementWithSpecifiedExpert1, measurement data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            // A size of 0 means no data: Data stays null and
                                            // data.bin is created empty.
                                            if (Size > 0)
                                            {
                                                Data = new byte[Size];
                                                TConnection.Connection_ReadData(Connection, Data);
                                                TConnection.DecryptDataV1(Data, MeasurementDevice.Password);
                                                try
                                                {
                                                    MemoryStream MS = new MemoryStream(Data.Length);
                                                    try
                                                    {
                                                        MS.Write(Data, 0, Data.Length);
                                                        MS.Position = 0;
                                                        // ZInputStream inflates the decrypted bytes. The
                                                        // loop reads 4096-byte blocks until read returns 0
                                                        // or less and replaces Data with the inflated bytes;
                                                        // any failure in this block answers -1 before
                                                        // rethrowing.
                                                        ZInputStream zIS = new ZInputStream(MS);
                                                        try
                                                        {
                                                            MemoryStream MS1 = new MemoryStream(Data.Length);
                                                            try
                                                            {
                                                                int L = 4096;
                                                                byte[] B = new byte[L];
                                                                while (true)
                                                                {
                                                                    L = zIS.read(B, 0, B.Length);
                                                                    if (L > 0)
                                                                        MS1.Write(B, 0, L);
                                                                    else
                                                                        break;
                                                                }
                                                                Data = MS1.ToArray();
                                                            }
                                                            finally
                                                            {
                                                                MS1.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            zIS.Close();
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        MS.Close();
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                            }

                                            // The folder name is the timestamp formatted
                                            // ddMMyyHHmmss, two digits each for day, month, year,
                                            // hour, minute and second. Two uploads stamped within
                                            // the same second map to the same folder, and
                                            // FileMode.Create then overwrites data.bin.
                                            string wDTime = DateTime.FromOADate(wDateTime).ToString("ddMMyyHHmmss");
                                            string dFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + wDTime;
                                            try
                                            {
                                                Directory.CreateDirectory(dFolder);
                                                using (FileStream FS = new FileStream(dFolder + "/data.bin", FileMode.Create))
                                                {
                                                    if (Data != null)
                                                    {
                                                        BinaryWriter BW = new BinaryWriter(FS);
                                                        BW.Write(Data, 0, Data.Length);
                                                        BW.Flush();
                                                    }
                                                }
                                                // Only Object_ID is written through
                                                // TObjectMeasurement before processing;
                                                // ProcessMeasurement reads it back to find and lock
                                                // the object folder.
                                                using (TObjectMeasurement Measurement = new TObjectMeasurement(dFolder))
                                                    Measurement.Object_ID = ObjectID.ToString();
                                                // 0 acknowledges storage before processing; the
                                                // final true argument,
                                                // flSendMEasurementStoredMessage, makes
                                                // ProcessMeasurement also send a typed frame with
                                                // the new measurement number.
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                                // sucessfully stored

                                                ProcessMeasurement(DeviceItem, dFolder, TMeasurementType.Standard, SpecifiedExpertID, ProcessPriority, TDispatchExpertPolicy.Unknown, Priority, false, true);
                                            }
                                            finally
                                            {
                                                // The built folder is removed after processing in
                                                // every case.
                                                if (dFolder != "")
                                                    Directory.Delete(dFolder,true);
                                            }

                                            break;
                                        }
                                    // Typed upload. The first descriptor sets the session's
                                    // MeasurementType, which the callbacks later use for the
                                    // order; the expert ID, priority, dispatch value and archive
                                    // follow, and processing runs with flWriteMeasurementID true.
                                    case 23:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpert, measurement data size is received = " + Length.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                byte[] C = TMemoryAllocator.Allocate(Length);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, C, Length);
                                                        MemoryStream.Write(C, 0, Length);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        // With flWriteMeasurementID true,
                                                        // EvroVio_ProcessMeasurement writes the server's
                                                        // result number as a descriptor before any message
                                                        // frame.
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, TDispatchExpertPolicy.Unknown, Priority, true, false);
                                                    }
                                                    finally
                                                    {
                                                        // Existence is tested first, so Delete is not called
                                                        // on a folder that is no longer there.
                                                        if (MeasurementFolder != "" && Directory.Exists(MeasurementFolder))
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref C);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Same exchange as command 23, with the expert ID and the
                                    // archive both decrypted with the device password.
                                    case 25:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            Size = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpert1, measurement data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                byte[] C = TMemoryAllocator.Allocate(Size);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, C, Size);
                                                        TConnection.DecryptDataV1(C, Size, MeasurementDevice.Password);
                                                        MemoryStream.Write(C, 0, Size);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, TDispatchExpertPolicy.Unknown, Priority, true, false);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "" && Directory.Exists(MeasurementFolder))
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref C);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 25 plus an Options descriptor before the size.
                                    // Bit value 1 is passed as flIgnoreExpertProcessed, so with
                                    // Options = 1 ProcessMeasurement dispatches to an expert even
                                    // when server processing reports the measurement as
                                    // expert-processed.
                                    case 26:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Options = TConnection.Connection_ReadDescriptor(Connection);

                                            bool flRequestToProcess = (Options & 1) > 0;

                                            int Length = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpertWithOptions, measurement data size is received = " + Length.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            MemoryStream MemoryStream = new MemoryStream(Length);
                                            try
                                            {
                                                byte[] C = TMemoryAllocator.Allocate(Length);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, C, Length);
                                                        TConnection.DecryptDataV1(C, Length, MeasurementDevice.Password);
                                                        MemoryStream.Write(C, 0, Length);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, TDispatchExpertPolicy.Unknown, Priority, true, false, flRequestToProcess);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "" && Directory.Exists(MeasurementFolder))
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref C);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 26 with a TDispatchExpertPolicy descriptor read
                                    // after the priority and passed to ProcessMeasurement in place
                                    // of policy Unknown.
                                    case 33:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            TDispatchExpertPolicy DispatchExpertPolicy = (TDispatchExpertPolicy)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Options = TConnection.Connection_ReadDescriptor(Connection);

                                            bool flRequestToProcess = (Options & 1) > 0;

                                            Size = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpertWithOptions1, measurement data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                byte[] C = TMemoryAllocator.Allocate(Size);
                                                try
                                                {
                                                    string MeasurementName = "";
                                                    string MeasurementFolder = "";
                                                    try
                                                    {
                                                        TConnection.Connection_ReadData(Connection, C, Size);
                                                        TConnection.DecryptDataV1(C, Size, MeasurementDevice.Password);
                                                        MemoryStream.Write(C, 0, Size);
                                                        try
                                                        {
                                                            Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                            MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                            // sucessfully stored
                                                            TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        }
                                                        catch (ZipException)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -13);
                                                            throw;
                                                        }
                                                        catch (Exception)
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw;
                                                        }
                                                        ProcessMeasurement(DeviceItem, MeasurementFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, DispatchExpertPolicy, Priority, true, false, flRequestToProcess);
                                                    }
                                                    finally
                                                    {
                                                        if (MeasurementFolder != "" && Directory.Exists(MeasurementFolder))
                                                            Directory.Delete(MeasurementFolder, true);
                                                    }
                                                }
                                                finally
                                                {
                                                    TMemoryAllocator.Deallocate(ref C);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Portion upload: one fragment of a measurement, stored as
                                    // data.bin and data.xml in a folder under
                                    // TMeasurementDevice.MeasurementPortionsFolder and then passed
                                    // to ProcessMeasurementPortion with flWriteMeasurementID
                                    // false.
                                    case 30:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Options = TConnection.Connection_ReadDescriptor(Connection);

                                            // Option bits: 2 requests processing, 4 marks the
                                            // final portion and also implies a request, 8 says the
                                            // inflated data begins with a separate header. Options
                                            // = 12 therefore yields final, request and separate
                                            // header; bit 1 is not read here.
                                            bool flRequestToProcess = (Options & 2) > 0;
                                            bool flFinalPortion = (Options & 4) > 0;
                                            if (flFinalPortion)
                                                flRequestToProcess = true;
                                            bool flSeparateHeader = (Options & 8) > 0;

                                            // Object number, OLE Automation timestamp, format code
                                            // and portion number follow in this order; the
                                            // timestamp and number name the portion folder.
                                            int ObjectID = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] B1 = new byte[8];
                                            TConnection.Connection_ReadData(Connection, B1);
                                            double TTimeStamp = BitConverter.ToDouble(B1, 0);

                                            int Format = TConnection.Connection_ReadDescriptor(Connection);
                                            int Number = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] PortionHeader = null;
                                            byte[] PortionData = null;

                                            Size = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions, measurement fragment data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            if (Size > 0)
                                            {
                                                PortionData = new byte[Size];
                                                TConnection.Connection_ReadData(Connection, PortionData);
                                                TConnection.DecryptDataV1(PortionData, MeasurementDevice.Password);
                                                try
                                                {
                                                    MemoryStream MS = new MemoryStream(PortionData.Length);
                                                    try
                                                    {
                                                        MS.Write(PortionData, 0, PortionData.Length);
                                                        MS.Position = 0;
                                                        ZInputStream zIS = new ZInputStream(MS);
                                                        try
                                                        {
                                                            MemoryStream MS1 = new MemoryStream(PortionData.Length);
                                                            try
                                                            {
                                                                int L = 4096;
                                                                byte[] Buffer = new byte[L];
                                                                while (true)
                                                                {
                                                                    L = zIS.read(Buffer, 0, Buffer.Length);
                                                                    if (L > 0)
                                                                        MS1.Write(Buffer, 0, L);
                                                                    else
                                                                        break;
                                                                }
                                                                PortionData = MS1.ToArray();
                                                            }
                                                            finally
                                                            {
                                                                MS1.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            zIS.Close();
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        MS.Close();
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                                // Header layout: a 4-byte length in machine byte
                                                // order, then that many header bytes, then the
                                                // portion data. With 110 inflated bytes starting
                                                // with the value 6, the header is bytes 4 to 9 and
                                                // the data the remaining 100 bytes.
                                                if (flSeparateHeader)
                                                {
                                                    int Offset = 0;
                                                    int HeaderLength = BitConverter.ToInt32(PortionData, Offset);
                                                    Offset += 4;
                                                    PortionHeader = new byte[HeaderLength];
                                                    Array.Copy(PortionData, Offset, PortionHeader, 0, HeaderLength);
                                                    Offset += HeaderLength;
                                                    int L = PortionData.Length - Offset;
                                                    byte[] B3 = new byte[L];
                                                    Array.Copy(PortionData, Offset, B3, 0, L);
                                                    PortionData = B3;
                                                }
                                            }

                                            // The folder name adds ".Number" to the ddMMyyHHmmss
                                            // timestamp, so portions of one measurement get
                                            // separate folders.
                                            string DTime = DateTime.FromOADate(TTimeStamp).ToString("ddMMyyHHmmss") + "." + Number.ToString();
                                            string dFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementPortionsFolder + "/" + DTime;
                                            try
                                            {
                                                Directory.CreateDirectory(dFolder);
                                                using (FileStream FS = new FileStream(dFolder + "/data.bin", FileMode.Create))
                                                {
                                                    if (PortionData != null)
                                                    {
                                                        BinaryWriter BW = new BinaryWriter(FS);
                                                        BW.Write(PortionData, 0, PortionData.Length);
                                                        BW.Flush();
                                                    }
                                                }
                                                // data.xml records the object, type, measurement
                                                // timestamp, format and portion number, with
                                                // RequestToProcess and Final elements only when set;
                                                // the folder holding it is what
                                                // ProcessMeasurementFragmentFolder receives.
                                                XmlTextWriter xmlData = new XmlTextWriter(dFolder + "/data.xml", System.Text.Encoding.UTF8);
                                                try
                                                {
                                                    xmlData.WriteStartDocument();
                                                    xmlData.WriteStartElement("ROOT");

                                                    xmlData.WriteStartElement("Object");
                                                    xmlData.WriteStartElement("ID");
                                                    xmlData.WriteString(ObjectID.ToString());
                                                    xmlData.WriteEndElement();
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("Type");
                                                    xmlData.WriteString(((int)MeasurementType).ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("MeasurementTimeStamp");
                                                    // Written under the en-US culture set at session
                                                    // start, so the double keeps '.' as separator in the
                                                    // file.
                                                    xmlData.WriteString(TTimeStamp.ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("Format");
                                                    xmlData.WriteString(Format.ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("PortionNumber");
                                                    xmlData.WriteString(Number.ToString());
                                                    xmlData.WriteEndElement();

                                                    if (flRequestToProcess)
                                                    {
                                                        xmlData.WriteStartElement("RequestToProcess");
                                                        xmlData.WriteString("1");
                                                        xmlData.WriteEndElement();
                                                    }

                                                    if (flFinalPortion)
                                                    {
                                                        xmlData.WriteStartElement("Final");
                                                        xmlData.WriteString("1");
                                                        xmlData.WriteEndElement();
                                                    }
                                                    xmlData.WriteEndElement();
                                                    xmlData.WriteEndDocument();
                                                }
                                                finally
                                                {
                                                    xmlData.Close();
                                                }
                                                // 0 confirms storage; the header and data are handed
                                                // to ProcessMeasurementPortion in memory as well as
                                                // through the folder.
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                                // sucessfully stored

                                                ProcessMeasurementPortion(DeviceItem, PortionHeader, PortionData, dFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, Priority, false, false);
                                            }
                                            finally
                                            {
                                            }
                                            break;
                                        }
                                    // Streaming session for one measurement. The server creates or
                                    // finds the measurement number, an expert is attached or
                                    // dispatched, the device gets 0 or -1, and then short-prefixed
                                    // sub-commands are read until the device sends 0. Each
                                    // sub-command 1 carries a compressed fragment for the ESN
                                    // server and, while the expert is online, for the expert.
                                    case 32:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Options = TConnection.Connection_ReadDescriptor(Connection);

                                            int ObjectID = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] B1 = new byte[8];
                                            TConnection.Connection_ReadData(Connection, B1);
                                            double TTimeStamp = BitConverter.ToDouble(B1, 0);

                                            int Format = TConnection.Connection_ReadDescriptor(Connection);

                                            int Number;
                                            // CheckCreateMeasurement returns the number for this
                                            // object, type, timestamp and format; storing it in
                                            // MeasurementID lets DoOnExpertIsDispatched report and
                                            // order the right measurement.
                                            Server.ESNServer.CheckCreateMeasurement(ObjectID, (int)MeasurementType, TTimeStamp, Format, out Number, ref Connection.flCancel);
                                            MeasurementID = Number;

                                            TDispatchExpertItem DispatchedExpert = null;
                                            TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;
                                            // If the dispatcher already runs a process for this
                                            // number it is only marked updated; otherwise dispatch
                                            // uses policy FFZEP, or the named expert when an ID
                                            // was given.
                                            Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(Number, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);
                                            if (DispatchedExpert != null)
                                            {
                                                // Update
                                                DispatchedExpertMeasurementProcess.Updated();
                                            }
                                            else
                                            {
                                                if (SpecifiedExpertID == "")
                                                    DispatchedExpert = Server.ExpertsServer.ExpertsDispatcher.DispatchMeasurement(DeviceItem, ObjectID, Number, MeasurementType, Order, TMeasurementProcessType.Diagnose, Priority, ProcessPriority, TDispatchExpertPolicy.FFZEP, DoOnExpertIsDispatched, out DispatchedExpertMeasurementProcess, ref Connection.flCancel);
                                                else
                                                    DispatchedExpert = Server.ExpertsServer.ExpertsDispatcher.DispatchMeasurementToSpecifiedExpert(DeviceItem, ObjectID, Number, MeasurementType, Order, TMeasurementProcessType.Diagnose, SpecifiedExpertID, Priority, ProcessPriority, DoOnExpertIsDispatched, out DispatchedExpertMeasurementProcess, ref Connection.flCancel);
                                            }

                                            // Without an expert the device gets -1 and the method
                                            // returns; the return still runs every enclosing
                                            // finally, so the device, folder lock, slot and socket
                                            // are released.
                                            if (DispatchedExpert != null)
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                            else
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                return;
                                            }

                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions1, measurement data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);

                                            // The sub-command prefix is 2 raw bytes read as a
                                            // short in machine byte order; 0 ends the stream and
                                            // the session.
                                            B1 = new byte[2];
                                            while (true)
                                            {
                                                TConnection.Connection_ReadData(Connection, B1);
                                                short cmd = System.BitConverter.ToInt16(B1, 0);
                                                if (cmd == 0)
                                                    break;

                                                byte[] PortionData = null;
                                                // A size of 0 skips the sub-command without any
                                                // reply.
                                                Size = TConnection.Connection_ReadDescriptor(Connection);
                                                if (Size > 0)
                                                {
                                                    PortionData = new byte[Size];
                                                    TConnection.Connection_ReadData(Connection, PortionData);
                                                    try
                                                    {
                                                        MemoryStream MS = new MemoryStream(PortionData.Length);
                                                        try
                                                        {
                                                            MS.Write(PortionData, 0, PortionData.Length);
                                                            MS.Position = 0;
                                                            ZInputStream zIS = new ZInputStream(MS);
                                                            try
                                                            {
                                                                MemoryStream MS1 = new MemoryStream(PortionData.Length);
                                                                try
                                                                {
                                                                    int L = 4096;
                                                                    byte[] Buffer = new byte[L];
                                                                    while (true)
                                                                    {
                                                                        L = zIS.read(Buffer, 0, Buffer.Length);
                                                                        if (L > 0)
                                                                            MS1.Write(Buffer, 0, L);
                                                                        else
                                                                            break;
                                                                    }
                                                                    PortionData = MS1.ToArray();
                                                                }
                                                                finally
                                                                {
                                                                    MS1.Close();
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                zIS.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            MS.Close();
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }

                                                    // Only sub-command 1 is handled; other non-zero
                                                    // codes with data are read and inflated but get no
                                                    // reply.
                                                    switch (cmd)
                                                    {
                                                        // Portion Data Interval
                                                        case 1:
                                                            // The ESN reply is parsed as an integer; a
                                                            // non-numeric reply leaves NextInterval at 0, and a
                                                            // value of 1 later marks the expert process as
                                                            // updated.
                                                            string ProcessDataResult = Server.ESNServer.ProcessMeasurementFragment(Number, PortionData, ref Connection.flCancel);
                                                            int NextInterval = 0;
                                                            try
                                                            {
                                                                NextInterval = Convert.ToInt32(ProcessDataResult);
                                                            }
                                                            catch (FormatException)
                                                            {
                                                            }
                                                            // For an online expert the fragment is offered
                                                            // through the process's single ProcessData slot,
                                                            // free while Data is null. Up to 7 attempts are
                                                            // made, each failed one followed by 100 ms sleep,
                                                            // about 0.7 s in all; the device gets 0 when the
                                                            // slot was filled and -1 when it stayed full. An
                                                            // offline expert gets nothing and the device gets 0.
                                                            if (DispatchedExpert.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online)
                                                            {
                                                                bool flIsFilled = false;
                                                                int retryCounter = 7;
                                                                for (int i = 0; i < retryCounter; i++)
                                                                {
                                                                    // Locking ProcessData makes the test and the store
                                                                    // one step against any other thread that locks the
                                                                    // same object to read or clear Data.
                                                                    lock (DispatchedExpertMeasurementProcess.ProcessData)
                                                                    {
                                                                        flIsFilled = DispatchedExpertMeasurementProcess.ProcessData.Data == null;
                                                                        if (flIsFilled)
                                                                        {
                                                                            // Type 0 is used for this hand-over;
                                                                            // ProcessMeasurementPortion stores 1 or 101 in the
                                                                            // same field.
                                                                            DispatchedExpertMeasurementProcess.ProcessData.Type = 0;
                                                                            DispatchedExpertMeasurementProcess.ProcessData.Data = PortionData;
                                                                        }
                                                                    }
                                                                    if (flIsFilled)
                                                                    {
                                                                        break;
                                                                    }
                                                                    Thread.Sleep(100);
                                                                }
                                                                if (flIsFilled)
                                                                    TConnection.Connection_WriteDescriptor(Connection, 0);
                                                                else
                                                                {
                                                                    EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions1: Expert is not ready for a portion transmitting.");
                                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                                }
                                                            }
                                                            else
                                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                                            if (NextInterval == 1)
                                                                DispatchedExpertMeasurementProcess.Updated();
                                                            break;
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    // Extended portion upload: like command 30 with two more
                                    // option bits and a second timestamp. Bit 16 adds a Stitch
                                    // element to data.xml, bit 32 makes portion processing send
                                    // the measurement number first, and a PortionTimeStamp double
                                    // follows the format code. The portion folder is deleted after
                                    // processing.
                                    case 34:
                                        {
                                            MeasurementType = (TMeasurementType)TConnection.Connection_ReadDescriptor(Connection);

                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            Encoding Encoding = System.Text.Encoding.ASCII;
                                            string SpecifiedExpertID = Encoding.GetString(B, 0, B.Length);

                                            ProcessPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

                                            int Priority = TConnection.Connection_ReadDescriptor(Connection);

                                            int Options = TConnection.Connection_ReadDescriptor(Connection);

                                            // Options = 34 (2 plus 32) requests processing and
                                            // asks for the measurement number; Options = 4 alone
                                            // also sets the request flag, since a final portion
                                            // implies a request.
                                            bool flRequestToProcess = (Options & 2) != 0;
                                            bool flFinalPortion = (Options & 4) != 0;
                                            if (flFinalPortion)
                                                flRequestToProcess = true;
                                            bool flSeparateHeader = (Options & 8) != 0;
                                            bool flStitch = (Options & 16) != 0;
                                            bool flWriteMeasurementID = (Options & 32) != 0;

                                            int ObjectID = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] B1 = new byte[8];
                                            TConnection.Connection_ReadData(Connection, B1);
                                            double TTimeStamp = BitConverter.ToDouble(B1, 0);

                                            int Format = TConnection.Connection_ReadDescriptor(Connection);

                                            B1 = new byte[8];
                                            TConnection.Connection_ReadData(Connection, B1);
                                            // Second 8-byte double in machine byte order, written
                                            // to data.xml as PortionTimeStamp.
                                            double PTimeStamp = BitConverter.ToDouble(B1, 0);

                                            int Number = TConnection.Connection_ReadDescriptor(Connection);

                                            byte[] PortionHeader = null;
                                            byte[] PortionData = null;

                                            Size = TConnection.Connection_ReadDescriptor(Connection);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions2: measurement fragment data size is received = " + Size.ToString() + ", specified expert: " + SpecifiedExpertID);
                                            if (Size > 0)
                                            {

                                                PortionData = new byte[Size];
                                                TConnection.Connection_ReadData(Connection, PortionData);
                                                TConnection.DecryptDataV1(PortionData, MeasurementDevice.Password);
                                                try
                                                {
                                                    MemoryStream MS = new MemoryStream(PortionData.Length);
                                                    try
                                                    {
                                                        MS.Write(PortionData, 0, PortionData.Length);
                                                        MS.Position = 0;
                                                        ZInputStream zIS = new ZInputStream(MS);
                                                        try
                                                        {
                                                            MemoryStream MS1 = new MemoryStream(PortionData.Length);
                                                            try
                                                            {
                                                                int L = 4096;
                                                                byte[] Buffer = new byte[L];
                                                                while (true)
                                                                {
                                                                    L = zIS.read(Buffer, 0, Buffer.Length);
                                                                    if (L > 0)
                                                                        MS1.Write(Buffer, 0, L);
                                                                    else
                                                                        break;
                                                                }
                                                                PortionData = MS1.ToArray();
                                                            }
                                                            finally
                                                            {
                                                                MS1.Close();
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            zIS.Close();
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        MS.Close();
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    TConnection.Connection_WriteDescriptor(Connection, -1);
                                                    throw;
                                                }
                                                // Same header split as command 30: 4-byte length,
                                                // header bytes, then data.
                                                if (flSeparateHeader)
                                                {
                                                    int Offset = 0;
                                                    int HeaderLength = BitConverter.ToInt32(PortionData, Offset);
                                                    Offset += 4;
                                                    PortionHeader = new byte[HeaderLength];
                                                    Array.Copy(PortionData, Offset, PortionHeader, 0, HeaderLength);
                                                    Offset += HeaderLength;
                                                    int L = PortionData.Length - Offset;
                                                    byte[] B3 = new byte[L];
                                                    Array.Copy(PortionData, Offset, B3, 0, L);
                                                    PortionData = B3;
                                                }
                                            }

                                            string DTime = DateTime.FromOADate(TTimeStamp).ToString("ddMMyyHHmmss") + "." + Number.ToString();
                                            string dFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementPortionsFolder + "/" + DTime;
                                            try
                                            {
                                                Directory.CreateDirectory(dFolder);
                                                using (FileStream FS = new FileStream(dFolder + "/data.bin", FileMode.Create))
                                                {
                                                    if (PortionData != null)
                                                    {
                                                        BinaryWriter BW = new BinaryWriter(FS);
                                                        BW.Write(PortionData, 0, PortionData.Length);
                                                        BW.Flush();
                                                    }
                                                }
                                                XmlTextWriter xmlData = new XmlTextWriter(dFolder + "/data.xml", System.Text.Encoding.UTF8);
                                                try
                                                {
                                                    xmlData.WriteStartDocument();
                                                    xmlData.WriteStartElement("ROOT");

                                                    xmlData.WriteStartElement("Object");
                                                    xmlData.WriteStartElement("ID");
                                                    xmlData.WriteString(ObjectID.ToString());
                                                    xmlData.WriteEndElement();
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("Type");
                                                    xmlData.WriteString(((int)MeasurementType).ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("MeasurementTimeStamp");
                                                    xmlData.WriteString(TTimeStamp.ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("Format");
                                                    xmlData.WriteString(Format.ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("PortionTimeStamp");
                                                    xmlData.WriteString(PTimeStamp.ToString());
                                                    xmlData.WriteEndElement();

                                                    xmlData.WriteStartElement("PortionNumber");
                                                    xmlData.WriteString(Number.ToString());
                                                    xmlData.WriteEndElement();

                                                    if (flStitch)
                                                    {
                                                        xmlData.WriteStartElement("Stitch");
                                                        xmlData.WriteString("1");
                                                        xmlData.WriteEndElement();
                                                    }

                                                    if (flRequestToProcess)
                                                    {
                                                        xmlData.WriteStartElement("RequestToProcess");
                                                        xmlData.WriteString("1");
                                                        xmlData.WriteEndElement();
                                                    }

                                                    if (flFinalPortion)
                                                    {
                                                        xmlData.WriteStartElement("Final");
                                                        xmlData.WriteString("1");
                                                        xmlData.WriteEndElement();
                                                    }
                                                    xmlData.WriteEndElement();
                                                    xmlData.WriteEndDocument();
                                                }
                                                finally
                                                {
                                                    xmlData.Close();
                                                }
                                                // 0 confirms storage; flWriteMeasurementID is passed
                                                // on, so EvroVio_ProcessMeasurementPortion writes
                                                // the result number before the portion status
                                                // frames.
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                                // sucessfully stored

                                                ProcessMeasurementPortion(DeviceItem, PortionHeader, PortionData, dFolder, MeasurementType, SpecifiedExpertID, ProcessPriority, Priority, flWriteMeasurementID, false);
                                            }
                                            finally
                                            {
                                                if (dFolder != "")
                                                    Directory.Delete(dFolder,true);
                                            }
                                            break;
                                        }
                                    // Progress query: answers the RequestDataCounter of the active
                                    // process for measurement Number, or 0 when the dispatcher has
                                    // none. It uses the session's ProcessPriority, which no
                                    // descriptor in this command sets.
                                    case 35:
                                        {
                                            int Number = TConnection.Connection_ReadDescriptor(Connection);
                                            TDispatchExpertItem DispatchedExpert = null;
                                            TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;
                                            Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(Number, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);
                                            if (DispatchedExpert != null)
                                                TConnection.Connection_WriteDescriptor(Connection, DispatchedExpertMeasurementProcess.RequestDataCounter);
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                            break;
                                        }
                                    // Bulk upload: the archive may hold several measurement
                                    // directories, each unpacked into its own folder under the
                                    // device's measurements folder and then handed to
                                    // UploadMeasurements. 0 is sent only after the upload returns.
                                    case 14:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                string MeasurementsFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        Measurements_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementsFolder);
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    try
                                                    {
                                                        UploadMeasurements(MeasurementsFolder);
                                                        // sucessfully stored
                                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                }
                                                finally
                                                {
                                                    // The whole measurements folder is emptied
                                                    // afterwards by deleting and recreating it, so the
                                                    // next bulk upload starts from a folder that exists
                                                    // and is empty.
                                                    if (MeasurementsFolder != "")
                                                    {
                                                        Directory.Delete(MeasurementsFolder, true);
                                                        Directory.CreateDirectory(MeasurementsFolder);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 14, but the ESN upload returns a text of stored
                                    // measurement folders, sent back encoded with code page 1251
                                    // and encrypted; a null or empty result answers -1 and raises
                                    // an error.
                                    case 27:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                string MeasurementsFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        Measurements_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementsFolder);
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    try
                                                    {
                                                        string MeasurementFolders = UploadMeasurements1(MeasurementsFolder);
                                                        if (MeasurementFolders != null && MeasurementFolders.Length > 0)
                                                        {
                                                            Encoding Encoding = System.Text.Encoding.GetEncoding(1251);
                                                            byte[] B1 = Encoding.GetBytes(MeasurementFolders);
                                                            TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                                        }
                                                        else
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw new Exception("cmdReceiveObjectMeasurements1 empty request");
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (MeasurementsFolder != "")
                                                    {
                                                        Directory.Delete(MeasurementsFolder, true);
                                                        Directory.CreateDirectory(MeasurementsFolder);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 14, but the unpacked folder goes to
                                    // UploadObjectsMeasurements, which calls the ESN
                                    // UploadPacientsCGMs method.
                                    case 15:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                string MeasurementsFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        Measurements_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementsFolder);
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    try
                                                    {
                                                        UploadObjectsMeasurements(MeasurementsFolder);
                                                        // sucessfully stored
                                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (MeasurementsFolder != "")
                                                    {
                                                        Directory.Delete(MeasurementsFolder, true);
                                                        Directory.CreateDirectory(MeasurementsFolder);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // As command 27, but through UploadObjectsMeasurements1 and
                                    // the ESN UploadPacientsCGMs1 method.
                                    case 28:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                string MeasurementsFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        Measurements_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementsFolder);
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    try
                                                    {
                                                        string MeasurementFolders = UploadObjectsMeasurements1(MeasurementsFolder);
                                                        if (MeasurementFolders != null && MeasurementFolders.Length > 0)
                                                        {
                                                            Encoding Encoding = System.Text.Encoding.GetEncoding(1251);
                                                            byte[] B1 = Encoding.GetBytes(MeasurementFolders);
                                                            TConnection.Connection_WriteDescriptor(Connection, B1.Length);
                                                            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B1, MeasurementDevice.Password));
                                                        }
                                                        else
                                                        {
                                                            TConnection.Connection_WriteDescriptor(Connection, -1);
                                                            throw new Exception("cmdReceiveObjectsMeasurements1 empty request");
                                                        }                                                
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (MeasurementsFolder != "")
                                                    {
                                                        Directory.Delete(MeasurementsFolder, true);
                                                        Directory.CreateDirectory(MeasurementsFolder);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Long-term measurement upload: the archive is unpacked as in
                                    // command 1, linked to its object folder under the object
                                    // lock, and processed by EvroVio_ProcessLongTermMeasurement
                                    // with no expert dispatch and no frames; the device gets 0
                                    // after processing or -1 if any step fails.
                                    case 17:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            byte[] B = new byte[Size];
                                            TConnection.Connection_ReadData(Connection, B);
                                            MemoryStream MemoryStream = new MemoryStream(Size);
                                            try
                                            {
                                                string MeasurementName = "";
                                                string MeasurementFolder = "";
                                                try
                                                {
                                                    MemoryStream.Write(B, 0, B.Length);
                                                    try
                                                    {
                                                        Measurement_SaveFileStream(MemoryStream, DeviceID, DeviceFolder, out MeasurementName);
                                                        MeasurementFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + MeasurementName;
                                                    }
                                                    catch (ZipException)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -13);
                                                        throw;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                    try
                                                    {
                                                        int OID;
                                                        using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementFolder))
                                                        {
                                                            string S = Measurement.Object_ID;
                                                            try
                                                            {
                                                                OID = Convert.ToInt32(S);
                                                            }
                                                            catch (Exception)
                                                            {
                                                                OID = 0;
                                                            }
                                                            string OFolder = TElviTro.ObjectsFolder + "/" + S;
                                                            // The lock and the folder path use the raw Object_ID
                                                            // string, the same lock name ProcessMeasurement uses
                                                            // for this object.
                                                            TNamedLock L1 = TNamedLock.Lock(OFolder);
                                                            try
                                                            {
                                                                // The object must exist after the ESN refresh;
                                                                // otherwise a Russian-language exception is raised,
                                                                // which the catch below turns into -1.
                                                                Server.ESNServer.UpdatePatientFolder(OFolder, true, false, ref Connection.flCancel);
                                                                if (MeasurementObjects.TMeasurementObject.IsInstanceExists(OFolder))
                                                                    Measurement.SupplySelfWithObjectDATA(TElviTro.ObjectsFolder);
                                                                else
                                                                    throw new Exception("пациент для данной ЭКГ не найден.");
                                                            }
                                                            finally
                                                            {
                                                                L1.Unlock();
                                                            }
                                                        }
                                                        int RC = EvroVio_ProcessLongTermMeasurement(MeasurementFolder);
                                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                                        // sucessfully stored
                                                    }
                                                    catch (Exception)
                                                    {
                                                        TConnection.Connection_WriteDescriptor(Connection, -1);
                                                        throw;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (MeasurementFolder != "" && Directory.Exists(MeasurementFolder))
                                                        Directory.Delete(MeasurementFolder, true);
                                                }
                                            }
                                            finally
                                            {
                                                MemoryStream.Close();
                                            }
                                            break;
                                        }
                                    // Holter list: the descriptor itself is the count passed to
                                    // the ESN query, and no payload follows. The reply is encoded
                                    // with code page 1251 and encrypted, or 0 for an empty result.
                                    case 21:
                                        {
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            string Result;
                                            try
                                            {
                                                GetHolterMeasurementsList(Size, out Result);
                                            }
                                            catch
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                throw;
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                Encoding EncodingWin = Encoding.GetEncoding(1251);
                                                byte[] B = EncodingWin.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdGetHolterMeasurementsList");
                                            break;
                                        }
                                    // Holter list filtered by an optional name context, empty when
                                    // its size is 0, and by the device user's domains.
                                    case 22:
                                        {
                                            string NameContext = "";
                                            int Size = TConnection.Connection_ReadDescriptor(Connection);
                                            if (Size > 0)
                                            {
                                                byte[] B = new byte[Size];
                                                TConnection.Connection_ReadData(Connection, B);
                                                TConnection.DecryptDataV1(B, MeasurementDevice.Password);
                                                Encoding EncodingWin = Encoding.GetEncoding(1251);
                                                NameContext = EncodingWin.GetString(B, 0, B.Length);
                                            }
                                            string Result;
                                            try
                                            {
                                                string UserDomains = Server.ItemsDataServer.Provider.GetItemDomains(DeviceID);
                                                GetHolterMeasurementsListByObjectName(NameContext, UserDomains, out Result);
                                            }
                                            catch
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                throw;
                                            }
                                            if (Result != null && Result != "")
                                            {
                                                Encoding EncodingWin = Encoding.GetEncoding(1251);
                                                byte[] B = EncodingWin.GetBytes(Result);
                                                TConnection.Connection_WriteDescriptor(Connection, B.Length);
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(B, MeasurementDevice.Password));
                                            }
                                            else
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                            EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdGetHolterMeasurementsListByObjectName");
                                            break;
                                        }
                                    // Cancels processing of measurement Number for this device.
                                    // Replies: -19 when the dispatcher does not find it, -20 when
                                    // found but not cancelled, 0 when cancelled; any exception
                                    // answers -1.
                                    case 24:
                                        {
                                            int Number = TConnection.Connection_ReadDescriptor(Connection);
                                            try
                                            {
                                                int RC;
                                                bool flCancelled;
                                                bool flFound = Server.ExpertsServer.ExpertsDispatcher.CancelMeasurementProcessing(DeviceID, Number, out flCancelled, ref Connection.flCancel);
                                                if (!flFound)
                                                    RC = -19;
                                                else if (!flCancelled)
                                                    RC = -20;
                                                else
                                                    RC = 0;
                                                TConnection.Connection_WriteDescriptor(Connection, RC);
                                                EvroVio.TLog.Instance.WriteInfo("DevicesServer.Session", "[" + DeviceID + "].cmdCancelMeasurementProcess, RC: " + RC.ToString());
                                            }
                                            catch
                                            {
                                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                                throw;
                                            }
                                            break;
                                        }
                                    case 38:
                                        break;
                                    // Any other code throws; the general catch logs it and the
                                    // socket closes without a reply descriptor.
                                    default: throw new Exception("неизвестная команда");
                                }
                            }
                            finally
                            {
                                // Disposed on every path after the command, before the folder lock
                                // is released.
                                MeasurementDevice.Dispose();
                                MeasurementDevice = null;
                            }
                        }
                        finally
                        {
                            // Releases the device folder lock taken by TryLock, after the device
                            // has been disposed.
                            L2.Unlock();
                        }
                    }
                    finally
                    {
                        // Clearing the slot under the same lock lets a session waiting in the
                        // acquisition loop claim it on its next poll.
                        lock (DeviceItem)
                        {
                            DeviceItem.DeviceSession = null;
                        }
                    }
                }
                finally
                {
                    // Closes the socket on every path, also when identification or a check failed.
                    Connection.socket.Close();
                }
            }
            catch (TAbstractClientSocket.CancelException)
            {
                // already processed
            }
            catch (TAbstractClientSocket.TimeoutException)
            {
                // already processed
            }
            catch (TAbstractClientSocket.ConnectionIsClosedException)
            {
                // already processed
            }
            catch (System.Net.Sockets.SocketException)
            {
                // already processed
            }
            catch (System.IO.IOException)
            {
                // already processed
            }
            catch (Exception Ex)
            {
                // The socket, timeout, cancel and IO exceptions above end the session silently;
                // any other exception is logged with the device ID unless Destroy had already set
                // flTerminated.
                if (!flTerminated)
                    EvroVio.TLog.Instance.WriteError("DevicesServer.Session", "session [" + DeviceID + "] error: " + Ex.Message, Ex);
            }
            finally
            {
                // Pairs with the Add at the start and runs on every exit, including the early
                // return in command 32.
                Server.DeviceSessions.Remove(this);
            }
        }

        /// <summary>
        /// Runs server processing on a measurement folder and forwards its text output. With
        /// flWriteMeasurementID the raw result number goes out first. If Text.err exists it is sent
        /// as frame code 3 and deleted, and 0 is returned so callers see no measurement; otherwise
        /// an optional Text.msg is sent as frame code 2 and deleted, and the result number is
        /// returned.
        /// </summary>
        private int EvroVio_ProcessMeasurement(string MeasurementFolder, bool flWriteMeasurementID, out bool flExpertProcessed)
        {
            int Result = Server.ESNServer.ProcessMeasurementFolder(MeasurementFolder, out flExpertProcessed, ref Connection.flCancel);
            if (flWriteMeasurementID)
                TConnection.Connection_WriteDescriptor(Connection, Result);
            byte[] FileArray;
            if (FetchMeasurementFile(MeasurementFolder + "/Text.err", out FileArray))
            {
                TConnection.Connection_WriteDescriptor(Connection, 3);
                TConnection.Connection_WriteDescriptor(Connection, FileArray.Length);
                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(FileArray, MeasurementDevice.Password));
                // Deleting after sending keeps a later run on the same folder, such as the second
                // run after expert success in ProcessMeasurement, from sending the same text
                // again.
                File.Delete(MeasurementFolder + "/Text.err");
                return 0;
            }
            else
            {
                if (FetchMeasurementFile(MeasurementFolder + "/Text.msg", out FileArray))
                {
                    TConnection.Connection_WriteDescriptor(Connection, 2);
                    TConnection.Connection_WriteDescriptor(Connection, FileArray.Length);
                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(FileArray, MeasurementDevice.Password));
                    File.Delete(MeasurementFolder + "/Text.msg");
                }
                return Result;
            }
        }

        /// <summary>
        /// Portion counterpart: ProcessMeasurementFragmentFolder also returns the result XML in
        /// ProcessResult, which ProcessMeasurementPortion parses. flExpertProcessed is always false
        /// from here, and Text.err and Text.msg are handled as in EvroVio_ProcessMeasurement,
        /// including the 0 return after an error text.
        /// </summary>
        private int EvroVio_ProcessMeasurementPortion(string MeasurementPortionFolder, bool flWriteMeasurementID, out string ProcessResult, out bool flExpertProcessed)
        {
            flExpertProcessed = false;
            int Result = Server.ESNServer.ProcessMeasurementFragmentFolder(MeasurementPortionFolder, out ProcessResult, ref Connection.flCancel);
            if (flWriteMeasurementID)
                TConnection.Connection_WriteDescriptor(Connection, Result);
            byte[] FileArray;
            if (FetchMeasurementFile(MeasurementPortionFolder + "/Text.err", out FileArray))
            {
                TConnection.Connection_WriteDescriptor(Connection, 3);
                TConnection.Connection_WriteDescriptor(Connection, FileArray.Length);
                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(FileArray, MeasurementDevice.Password));
                File.Delete(MeasurementPortionFolder + "/Text.err");
                return 0;
            }
            else
            {
                if (FetchMeasurementFile(MeasurementPortionFolder + "/Text.msg", out FileArray))
                {
                    TConnection.Connection_WriteDescriptor(Connection, 2);
                    TConnection.Connection_WriteDescriptor(Connection, FileArray.Length);
                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(FileArray, MeasurementDevice.Password));
                    File.Delete(MeasurementPortionFolder + "/Text.msg");
                }
                return Result;
            }
        }

        /// <summary>
        /// Long-term processing with no frames to the device: the expert flag is discarded and only
        /// the result number is returned.
        /// </summary>
        private int EvroVio_ProcessLongTermMeasurement(string MeasurementFolder)
        {
            int Result;
            bool flExpertProcessed;

            Result = Server.ESNServer.ProcessMeasurementFolder(MeasurementFolder, out flExpertProcessed, ref Connection.flCancel);
            return Result;
        }

        /// <summary>
        /// Frame code 2: descriptor 2, the length of the code page 1251 bytes, then those bytes
        /// encrypted with the opened device's password. It needs MeasurementDevice to be set, that
        /// is, a command in progress.
        /// </summary>
        private void SendMeasurementProcessMessage(string Message)
        {
            TConnection.Connection_WriteDescriptor(Connection, 2);
            Encoding EncodingWin = Encoding.GetEncoding(1251);
            byte[] v = EncodingWin.GetBytes(Message);
            TConnection.Connection_WriteDescriptor(Connection, v.Length);
            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(v, MeasurementDevice.Password));
        }
        /// <summary>
        /// Frame code 4 for the XML messages built by DoOnMeasurementIsStored and
        /// DoOnExpertIsDispatched; the bytes are sent as given, only encrypted.
        /// </summary>
        private void SendMeasurementProcessTypedMessage(byte[] Message)
        {
            TConnection.Connection_WriteDescriptor(Connection, 4);
            TConnection.Connection_WriteDescriptor(Connection, Message.Length);
            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Message, MeasurementDevice.Password));
        }

        /// <summary>
        /// Frame code 3 with the same layout as the message frame; the processing methods use it
        /// for error text and for the messages of caught exceptions.
        /// </summary>
        private void SendMeasurementProcessError(string Error)
        {
            TConnection.Connection_WriteDescriptor(Connection, 3);
            Encoding EncodingWin = Encoding.GetEncoding(1251);
            byte[] v = EncodingWin.GetBytes(Error);
            TConnection.Connection_WriteDescriptor(Connection, v.Length);
            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(v, MeasurementDevice.Password));
        }

        /// <summary>
        /// Frame code 1 carries the content of TObjectMeasurement.DefaultProcessedResultFileName; a
        /// missing or unreadable file throws a Russian-language exception instead of sending an
        /// empty frame.
        /// </summary>
        private void SendMeasurementProcessResultFile(string MeasurementFolder)
        {
            byte[] v;

            if (FetchMeasurementFile(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName, out v))
            {
                TConnection.Connection_WriteDescriptor(Connection, 1);
                TConnection.Connection_WriteDescriptor(Connection, v.Length);
                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(v, MeasurementDevice.Password));
            }
            else
                throw new Exception("нет результатов анализа ЭКГ");
        }

        /// <summary>
        /// Frame code 8: the result file as in frame 1, followed by one more descriptor holding the
        /// next portion interval.
        /// </summary>
        private void SendMeasurementProcessResultFileWithNextPortionInterval(string MeasurementFolder, int NextPortionInterval)
        {
            byte[] v;

            if (FetchMeasurementFile(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName, out v))
            {
                TConnection.Connection_WriteDescriptor(Connection, 8);
                TConnection.Connection_WriteDescriptor(Connection, v.Length);
                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(v, MeasurementDevice.Password));
                TConnection.Connection_WriteDescriptor(Connection, NextPortionInterval);
            }
            else
                throw new Exception("нет результатов анализа ЭКГ");
        }

        /// <summary>
        /// Builds an XML document whose ROOT holds Type 2 and the measurement number, encoded with
        /// code page 1251, and sends it as a typed frame; WriteEndDocument closes the ROOT element
        /// left open.
        /// </summary>
        private void DoOnMeasurementIsStored(int MeasurementID)
        {
            byte[] v;
            MemoryStream MS = new MemoryStream();
            try
            {
                XmlTextWriter XTW = new XmlTextWriter(MS, Encoding.GetEncoding(1251));
                try
                {
                    XTW.WriteStartDocument();
                    XTW.WriteStartElement("ROOT");
                    XTW.WriteStartElement("Type");
                    XTW.WriteString(2.ToString());
                    XTW.WriteEndElement();
                    XTW.WriteStartElement("MeasurementID");
                    XTW.WriteString(Convert.ToString(MeasurementID));
                    XTW.WriteEndElement();

                    XTW.WriteEndDocument();
                    XTW.Flush();
                    // ToArray follows Flush, so the writer's buffered XML is in the array.
                    v = MS.ToArray();
                }
                finally
                {
                    XTW.Close();
                }
            }
            finally
            {
                MS.Close();
            }
            SendMeasurementProcessTypedMessage(v);
        }

        /// <summary>
        /// Dispatcher callback when an expert is assigned. It records the expert and sends nothing
        /// for the Redispatcher role. Otherwise, with a connected database, it opens the billing
        /// order for this device, type, MeasurementID and expert, writing -1 and throwing if no
        /// order ID comes back, and fetches the expert's site name and user info. It then sends a
        /// typed frame of Type 1 with the expert's details and the measurement number.
        /// </summary>
        private void DoOnExpertIsDispatched(TExpertItem Expert, ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus ExpertStatus)
        {
            DispatchedExpert = Expert;

            if (DispatchedExpert.ExpertRole == MeasurementExperts.TMeasurementExpertRole.Redispatcher)
                return;

            string ExpertName = DispatchedExpert.ExpertName;
            string Skype = "";
            // Order
            // =====
            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // Reads the MeasurementType and MeasurementID fields, so both must be set before
                // dispatch starts; ProcessMeasurement and command 32 set MeasurementID first.
                Server.ExpertsServer.DatabaseAdapter.StartMeasurementOrder(Order, DeviceItem.DeviceID, MeasurementType, MeasurementID, Expert.ExpertID);
                if (Order.OrderID == 0)
                {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                    throw new Exception("error of creating order of device - " + DeviceItem.DeviceID);
                }
                Server.ExpertsServer.DatabaseAdapter.GetExpertSiteName(DispatchedExpert.ExpertID, ref ExpertName);
                Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(DispatchedExpert.ExpertID, out Skype);
            }
            // =====
            byte[] v;
            MemoryStream MS = new MemoryStream();
            try
            {
                XmlTextWriter XTW = new XmlTextWriter(MS, Encoding.GetEncoding(1251));
                try
                {
                    XTW.WriteStartDocument();
                    XTW.WriteStartElement("ROOT");

                    XTW.WriteStartElement("Type");
                    XTW.WriteString(1.ToString());
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("Expert");

                    XTW.WriteStartElement("ID");
                    XTW.WriteString(Expert.ExpertID);
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("Name");
                    XTW.WriteString(ExpertName);
                    XTW.WriteEndElement();

                    // The Password element is always written empty.
                    XTW.WriteStartElement("Password");
                    XTW.WriteString("");
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("TextDescription");
                    XTW.WriteString(Expert.ExpertTextDescription);
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("Zone");
                    XTW.WriteString(Expert.ExpertZone);
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("PhoneNumber");
                    XTW.WriteString(Expert.ExpertPhone);
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("Role");
                    XTW.WriteString(((int)Expert.ExpertRole).ToString());
                    XTW.WriteEndElement();

                    XTW.WriteStartElement("Skype");
                    XTW.WriteString(Skype);
                    XTW.WriteEndElement();

                    // Status is the numeric value of the status the dispatcher passed in.
                    XTW.WriteStartElement("Status");
                    XTW.WriteString(((int)ExpertStatus).ToString());
                    XTW.WriteEndElement();

                    XTW.WriteEndElement(); // Expert

                    XTW.WriteStartElement("Measurement");

                    XTW.WriteStartElement("ID");
                    XTW.WriteString((MeasurementID).ToString());
                    XTW.WriteEndElement();
                    XTW.WriteEndElement();

                    XTW.WriteEndElement(); // ROOT

                    XTW.WriteEndDocument();
                    XTW.Flush();
                    v = MS.ToArray();
                }
                finally
                {
                    XTW.Close();
                }
            }
            finally
            {
                MS.Close();
            }
            SendMeasurementProcessTypedMessage(v);
        }

        /// <summary>
        /// Callback when the measurement reaches the expert: sends a Russian-language message frame
        /// with the expert's name, replaced by the database site name when the database is
        /// connected and the expert is not a Redispatcher.
        /// </summary>
        private void DoOnMeasurementIsArrived(ExpertsServer.TExpertItem Expert)
        {
            string ExpertName = Expert.ExpertName;
            if (Server.ExpertsServer.DatabaseAdapter.IsConnected() && !(Expert.ExpertRole == MeasurementExperts.TMeasurementExpertRole.Redispatcher))
                Server.ExpertsServer.DatabaseAdapter.GetExpertSiteName(Expert.ExpertID, ref ExpertName);
            SendMeasurementProcessMessage("ЭКГ поступила на компьютер врача (" + ExpertName + ")");
        }

        /// <summary>
        /// Callback when the expert starts work: with a connected database and a non-Redispatcher
        /// expert it sets order status 2 for the current order, or throws if no order was created,
        /// and then sends the starting message with the expert's name.
        /// </summary>
        private void DoOnExpertIsProcessing(ExpertsServer.TExpertItem Expert)
        {
            string ExpertName = Expert.ExpertName;
            if (Server.ExpertsServer.DatabaseAdapter.IsConnected() && !(Expert.ExpertRole == MeasurementExperts.TMeasurementExpertRole.Redispatcher))
            {
                if (Order.OrderID != 0)
                {
                    Server.ExpertsServer.DatabaseAdapter.SetOrderStatus(Order.OrderID, 2, MeasurementType, MeasurementID);
                }
                else
                    throw new Exception("order is not set for device - " + DeviceItem.DeviceID);
                Server.ExpertsServer.DatabaseAdapter.GetExpertSiteName(Expert.ExpertID, ref ExpertName);
            }
            SendMeasurementProcessMessage("Врач (" + ExpertName + ") приступил к обработке вашей ЭКГ");
        }

        /// <summary>
        /// Processes a stored measurement folder and reports to the device: link it to its object,
        /// delete an old result file, run server processing, optionally send the stored message,
        /// call the plugin, send the automatic result, and unless "COMPUTER" was named or an expert
        /// already processed it, check priority and account and dispatch. Exceptions become an
        /// error frame, not rethrown. Its MeasurementDevice and MeasurementType parameters hide the
        /// fields.
        /// </summary>
        private void ProcessMeasurement(TDeviceItem MeasurementDevice, string MeasurementFolder, TMeasurementType MeasurementType, string SpecifiedExpertID, TMeasurementProcessPriority pProcessPriority, ExpertsServer.TDispatchExpertPolicy DispatchExpertPolicy, int DispatchExpertTimeout, bool flWriteMeasurementID, bool flSendMEasurementStoredMessage, bool flIgnoreExpertProcessed = false)
        {
            // Stored in the field because the Cito mapping and the dispatcher read ProcessPriority
            // from there.
            ProcessPriority = pProcessPriority;
            try
            {
                int OID;
                bool flExpertProcessed;
                using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementFolder))
                {
                    string S = Measurement.Object_ID;
                    try
                    {
                        // An Object_ID that is not an integer gives OID 0, but the folder path
                        // below uses the raw string, so a missing object fails there.
                        OID = Convert.ToInt32(S);
                    }
                    catch (Exception)
                    {
                        OID = 0;
                    }
                    string OFolder = TElviTro.ObjectsFolder + "/" + S;
                    // The object lock covers only the refresh and the copy of object data into the
                    // measurement, not the processing that follows.
                    TNamedLock Lock = TNamedLock.Lock(OFolder);
                    try
                    {
                        Server.ESNServer.UpdatePatientFolder(OFolder, true, false, ref Connection.flCancel);
                        if (MeasurementObjects.TMeasurementObject.IsInstanceExists(OFolder))
                            Measurement.SupplySelfWithObjectDATA(TElviTro.ObjectsFolder);
                        else
                            throw new Exception("пациент для данной ЭКГ не найден.");
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                    // Removes an earlier result file so the result sent later comes from this
                    // processing run.
                    if (Utils.File.Exists(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName))
                        File.Delete(MeasurementFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName);
                    flExpertProcessed = false;
                    // Server processing sets MeasurementID; a Text.err output makes it 0, which
                    // stops this method after the plugin calls.
                    MeasurementID = EvroVio_ProcessMeasurement(MeasurementFolder, flWriteMeasurementID, out flExpertProcessed);
                    // Type and ID are written to the measurement before the plugin sees it.
                    Measurement.Type = MeasurementType;
                    Measurement.ID = MeasurementID.ToString();

                    // A failure of the stored message is ignored so it cannot stop processing.
                    if (flSendMEasurementStoredMessage)
                    {
                        try
                        {
                            DoOnMeasurementIsStored(MeasurementID);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Plugin errors are logged and swallowed; processing continues with the result
                    // step.
                    TPlugin Plugin = TPlugin.Instance;
                    if (Plugin != null)
                    {
                        try
                        {
                            Plugin.DoOnMeasurement(Measurement);
                            Plugin.DoOnMeasurementResult(Measurement);
                        }
                        catch (Exception Ex)
                        {
                            TLog.Instance.WriteError("DevicesServer.Session.Plugin.DoOnMeasurement()", "error: " + Ex.Message, Ex);
                        }
                    }
                }
                // Forcing the flag false sends a measurement the server already marked as
                // expert-processed through dispatch again.
                if (flIgnoreExpertProcessed)
                    flExpertProcessed = false;
                if (MeasurementID == 0)
                    return;
                // Automatic result for standard measurements; a missing result file is ignored
                // here, so such a measurement still reaches the expert step.
                if (MeasurementType == TMeasurementType.Standard)
                {
                    // processing result
                    try
                    {
                        SendMeasurementProcessResultFile(MeasurementFolder);
                    }
                    catch (Exception)
                    {
                    }
                }
                // With the expert ID "COMPUTER" the method ends after the automatic result,
                // without dispatch.
                if (SpecifiedExpertID != null && SpecifiedExpertID.Equals("COMPUTER"))
                    return;
                if (!flExpertProcessed)
                {
                    // Process by Ukranian Experts
                    TMeasurementProcessResult Result;
                    // For standard measurements with Unknown priority the Cito value from
                    // GetMeasurementInfo decides: 0 or 1 Normal, 2 Minor, 3 Major, 4, 5 or any
                    // other value Critical, so Cito 7 gives Critical. Other types keep the
                    // priority they came with.
                    if (MeasurementType == TMeasurementType.Standard)
                    {
                        // cito processing
                        if (ProcessPriority == TMeasurementProcessPriority.Unknown)
                        {
                            string MeasurementInfo;
                            Server.ESNServer.GetMeasurementInfo(MeasurementID, 1, out MeasurementInfo, ref Connection.flCancel);
                            XmlDocument XDoc = new XmlDocument();
                            XDoc.LoadXml(MeasurementInfo);
                            XmlNode root = XDoc.DocumentElement;
                            int Cito = Convert.ToInt32(root.SelectSingleNode("Cito").InnerText);
                            switch (Cito)
                            {
                                case (1):
                                case (0): ProcessPriority = TMeasurementProcessPriority.Normal; break;
                                case (2): ProcessPriority = TMeasurementProcessPriority.Minor; break;
                                case (3): ProcessPriority = TMeasurementProcessPriority.Major; break;
                                case (4): ProcessPriority = TMeasurementProcessPriority.Critical; break;
                                case (5): ProcessPriority = TMeasurementProcessPriority.Critical; break;
                                default: ProcessPriority = TMeasurementProcessPriority.Critical; break;
                            }
                        }
                    }
                    // The account check runs only with a connected database and flCheckAccount
                    // set. Billing flag bit 1 exempts the user; otherwise the balance found
                    // through GetUIDByGUID for the device ID is compared with the limit for the
                    // priority, and a lower balance answers -18 and ends without dispatch.
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected() && Server.ExpertsServer.DatabaseAdapter.Configuration.flCheckAccount)
                    {
                        int Flags = Server.ExpertsServer.DatabaseAdapter.GetSiteUserBillingFlags(MeasurementDevice.DeviceID);
                        bool flInAccount = (Flags & 1) > 0;
                        if (!flInAccount)
                        {
                            decimal Limit = NormalPriorityAccountLimit;
                            if (TMeasurementProcessPriorityClass.IsCITOPriority(ProcessPriority))
                                Limit = HighPriorityAccountLimit;
                            decimal Account = Server.ExpertsServer.DatabaseAdapter.GetUserAccount(Server.ExpertsServer.DatabaseAdapter.GetUIDByGUID(MeasurementDevice.DeviceID));
                            if (Account < Limit)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -18);
                                return;
                            }
                        }
                    }

                    // An empty expert ID uses the general dispatcher with the caller's policy; any
                    // other ID goes to that expert. Both calls receive the three callbacks, which
                    // write frames to the device while the call is running.
                    if (SpecifiedExpertID == "")
                        Result = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurement(MeasurementDevice, OID, MeasurementID, MeasurementType, Order, TMeasurementProcessType.Diagnose, DispatchExpertPolicy, DispatchExpertTimeout, ProcessPriority, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref Connection.flCancel);
                    else
                        Result = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurementWithSpecifiedExpert(MeasurementDevice, OID, MeasurementID, MeasurementType, Order, TMeasurementProcessType.Diagnose, SpecifiedExpertID, DispatchExpertTimeout, ProcessPriority, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref Connection.flCancel);

                    if (MeasurementType == TMeasurementType.Standard)
                    {
                        // After expert success the server processing runs again without writing
                        // the number, which reads the expert's conclusion into the folder state
                        // and sets flExpertProcessed; success without the flag becomes an error
                        // frame through the catch.
                        if (Result.Code == TMeasurementProcessResultCode.Succeeded)
                            EvroVio_ProcessMeasurement(MeasurementFolder, false, out flExpertProcessed);
                        // NotProcessed sends a message and the automatic result; the cancel,
                        // timeout and error codes send only an error frame. Non-standard types get
                        // no frame from this switch at all.
                        switch (Result.Code)
                        {
                            case TMeasurementProcessResultCode.Succeeded:
                                {
                                    if (flExpertProcessed)
                                        SendMeasurementProcessResultFile(MeasurementFolder);
                                    else
                                        throw new Exception("ЭКГ обработано врачом, но нет его заключения.");
                                    break;
                                }
                            case TMeasurementProcessResultCode.NotProcessed:
                                {
                                    SendMeasurementProcessMessage("В данный момент врач-кардиолог недоступен.\nЭКГ будет обработано автоматически.");
                                    SendMeasurementProcessResultFile(MeasurementFolder);
                                    break;
                                }
                            case TMeasurementProcessResultCode.Cancelled:
                                {
                                    SendMeasurementProcessError("Кардиолог прервал анализ текущей ЭКГ, а новый врач не был найден");
                                    break;
                                }
                            case TMeasurementProcessResultCode.CancelledByTimeout:
                                {
                                    SendMeasurementProcessError("Истекло время ожидания анализа ЭКГ");
                                    break;
                                }
                            case TMeasurementProcessResultCode.Errored:
                                {
                                    SendMeasurementProcessError("Ошибка в процессе анализа ЭКГ врачом");
                                    break;
                                }
                        }
                    }
                }
                else
                {
                    // Already expert-processed: the device gets a message and the result file, and
                    // a log entry is recorded with result code NotProcessed under the device entry
                    // lock.
                    SendMeasurementProcessMessage("ЭКГ была обработана кардиологом.");
                    SendMeasurementProcessResultFile(MeasurementFolder);
                    // Log Already Processed
                    lock (DeviceItem)
                    {
                        TMeasurementProcessResult Result = new TMeasurementProcessResult();
                        Result.Code = TMeasurementProcessResultCode.NotProcessed;
                        DeviceItem.Log.WriteMeasurementIsProcessedWithPriorityEvent(MeasurementType, MeasurementID, ProcessPriority, Result);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Every failure, including the missing-result and no-object exceptions, ends here
                // as an error frame carrying the exception message; DoProcess then continues to
                // its normal cleanup.
                SendMeasurementProcessError("Ошибка в процессе обработки ЭКГ: " + Ex.Message);
            }
        }

        /// <summary>
        /// Portion counterpart of ProcessMeasurement. It links the portion folder to its object,
        /// runs fragment processing and reads the version and result code from the returned XML to
        /// send a portion status frame. Then, unless the result ended it, it sends the result file
        /// and either hands the fragment to an expert already processing this measurement or
        /// dispatches one, with the same Cito, account and result handling as ProcessMeasurement.
        /// </summary>
        private void ProcessMeasurementPortion(TDeviceItem MeasurementDevice, byte[] MeasurementPortionHeader, byte[] MeasurementPortion, string MeasurementPortionFolder, TMeasurementType MeasurementType, string SpecifiedExpertID, TMeasurementProcessPriority pProcessPriority, int DispatchExpertTimeout, bool flWriteMeasurementID, bool flIgnoreExpertProcessed = false)
        {
            ProcessPriority = pProcessPriority;
            try
            {
                int OID;
                using (TObjectMeasurement Measurement = new TObjectMeasurement(MeasurementPortionFolder))
                {
                    string S = Measurement.Object_ID;
                    try
                    {
                        OID = Convert.ToInt32(S);
                    }
                    catch (Exception)
                    {
                        OID = 0;
                    }
                    string OFolder = TElviTro.ObjectsFolder + "/" + S;
                    TNamedLock Lock = TNamedLock.Lock(OFolder);
                    try
                    {
                        Server.ESNServer.UpdatePatientFolder(OFolder, true, false, ref Connection.flCancel);
                        if (MeasurementObjects.TMeasurementObject.IsInstanceExists(OFolder))
                            Measurement.SupplySelfWithObjectDATA(TElviTro.ObjectsFolder);
                        else
                            throw new Exception("пациент для данной ЭКГ не найден.");
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }
                // Removes an earlier result file so any result sent later comes from this run.
                if (Utils.File.Exists(MeasurementPortionFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName))
                    File.Delete(MeasurementPortionFolder + "/" + TObjectMeasurement.DefaultProcessedResultFileName);
                string ProcessResult;
                bool flExpertProcessed = false;
                int NextPortionInterval = -1;
                // MeasurementID comes from fragment processing; ProcessResult must be XML with a
                // numeric Version element, or parsing throws into the catch.
                MeasurementID = EvroVio_ProcessMeasurementPortion(MeasurementPortionFolder, flWriteMeasurementID, out ProcessResult, out flExpertProcessed);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ProcessResult);
                XmlNode root = doc.DocumentElement;
                int VersionNumber = Convert.ToInt32(root.SelectSingleNode("Version").InnerText);
                switch (VersionNumber)
                {
                    // версия 1 вывода Fragment->Decision
                    case (1):
                        // Version 1 result codes: 0 sends frame code 6 and ends; 1 and 2 read
                        // NextPortionInterval and send frame code 7 with it, then continue to the
                        // expert step; any other code sends an error frame.
                        int ResultCode = Convert.ToInt32(root.SelectSingleNode("ResultCode").InnerText);
                        switch (ResultCode)
                        {
                            // обработка порции выкачки завершена.
                            case (0):
                                {
                                    TConnection.Connection_WriteDescriptor(Connection, 6);
                                    
                                    return;
                                }
                            // требуется повторная передача порции ЭКГ данных
                            case (1):
                                {
                                    NextPortionInterval = Convert.ToInt32(root.SelectSingleNode("NextPortionInterval").InnerText);
                                    TDispatchExpertItem DispatchedExpert = null;
                                    TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;
                                    Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(MeasurementID, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);
                                    // While an expert is actively processing, its own interval
                                    // overrides the server's: a non-negative value is used as is
                                    // and a negative one becomes 3. Example: the server says 10
                                    // and the expert process holds -1, so the device gets 3.
                                    if (DispatchedExpert != null && DispatchedExpertMeasurementProcess.flProcessing)
                                    {
                                        if(DispatchedExpertMeasurementProcess.NextPortionInterval >= 0)
                                            NextPortionInterval = DispatchedExpertMeasurementProcess.NextPortionInterval;
                                        else
                                            NextPortionInterval = 3;
                                    }
                                    TConnection.Connection_WriteDescriptor(Connection, 7);
                                    TConnection.Connection_WriteDescriptor(Connection, NextPortionInterval);
                                    break;
                                }
                            // необходимо перейти к следующему этапу обработки - окончательному выводу
                            case (2):
                                {
                                    NextPortionInterval = Convert.ToInt32(root.SelectSingleNode("NextPortionInterval").InnerText);
                                    TDispatchExpertItem DispatchedExpert = null;
                                    TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;
                                    Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(MeasurementID, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);
                                        if (DispatchedExpert != null && DispatchedExpertMeasurementProcess.flProcessing)
                                        {
                                            if (DispatchedExpertMeasurementProcess.NextPortionInterval >= 0)
                                                NextPortionInterval = DispatchedExpertMeasurementProcess.NextPortionInterval;
                                            else
                                                NextPortionInterval = 3;
                                        }
                                    TConnection.Connection_WriteDescriptor(Connection, 7);
                                    TConnection.Connection_WriteDescriptor(Connection, NextPortionInterval);
                                    break;
                                }
                            default:
                                {
                                    SendMeasurementProcessError("Ошибка обработки порции, неизвестный код результата обработки");
                                    return;
                                }
                        }
                        break;
                    case (2):
                        // Version 2 accepts only result code 2; it rewrites the result XML with
                        // the expert state and sends it as frame code 9.
                        int vResultCode = Convert.ToInt32(root.SelectSingleNode("ResultCode").InnerText);
                        switch (vResultCode)
                        {
                            // обработка порции выкачки завершена.
                            case (2):
                                {
                                    XmlNode node = root.SelectSingleNode("NextPortionInterval");
                                    NextPortionInterval = Convert.ToInt32(node.InnerText);
                                    // Направление фрагментов-порций ЭКГ данных

                                    TDispatchExpertItem DispatchedExpert = null;
                                    TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;
                                    Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(MeasurementID, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);

                                    bool flIsExpertProcessing = DispatchedExpert != null && DispatchedExpertMeasurementProcess.flProcessing;
                                    if (flIsExpertProcessing)
                                    {
                                        if (DispatchedExpertMeasurementProcess.NextPortionInterval >= 0)
                                            NextPortionInterval = DispatchedExpertMeasurementProcess.NextPortionInterval;
                                        else
                                            NextPortionInterval = 3;
                                    }
                                    // ExpertStatus is 1 when an expert process exists and is
                                    // processing, otherwise 0.
                                    XmlNode isExpertProcessingNode = doc.CreateElement("ExpertStatus");
                                    isExpertProcessingNode.InnerText = (flIsExpertProcessing) ? "1" : "0";
                                    root.AppendChild(isExpertProcessingNode);

                                    // The NextPortionInterval node is updated in place with the
                                    // value after the override.
                                    node.InnerText = NextPortionInterval.ToString();

                                    string NextPortionThresholds = null;
                                    if (DispatchedExpertMeasurementProcess != null)
                                    {
                                        // Thresholds and Command are one-shot: each is read and
                                        // cleared under the process lock, so a value reaches the
                                        // device once.
                                        lock (DispatchedExpertMeasurementProcess)
                                        {
                                            NextPortionThresholds = DispatchedExpertMeasurementProcess.NextPortionThresholds;
                                            DispatchedExpertMeasurementProcess.NextPortionThresholds = null;
                                        }
                                    }

                                    if (NextPortionThresholds != null)
                                    {
                                        XmlNode NextPortionThresholdsNode = doc.CreateElement("NextPortionThresholds");
                                        NextPortionThresholdsNode.InnerText = NextPortionThresholds;
                                        root.AppendChild(NextPortionThresholdsNode);
                                    }

                                    int Command = 0;
                                    if (DispatchedExpertMeasurementProcess != null)
                                    {
                                        lock (DispatchedExpertMeasurementProcess)
                                        {
                                            Command = DispatchedExpertMeasurementProcess.Command;
                                            DispatchedExpertMeasurementProcess.Command = 0;
                                        }
                                    }
                                    if (Command != 0)
                                    {
                                        XmlNode CommandNode = doc.CreateElement("Command");
                                        CommandNode.InnerText = Command.ToString();
                                        root.AppendChild(CommandNode);
                                    }

                                    // Frame 9 is encrypted with DevicePassword of the device entry
                                    // passed in, while the other frames use the opened device's
                                    // Password.
                                    byte[] v = Encoding.GetEncoding(1251).GetBytes(doc.OuterXml);
                                    TConnection.Connection_WriteDescriptor(Connection, 9);
                                    TConnection.Connection_WriteDescriptor(Connection, v.Length);
                                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(v, MeasurementDevice.DevicePassword));
                                    break;
                                }
                            default:
                                {
                                    SendMeasurementProcessError("Ошибка обработки порции, неизвестный код результата обработки");
                                    return;
                                }
                        }
                        break;
                    default:
                        {
                            SendMeasurementProcessError("Ошибка обработки порции, неизвестная версия выходных данных.");
                            return;
                        }
                }
                if (flIgnoreExpertProcessed)
                    flExpertProcessed = false;
                // For standard measurements a missing result file throws into the catch, which
                // ends the method with an error frame.
                if (MeasurementType == TMeasurementType.Standard)
                {
                    // processing result
                    SendMeasurementProcessResultFile(MeasurementPortionFolder);
                }
                if (SpecifiedExpertID != null && SpecifiedExpertID.Equals("COMPUTER"))
                    return;
                if (!flExpertProcessed)
                {
                    // Process by Ukranian Experts
                    TMeasurementProcessResult Result;
                    TDispatchExpertItem DispatchedExpert = null;
                    TExpertMeasurementProcess DispatchedExpertMeasurementProcess = null;

                    if (MeasurementType == TMeasurementType.Standard)
                    {
                        // cito processing
                        if (ProcessPriority == TMeasurementProcessPriority.Unknown)
                        {
                            string MeasurementInfo;
                            Server.ESNServer.GetMeasurementInfo(MeasurementID, 1, out MeasurementInfo, ref Connection.flCancel);
                            XmlDocument XDoc = new XmlDocument();
                            XDoc.LoadXml(MeasurementInfo);
                            root = XDoc.DocumentElement;
                            int Cito = Convert.ToInt32(root.SelectSingleNode("Cito").InnerText);
                            switch (Cito)
                            {
                                case (1):
                                case (0): ProcessPriority = TMeasurementProcessPriority.Normal; break;
                                case (2): ProcessPriority = TMeasurementProcessPriority.Minor; break;
                                case (3): ProcessPriority = TMeasurementProcessPriority.Major; break;
                                case (4): ProcessPriority = TMeasurementProcessPriority.Critical; break;
                                case (5): ProcessPriority = TMeasurementProcessPriority.Critical; break;
                                default: ProcessPriority = TMeasurementProcessPriority.Critical; break;
                            }
                        }
                    }
                    // Same account rule as ProcessMeasurement, read through the DeviceItem field.
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected() && Server.ExpertsServer.DatabaseAdapter.Configuration.flCheckAccount)
                    {
                        int Flags = Server.ExpertsServer.DatabaseAdapter.GetSiteUserBillingFlags(DeviceItem.DeviceID);
                        bool flInAccount = (Flags & 1) > 0;
                        if (!flInAccount)
                        {
                            decimal Limit = NormalPriorityAccountLimit;
                            if (TMeasurementProcessPriorityClass.IsCITOPriority(ProcessPriority))
                                Limit = HighPriorityAccountLimit;
                            decimal Account = Server.ExpertsServer.DatabaseAdapter.GetUserAccount(Server.ExpertsServer.DatabaseAdapter.GetUIDByGUID(DeviceItem.DeviceID));
                            if (Account < Limit)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -18);
                                return;
                            }
                        }
                    }
                    Result = new TMeasurementProcessResult();
                    // If the dispatcher already runs a process for this measurement no new
                    // dispatch is made: while it is processing the fragment is handed to it, and
                    // Result stays the newly created TMeasurementProcessResult.
                    Server.ExpertsServer.ExpertsDispatcher.MeasurementIsBeingProcessed(MeasurementID, Order, TMeasurementProcessType.Diagnose, ProcessPriority, out DispatchedExpert, out DispatchedExpertMeasurementProcess);
                    if (DispatchedExpert != null)
                    {
                        if (DispatchedExpertMeasurementProcess.flProcessing)
                        {
                            // Route Measurement Fragment Data to the expert
                            DispatchedExpertMeasurementProcess.Updated();

                            // MeasurementPortion
                            if (MeasurementPortionHeader != null)
                            {
                                // With a header, the hand-over buffer repeats the wire layout,
                                // 4-byte header length, header, then data, stored as type 101; a
                                // 6-byte header and a 100-byte portion give 110 bytes. Without a
                                // header the data alone is stored as type 1. Both use the same
                                // 7-try, 100 ms slot loop as command 32.
                                byte[] b3 = new byte[4 + MeasurementPortionHeader.Length + MeasurementPortion.Length];
                                int Offset = 0;
                                byte[] L = System.BitConverter.GetBytes(MeasurementPortionHeader.Length);
                                L.CopyTo(b3, Offset);
                                Offset += L.Length;
                                MeasurementPortionHeader.CopyTo(b3, Offset);
                                Offset += MeasurementPortionHeader.Length;
                                MeasurementPortion.CopyTo(b3, Offset);
                                bool flIsFilled = false;
                                int retryCounter = 7;
                                // A slot that stays full is not reported to the device here; the
                                // fragment is then not handed over.
                                for (int i = 0; i < retryCounter; i++)
                                {
                                    lock (DispatchedExpertMeasurementProcess.ProcessData)
                                    {
                                        flIsFilled = DispatchedExpertMeasurementProcess.ProcessData.Data == null;
                                        if (flIsFilled)
                                        {
                                            DispatchedExpertMeasurementProcess.ProcessData.Type = 101;
                                            DispatchedExpertMeasurementProcess.ProcessData.Data = b3;
                                        }
                                    }
                                    if (flIsFilled)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }
                            }
                            else
                            {
                                bool flIsFilled = false;
                                int retryCounter = 7;
                                for (int i = 0; i < retryCounter; i++)
                                {
                                    lock (DispatchedExpertMeasurementProcess.ProcessData)
                                    {
                                        flIsFilled = DispatchedExpertMeasurementProcess.ProcessData.Data == null;
                                        if (flIsFilled)
                                        {
                                            DispatchedExpertMeasurementProcess.ProcessData.Type = 1;
                                            DispatchedExpertMeasurementProcess.ProcessData.Data = MeasurementPortion;
                                        }
                                    }
                                    if (flIsFilled)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Dispatch Expert
                        if (SpecifiedExpertID == "")
                            Result = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurement(MeasurementDevice, OID, MeasurementID, MeasurementType, Order, TMeasurementProcessType.Diagnose, TDispatchExpertPolicy.Unknown, DispatchExpertTimeout, ProcessPriority, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref Connection.flCancel);
                        else
                            Result = Server.ExpertsServer.ExpertsDispatcher.ProcessMeasurementWithSpecifiedExpert(MeasurementDevice, OID, MeasurementID, MeasurementType, Order, TMeasurementProcessType.Diagnose, SpecifiedExpertID, DispatchExpertTimeout, ProcessPriority, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref Connection.flCancel);
                    }

                    // Result codes are handled as in ProcessMeasurement, except that a
                    // non-negative NextPortionInterval selects frame 8 with the interval instead
                    // of frame 1.
                    if (Result.Code == TMeasurementProcessResultCode.Succeeded)
                        EvroVio_ProcessMeasurement(MeasurementPortionFolder, false, out flExpertProcessed);
                    switch (Result.Code)
                    {
                        case TMeasurementProcessResultCode.Succeeded:
                            {
                                if (flExpertProcessed)
                                {
                                    if (NextPortionInterval >= 0)
                                        SendMeasurementProcessResultFileWithNextPortionInterval(MeasurementPortionFolder, NextPortionInterval);
                                    else
                                        SendMeasurementProcessResultFile(MeasurementPortionFolder);
                                }
                                else
                                    throw new Exception("ЭКГ обработано врачом, но нет его заключения.");
                                break;
                            }
                        case TMeasurementProcessResultCode.NotProcessed:
                            {
                                SendMeasurementProcessMessage("В данный момент врач-кардиолог недоступен.\nЭКГ будет обработано автоматически.");
                                if (NextPortionInterval >= 0)
                                    SendMeasurementProcessResultFileWithNextPortionInterval(MeasurementPortionFolder, NextPortionInterval);
                                else
                                    SendMeasurementProcessResultFile(MeasurementPortionFolder);
                                break;
                            }
                        case TMeasurementProcessResultCode.Cancelled:
                            {
                                SendMeasurementProcessError("Кардиолог прервал анализ текущей ЭКГ, а новый врач не был найден");
                                break;
                            }
                        case TMeasurementProcessResultCode.CancelledByTimeout:
                            {
                                SendMeasurementProcessError("Истекло время ожидания анализа ЭКГ");
                                break;
                            }
                        case TMeasurementProcessResultCode.Errored:
                            {
                                SendMeasurementProcessError("Ошибка в процессе анализа ЭКГ врачом");
                                break;
                            }
                    }
                }
                else
                {
                    // Already expert-processed: message, result file with interval when one was
                    // set, and a NotProcessed log entry under the device entry lock.
                    SendMeasurementProcessMessage("ЭКГ была обработана кардиологом.");
                    if (NextPortionInterval >= 0)
                        SendMeasurementProcessResultFileWithNextPortionInterval(MeasurementPortionFolder, NextPortionInterval);
                    else
                        SendMeasurementProcessResultFile(MeasurementPortionFolder);
                    // Log Already Processed
                    lock (DeviceItem)
                    {
                        TMeasurementProcessResult Result = new TMeasurementProcessResult();
                        Result.Code = TMeasurementProcessResultCode.NotProcessed;
                        DeviceItem.Log.WriteMeasurementIsProcessedWithPriorityEvent(MeasurementType, MeasurementID, ProcessPriority, Result);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any exception becomes an error frame with its message; nothing is rethrown to
                // DoProcess.
                SendMeasurementProcessError("Ошибка в процессе обработки ЭКГ: " + Ex.Message);
            }
        }
        
        /// <summary>
        /// Thin wrappers passing the unpacked folder and the cancel flag to the ESN upload methods;
        /// the variants ending in 1 return the stored folder list that commands 27 and 28 send
        /// back.
        /// </summary>
        private void UploadMeasurements(string MeasurementsFolder)
        {
            Server.ESNServer.UploadNewCGMs(MeasurementsFolder, ref Connection.flCancel);
        }
        private string UploadMeasurements1(string MeasurementsFolder)
        {
            return Server.ESNServer.UploadNewCGMs1(MeasurementsFolder, ref Connection.flCancel);
        }
        private void UploadObjectsMeasurements(string MeasurementsFolder)
        {
            Server.ESNServer.UploadPacientsCGMs(MeasurementsFolder, ref Connection.flCancel);
        }
        private string UploadObjectsMeasurements1(string MeasurementsFolder)
        {
            return Server.ESNServer.UploadPacientsCGMs1(MeasurementsFolder, ref Connection.flCancel);
        }

        /// <summary>
        /// Reads a whole file into FileArray and returns true; any failure, a missing file
        /// included, returns false with FileArray null, which lets callers treat files such as
        /// Text.err as optional.
        /// </summary>
        private bool FetchMeasurementFile(string FileName, out byte[] FileArray)
        {
            FileArray = null;
            try
            {
                using (FileStream FS = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    FileArray = new byte[FS.Length];
                    FS.Read(FileArray, 0, FileArray.Length);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a relative path only if it is not null, not rooted, and has no ".." segment when
        /// split on both '/' and '\'. "123/456" and the empty string pass; "a/../b", "..\x" and a
        /// rooted path fail.
        /// </summary>
        internal static bool IsSafeRelativePath(string RelativePath)
        {
            if (RelativePath == null || Path.IsPathRooted(RelativePath))
                return false;
            foreach (string Part in RelativePath.Split('/', '\\'))
                if (Part == "..")
                    return false;
            return true;
        }

        /// <summary>
        /// Unpacks a measurement zip under TMeasurementDevice.MeasurementsFolder of the device
        /// folder. The target comes from the first file entry's directory, is wiped and recreated,
        /// and receives every file entry; directory-only entries are skipped. The out value is the
        /// last entry's directory, so entries must share one: "M1/data.bin" and "M1/info.xml" give
        /// folder M1 and Measurement "M1".
        /// </summary>
        public void Measurement_SaveFileStream(Stream S, string DeviceID, string DeviceFolder, out string Measurement)
        {
            S.Position = 0;
            ZipInputStream zS = new ZipInputStream(S);
            try
            {
                Measurement = "";
                string FolderPath = "";
                bool flFolderPathSet = false;
                ZipEntry entry;
                while ((entry = zS.GetNextEntry()) != null)
                {
                    DateTime entryDateTime;
                    try
                    {
                        // DOS time conversion can fail on an invalid stamp; the current time is
                        // used instead.
                        entryDateTime = TMSDosTimeConverter.ToDateTime(entry.DosTime);
                    }
                    catch (Exception)
                    {
                        entryDateTime = DateTime.Now;
                    }

                    Measurement = Path.GetDirectoryName(entry.Name);
                    // Each entry's directory must pass IsSafeRelativePath before anything is
                    // written for it.
                    if (!IsSafeRelativePath(Measurement))
                        throw new Exception("invalid archive entry path: " + entry.Name);
                    string FileName = Path.GetFileName(entry.Name);
                    if (FileName != string.Empty && FileName != "")
                    {
                        if (!flFolderPathSet)
                        {
                            FolderPath = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder + "/" + Measurement;
                            if (Directory.Exists(FolderPath))
                            {
                                Directory.Delete(FolderPath, true);
                            }
                            Directory.CreateDirectory(FolderPath);
                            flFolderPathSet = true;
                        }
                        string FilePath = FolderPath + "/" + FileName;
                        // create file on disk
                        using (FileStream FS = File.Create(FilePath))
                        {
                            int size = 2048;
                            byte[] data = new byte[size];
                            while (true)
                            {
                                size = zS.Read(data, 0, data.Length);
                                if (size > 0)
                                    FS.Write(data, 0, size);
                                else
                                    break;
                            }
                        }
                        // Set after the using block has closed the file, so no later write or
                        // flush changes the restored timestamp.
                        File.SetLastWriteTime(FilePath, entryDateTime);
                    }
                }
            }
            finally
            {
                zS.Close();
            }
        }

        /// <summary>
        /// Unpacks a multi-measurement zip: each change of directory between consecutive entries
        /// starts a new folder under the measurements folder, wiping any existing one. Entries must
        /// be grouped by directory, since returning to an earlier directory wipes what was written
        /// for it. The out value is assigned before the first entry and, being an out parameter,
        /// already holds the path for the callers' cleanup if unpacking throws.
        /// </summary>
        private void Measurements_SaveFileStream(MemoryStream MS, string DeviceID, string DeviceFolder, out string MeasurementsFolder)
        {
            MS.Position = 0;
            ZipInputStream zS = new ZipInputStream(MS);
            try
            {
                MeasurementsFolder = DeviceFolder + "/" + TMeasurementDevice.MeasurementsFolder;
                string FolderPath = "";
                string PreviousMeasurement = "";
                string Measurement = "";
                ZipEntry entry;
                while ((entry = zS.GetNextEntry()) != null)
                {
                    Measurement = Path.GetDirectoryName(entry.Name);
                    if (!IsSafeRelativePath(Measurement))
                        throw new Exception("invalid archive entry path: " + entry.Name);
                    string FileName = Path.GetFileName(entry.Name);
                    if (FileName != string.Empty && FileName != "")
                    {
                        // Entries "A/1.bin", "A/2.bin", "B/1.bin" give folders A and B; the order
                        // A, B, A would wipe A on its second appearance.
                        if (Measurement != PreviousMeasurement)
                        {
                            FolderPath = MeasurementsFolder + "/" + Measurement;
                            if (Directory.Exists(FolderPath))
                            {
                                Directory.Delete(FolderPath, true);
                            }
                            Directory.CreateDirectory(FolderPath);
                            PreviousMeasurement = Measurement;
                        }
                        // create file on disk
                        FileStream FS = File.Create(FolderPath + "/" + FileName);
                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            size = zS.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                FS.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        FS.Close();
                    }
                }
            }
            finally
            {
                zS.Close();
            }
        }

        /// <summary>
        /// Unpacks an object zip into TElviTro.ObjectsFolder under the first file entry's
        /// directory: it takes that folder's named lock, wipes and recreates the folder, writes the
        /// files while holding the lock and releases it in the finally. FolderPath is recomputed
        /// per entry but only the first folder is created, so all file entries must share one
        /// directory.
        /// </summary>
        private void Object_SaveFileStream(MemoryStream MS, string DeviceID)
        {
            string Pid = "";
            MS.Position = 0;
            ZipInputStream zS = new ZipInputStream(MS);
            try
            {
                string FolderPath = "";
                bool flFolderPathSet = false;
                ZipEntry entry;
                TNamedLock Lock = null;
                try
                {
                    while ((entry = zS.GetNextEntry()) != null)
                    {
                        Pid = Path.GetDirectoryName(entry.Name);
                        if (!IsSafeRelativePath(Pid))
                            throw new Exception("invalid archive entry path: " + entry.Name);
                        FolderPath = TElviTro.ObjectsFolder + "/" + Pid;
                        string FileName = Path.GetFileName(entry.Name);
                        if (FileName != string.Empty && FileName != "")
                        {
                            if (!flFolderPathSet)
                            {
                                Lock = TNamedLock.Lock(FolderPath);
                                if (Directory.Exists(FolderPath))
                                    Directory.Delete(FolderPath, true);
                                Directory.CreateDirectory(FolderPath);
                                flFolderPathSet = true;
                            }
                            string FilePath = FolderPath + "/" + FileName;
                            // create file on disk
                            using (FileStream FS = File.Create(FilePath))
                            {
                                int size = 2048;
                                byte[] data = new byte[size];
                                while (true)
                                {
                                    size = zS.Read(data, 0, data.Length);
                                    if (size > 0)
                                        FS.Write(data, 0, size);
                                    else
                                        break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (Lock != null)
                        Lock.Unlock();
                }
            }
            finally
            {
                zS.Close();
            }
        }

        /// <summary>
        /// Wrappers that pass the request text and the session cancel flag to the ESN server and
        /// return its text result unchanged: patient list by description, patient creation, holter
        /// list by count and holter list by name and domains.
        /// </summary>
        public void GetObjectsByDescription(string Description, out string Result)
        {
            Result = Server.ESNServer.GetPatientIDsList(Description, ref Connection.flCancel);
        }
        public void CreateNewObjectByDescription(string Description, out string Result)
        {
            Result = Server.ESNServer.CreatePatient(Description, ref Connection.flCancel);
        }
        public void GetHolterMeasurementsList(int Count, out string Result)
        {
            Result = Server.ESNServer.GetHolterMeasurementsList(Count, ref Connection.flCancel);
        }
        public void GetHolterMeasurementsListByObjectName(string NameContext, string UserDomains, out string Result)
        {
            Result = Server.ESNServer.GetHolterMeasurementsListByObjectName1(NameContext, UserDomains, ref Connection.flCancel);
        }
    }

}
