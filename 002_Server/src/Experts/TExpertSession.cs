/*
 * Runs one expert client's connection on its own background thread, from handshake to logout. The
 * constructor stores the server and socket and starts DoProcess. DoProcess registers the session
 * in Server.ExpertSessions, exchanges the protocol version, expert ID and security descriptor, and
 * checks the expert against the dispatcher and, when connected, the database. It then claims
 * ExpertItem.Session, asking any earlier session for the same expert to stop, and sends the
 * configuration. In its main loop it pushes queued process commands and text and voice messages,
 * handles at most one incoming expert message per pass, expires stale processes and writes
 * periodic checkpoints. Destroy raises flCancel and joins the thread, while the finally blocks
 * reset started processes, mark the expert offline, close the socket and unregister the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;

using SocketConnection;
using DevicesServer;
using EvroVio;

namespace ExpertsServer
{
    /// <summary>
    /// Owns one accepted expert connection and the thread that serves it. While the expert is
    /// logged in, ExpertItem.Session points to this object, which is how a later login for the same
    /// expert reaches it to cancel its connection and end its loop.
    /// </summary>
    public class TExpertSession
    {
        /// <summary>
        /// Period in seconds between checkpoint writes in the message loop: 10 * 60 = 600, so a
        /// connection with nothing else to send still gets a pair of zero descriptors every ten
        /// minutes, and a failed checkpoint write ends the session as an IOException.
        /// </summary>
        private const int CheckpointInterval = 10 * 60; //секунд

        /// <summary>
        /// Owning server, used throughout DoProcess for the session list, the experts dispatcher,
        /// the database adapter, the configuration, the devices server and the items data server's
        /// listening port.
        /// </summary>
        private TExpertsServer Server;

        /// <summary>
        /// Public so that a newer session for the same expert can set Connection.flCancel on this
        /// one. The same flag is passed by reference into the ESN server lookups and is checked in
        /// the finally of DoProcess before the socket is closed.
        /// </summary>
        public TSocketConnection Connection;
        /// <summary>
        /// Worker thread running DoProcess; Destroy sets it to null after joining, so a second
        /// Destroy call skips the join.
        /// </summary>
        private Thread Processing;
        /// <summary>
        /// Set by a newer login for the same expert to stop this session's message loop. When it is
        /// set the loop exits, code 8 is written to the client, and the final catch does not log
        /// the resulting error.
        /// </summary>
        public bool flTerminated = false;

        /// <summary>
        /// Conctructor
        /// </summary>
        /// <param name="pServer">Server object</param>
        public TExpertSession(TExpertsServer pServer, TSocketConnection pConnection)
        {
            // Both fields are assigned before the thread is started because DoProcess reads Server
            // and Connection as soon as it runs.
            Server = pServer;

            Connection = pConnection;
            //---

            //Start session processing
            Processing = new Thread(DoProcess);
            // A background thread does not keep the process alive, so an open expert session
            // cannot block application shutdown.
            Processing.IsBackground = true;
            // The session starts serving as soon as it is constructed; registration in
            // Server.ExpertSessions happens inside DoProcess on the new thread, not here.
            Processing.Start();
        }
        //================================================================================
        public void Destroy()
        {
            // flCancel is raised before the join so the worker, whose socket calls share this
            // Connection, can see the cancellation; the inner finally of DoProcess also uses it to
            // send the closing datagram before the socket is closed.
            Connection.flCancel = true;

            if (Processing != null)
            {
                // Blocks the caller until DoProcess has run all its finally blocks, including
                // logout and removal from Server.ExpertSessions.
                Processing.Join();
                Processing = null;
            }
        }
        //================================================================================
        private void DoProcess()
        {
            // Declared outside the try blocks and left null until the dispatcher lookup succeeds;
            // the logout finally that uses it is entered only after the expert has claimed the
            // session slot, so it is never null there.
            TDispatchExpertItem ExpertItem = null;

            // Registered before any network work, so the session is listed for the whole life of
            // the thread, including handshakes that fail.
            Server.ExpertSessions.Add(this);

            // The outermost try exists so that its finally always removes this session from
            // Server.ExpertSessions, whatever exception or early exit ends the session.
            try
            {
                // Fixes the thread culture to en-US so number and date formatting on this thread,
                // such as the ToString calls used in log and error text, does not depend on the
                // host's regional settings.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

                // Placeholder used in log lines until the real ID has been read; if the handshake
                // fails earlier, the final catch still logs with this value.
                string ExpertID = "??";
                // Catches socket, timeout, cancellation, closed-connection and IO failures
                // silently as ordinary disconnects; any other exception is logged with the expert
                // ID unless the session was terminated by a newer login.
                try
                {
                // From here on, the finally always closes the socket, first sending code 8 if the
                // connection was cancelled, whether the session ends normally or by exception.
                try
                {
                    // The socket is initialised before RemoteEndPoint is read; the endpoint is
                    // cast to IPEndPoint and later written into the login event.
                    Connection.socket.Init();
                    var RemoteEP = (System.Net.IPEndPoint)Connection.socket.RemoteEndPoint;
                    //---

                    //Send protocol version
                    TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);
                    // Every handshake read uses this 30 second timeout; the reads inside the
                    // message loop pass no timeout.
                    const int TimeoutSec = 30;
                    //---

                    //Read ExpertID
                    int Len = TConnection.Connection_ReadDescriptor(Connection, TimeoutSec);
                    const int MaxExpertIDLen = 1024;
                    // Rejects negative or oversized lengths before allocating: a length of 2000
                    // throws here, while 0 passes and produces an empty ID string. The length
                    // descriptor is read before anything else about the expert is known, so this
                    // check is the only guard on the first allocation.
                    if (Len < 0 || Len > MaxExpertIDLen)
                        throw new Exception("!!! Expert ID length is invalid: " + Len.ToString());
                    var ExpertIDBytes = new byte[Len];
                    // Reads exactly Len bytes of ID, unencrypted, under the same 30 second
                    // timeout.
                    TConnection.Connection_ReadData(Connection, ExpertIDBytes, ExpertIDBytes.Length, TimeoutSec);
                    var ExpertIDEnc = Encoding.ASCII;
                    // Decoded as ASCII, so any byte above 127 becomes a question mark in the ID
                    // instead of causing an error.
                    ExpertID = ExpertIDEnc.GetString(ExpertIDBytes, 0, ExpertIDBytes.Length);
                    TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] connection is established");
                    //---

                    //Read security descriptor
                    int SecurityDescriptorLen = TConnection.Connection_ReadDescriptor(Connection, TimeoutSec);
                    byte[] SecurityDescriptor;
                    // A length of zero or below means no descriptor was sent; SecurityDescriptor
                    // then stays null and is still handed to TestSecurityDescriptorV1 below, which
                    // decides the outcome.
                    if (SecurityDescriptorLen > 0)
                    {
                        SecurityDescriptor = new byte[SecurityDescriptorLen];
                        TConnection.Connection_ReadData(Connection, SecurityDescriptor, SecurityDescriptor.Length, TimeoutSec);
                    }
                    else
                        SecurityDescriptor = null;
                    //---

                    //Find ExpertItem
                    ExpertItem = Server.ExpertsDispatcher.Experts_GetItem(ExpertID);
                    // Each refusal writes a negative status to the client before throwing, so the
                    // expert learns why it was rejected: -3 unknown expert, -9 inactive, -4 wrong
                    // credentials; later steps use the database code, -2 and -5 the same way.
                    if (ExpertItem == null)
                    {
                        TConnection.Connection_WriteDescriptor(Connection, -3);
                        throw new Exception("!!! Expert is not found");
                    }

                    // Only a negative ExpertState counts as inactive; zero and positive states
                    // pass on to the credential check.
                    if (ExpertItem.ExpertState < 0)
                    {
                        TConnection.Connection_WriteDescriptor(Connection, -9);
                        throw new Exception("!!! Expert is inactive");
                    }

                    bool flDescriptorIsValid = false;
                    // Credentials are compared while holding the ExpertItem lock, the same lock
                    // this file takes around the item's queues and session slot; only the boolean
                    // result leaves the lock.
                    lock (ExpertItem)
                    {
                        flDescriptorIsValid = TConnection.TestSecurityDescriptorV1(SecurityDescriptor, ExpertItem.ExpertName, ExpertItem.ExpertPassword);
                    };

                    // Status 1 here acknowledges the credentials; after the database check and the
                    // login retry loop the client gets a second status 1 before the configuration.
                    if (flDescriptorIsValid)
                        TConnection.Connection_WriteDescriptor(Connection, 1);
                    else
                    {
                        TConnection.Connection_WriteDescriptor(Connection, -4);
                        throw new Exception("!!! Expert name or password error");
                    }
                    
                    //---

                    //Check if connected to database
                    if (Server.DatabaseAdapter.IsConnected())
                    {
                        // Skipped entirely when the adapter is not connected, so experts can log
                        // in with dispatcher data alone. Any result other than 1 is passed back to
                        // the client unchanged as the status, then the handshake aborts through
                        // the general catch.
                        int CheckingRC = Server.DatabaseAdapter.IsExpertEnabled(ExpertID);
                        if (CheckingRC != 1)
                        {
                            TConnection.Connection_WriteDescriptor(Connection, CheckingRC);
                            throw new Exception("!!! Expert is disabled in database - " + ExpertID + ", RC = " + CheckingRC.ToString());
                        }
                    };
                    //---

                    bool flOnlineIsConfirmed = false;

                    //Read message code
                    int MessageCode = TConnection.Connection_ReadDescriptor(Connection);
                    //---

                    //Check MessageCode
                    if (MessageCode == 3)
                    {
                        // The login window is 20 * 60 = 1200 seconds. Each pass either takes a
                        // free session slot or asks the current session to stop, then sleeps 100
                        // ms; if the old session has not cleared ExpertItem.Session within the
                        // window, -5 is sent and the login fails.
                        DateTime Timeout = DateTime.Now.AddSeconds(20 * 60);
                        while (true)
                        {
                            //Login Expert
                            lock (ExpertItem)
                            {
                                // The slot becomes free once the previous session's logout finally
                                // sets ExpertItem.Session to null; testing and claiming inside one
                                // lock stops two new connections for the same expert from both
                                // claiming it.
                                if (ExpertItem.Session == null)
                                {
                                    ExpertItem.Session = this;

                                    // Status, timestamp, login event and the dispatching restart
                                    // happen inside the same lock as the claim, so the expert
                                    // becomes online as a single step relative to other code
                                    // holding this lock.
                                    ExpertItem.Status = ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online;
                                    ExpertItem.OnlineStatusTimestamp = DateTime.Now.ToOADate();

                                    //Log login event
                                    ExpertItem.Log.WriteLoginEvent(RemoteEP.ToString());

                                    //Reset dispatching processing
                                    Server.ExpertsDispatcher.ExpertDispatching.Processing_Iteration_Start();

                                    // Leaves the retry loop straight from inside the lock
                                    // statement; the lock is released as control exits it.
                                    break;
                                }
                                else
                                {
                                    // Evicts the earlier session: its flCancel is seen by its
                                    // socket calls and flTerminated ends its message loop, after
                                    // which its logout finally clears ExpertItem.Session and this
                                    // loop can claim the slot on a later pass.
                                    ExpertItem.Session.Connection.flCancel = true;
                                    ExpertItem.Session.flTerminated = true;
                                };
                            };
                            //---

                            Thread.Sleep(100);

                            if (DateTime.Now > Timeout)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -5);
                                throw new Exception("!!! Expert is already logged in");
                            }
                        }

                        // This try starts only after the slot is claimed, so its finally, which
                        // resets processes and marks the expert offline, runs only for a session
                        // that really logged in and never for one that failed earlier.
                        try
                        {
                            // Second status 1 confirms the login; the database online flag, the
                            // configuration payload and the port number follow in that order.
                            TConnection.Connection_WriteDescriptor(Connection, 1);

                            //Update database
                            if (Server.DatabaseAdapter.IsConnected())
                                Server.DatabaseAdapter.SetExpertOnlineStatus(ExpertID, true);
                            //---

                            TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] is logged in");

                            //Send configuration
                            byte[] ConfigurationDescriptor;
                            try
                            {
                                // The expert's own configuration is preferred and the server-wide
                                // one is used when the item returns null. If either call throws,
                                // -1 is written first so the client is not left waiting, then the
                                // exception is rethrown.
                                ConfigurationDescriptor = ExpertItem.GetDatabaseInfo();
                                if (ConfigurationDescriptor == null)
                                    ConfigurationDescriptor = Server.GetDatabaseInfo();
                            }
                            catch (Exception)
                            {
                                TConnection.Connection_WriteDescriptor(Connection, -1);
                                throw;
                            }

                            // The length descriptor is taken from the unencrypted buffer and
                            // written before the data, which goes through EncryptDataV1 with the
                            // expert's encryption password.
                            TConnection.Connection_WriteDescriptor(Connection, ConfigurationDescriptor.Length);
                            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ConfigurationDescriptor, ExpertItem.EncryptionPassword()));
                            //Send PORT number
                            TConnection.Connection_WriteDescriptor(Connection, Server.ItemsDataServer.Configuration.ListeningPort);

                            TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] configuration has been sent");

                            //Processing messages
                            DateTime CheckpointShot = DateTime.Now.AddSeconds(CheckpointInterval);
                            // Main session loop. Each pass sends pending process commands, text
                            // and voice messages, handles at most one incoming message, sleeps 100
                            // ms, expires timed-out processes and writes a checkpoint when due. It
                            // ends when flTerminated is set, when message 4 breaks it, or when an
                            // exception escapes.
                            while (!flTerminated)
                            {
                                //Send commands---------------------------------------
                                lock (ExpertItem)
                                {
                                    // Each queued process is examined under its own lock, in this
                                    // order: cancellation, first start, update notice, then
                                    // pending data. A cancel or update notice ends the handling of
                                    // that process for this pass through continue.
                                    foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                    {
                                        lock (Process)
                                        {
                                            // A cancelled process gets code 18 and its ID. The
                                            // finally marks it finished and removes it from the
                                            // queue even if a write throws, so a broken connection
                                            // does not leave the cancelled process behind.
                                            if (Process.flCancelled)
                                            {
                                                try
                                                {
                                                    //Send command code
                                                    TConnection.Connection_WriteDescriptor(Connection, 18);
                                                    //Send process ID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ID);
                                                }
                                                finally
                                                {
                                                    Process.flFinished = true;
                                                    ExpertItem.RemoveProcess(Process);
                                                };
                                                continue;
                                            };

                                            // A process not yet started is announced once: code 6
                                            // for Standard measurements, code 17 with the
                                            // measurement type added for every other type. The
                                            // device ID goes as a plain length plus encrypted
                                            // bytes; the remaining fields are plain descriptors.
                                            if (!Process.flStarted)
                                            {
                                                if (Process.MeasurementType == TMeasurementType.Standard)
                                                {
                                                    //Send command code
                                                    TConnection.Connection_WriteDescriptor(Connection, 6);
                                                    //Send process ID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ID);
                                                    //Send DeviceID
                                                    var Encoding = ASCIIEncoding.ASCII;
                                                    // ASCII encoding yields one byte per character, so
                                                    // the length descriptor sent next equals the
                                                    // SenderID's character count.
                                                    var DeviceIDBuffer = Encoding.GetBytes(Process.SenderID);
                                                    TConnection.Connection_WriteDescriptor(Connection, DeviceIDBuffer.Length);
                                                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(DeviceIDBuffer, ExpertItem.EncryptionPassword()));
                                                    //Send ObjectID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ObjectID);
                                                    //Send MeasurementID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.MeasurementID);
                                                    //Send ProcessType
                                                    TConnection.Connection_WriteDescriptor(Connection, (int)Process.ProcessType);
                                                    //Send Priority 
                                                    TConnection.Connection_WriteDescriptor(Connection, (int)Process.Priority);
                                                }
                                                else
                                                {
                                                    //Send command code
                                                    TConnection.Connection_WriteDescriptor(Connection, 17);
                                                    //Send process ID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ID);
                                                    //Send DeviceID
                                                    var Encoding = ASCIIEncoding.ASCII;
                                                    var DeviceIDBuffer = Encoding.GetBytes(Process.SenderID);
                                                    TConnection.Connection_WriteDescriptor(Connection, DeviceIDBuffer.Length);
                                                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(DeviceIDBuffer, ExpertItem.EncryptionPassword()));
                                                    //Send ObjectID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ObjectID);
                                                    //Send MeasurementID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.MeasurementID);
                                                    //Send MeasurementType
                                                    TConnection.Connection_WriteDescriptor(Connection, (int)Process.MeasurementType);
                                                    //Send ProcessType
                                                    TConnection.Connection_WriteDescriptor(Connection, (int)Process.ProcessType);
                                                    //Send Priority 
                                                    TConnection.Connection_WriteDescriptor(Connection, (int)Process.Priority);
                                                };
                                                //Log write process measurement
                                                ExpertItem.Log.WriteProcessMeasurementWithPriorityEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID, Process.ProcessType, Process.Priority);
                                                // After announcing, the flags are reset for a fresh
                                                // delivery: flArrived waits for message 19,
                                                // flFinished for message 7, and flProcessing is
                                                // cleared unless the measurement type's
                                                // Expert_KeepProcessing keeps it. flStarted is set
                                                // last so the next pass does not announce the
                                                // process again.
                                                Process.flFinished = false;
                                                Process.flArrived = false;
                                                if (!Process.MeasurementType.Expert_KeepProcessing())
                                                    Process.flProcessing = false;
                                                Process.flStarted = true;
                                            };

                                            // An update notice is code 20 with stage 0. The flag
                                            // is cleared in finally, so a failed write does not
                                            // repeat it, and continue skips the data step, leaving
                                            // any pending data for the next pass.
                                            if (Process.flUpdated)
                                            {
                                                try
                                                {
                                                    //Send command code
                                                    TConnection.Connection_WriteDescriptor(Connection, 20);
                                                    //Send process ID
                                                    TConnection.Connection_WriteDescriptor(Connection, Process.ID);
                                                    //Send StageNo
                                                    TConnection.Connection_WriteDescriptor(Connection, 0);
                                                }
                                                finally
                                                {
                                                    Process.flUpdated = false;
                                                };
                                                continue;
                                            };

                                            int ProcessDataType = 0;
                                            byte[] ProcessData;
                                            // Pending data is taken and cleared under the
                                            // ProcessData lock, so data stored by another thread
                                            // either lands before the take or waits for a later
                                            // pass; the network writes happen after the lock is
                                            // released.
                                            lock (Process.ProcessData)
                                            {
                                                if (Process.ProcessData.Data != null)
                                                {
                                                    ProcessDataType = Process.ProcessData.Type;
                                                    ProcessData = Process.ProcessData.Data;
                                                    Process.ProcessData.Data = null;
                                                }
                                                else
                                                    ProcessData = null;
                                            };

                                            // Code 21 carries the data unencrypted, unlike the ID
                                            // fields, preceded by stage 0, the data type and the
                                            // byte length.
                                            if (ProcessData != null)
                                            {
                                                //Send command code
                                                TConnection.Connection_WriteDescriptor(Connection, 21);
                                                //Send process ID
                                                TConnection.Connection_WriteDescriptor(Connection, Process.ID);
                                                //Send StageNo
                                                TConnection.Connection_WriteDescriptor(Connection, 0);
                                                //Send ProcessDataType
                                                TConnection.Connection_WriteDescriptor(Connection, ProcessDataType);
                                                //Send ProcessDataLen
                                                TConnection.Connection_WriteDescriptor(Connection, ProcessData.Length);
                                                //Send ProcessData
                                                TConnection.Connection_WriteData(Connection, ProcessData);
                                            };
                                        };
                                    };
                                };
                                //-------------------------------------------------

                                //Send Text Messages------------------------------
                                lock (ExpertItem)
                                {
                                    // All queued text messages are sent in one pass and then the
                                    // queue is cleared, all inside the ExpertItem lock; another
                                    // session's code 11 handler takes this same item's lock to
                                    // enqueue, so no message can be added between the send and the
                                    // Clear.
                                    if (ExpertItem.TextMessageQueue.Count > 0)
                                    {
                                        for (int k = 0; k < ExpertItem.TextMessageQueue.Count; k++)
                                        {
                                            // Each message goes as code 12, then the sender ID in
                                            // ASCII and the text in Windows code page 1251, both
                                            // encrypted; each part has a length descriptor, and an
                                            // empty part sends only the zero length with no data.
                                            var TextMessage = (TExpertTextMessage)ExpertItem.TextMessageQueue[k];
                                            //Send command code
                                            TConnection.Connection_WriteDescriptor(Connection, 12);
                                            //Send SenderID
                                            ASCIIEncoding ASCIIEncoding = new ASCIIEncoding();
                                            var SenderIDBuffer = ASCIIEncoding.GetBytes(TextMessage.SenderID);
                                            TConnection.Connection_WriteDescriptor(Connection, SenderIDBuffer.Length);
                                            if (SenderIDBuffer.Length > 0)
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(SenderIDBuffer, ExpertItem.EncryptionPassword()));
                                            //Send Message
                                            var CurrentEncoding = Encoding.GetEncoding(1251);
                                            // The sender ID buffer variable is reused here for the
                                            // encoded message text.
                                            SenderIDBuffer = CurrentEncoding.GetBytes(TextMessage.Message);

                                            TConnection.Connection_WriteDescriptor(Connection, SenderIDBuffer.Length);
                                            if (SenderIDBuffer.Length > 0)
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(SenderIDBuffer, ExpertItem.EncryptionPassword()));
                                        };
                                        ExpertItem.TextMessageQueue.Clear();
                                    };
                                };
                                //-------------------------------------------------

                                //Send Voice Messages-----------------------------
                                lock (ExpertItem)
                                {
                                    // Voice messages follow the same send-then-clear pattern under
                                    // the ExpertItem lock, with code 14; the payload is sent as
                                    // the stored raw bytes, encrypted like the sender ID.
                                    if (ExpertItem.VoiceMessageQueue.Count > 0)
                                    {
                                        for (int k = 0; k < ExpertItem.VoiceMessageQueue.Count; k++)
                                        {
                                            var VoiceMessages = (TExpertVoiceMessage)ExpertItem.VoiceMessageQueue[k];
                                            //Send command code
                                            TConnection.Connection_WriteDescriptor(Connection, 14);
                                            //Send SenderID
                                            ASCIIEncoding ASCIIEncoding = new ASCIIEncoding();
                                            var SenderIDBuffer = ASCIIEncoding.GetBytes(VoiceMessages.SenderID);
                                            TConnection.Connection_WriteDescriptor(Connection, SenderIDBuffer.Length);
                                            if (SenderIDBuffer.Length > 0)
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(SenderIDBuffer, ExpertItem.EncryptionPassword()));
                                            //Send Message
                                            TConnection.Connection_WriteDescriptor(Connection, VoiceMessages.Message.Length);
                                            if (VoiceMessages.Message.Length > 0)
                                                TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(VoiceMessages.Message, ExpertItem.EncryptionPassword()));
                                        };
                                        ExpertItem.VoiceMessageQueue.Clear();
                                    };
                                };
                                //-------------------------------------------------

                                //Read expert messages----------------------------
                                if (Connection.socket.Available >= 4)
                                {
                                    //Read message code
                                    MessageCode = TConnection.Connection_ReadDescriptor(Connection);
                                    // A message is read only when at least 4 bytes are waiting, so
                                    // a silent expert does not block the outgoing queues; the
                                    // fields after the code are read blocking. Each code passes
                                    // ExpertsServerDefines.CheckMessage before the if chain, and a
                                    // code matching no branch reaches the final else.
                                    ExpertsServerDefines.CheckMessage(MessageCode);
                                    //---

                                    //Check MessageCode
                                    if (MessageCode == 4)
                                    {
                                        // Message 4 ends the loop normally and records
                                        // flOnlineIsConfirmed, which the logout finally uses to
                                        // decide on the standby SMS; flTerminated stays false, so
                                        // code 8 is not written after the loop.
                                        flOnlineIsConfirmed = true;
                                        break;
                                    }
                                    else if (MessageCode == 0)
                                    {
                                        // Message 0 carries no payload; the zero-length sleep only
                                        // yields the thread before the pass continues.
                                        Thread.Sleep(0);
                                    }
                                    else if (MessageCode == 19)
                                    {
                                        //Read ProcessID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Check existing process 
                                        bool flFirstWriteEvent = ExpertItem.ProcessQueue.Count <= 50;
                                        // Arrival events are logged only while the queue holds 50
                                        // processes or fewer, limiting log volume for large
                                        // backlogs; flArrived is still set in every case. Only the
                                        // first process with the given ID is updated.
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    Process.flArrived = true;
                                                }
                                                if (flFirstWriteEvent)
                                                    ExpertItem.Log.WriteMeasurementProcessIsArrivedEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID);
                                                break;
                                            };
                                        }
                                    }
                                    else if (MessageCode == 15)
                                    {
                                        //Read ProcessID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Check existing process 
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            // Message 15 reports that the expert has begun work on
                                            // a process: for the first match only, the processing
                                            // flag is set, the queue is saved, competing processes
                                            // are cancelled and the event is logged.
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    Process.flProcessing = true;
                                                    // Processing_Timestamp keeps the first report: a
                                                    // repeated message 15 for the same process leaves an
                                                    // already set timestamp unchanged.
                                                    if (Process.Processing_Timestamp == DateTime.MinValue)
                                                        Process.Processing_Timestamp = DateTime.Now;
                                                }
                                                //Write database value
                                                ExpertItem.ProcessQueue_Save();
                                                //Process cancelling for this measurement
                                                if (Server.Configuration.Option_flCancelProcessDuplicatesByMeasurementID)
                                                {
                                                    // With the option on, every other expert's processes
                                                    // for the same MeasurementID are cancelled;
                                                    // otherwise only the processes associated with this
                                                    // one. The completion flag returned here is not read
                                                    // afterwards.
                                                    bool flCancellingIsCompleted;
                                                    Server.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(Process.MeasurementID, ExpertItem.ExpertID, out flCancellingIsCompleted);
                                                }
                                                else
                                                {
                                                    Server.ExpertsDispatcher.CancelMeasurementProcessAssotiatedProcesses(Process);
                                                }
                                                //Log writing
                                                ExpertItem.Log.WriteMeasurementProcessIsProcessingEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID);
                                                break;
                                            };
                                        };
                                    }
                                    else if (MessageCode == 7)
                                    {
                                        //Read ProcessID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read ProcessResult
                                        TMeasurementProcessResult ProcessResult = new TMeasurementProcessResult();
                                        // The result code is cast straight from the descriptor;
                                        // negative values take the abnormal branch below. Data is
                                        // read only for a positive length and decrypted in place
                                        // with the expert's password.
                                        ProcessResult.Code = (TMeasurementProcessResultCode)TConnection.Connection_ReadDescriptor(Connection);
                                        int ProcessDataLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (ProcessDataLen > 0)
                                        {
                                            ProcessResult.Data = new byte[ProcessDataLen];
                                            TConnection.Connection_ReadData(Connection, ProcessResult.Data);
                                            //Decrypting
                                            TConnection.DecryptDataV1(ProcessResult.Data, ExpertItem.EncryptionPassword());
                                        };

                                        //Find process
                                        TExpertMeasurementProcess Process = null;
                                        // Finds the first queued process with the ID. If none
                                        // matches, the result has still been read in full, so the
                                        // stream stays aligned for the next message and nothing
                                        // else happens.
                                        foreach (TExpertMeasurementProcess _Process in ExpertItem.ProcessQueue)
                                        {
                                            if (_Process.ID == ProcessID)
                                            {
                                                Process = _Process;
                                                break;
                                            };
                                        };
                                        if (Process != null)
                                        {
                                            // A non-negative code counts as normal completion: the
                                            // result is stored, the process finished and
                                            // ProcessedCount incremented before any database work
                                            // is attempted.
                                            if (ProcessResult.Code >= 0)
                                            {
                                                //Normal processing succeeded
                                                lock (Process)
                                                {
                                                    Process.ProcessResult = ProcessResult;
                                                    Process.flFinished = true;
                                                }
                                                lock (ExpertItem)
                                                {
                                                    ExpertItem.ProcessedCount++;
                                                }
                                                //Set order status
                                                if (Server.DatabaseAdapter.IsConnected())
                                                {
                                                    // Order handling runs under the ExpertItem lock and
                                                    // only for experts whose role is not Redispatcher
                                                    // and for processes that carry an order. OrderID 0
                                                    // means the order has not been started, so
                                                    // StartMeasurementOrder runs first, and the second
                                                    // check proceeds only if that left a non-zero ID.
                                                    lock (ExpertItem)
                                                    {
                                                        //FULQML0001 - expert redispatching is performed, billing operations must not be issued by redispatcher
                                                        if (ExpertItem.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher && Process.Order != null)
                                                        {
                                                            if (Process.Order.OrderID == 0)
                                                                Server.DatabaseAdapter.StartMeasurementOrder(Process.Order, Process.SenderID, Process.MeasurementType, Process.MeasurementID, ExpertItem.ExpertID);
                                                            if (Process.Order.OrderID != 0)
                                                            {
                                                                // A Succeeded result gathers patient and measurement
                                                                // data from the ESN server, passing this session's
                                                                // flCancel by reference since ExpertItem.Session is
                                                                // this session here, then sets the order status and
                                                                // commits the transaction, billing unless WorkMode
                                                                // is WorkNoBillingTransactions. Any other
                                                                // non-negative code with a started order throws and
                                                                // ends the session.
                                                                if (Process.ProcessResult.Code == TMeasurementProcessResultCode.Succeeded)
                                                                {
                                                                    //Get patient info
                                                                    string PatientCode;
                                                                    string PatientFN;
                                                                    string PatientCN;
                                                                    Server.DevicesServer.ESNServer.GetPatientInfo(Process.MeasurementID, out PatientCode, out PatientFN, out PatientCN, ref ExpertItem.Session.Connection.flCancel);
                                                                    //Get measurement info
                                                                    string XMLMeasurementDescriptor;
                                                                    Server.DevicesServer.ESNServer.GetMeasurementInfo(Process.MeasurementID, 0, out XMLMeasurementDescriptor, ref ExpertItem.Session.Connection.flCancel);
                                                                    System.Xml.XmlDocument XmlDocument = new System.Xml.XmlDocument();
                                                                    XmlDocument.LoadXml(XMLMeasurementDescriptor);
                                                                    // TaktikaText is optional in the measurement XML;
                                                                    // when the node is absent an empty string is stored
                                                                    // with the order status and passed to the commit.
                                                                    string Taktika = "";
                                                                    if (XmlDocument.DocumentElement.SelectSingleNode("TaktikaText") != null)
                                                                        Taktika = XmlDocument.DocumentElement.SelectSingleNode("TaktikaText").InnerText;
                                                                    //Store member info
                                                                    Server.DatabaseAdapter.SetOrderStatus(Process.Order.OrderID, TExpertsOrderStatus.SucceededProcessByExpert, Process.MeasurementType, Process.MeasurementID, PatientFN, PatientCode, PatientCN, Taktika);
                                                                    //Commit transaction
                                                                    Server.DatabaseAdapter.CommitDeviceOrderTransaction(Process.SenderID, ExpertItem.ExpertID, Process.Order.OrderID, ExpertItem.WorkMode != TExpertWorkMode.WorkNoBillingTransactions, Taktika);
                                                                }
                                                                else
                                                                    throw new Exception("order is not set for sender - " + Process.SenderID);
                                                            };
                                                        };
                                                    };
                                                };
                                                //Remove process from the expert queue
                                                ExpertItem.RemoveProcess(Process);
                                                //Expert queueing
                                                //---Check expert queue
                                                string[] RemainedExpertQueue = Process.GetExpertQueue();
                                                // Expert chaining: when the finished process carries
                                                // more expert IDs, a clone is reset and sent to the
                                                // first one with the rest as its queue. Example:
                                                // remaining {A, B, C} dispatches to A with {B, C};
                                                // remaining {A} dispatches to A with null, ending
                                                // the chain there.
                                                if (RemainedExpertQueue != null)
                                                {
                                                    //Clone process
                                                    var NewProcess = Process.Clone();
                                                    //Make up the expert instance
                                                    string NextExpertID = RemainedExpertQueue[0];
                                                    string[] NewRemainedExpertQueue;
                                                    if (RemainedExpertQueue.Length > 1)
                                                    {
                                                        // Drops the head of the array: for a length of 3 the
                                                        // new length is 2, and k = 0 and 1 copy items 1 and
                                                        // 2.
                                                        int NewRemainedExpertQueueLen = RemainedExpertQueue.Length - 1;
                                                        NewRemainedExpertQueue = new string[NewRemainedExpertQueueLen];
                                                        for (int k = 0; k < NewRemainedExpertQueueLen; k++)
                                                            NewRemainedExpertQueue[k] = RemainedExpertQueue[k + 1];
                                                    }
                                                    else
                                                        NewRemainedExpertQueue = null;
                                                    //---

                                                    //Process cloning
                                                    NewProcess.Reset();
                                                    NewProcess.SetExpertQueue(NewRemainedExpertQueue);
                                                    //Placed process to specified expert queue
                                                    bool flExpertIsReady = false;
                                                    // -1 and null are passed as is; flExpertIsReady
                                                    // receives the dispatcher's answer but is not read
                                                    // afterwards.
                                                    Server.ExpertsDispatcher.DispatchMeasurementToSpecifiedExpert(NextExpertID, NewProcess, -1, null, ref flExpertIsReady);
                                                }
                                                else
                                                {
                                                    // When no chain remains, only the Ekaterinburg
                                                    // policy adds follow-up work: a process finished by
                                                    // a CITOOnlyCardiolog expert is cloned at Normal
                                                    // priority and queued for redispatch at local level
                                                    // only, provided the sending device is still
                                                    // registered. Other policies do nothing here.
                                                    switch (Server.Configuration.Dispatcher_ExpertPolicy)
                                                    {
                                                        case TDispatchExpertPolicy.Ekaterinburg:
                                                            if (ExpertItem.GetExpertRole() == MeasurementExperts.TMeasurementExpertRole.CITOOnlyCardiolog)
                                                            {
                                                                var NewProcess = Process.Clone();
                                                                NewProcess.Priority = TMeasurementProcessPriority.Normal;
                                                                TDeviceItem NewDeviceItem = Server.DevicesServer.Devices.Devices_GetItem(NewProcess.SenderID);
                                                                if (NewDeviceItem != null)
                                                                {
                                                                    TExpertDispatchingItem DispatchingItem = new TExpertDispatchingItem(DateTime.Now, NewProcess.DispatchExpertPolicy, TDispatchExpertOption.LocalLevelOnly, NewDeviceItem, NewProcess.ObjectID,
                                                                        NewProcess.MeasurementID, NewProcess.MeasurementType, NewProcess.Order, NewProcess.ProcessType, NewProcess.Priority);
                                                                    Server.ExpertsDispatcher.ExpertDispatching.AddItem(DispatchingItem);
                                                                };
                                                            };
                                                            break;
                                                    };
                                                };
                                            }
                                            else
                                            {
                                                //Abnormal processing succeeded
                                                switch (ProcessResult.Code)
                                                {
                                                    // Only Redirected has its own handling; every
                                                    // negative code, this one included, then falls
                                                    // through to marking the process finished and
                                                    // removing it below.
                                                    case TMeasurementProcessResultCode.Redirected:
                                                        if (ProcessResult.Data != null)
                                                        {
                                                            var Encoding = ASCIIEncoding.ASCII;
                                                            // The recipient ID arrives as the decrypted result
                                                            // data and is decoded as ASCII; with no data, no
                                                            // redirection is attempted but the process still
                                                            // finishes below.
                                                            string ReceipientGUID = Encoding.GetString(ProcessResult.Data, 0, ProcessResult.Data.Length);

                                                            var NewProcess = Process.Clone();
                                                            TExpertMeasurementProcess RedirectedProcess;
                                                            // Returns the recipient item or null and outputs the
                                                            // newly queued process. On success the original
                                                            // process is marked finished here, the other
                                                            // experts' processes for the measurement are
                                                            // cancelled, and the redirect is logged.
                                                            TDispatchExpertItem ReceipientExpert = Server.ExpertsDispatcher.DispatchToSpecifiedExpert(ReceipientGUID, null, NewProcess.SenderID, NewProcess.ObjectID, NewProcess.MeasurementID, NewProcess.MeasurementType,
                                                                NewProcess.Order, NewProcess.ProcessType, NewProcess.Priority, out RedirectedProcess);
                                                            if (ReceipientExpert != null)
                                                            {
                                                                lock (Process)
                                                                {
                                                                    Process.ProcessResult = ProcessResult;
                                                                    Process.flFinished = true;
                                                                }
                                                                //Cancel other active processes for this measurement
                                                                bool flCancellingProcessing;
                                                                Server.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(RedirectedProcess.MeasurementID, ReceipientExpert.ExpertID, out flCancellingProcessing);
                                                                //Log writing
                                                                ExpertItem.Log.WriteRedirectEvent(RedirectedProcess.MeasurementType, RedirectedProcess.MeasurementID, ReceipientGUID, RedirectedProcess.Priority);

                                                                //Send notification sms to the expert
                                                                if ((!ReceipientExpert.ExpertPhoneCallAcceptability().Equals(MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly) || TMeasurementProcessPriorityClass.IsCITOPriority(NewProcess.Priority))
                                                                    && Server.ExpertsDispatcher.SMSNotifier != null && !ReceipientExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(Server.Configuration.Dispatcher_ExpertPolicy))
                                                                {
                                                                    // An SMS goes out only when the recipient accepts
                                                                    // calls for any priority or this one is CITO, a
                                                                    // notifier exists, the phone number is not empty and
                                                                    // the policy enables notifications; CITO priority
                                                                    // picks the stronger prefix and the text carries the
                                                                    // measurement ID.
                                                                    string MessagePrefix = (TMeasurementProcessPriorityClass.IsCITOPriority(NewProcess.Priority)) ? "!!! CITO " : "! ";
                                                                    string Message = MessagePrefix + " EGC #" + NewProcess.MeasurementID.ToString() + " postupila";
                                                                    if (Server.ExpertsDispatcher.SMSNotifier != null)
                                                                        Server.ExpertsDispatcher.SMSNotifier.SendNotification(ReceipientExpert.ExpertID, ReceipientExpert.ExpertPhoneNumber(), Message);
                                                                };
                                                            }
                                                            else
                                                            {
                                                                // An unknown recipient is only logged; the original
                                                                // process is still finished and removed below, so
                                                                // the measurement leaves this expert either way.
                                                                TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] unknown recepient on measurement redirection, RecepientGUID: " + ReceipientGUID);
                                                            };
                                                        };
                                                        break;
                                                };

                                                //Remove process from the expert queue
                                                lock (Process)
                                                {
                                                    // For every negative code, including a successful
                                                    // redirect, the result is stored, the process
                                                    // finished and removed from this expert's queue.
                                                    Process.ProcessResult = ProcessResult;
                                                    Process.flFinished = true;
                                                }
                                                ExpertItem.RemoveProcess(Process);
                                            };
                                            //Log write process measurement
                                            ExpertItem.Log.WriteMeasurementProcessIsFinishedEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID, Process.Priority, Process.ProcessResult);
                                            //Send notification to SenderID
                                            TDeviceItem DeviceItem = Server.DevicesServer.Devices.Devices_GetItem(Process.SenderID);
                                            // Finishing is logged for the expert and, when the
                                            // sender device is still registered, on the device's
                                            // log too; this runs for normal and abnormal results
                                            // alike.
                                            if (DeviceItem != null)
                                                DeviceItem.Log.WriteMeasurementIsProcessedWithPriorityEvent(Process.MeasurementType, Process.MeasurementID, Process.Priority, Process.ProcessResult);
                                        };
                                    }
                                    else if (MessageCode == 9)
                                    {
                                        //Read SenderID
                                        string DeviceIDValue = "";
                                        // Message 9 requests a consultancy: the encrypted device
                                        // ID, plain object and measurement IDs and priority, then
                                        // the encrypted recipient expert ID. A Standard
                                        // Consultancy process is dispatched to that expert with no
                                        // order, and only a successful dispatch is logged.
                                        int DeviceIDValueLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (DeviceIDValueLen > 0)
                                        {
                                            byte[] DeviceIDValueBytes = new byte[DeviceIDValueLen];
                                            TConnection.Connection_ReadData(Connection, DeviceIDValueBytes);
                                            //Decrypting
                                            TConnection.DecryptDataV1(DeviceIDValueBytes, ExpertItem.EncryptionPassword());

                                            var Encoding = ASCIIEncoding.ASCII;
                                            DeviceIDValue = Encoding.GetString(DeviceIDValueBytes, 0, DeviceIDValueBytes.Length);
                                        };
                                        //Read ObjectID
                                        int ObjectID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read MeasurementID
                                        int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read Priority
                                        var Priority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);
                                        //Read ExpertID
                                        string ReceipientExpertID = "";
                                        // The same length variable is reused for the recipient
                                        // expert ID.
                                        DeviceIDValueLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (DeviceIDValueLen > 0)
                                        {
                                            byte[] ReceipientExpertIDBytes = new byte[DeviceIDValueLen];
                                            TConnection.Connection_ReadData(Connection, ReceipientExpertIDBytes);
                                            //Decrypting
                                            TConnection.DecryptDataV1(ReceipientExpertIDBytes, ExpertItem.EncryptionPassword());

                                            var Encoding = ASCIIEncoding.ASCII;
                                            ReceipientExpertID = Encoding.GetString(ReceipientExpertIDBytes, 0, ReceipientExpertIDBytes.Length);
                                        };
                                        TExpertMeasurementProcess ConsultancyProcess;
                                        TDispatchExpertItem ReceipientExpertItem = Server.ExpertsDispatcher.DispatchToSpecifiedExpert(ReceipientExpertID, null, DeviceIDValue, ObjectID, MeasurementID, TMeasurementType.Standard, null, TMeasurementProcessType.Consultancy, Priority, out ConsultancyProcess);
                                        if (ReceipientExpertItem != null)
                                            ExpertItem.Log.WriteRequestExpertConsultancyEvent(TMeasurementType.Standard, MeasurementID, ReceipientExpertID, Priority);
                                    }
                                    else if (MessageCode == 11)
                                    {
                                        //Read ReceipientExpertID
                                        string ReceipientExpertID = "";
                                        // Message 11 forwards a text message: the recipient ID is
                                        // ASCII and the text is code page 1251, both decrypted
                                        // with the sender's password. It is queued on the
                                        // recipient's item and later encrypted with the
                                        // recipient's own password by that expert's session in its
                                        // send step.
                                        int ReceipientExpertIDLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (ReceipientExpertIDLen > 0)
                                        {
                                            byte[] ReceipientExpertIDBytes = new byte[ReceipientExpertIDLen];
                                            TConnection.Connection_ReadData(Connection, ReceipientExpertIDBytes);
                                            //Decrypting
                                            TConnection.DecryptDataV1(ReceipientExpertIDBytes, ExpertItem.EncryptionPassword());

                                            var Encoding = ASCIIEncoding.ASCII;
                                            ReceipientExpertID = Encoding.GetString(ReceipientExpertIDBytes, 0, ReceipientExpertIDBytes.Length);
                                        };
                                        //Read Message
                                        string Message = "";
                                        int MessageLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (MessageLen > 0)
                                        {
                                            byte[] MessageBytes = new byte[MessageLen];
                                            TConnection.Connection_ReadData(Connection, MessageBytes);
                                            //Decrypting
                                            TConnection.DecryptDataV1(MessageBytes, ExpertItem.EncryptionPassword());

                                            var Encoding = System.Text.Encoding.GetEncoding(1251);
                                            Message = Encoding.GetString(MessageBytes, 0, MessageBytes.Length);
                                        };

                                        //Check existing of the recepient expert item
                                        TDispatchExpertItem RecepientExpertItem = Server.ExpertsDispatcher.Experts_GetItem(ReceipientExpertID);
                                        // An unknown recipient drops the message, yet the send is
                                        // still logged on the sender's item below.
                                        if (RecepientExpertItem != null)
                                        {
                                            // The recipient's lock is held while queuing, matching
                                            // the lock its own session holds while sending and
                                            // clearing; the sender's item is locked inside it only
                                            // to read ExpertID.
                                            lock (RecepientExpertItem)
                                            {
                                                TExpertTextMessage TextMessage = new TExpertTextMessage();
                                                lock (ExpertItem)
                                                {
                                                    TextMessage.SenderID = ExpertItem.ExpertID;
                                                }
                                                TextMessage.Message = Message;
                                                RecepientExpertItem.TextMessageQueue.Add(TextMessage);
                                            }
                                        };
                                        //Log writing
                                        ExpertItem.Log.WriteSendTextMessageToExpertEvent(ReceipientExpertID, Message);
                                    }
                                    else if (MessageCode == 13)
                                    {
                                        //Read ReceipientExpertID
                                        string ReceipientExpertID = "";
                                        // Message 13 is the voice counterpart of 11: the payload
                                        // stays raw decrypted bytes, is queued only when
                                        // non-empty, and nothing is logged.
                                        int ReceipientExpertIDLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (ReceipientExpertIDLen > 0)
                                        {
                                            byte[] ReceipientExpertIDBytes = new byte[ReceipientExpertIDLen];
                                            TConnection.Connection_ReadData(Connection, ReceipientExpertIDBytes);
                                            //Decrypting
                                            TConnection.DecryptDataV1(ReceipientExpertIDBytes, ExpertItem.EncryptionPassword());

                                            var Encoding = ASCIIEncoding.ASCII;
                                            ReceipientExpertID = Encoding.GetString(ReceipientExpertIDBytes, 0, ReceipientExpertIDBytes.Length);
                                        };

                                        //Read Message
                                        byte[] Message = null;
                                        int MessageLen = TConnection.Connection_ReadDescriptor(Connection);
                                        if (MessageLen > 0)
                                        {
                                            Message = new byte[MessageLen];
                                            TConnection.Connection_ReadData(Connection, Message);
                                            //Decrypting
                                            TConnection.DecryptDataV1(Message, ExpertItem.EncryptionPassword());
                                        }
                                        
                                        //---

                                        if (Message != null)
                                        {
                                            //Check existing of the recepient expert item
                                            TDispatchExpertItem RecepientExpertItem = Server.ExpertsDispatcher.Experts_GetItem(ReceipientExpertID);
                                            if (RecepientExpertItem != null)
                                            {
                                                lock (RecepientExpertItem)
                                                {
                                                    TExpertVoiceMessage VoiceMessage = new TExpertVoiceMessage();
                                                    lock (ExpertItem)
                                                    {
                                                        VoiceMessage.SenderID = ExpertItem.ExpertID;
                                                    }
                                                    VoiceMessage.Message = Message;
                                                    RecepientExpertItem.VoiceMessageQueue.Add(VoiceMessage);
                                                }
                                            };
                                        }; 
                                    }
                                    else if (MessageCode == 16)
                                    {
                                        //Read WorkMode
                                        int WorkModeValue = TConnection.Connection_ReadDescriptor(Connection);
                                        //Set up work mode
                                        lock (ExpertItem)
                                        {
                                            // The raw value is cast straight to TExpertWorkMode
                                            // and logged; WorkMode later decides in the message 7
                                            // handler whether the order commit bills.
                                            ExpertItem.WorkMode = (TExpertWorkMode)WorkModeValue;
                                            ExpertItem.Log.WriteExpertSetWorkModeEvent(ExpertItem.WorkMode);
                                        }
                                    }
                                    else if (MessageCode == 22)
                                    {
                                        //Read process ID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read keep processing interval for next portion
                                        int ProcessingInterval = TConnection.Connection_ReadDescriptor(Connection);
                                        //Find process with ProcessID
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            // Messages 22, 24, 25 and 26 each change one field of
                                            // the first queued process with the ID, under that
                                            // process's lock; an unknown ID changes nothing, but
                                            // the fields have already been read, so the stream
                                            // stays aligned.
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    Process.NextPortionInterval = ProcessingInterval;
                                                }
                                                break;
                                            };
                                        };
                                    }
                                    else if (MessageCode == 24)
                                    {
                                        //Read process ID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read Thresholds for next portion
                                        int ThresholdsLen = TConnection.Connection_ReadDescriptor(Connection);
                                        string Thresholds;
                                        // Thresholds arrive as UTF-8 and, unlike most strings in
                                        // this protocol, unencrypted; a length of zero or below
                                        // stores null, clearing any earlier thresholds.
                                        if (ThresholdsLen > 0)
                                        {
                                            byte[] Buffer = new byte[ThresholdsLen];
                                            TConnection.Connection_ReadData(Connection, Buffer);
                                            Thresholds = System.Text.Encoding.UTF8.GetString(Buffer, 0, Buffer.Length);
                                        }
                                        else
                                            Thresholds = null;
                                        //Find process with ProcessID
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    Process.NextPortionThresholds = Thresholds;
                                                }
                                                break;
                                            };
                                        };
                                    }
                                    else if (MessageCode == 25)
                                    {
                                        //Read process ID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read Command
                                        int Command = TConnection.Connection_ReadDescriptor(Connection);
                                        //Find process with ProcessID
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    Process.Command = Command;
                                                }
                                                break;
                                            };
                                        };
                                    }
                                    else if (MessageCode == 26)
                                    {
                                        //Read process ID
                                        int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                                        //Read data type
                                        int DataType = TConnection.Connection_ReadDescriptor(Connection);
                                        //Find process with ProcessID
                                        foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                        {
                                            if (Process.ID == ProcessID)
                                            {
                                                lock (Process)
                                                {
                                                    // The data type is read only to keep the stream
                                                    // aligned and is not used; the request counter is
                                                    // the only change.
                                                    Process.RequestDataCounter++;
                                                }
                                                break;
                                            };
                                        };
                                    }
                                    else
                                    {
                                        // An unhandled code is answered with -2 and ends the
                                        // session through the general catch, which logs the
                                        // message code.
                                        TConnection.Connection_WriteDescriptor(Connection, -2);
                                        throw new Exception("!!! Expert sent unknown message during the session, MessageCode: " + MessageCode.ToString());
                                    };
                                };
                                //---
                                //-------------------------------------------------

                                Thread.Sleep(100);
                                //Timeout processing
                                foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                                {
                                    // After the sleep, each queued process whose TimeStamp is
                                    // older than Dispatcher_MaxProcessingTime seconds is marked
                                    // CancelledByTimeout. Example: with 300 configured and a
                                    // TimeStamp of 10:00:00, the process expires on the first pass
                                    // after 10:05:00. Removal and logging run after the process
                                    // lock is released.
                                    bool flTimeout;
                                    lock (Process)
                                    {
                                        flTimeout = DateTime.Now > Process.TimeStamp.AddSeconds(Server.Configuration.Dispatcher_MaxProcessingTime);
                                        if (flTimeout)
                                        {
                                            Process.ProcessResult.Code = TMeasurementProcessResultCode.CancelledByTimeout;
                                            Process.ProcessResult.Data = null;
                                            Process.flFinished = true;
                                        };
                                    };
                                    if (flTimeout)
                                    {
                                        ExpertItem.RemoveProcess(Process);
                                        ExpertItem.Log.WriteMeasurementProcessIsFinishedEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID, Process.Priority, Process.ProcessResult);
                                    };
                                }
                                //---

                                //Checkpointing (endless)
                                DateTime CheckpointCurrent = DateTime.Now;
                                // A checkpoint is due: the next one is scheduled from now rather
                                // than from the missed target, so a late pass does not cause
                                // bursts. Two zero descriptors are written, and any write failure
                                // becomes an IOException, which the outer catch swallows without
                                // logging.
                                if (CheckpointCurrent > CheckpointShot)
                                {
                                    CheckpointShot = CheckpointCurrent.AddSeconds(CheckpointInterval);
                                    try
                                    {
                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                        TConnection.Connection_WriteDescriptor(Connection, 0);
                                    }
                                    catch (Exception)
                                    {
                                        throw new System.IO.IOException("!!! Expert connection is closed abnormally");
                                    }
                                }
                                //------

                            } //flTerminated
                            // Reached when the loop ends through flTerminated or message 4; code 8
                            // is written only in the first case.
                            if (flTerminated)
                                TConnection.Connection_WriteDescriptor(Connection, 8);
                        }
                        finally
                        {
                            //Drop IN Processing
                            foreach (TExpertMeasurementProcess Process in ExpertItem.ProcessQueue)
                            {
                                // Whatever ends the session, processes it started go back to
                                // not-started, so a later session for the expert announces them
                                // again; flProcessing survives only for types whose
                                // Expert_KeepProcessing is true.
                                lock (Process)
                                {
                                    if (Process.flStarted)
                                    {
                                        Process.flArrived = false;
                                        if (!Process.MeasurementType.Expert_KeepProcessing())
                                            Process.flProcessing = false;
                                        Process.flFinished = false;
                                        Process.flStarted = false;
                                    };
                                };
                            };

                            //Logout Expert
                            ExpertItem.Status = ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Offline;
                            ExpertItem.OfflineStatusTimestamp = DateTime.Now.ToOADate();
                            // Clearing Session is what a waiting login's retry loop polls for;
                            // once it is null, that login claims the slot on its next 100 ms pass.
                            ExpertItem.Session = null;

                            //Log logout event
                            ExpertItem.Log.WriteLogoutEvent();

                            //Update database
                            if (Server.DatabaseAdapter.IsConnected())
                                Server.DatabaseAdapter.SetExpertOnlineStatus(ExpertID, false);
                            //---

                            TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] is logged out");

                            // The standby SMS is sent only after a normal logout through message
                            // 4, and only when the expert is on standby and a notifier exists.
                            if (flOnlineIsConfirmed)
                            {
                                //Log notification
                                if (ExpertItem.flStandby)
                                {
                                    //Standby notification by SMS
                                    string Message = "Vnimanie !!! Uvedomlenie ob ECG pridet po SMS";
                                    if (Server.ExpertsDispatcher.SMSNotifier != null)
                                        Server.ExpertsDispatcher.SMSNotifier.SendNotification(ExpertItem.ExpertID, ExpertItem.ExpertPhoneNumber(), Message);
                                };
                            };
                        };
                    }
                    else
                    {
                        // The first message after authorisation must be code 3; anything else is
                        // refused with -2 and no session slot is claimed.
                        TConnection.Connection_WriteDescriptor(Connection, -2);
                        throw new Exception("! Expert sent unknown message after autorization, MessageCode: " + MessageCode.ToString());
                    };

                    // Logged only when the session block ends without an exception; errors skip
                    // this line and go to the catches below.
                    TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + ExpertID + "] connection is closed gracefully");
                }
                finally
                {
                    //Send cancel command if session is over
                    if (Connection.flCancel)
                    {
                        // A cancelled connection, whether through Destroy or a newer login, gets
                        // the integer 8 written raw as four bytes in machine byte order before the
                        // socket is closed.
                        byte[] Datagram = BitConverter.GetBytes(8);
                        Connection.socket.Send(Datagram);
                    };
                    //---

                    Connection.socket.Close();
                }
                }
                catch (TAbstractClientSocket.CancelException)
                {
                    //Nothing to do
                }
                catch (TAbstractClientSocket.TimeoutException)
                {
                    //Nothing to do
                }
                catch (TAbstractClientSocket.ConnectionIsClosedException)
                {
                    //Nothing to do
                }
                catch (SocketException)
                {
                    //Nothing to do
                }
                catch (System.IO.IOException)
                {
                    //Nothing to do
                }
                catch (Exception E)
                {
                    // Errors are not logged for a session stopped by a newer login, whose
                    // connection was cancelled by that login.
                    if (!flTerminated)
                        TLog.Instance.WriteError("ExpertsServer.Session", "[" + ExpertID + "] error: " + E.Message, E);
                }
            }
            finally
            {
                Server.ExpertSessions.Remove(this);
            }
        }
    }
}
