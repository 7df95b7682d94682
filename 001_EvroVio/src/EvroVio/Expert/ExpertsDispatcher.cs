/*
 * Keeps an in-memory list of experts read from the subfolders of an experts folder, picks an
 * expert for each incoming measurement under one of several selection rules, and then polls the
 * chosen expert's process for that measurement until it finishes, calling the caller's callbacks
 * on dispatch, arrival and start of processing. Every rule walks the shared Experts list and
 * checks each expert inside a lock on that expert item, so its checks cannot interleave with other
 * code holding the same lock. A measurement that cannot be placed when the caller cancels is
 * parked in ExpertDispatching, and cancellations and redirects whose source process is not found
 * are reported to the devices server as an XML request. Queue changes are saved per expert after a
 * dispatch, and SMS notices go through a queue drained once a second by a background thread. The
 * constructor loads experts and builds the helpers, Initialize and Finalize start and stop them,
 * and Destroy tears everything down.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

using EvroVio;
using DevicesServer;
using MeasurementExperts;
using Utils;

namespace ExpertsServer
{
    /// <summary>
    /// Диспетчер экспертов
    /// </summary>
    public class TExpertsDispatcher
    {
        /// <summary>
        /// Receives a copy of the dispatched expert's fields taken under the expert's lock,
        /// together with the status read at that moment. The dispatch methods here swallow any
        /// exception the handler throws, and that also skips the queue save and SMS that follow the
        /// call.
        /// </summary>
        public delegate void TDoOnExpertIsDispatchedDelegate(TExpertItem Expert, TMeasurementExpertStatus ExpertStatus);
        /// <summary>
        /// Raised by the ProcessMeasurement wait loops on the first poll that sees the process
        /// flagged as processing; the argument is a fresh copy of the expert's fields, with no
        /// status.
        /// </summary>
        public delegate void TDoOnExpertIsProcessingDelegate(TExpertItem Expert);
        /// <summary>
        /// Raised by the wait loops on the first poll that sees the process flagged as arrived,
        /// with the same kind of field copy as the processing callback.
        /// </summary>
        public delegate void TDoOnMeasurementIsArrivedDelegate(TExpertItem Expert);

        /// <summary>
        /// Source of the configuration read on every dispatch (queue length cap, policy, policy
        /// options, SMS port), of the item registry that LoadExperts and UpdateExperts keep in step
        /// with Experts, and of the devices server used by Measurement_State_Set.
        /// </summary>
        public TExpertsServer ExpertsServer = null;
        /// <summary>
        /// Root folder: each subdirectory holds one expert, and the root path itself is the name of
        /// the named lock taken for a whole scan.
        /// </summary>
        public string ExpertsFolder;
        /// <summary>
        /// The expert list that the dispatch, lookup and cancel methods iterate with foreach;
        /// LoadExperts fills it through List(), while UpdateExperts adds items and removes them by
        /// index during the service's life.
        /// </summary>
        public CopyOnWriteArrayList<TDispatchExpertItem> Experts = new CopyOnWriteArrayList<TDispatchExpertItem>(); // эксперты
        /// <summary>
        /// Daily log-archiving timer; it is disposed first in Destroy.
        /// </summary>
        private Timer Experts_Timer = null;
        /// <summary>
        /// Parks measurements whose dispatch was cancelled before any expert took them;
        /// CancelMeasurementProcessing removes from it and GetMeasurementProcessStatusInfo checks
        /// it before asking the experts.
        /// </summary>
        public TExpertDispatching ExpertDispatching = null;
        /// <summary>
        /// Created in the constructor, started by Initialize after ExpertDispatching and stopped by
        /// Finalize before it.
        /// </summary>
        private TExpertProcessMonitor ExpertProcessMonitor = null;

        /// <summary>
        /// Round-robin cursor for the FFEP rule only; it survives between calls, so each new
        /// measurement starts its search at the expert after the last one looked at.
        /// </summary>
        private int DispatchIndex = 0;
        /// <summary>
        /// Shared generator used by the zone-based rules to pick one expert when several qualify.
        /// </summary>
        private Random random = new Random();

        // уведомления о назначениях фоновым цикликом отправляются
        public class TSMSNotifier
        {
            /// <summary>
            /// One queued SMS; ExpertID only goes into the log line, while the phone number and
            /// message go to the sender.
            /// </summary>
            public class TNotification
            {
                public string ExpertID;
                public string ExpertPhoneNumber;
                public string Message;

                public TNotification()
                {
                }
            }

            /// <summary>
            /// Owner, read in the constructor to reach the SMS port setting.
            /// </summary>
            private TExpertsDispatcher Dispatcher = null;
            /// <summary>
            /// Gateway sender when the configured port is the literal gate, otherwise a sender
            /// opened on that port string; the worker thread uses it for every send.
            /// </summary>
            private TAbstractSMSSender Sender = null;
            private Thread ProcessThread;
            /// <summary>
            /// FIFO of pending TNotification objects shared between SendNotification callers and
            /// the worker thread; every access takes a lock on the list itself.
            /// </summary>
            private ArrayList Notifications = new ArrayList();

            /// <summary>
            /// The dispatcher builds this only when the SMS port setting is not empty. The worker
            /// starts at once, so notices queued right after construction are picked up on its next
            /// pass.
            /// </summary>
            public TSMSNotifier(TExpertsDispatcher pDispatcher)
            {
                Dispatcher = pDispatcher;
                // по очереди можно посылать SMS уведомления
                if (Dispatcher.ExpertsServer.Configuration.SMSNotifierPort.Equals("gate"))
                    Sender = new TSMSGateSender();
                else
                    Sender = new TSMSSender(Dispatcher.ExpertsServer.Configuration.SMSNotifierPort);
                ThreadStart processStart = new ThreadStart(Processing);
                ProcessThread = new Thread(processStart);
                // A background thread does not keep the process alive, so the endless Processing
                // loop does not block shutdown.
                ProcessThread.IsBackground = true;
                ProcessThread.Start();
            }

            /// <summary>
            /// Stops the worker before destroying the sender, so the loop is not left calling a
            /// sender that has already been destroyed. An exception from stopping the thread is
            /// ignored, and the reference is cleared either way.
            /// </summary>
            public void Destroy()
            {
                if (ProcessThread != null)
                {
                    try
                    {
                        ProcessThread.Abort();
                    }
                    catch (Exception)
                    {
                    }

                    ProcessThread = null;
                }

                if (Sender != null)
                {
                    Sender.Destroy();
                    Sender = null;
                }
            }

            /// <summary>
            /// Only enqueues and returns at once; the send happens on the worker thread, and a
            /// failure there is logged rather than reported to the caller.
            /// </summary>
            public void SendNotification(string ExpertID, string ExpertPhoneNumber, string Message)
            {
                TNotification notification = new TNotification();
                notification.ExpertID = ExpertID;
                notification.ExpertPhoneNumber = ExpertPhoneNumber;
                notification.Message = Message;

                lock (Notifications)
                {
                    Notifications.Add(notification);
                }
            }

            /// <summary>
            /// Worker loop: peeks at the head of the queue under the lock, sends outside the lock
            /// so SendNotification callers are not held up by a slow send, and removes the item
            /// only after a successful send. A failed item is moved to the tail and retried later
            /// with no limit. Example: with queue [A, B], A fails, the queue becomes [B, A], and a
            /// second later B is tried first.
            /// </summary>
            private void Processing()
            {
                // Fixes the worker thread's culture to en-US, so any culture-dependent formatting
                // done inside the sender does not depend on the host settings.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

                while (true)
                {
                    TNotification notification = null;
                    lock (Notifications)
                    {
                        if (Notifications.Count > 0)
                            notification = (TNotification)Notifications[0];
                    }
                    // A null notification means the queue was empty on this pass; the loop just
                    // sleeps and looks again.
                    if (notification != null)
                    {
                        try
                        {
                            // Sent without holding the lock; if this throws, the item stays at the
                            // head until the catch block moves it.
                            Sender.SendMessage(notification.ExpertPhoneNumber, notification.Message);
                            lock (Notifications)
                            {
                                // Removed by reference, so two separately queued notices with
                                // equal text are both sent.
                                Notifications.Remove(notification);
                            }
                            TLog.Instance.WriteInfo("ExpertsDispatcher.SMSNotifier", "SMS is sent to expert [" + notification.ExpertID + "], " + notification.Message);
                        }
                        catch (Exception exception)
                        {
                            // The error is logged with the exception and the loop keeps running;
                            // the failed notice is not dropped.
                            TLog.Instance.WriteError("ExpertsDispatcher.SMSNotifier", "error: " + exception.Message, exception);
                            lock (Notifications)
                            {
                                if (Notifications.Contains(notification))
                                {
                                    // Remove followed by Add moves the failed notice behind any
                                    // others, so one unreachable number does not stall the rest of
                                    // the queue.
                                    Notifications.Remove(notification);
                                    Notifications.Add(notification);
                                }
                            }
                        }
                    }

                    // One pass per second: at most one SMS is sent each second, and an empty queue
                    // is polled at the same rate.
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Null when the SMS port setting is empty; every notification site in this class checks
        /// for null before sending.
        /// </summary>
        public TSMSNotifier SMSNotifier = null;

        /// <summary>
        /// Loads experts first, so ExpertDispatching and ExpertProcessMonitor are handed a
        /// dispatcher whose list is already filled. Neither helper is started here; Initialize does
        /// that.
        /// </summary>
        public TExpertsDispatcher(TExpertsServer pExpertsServer)
        {
            ExpertsServer = pExpertsServer;
            ExpertsFolder = TEvroVio.ExpertsFolder;
            Console.WriteLine("    ExpertsDispatcher is loading experts from Experts folder...");
            LoadExperts();
            Console.WriteLine("    ExpertsDispatcher have loaded experts.");

            // создаем диспетчер распределения ЭГК
            ExpertDispatching = new TExpertDispatching(this);
            Console.WriteLine("    ExpertDispatching is created.");
            // создаем монитор эксперта
            ExpertProcessMonitor = new TExpertProcessMonitor(this);
            Console.WriteLine("    ExpertProcessMonitor is created.");

            // создаем уведомитель о ЭГК на мобильный
            if (!this.ExpertsServer.Configuration.SMSNotifierPort.Equals(""))
                SMSNotifier = new TSMSNotifier(this);

            // 24 hours in milliseconds: 1000 * 60 * 60 * 24 = 86,400,000, well inside the int
            // range. The timer first fires one day after construction and then once a day.
            int intervalMSec = (1000 * 60 * 60 * 24);
            Experts_Timer = new Timer(new TimerCallback(Experts_Timer_DoOnTime), null, intervalMSec, intervalMSec);
        }

        /// <summary>
        /// Tears down in order: the timer first, so no archiving callback starts during teardown,
        /// then the SMS worker, the monitor and the dispatching queue; finally each expert item is
        /// finalized and the list is cleared. Each helper reference is set to null, so a second
        /// call skips it.
        /// </summary>
        public void Destroy()
        {
            if (Experts_Timer != null)
            {
                Experts_Timer.Dispose();
                Experts_Timer = null;
            }

            if (SMSNotifier != null)
            {
                SMSNotifier.Destroy();
                SMSNotifier = null;
            }

            if (ExpertProcessMonitor != null)
            {
                ExpertProcessMonitor.Destroy();
                ExpertProcessMonitor = null;
            }

            if (ExpertDispatching != null)
            {
                ExpertDispatching.Destroy();
                ExpertDispatching = null;
            }

            foreach (TDispatchExpertItem expertProcessing in Experts)
                expertProcessing.Finalize();
            Experts.Clear();
        }
        /// <summary>
        /// Starts the dispatching queue before the monitor; Finalize stops them in the reverse
        /// order.
        /// </summary>
        public void Initialize()
        {
            ExpertDispatching.Initialize();
            ExpertProcessMonitor.Initialize();
        }
        /// <summary>
        /// Stops the monitor first, then the dispatching queue, mirroring Initialize; it does not
        /// release them, which Destroy does.
        /// </summary>
        public void Finalize()
        {
            ExpertProcessMonitor.Finalize();
            ExpertDispatching.Finalize();
        }

        // загрузить экспертов
        public void LoadExperts()
        {
            // очистка
            Experts.List().Clear();

            // Rebuilds the list from scratch. After the list is cleared, every subdirectory of
            // ExpertsFolder is read as one expert, copied into a new TDispatchExpertItem, added to
            // the list, given its saved process queue and registered in the item registry under
            // its ID.
            string expertFolderName;
            DirectoryInfo expertFolderInfo = new DirectoryInfo(ExpertsFolder);
            // The root lock is held for the whole scan, and each expert folder is locked inside
            // it, the same root-then-folder order UpdateExperts uses. Lock waits until the lock is
            // free, unlike the TryLock calls in UpdateExperts.
            TNamedLock namedLock_Experts_Folder = TNamedLock.Lock(ExpertsFolder);
            try
            {
                // The pattern *.* returns every subdirectory; files lying directly under the root
                // are not read.
                DirectoryInfo[] expertFolderArray = expertFolderInfo.GetDirectories("*.*");
                for (int i = 0; i < expertFolderArray.Length; i++)
                {
                    expertFolderName = expertFolderArray[i].Name;

                    // Path built with a forward slash; the same string is the name of the
                    // per-folder lock.
                    string expertFolder = ExpertsFolder + "/" + expertFolderName;
                    expertFolderInfo = new DirectoryInfo(expertFolder);
                    TNamedLock namedLock_ExpertFolder = TNamedLock.Lock(expertFolder);
                    try
                    {
                        // Reads the expert from its folder. If this throws, both finally blocks
                        // release their locks, and the exception leaves LoadExperts with the
                        // experts read so far already in the list.
                        TMeasurementExpert measurementExpert = new TMeasurementExpert(expertFolderInfo.FullName);

                        TDispatchExpertItem expertItem = new TDispatchExpertItem(this);
                        expertItem.ExpertID = measurementExpert.ID;
                        expertItem.ExpertName = measurementExpert.Name;
                        expertItem.ExpertPassword = measurementExpert.Password;
                        expertItem.ExpertZone = measurementExpert.Zone;
                        expertItem.ExpertTextDescription = measurementExpert.TextDescription;
                        expertItem.ExpertPhone = measurementExpert.PhoneNumber;
                        expertItem.ExpertRole = measurementExpert.Role;
                        expertItem.flStandby = measurementExpert.flStandby;

                        // Domains are built once every field from the folder has been copied onto
                        // the item; UpdateExperts rebuilds them on each refresh.
                        expertItem.ExpertDomains_Create();
                        // Added to the list before its saved queue is loaded, and published to the
                        // registry last.
                        Experts.List().Add(expertItem);
                        expertItem.ProcessQueue_Load();
                        // The registry entry is keyed by ExpertID; UpdateExperts clears it by
                        // storing null when the expert is removed.
                        ExpertsServer.ItemsDataServer.Provider.SetItem(expertItem.ExpertID, expertItem);
                    }
                    finally
                    {
                        namedLock_ExpertFolder.Unlock();
                    }
                }
            }
            finally
            {
                namedLock_Experts_Folder.Unlock();
            }
        }
        /// <summary>
        /// Linear search by exact, case-sensitive ID; returns the first match or null and takes no
        /// lock.
        /// </summary>
        public TDispatchExpertItem Experts_GetItem(string ExpertID)
        {
            foreach (TDispatchExpertItem dispatchExpertItem in Experts)
                if (dispatchExpertItem.ExpertID == ExpertID)
                    return dispatchExpertItem;
            return null;
        }
        /// <summary>
        /// Returns false and leaves flStandby false when no expert has the ID; otherwise returns
        /// true with the expert's current standby flag.
        /// </summary>
        public bool Experts_GetItemStandbyStatus(string ExpertID, out bool flStandby)
        {
            flStandby = false;
            foreach (TDispatchExpertItem dispatchExpertItem in Experts)
                if (dispatchExpertItem.ExpertID == ExpertID)
                {
                    flStandby = dispatchExpertItem.flStandby;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Changes the flag in memory only; the next UpdateExperts refresh overwrites it with the
        /// value read from the expert's folder. Returns false when the ID is unknown.
        /// </summary>
        public bool Experts_SetItemStandbyStatus(string ExpertID, bool flStandby)
        {
            foreach (TDispatchExpertItem dispatchExpertItem in Experts)
                if (dispatchExpertItem.ExpertID == ExpertID)
                {
                    dispatchExpertItem.flStandby = flStandby;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Same pattern as the standby setter: the in-memory role is replaced, and an UpdateExperts
        /// refresh sets it back to the role read from the folder.
        /// </summary>
        public bool Experts_SetItemRole(string ExpertID, TMeasurementExpertRole ExpertRole)
        {
            foreach (TDispatchExpertItem dispatchExpertItem in Experts)
                if (dispatchExpertItem.ExpertID == ExpertID)
                {
                    dispatchExpertItem.ExpertRole = ExpertRole;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Incremental rescan. Folders with no matching expert become new items, existing items are
        /// refreshed in place, and afterwards any Offline expert whose folder no longer holds an
        /// expert is dropped from the list and the registry. Unlike LoadExperts, it keeps existing
        /// items and their queues.
        /// </summary>
        public void UpdateExperts()
        {
            string expertFolderName;
            DirectoryInfo expertFolderInfo = new DirectoryInfo(ExpertsFolder);
            TNamedLock namedLock_Experts_Folder = TNamedLock.Lock(ExpertsFolder);
            try
            {
                DirectoryInfo[] expertFolderArray = expertFolderInfo.GetDirectories("*.*");
                for (int i = 0; i < expertFolderArray.Length; i++)
                {
                    expertFolderName = expertFolderArray[i].Name;

                    string expertFolder = ExpertsFolder + "/" + expertFolderName;
                    // TryLock gives up after the 10000 timeout and returns null; a folder busy
                    // that long is skipped this round and picked up by a later call.
                    TNamedLock namedLock_ExpertFolder = TNamedLock.TryLock(expertFolder, 10000);
                    try
                    {
                        if (namedLock_ExpertFolder != null)
                        {
                            expertFolderInfo = new DirectoryInfo(expertFolder);
                            TMeasurementExpert measurementExpert = new TMeasurementExpert(expertFolderInfo.FullName);
                            // Existing items are matched by folder name against ExpertID, while a
                            // new item takes its ID from the data read inside the folder.
                            TDispatchExpertItem expertItem_Temp = Experts_GetItem(expertFolderName);
                            if (expertItem_Temp == null)
                            {
                                // New folder: the item is built the same way as in LoadExperts,
                                // but appended with Add instead of through List().
                                TDispatchExpertItem expertItem = new TDispatchExpertItem(this);
                                expertItem.ExpertID = measurementExpert.ID;
                                expertItem.ExpertName = measurementExpert.Name;
                                expertItem.ExpertPassword = measurementExpert.Password;
                                expertItem.ExpertZone = measurementExpert.Zone;
                                expertItem.ExpertTextDescription = measurementExpert.TextDescription;
                                expertItem.ExpertPhone = measurementExpert.PhoneNumber;
                                expertItem.ExpertRole = measurementExpert.Role;
                                expertItem.flStandby = measurementExpert.flStandby;
                                expertItem.ExpertDomains_Create();
                                Experts.Add(expertItem);
                                expertItem.ProcessQueue_Load();
                                ExpertsServer.ItemsDataServer.Provider.SetItem(expertItem.ExpertID, expertItem);
                            }
                            else
                            {
                                // Refreshed under the item's lock, the same lock the dispatch
                                // rules hold while reading zone, role and standby, so a rule does
                                // not read a half-updated expert. The process queue is not
                                // reloaded, so queued work survives the refresh.
                                lock (expertItem_Temp)
                                {
                                    expertItem_Temp.ExpertName = measurementExpert.Name;
                                    expertItem_Temp.ExpertPassword = measurementExpert.Password;
                                    expertItem_Temp.ExpertZone = measurementExpert.Zone;
                                    expertItem_Temp.ExpertTextDescription = measurementExpert.TextDescription;
                                    expertItem_Temp.ExpertPhone = measurementExpert.PhoneNumber;
                                    expertItem_Temp.ExpertRole = measurementExpert.Role;
                                    expertItem_Temp.flStandby = measurementExpert.flStandby;
                                    expertItem_Temp.ExpertDomains_Create();
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (namedLock_ExpertFolder != null) namedLock_ExpertFolder.Unlock();
                    }
                }
                // Removal pass with manual indexing: i advances only when the current item stays,
                // because Remove(i) shifts the next item into position i. Example: with [a, b] and
                // a removed, b moves to index 0 and is checked next with i still 0.
                for (int i = 0; i < Experts.Count; )
                    if (Experts[i].Status == TMeasurementExpertStatus.Offline)
                    {
                        string expertFolder = ExpertsFolder + "/" + Experts[i].ExpertID;
                        // Same lock timeout as above; if the lock cannot be taken, the expert is
                        // kept and the loop moves on.
                        TNamedLock namedLock_ExpertFolder = TNamedLock.TryLock(expertFolder, 10000);
                        try
                        {
                            if (namedLock_ExpertFolder != null)
                            {
                                // Checked while holding the folder's lock; only a folder that no
                                // longer holds an expert leads to removal.
                                if (!TMeasurementExpert.IsExists(expertFolder))
                                {
                                    // The registry entry is cleared before the item leaves the
                                    // list.
                                    ExpertsServer.ItemsDataServer.Provider.SetItem(Experts[i].ExpertID, null);
                                    Experts.Remove(i);
                                }
                                else i++;
                            }
                            else i++;
                        }
                        finally
                        {
                            if (namedLock_ExpertFolder != null) namedLock_ExpertFolder.Unlock();
                        }
                    }
                    else i++;
            }
            finally
            {
                namedLock_Experts_Folder.Unlock();
            }
        }
        /// <summary>
        /// Runs on a timer thread once a day. Each expert's old log files are archived, and an
        /// exception for one expert is ignored so the others are still processed.
        /// </summary>
        private void Experts_Timer_DoOnTime(object stateObject)
        {
            foreach (TDispatchExpertItem expert in Experts)
                try
                {
                    expert.Log.ArchiveOldLogFiles();
                }
                catch (Exception)
                {
                }
        }

        /// <summary>
        /// Finds the first expert, in list order, whose queue already holds a process for this
        /// measurement, process type and priority, and returns it together with that process.
        /// DispatchedExpertItem is null and the result false when no expert holds one. No lock is
        /// taken on the items here.
        /// </summary>
        public bool MeasurementIsBeingProcessed(int MeasurementID, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            out TDispatchExpertItem DispatchedExpertItem, out TExpertMeasurementProcess MeasurementProcess)
        {
            // проходим по всем экспертам
            MeasurementProcess = null;
            DispatchedExpertItem = null;
            foreach (TDispatchExpertItem items in Experts)
                if (items.ProcessIsExist(MeasurementID, ProcessType, Priority, out MeasurementProcess))
                {
                    DispatchedExpertItem = items;
                    return true;
                }
            return false;
        }

        // FFEP
        private TDispatchExpertItem DispatchExpertFFEP(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Round-robin rule. It looks at up to Experts.Count items starting at DispatchIndex,
            // and gives the measurement to the first non-redispatcher that is online, does not
            // already hold this process and has a queue shorter than the configured cap; a CITO
            // priority ignores the cap. Zone and Option play no part. Online redispatchers are
            // only remembered, the last one seen wins, and are used when no ordinary expert
            // qualified.
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            for (int i = 0; i < Experts.Count; i++)
            {
                // Reset before reading, because the list may have shrunk since the last call and
                // left the cursor past its end.
                if (DispatchIndex >= Experts.Count) DispatchIndex = 0;
                TDispatchExpertItem item = (TDispatchExpertItem)Experts[DispatchIndex];
                DispatchIndex++;
                // Advances and wraps the cursor. Example with 3 experts and DispatchIndex 2: item
                // 2 is examined and the cursor goes to 3, which wraps to 0 for the next check or
                // the next measurement.
                if (DispatchIndex >= Experts.Count) DispatchIndex = 0;
                lock (item)
                {
                    if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                    {
                        // The checks and the enqueue happen inside one lock on the item, so no
                        // other code holding that lock runs between them.
                        if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                            item.Status == TMeasurementExpertStatus.Online &&
                            (item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                            )
                        {
                            dispatchExpertItem = item;
                            // Enqueued with the FFEP tag and the device's ID; the created process
                            // is handed back through MeasurementProcess.
                            MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.FFEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                            break;
                        }
                    }
                    else
                    {
                        if (item.Status == TMeasurementExpertStatus.Online)
                            dispatchExpertItem_Redispatcher = item;
                    }
                }
            }

            // Fallback to the remembered redispatcher, which is checked again for an existing copy
            // of this process; this part runs outside the item's lock.
            if (dispatchExpertItem == null && dispatchExpertItem_Redispatcher != null && !dispatchExpertItem_Redispatcher.ProcessIsExist(MeasurementID, ProcessType, Priority))
            {
                dispatchExpertItem = dispatchExpertItem_Redispatcher;
                MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.FFEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
            }

            return dispatchExpertItem;
        }
        // FFZEP
        private TDispatchExpertItem DispatchExpertFFZEP(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Zone rule with random choice. Every non-redispatcher that is online, lacks this
            // process, passes the domain check against the device zone and is under the queue cap
            // (or the priority is CITO) becomes a candidate, and one candidate is picked at
            // random. Option only decides the second argument of the domain check.
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            ArrayList foundExpertsForProcess = new ArrayList();

            // Domains are built once from the device zone and shared by every expert's check in
            // this call.
            TDomains Domains = new TDomains(MeasurementDevice.DeviceZone);

            foreach (TDispatchExpertItem item in Experts)
                lock (item)
                {
                    if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                    {
                        // LocalLevelOnly sets the second argument of the access check to true; any
                        // other option passes false.
                        if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                            item.ExpertDomains_CheckAccess(Domains, Option == TDispatchExpertOption.LocalLevelOnly) &&
                            item.Status == TMeasurementExpertStatus.Online &&
                            (item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                            )
                            foundExpertsForProcess.Add(item);
                    }
                    else
                    {
                        if (item.Status == TMeasurementExpertStatus.Online)
                            dispatchExpertItem_Redispatcher = item;
                    }
                }

            // если такие эксперты нашлись, то случайно выбираем из них эксперта
            if (foundExpertsForProcess.Count > 0)
            {
                // A single candidate is taken directly; otherwise Next(0, n) returns an index from
                // 0 to n-1, so with 4 candidates each has a one-in-four chance.
                if (foundExpertsForProcess.Count == 1)
                    dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.FFZEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
            }

            if (dispatchExpertItem != null)
                return dispatchExpertItem;
            else
            {
                // если это холтеры, то на redispatcher не отправляем.
                if (MeasurementType == TMeasurementType.Holter)
                    return dispatchExpertItem;

                // Redispatcher fallback, as in FFEP, but with the FFZEP tag.
                if (dispatchExpertItem == null && dispatchExpertItem_Redispatcher != null && !dispatchExpertItem_Redispatcher.ProcessIsExist(MeasurementID, ProcessType, Priority))
                {
                    dispatchExpertItem = dispatchExpertItem_Redispatcher;
                    MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.FFZEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                }

                return dispatchExpertItem;
            }
        }
        // Екатеринбург
        private TDispatchExpertItem DispatchExpertEkaterinburg(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            TDispatchExpertItem ExceptExpert,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Hierarchical zone rule. It starts at the device's full zone and searches each level
            // for candidates, climbing one dotted level at a time until someone qualifies. For
            // CITO priority, held in flObjectName, only online experts with a CITO role count;
            // otherwise any non-cardiologist that is online or on standby and under the queue cap
            // counts. An expert with an empty zone matches at every level, ExceptExpert is never
            // chosen, and redispatchers are skipped.
            bool flObjectName = TMeasurementProcessPriorityClass.IsCITOPriority(Priority);
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            ArrayList foundExpertsForProcess = new ArrayList();
            string objectZone_FullName = MeasurementDevice.DeviceZone;

            // One pass per zone level. The candidate list stays empty until a level yields
            // someone, and the loop then ends, so the list never needs clearing between levels.
            while (true)
            {
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert)
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                    if (flObjectName)
                                    { // CITO - only cito-experts
                                        // CITO case: the zone matches or is empty, the role is
                                        // CITO, and the expert is online; the queue cap is not
                                        // applied.
                                        if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                        TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
                                        item.Status == TMeasurementExpertStatus.Online
                                       )
                                            foundExpertsForProcess.Add(item);
                                    }
                                    else
                                    {
                                        // Normal case: cardiologist roles are excluded, and an
                                        // expert on standby counts even when not online.
                                        if (
                                            !TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()) &&
                                            (item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                            (item.Status == TMeasurementExpertStatus.Online || item.flStandby) &&
                                            item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                           )
                                            foundExpertsForProcess.Add(item);
                                    }
                            }
                            else
                            {
                                if (item.Status == TMeasurementExpertStatus.Online)
                                    dispatchExpertItem_Redispatcher = item;
                            }
                        }

                // The first level with any candidate ends the climb, so experts of the device's
                // own zone win over those of wider zones.
                if (foundExpertsForProcess.Count > 0)
                {
                    if (foundExpertsForProcess.Count == 1)
                        dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                    else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                    // Chosen at random among this level's candidates and enqueued with the
                    // Ekaterinburg tag.
                    MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Ekaterinburg, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                    break;
                }

                // LocalLevelOnly searches the device's own zone and nothing above it.
                if (Option == TDispatchExpertOption.LocalLevelOnly)
                    break;
                // Climbs one level by cutting at the last dot; a zone with no dot, or with its
                // only dot at position 0, ends the search. The extra check stops before a
                // single-segment zone is searched when ExceptLevel0 is set or the priority is not
                // CITO. Example R.C.H: search R.C.H, cut to R.C (it has a dot, go on), search R.C,
                // cut to R, which fails the extra check. Only a CITO request without ExceptLevel0
                // goes on to search R.
                int PosIndex = objectZone_FullName.LastIndexOf(".");
                if (!(PosIndex > 0)) break;
                objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                if (Option == TDispatchExpertOption.ExceptLevel0 || !flObjectName)
                {
                    PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                }
            }


            // проверяем альтернативу
            if (dispatchExpertItem == null && flObjectName)
            {
                foundExpertsForProcess.Clear();
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert && (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0))
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                                    item.Status == TMeasurementExpertStatus.Online
                                   )
                                    foundExpertsForProcess.Add(item);
                            }
                        }
                foundExpertsForProcess.Clear();
                // CITO fallback: a new climb from the device zone that accepts CITO-role experts
                // on standby regardless of online status. A non-CITO request never reaches this
                // stage, so it ends after the first climb.
                objectZone_FullName = MeasurementDevice.DeviceZone;
                while (true)
                {
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert)
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                        if (flObjectName)
                                        { // CITO - true standby only cito-experts
                                            // Standby CITO experts with a matching or empty zone;
                                            // neither status nor queue length is checked.
                                            if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                            TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
                                            item.flStandby
                                           )
                                                foundExpertsForProcess.Add(item);
                                        }
                                        else
                                        {
                                            if (
                                                !TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()) &&
                                                (item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                                item.flStandby &&
                                                item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                               )
                                                foundExpertsForProcess.Add(item);
                                        }
                                }
                            }

                    if (foundExpertsForProcess.Count > 0)
                    {
                        if (foundExpertsForProcess.Count == 1)
                            dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                        else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                        MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Ekaterinburg, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                        break;
                    }

                    if (Option == TDispatchExpertOption.LocalLevelOnly)
                        break;
                    int PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                    objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                    // In this pass only ExceptLevel0 stops the climb before a single-segment zone,
                    // so a CITO request reaches the top level unless that option is set.
                    if (Option == TDispatchExpertOption.ExceptLevel0)
                    {
                        PosIndex = objectZone_FullName.LastIndexOf(".");
                        if (!(PosIndex > 0)) break;
                    }
                }
                // проверяем альтернативу
                if (dispatchExpertItem == null)
                {
                    foundExpertsForProcess.Clear();
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert && (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0))
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                                        item.flStandby
                                       )
                                        foundExpertsForProcess.Add(item);
                                }
                            }
                }
            }

            if (dispatchExpertItem != null)
                return dispatchExpertItem;
            else
            {
                return dispatchExpertItem;
            }
        }
        // Архангельск
        private TDispatchExpertItem DispatchExpertArkhangelsk(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            TDispatchExpertItem ExceptExpert,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Hierarchical zone rule with no CITO split. At each level from the device zone
            // upward, any non-redispatcher other than ExceptExpert that lacks this process, has a
            // matching or empty zone, is online or on standby and is under the queue cap is a
            // candidate, and one is picked at random. The domain check is called with false here,
            // while the Ekaterinburg and Moscow rules pass true.
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            ArrayList foundExpertsForProcess = new ArrayList();
            string objectZone_FullName = MeasurementDevice.DeviceZone;
            while (true)
            {
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert)
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                    if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, false)) &&
                                            (item.Status == TMeasurementExpertStatus.Online || item.flStandby) &&
                                            item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                       )
                                        foundExpertsForProcess.Add(item);
                            }
                            else
                            {
                                if (item.Status == TMeasurementExpertStatus.Online)
                                    dispatchExpertItem_Redispatcher = item;
                            }
                        }

                // The first level with any candidate wins, so experts of the device's own zone are
                // preferred over those of wider zones.
                if (foundExpertsForProcess.Count > 0)
                {
                    if (foundExpertsForProcess.Count == 1)
                        dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                    else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                    MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Arkhangelsk, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                    break;
                }

                // Climb: LocalLevelOnly stays on the device zone; otherwise the zone is cut at the
                // last dot, and with ExceptLevel0 the climb stops before a single-segment zone.
                // Example A.B: search A.B, cut to A, and search A unless ExceptLevel0 is set.
                if (Option == TDispatchExpertOption.LocalLevelOnly)
                    break;
                int PosIndex = objectZone_FullName.LastIndexOf(".");
                if (!(PosIndex > 0)) break;
                objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                if (Option == TDispatchExpertOption.ExceptLevel0)
                {
                    PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                }
            }

            // проверяем альтернативу
            if (dispatchExpertItem == null)
            {
                foundExpertsForProcess.Clear();
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert && (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0))
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                                    (item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, false)) &&
                                        (item.Status == TMeasurementExpertStatus.Online || item.flStandby) &&
                                        item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                   )
                                    foundExpertsForProcess.Add(item);
                            }
                        }

                // отладка
                foundExpertsForProcess.Clear();

                // Second pass, run when nothing was found: a fresh climb from the device zone that
                // accepts any online non-redispatcher lacking this process, with no zone, role or
                // queue-length test.
                objectZone_FullName = MeasurementDevice.DeviceZone;
                while (true)
                {
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert)
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                        if (item.Status == TMeasurementExpertStatus.Online
                                           )
                                            foundExpertsForProcess.Add(item);
                                }
                            }

                    if (foundExpertsForProcess.Count > 0)
                    {
                        if (foundExpertsForProcess.Count == 1)
                            dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                        else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                        MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Arkhangelsk, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                        break;
                    }

                    if (Option == TDispatchExpertOption.LocalLevelOnly)
                        break;
                    int PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                    objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                    if (Option == TDispatchExpertOption.ExceptLevel0)
                    {
                        PosIndex = objectZone_FullName.LastIndexOf(".");
                        if (!(PosIndex > 0)) break;
                    }
                }
                // проверяем альтернативу
                if (dispatchExpertItem == null)
                {
                    foundExpertsForProcess.Clear();
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert && (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0))
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
                                        item.flStandby
                                       )
                                        foundExpertsForProcess.Add(item);
                                }
                            }
                }
            }

            if (dispatchExpertItem != null)
                return dispatchExpertItem;
            else
            {
                return dispatchExpertItem;
            }
        }
        // Москва
        private TDispatchExpertItem DispatchExpertMoscow(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            TDispatchExpertItem ExceptExpert,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Two-stage zone rule. The first climb from the device zone accepts only online
            // experts, the second only experts on standby; both require a matching or empty zone,
            // no existing process for this measurement and a queue below the cap. Neither looks at
            // priority or role beyond skipping redispatchers and ExceptExpert. One candidate is
            // picked at random at the first level that has any.
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            ArrayList foundExpertsForProcess = new ArrayList();
            string objectZone_FullName = MeasurementDevice.DeviceZone;
            while (true)
            {
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert)
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                    if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                            item.Status == TMeasurementExpertStatus.Online &&
                                            item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                       )
                                        foundExpertsForProcess.Add(item);
                            }
                            else
                            {
                                if (item.Status == TMeasurementExpertStatus.Online)
                                    dispatchExpertItem_Redispatcher = item;
                            }
                        }

                // As in the other zone rules, the nearest level with candidates ends the climb.
                if (foundExpertsForProcess.Count > 0)
                {
                    if (foundExpertsForProcess.Count == 1)
                        dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                    else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                    MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Moscow, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                    break;
                }

                // Same climb as the other zone rules: LocalLevelOnly stays on one level, and
                // ExceptLevel0 stops before a single-segment zone.
                if (Option == TDispatchExpertOption.LocalLevelOnly)
                    break;
                int PosIndex = objectZone_FullName.LastIndexOf(".");
                if (!(PosIndex > 0)) break;
                objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                if (Option == TDispatchExpertOption.ExceptLevel0)
                {
                    PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                }
            }

            // Standby stage, run only when the online stage found nobody. The candidate list is
            // still empty here, because the first stage leaves its loop with candidates only after
            // enqueueing.
            if (dispatchExpertItem == null)
            {
                objectZone_FullName = MeasurementDevice.DeviceZone;
                while (true)
                {
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert)
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                        if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(objectZone_FullName, true)) &&
                                                item.flStandby &&
                                                item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                           )
                                            foundExpertsForProcess.Add(item);
                                }
                            }

                    if (foundExpertsForProcess.Count > 0)
                    {
                        if (foundExpertsForProcess.Count == 1)
                            dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                        else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                        MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.Moscow, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                        break;
                    }

                    if (Option == TDispatchExpertOption.LocalLevelOnly)
                        break;
                    int PosIndex = objectZone_FullName.LastIndexOf(".");
                    if (!(PosIndex > 0)) break;
                    objectZone_FullName = objectZone_FullName.Substring(0, PosIndex);
                    if (Option == TDispatchExpertOption.ExceptLevel0)
                    {
                        PosIndex = objectZone_FullName.LastIndexOf(".");
                        if (!(PosIndex > 0)) break;
                    }
                }
            }

            if (dispatchExpertItem != null)
                return dispatchExpertItem;
            else return dispatchExpertItem;
        }

        /// <summary>
        /// Overload without an excluded expert; passing null excludes nobody.
        /// </summary>
        public TDispatchExpertItem DispatchExpert(TDispatchExpertPolicy Policy, TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            return DispatchExpert(Policy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, null, out MeasurementProcess);
        }
        public TDispatchExpertItem DispatchExpert(TDispatchExpertPolicy Policy, TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            TDispatchExpertItem ExceptExpert,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // Routes to the rule for the policy. Only the Ekaterinburg, Arkhangelsk and Moscow
            // rules receive ExceptExpert, and any policy value not listed falls back to the FFZEP
            // rule.
            switch (Policy)
            {
                case TDispatchExpertPolicy.FFEP:
                    return DispatchExpertFFEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
                case TDispatchExpertPolicy.FFZEP:
                    return DispatchExpertFFZEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
                case TDispatchExpertPolicy.Ekaterinburg:
                    return DispatchExpertEkaterinburg(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
                case TDispatchExpertPolicy.Arkhangelsk:
                    return DispatchExpertArkhangelsk(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
                case TDispatchExpertPolicy.Moscow:
                    return DispatchExpertMoscow(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
                default:
                    return DispatchExpertFFZEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
            }
        }
        /// <summary>
        /// Places a measurement on an expert without waiting for the result. If some expert already
        /// holds a matching process, that expert is returned with no callback or SMS. Otherwise the
        /// configured rule is tried once a second until an expert is found, the timeout passes or
        /// flCancel is set; on success the callback is raised, the expert's queue saved and an SMS
        /// queued.
        /// </summary>
        public TDispatchExpertItem DispatchMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, int DispatchExpertTimeout,
            TMeasurementProcessPriority Priority, TDispatchExpertPolicy DispatchExpertPolicy,
            TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched,
            out TExpertMeasurementProcess MeasurementProcess,
            ref bool flCancel)
        {
            // подготовка: проверяем, не назначен ли ЭГК уже
            TDispatchExpertItem dispatchExpertItem;
            MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out dispatchExpertItem, out MeasurementProcess);
            // подготовка: если ЭГК не назначен, то проводим назначение
            if (dispatchExpertItem == null)
            {
                // делаем подготовку назначения
                DateTime dispatchTime;
                // -1 means no limit, because DateTime.MaxValue is never passed. Example: timeout 0
                // gives one attempt, one one-second sleep, and then the time check ends the loop.
                if (DispatchExpertTimeout != -1)
                {
                    dispatchTime = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                }
                else
                {
                    dispatchTime = DateTime.MaxValue;
                }
                // The configured options value is cast to TDispatchExpertOption each time a
                // dispatch starts.
                TDispatchExpertOption Option = (TDispatchExpertOption)ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options;
                try
                {
                    // производим назначение ЭГК
                    while (true)
                    {
                        // Uses the overload without ExceptExpert, so no expert is excluded.
                        dispatchExpertItem = DispatchExpert(DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
                        if (dispatchExpertItem != null) break;

                        System.Threading.Thread.Sleep(1000);
                        // Cancellation is checked only after a failed attempt and its sleep; the
                        // exception leaves through the finally block below.
                        if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                        if (DateTime.Now.Ticks > dispatchTime.Ticks) break;
                    }
                }
                finally
                {
                    // Runs on both normal exit and the cancel exception, but parks the measurement
                    // in ExpertDispatching only when it was cancelled with nobody chosen; a plain
                    // timeout returns null without parking.
                    if (flCancel && dispatchExpertItem == null)
                    {
                        TExpertDispatchingItem expertDispatchingItem = new TExpertDispatchingItem(
                            DateTime.Now, DispatchExpertPolicy, Option,
                            MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority
                            );
                        ExpertDispatching.AddItem(expertDispatchingItem);
                    }
                }
                if (dispatchExpertItem == null)
                    return null;
                else
                {
                    if (DoOnExpertIsDispatched != null)
                    {
                        // Copies the expert's fields under its lock, so the callback gets a
                        // consistent snapshot even if UpdateExperts refreshes the item at the same
                        // time.
                        TExpertItem expertItem = new TExpertItem();
                        TMeasurementExpertStatus expertStatus;
                        lock (dispatchExpertItem)
                        {
                            expertItem.ExpertID = dispatchExpertItem.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem.ExpertZone;
                            expertItem.ExpertTextDescription = dispatchExpertItem.ExpertTextDescription;
                            expertItem.ExpertPhone = dispatchExpertItem.ExpertPhone;
                            expertItem.ExpertRole = dispatchExpertItem.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem.WorkMode;
                            expertItem.flStandby = dispatchExpertItem.flStandby;
                            expertStatus = dispatchExpertItem.Status;
                        }
                        try
                        {
                            // Callback, queue save and SMS share one try with an empty catch: if
                            // the callback throws, the save and the SMS are skipped and the expert
                            // is still returned.
                            DoOnExpertIsDispatched(expertItem, expertStatus);
                            // сохраняем очередь эксперта
                            dispatchExpertItem.ProcessQueue_Save();
                            // послать уведомление эксперту
                            if (
                                (dispatchExpertItem.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                &&
                                SMSNotifier!=null &&
                                !dispatchExpertItem.ExpertPhoneNumber().Equals("") &&
                                TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                                )
                            {
                                // Reached only when the expert accepts calls for this priority
                                // (not CITO-only, or the priority is CITO), the notifier exists,
                                // the phone is not empty and the configured policy, not the one
                                // passed in, allows notices.
                                string prefix;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                    prefix = "!!! CITO ";
                                else prefix = "! ";
                                // Example: CITO priority and measurement 42 give "!!! CITO  EGC
                                // #42 postupila", with two spaces because the prefix ends in one
                                // and the text starts with one; a normal priority gives "!  EGC
                                // #42 postupila".
                                string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                                // Only queued; the notifier's worker thread sends it later.
                                SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem.ExpertPhoneNumber(), text);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return dispatchExpertItem;
        }
        /// <summary>
        /// Assigns an existing process object to a named expert. Because flCanBeSuspended is false,
        /// the status test is bypassed, and any expert with the ID qualifies, online or not. If the
        /// expert already holds a matching process, only its expert queue is replaced; otherwise
        /// the given process object itself is enqueued. Returns null when no expert has the ID.
        /// </summary>
        public TDispatchExpertItem DispatchToSpecifiedExpert(string ExpertID, TExpertMeasurementProcess MeasurementProcess)
        {
            bool flCanBeSuspended = false; // временно исключаем приостановку
            TDispatchExpertItem dispatchExpertItem = null;
            foreach (TDispatchExpertItem item in Experts)
                lock (item)
                {
                    if (item.ExpertID.Equals(ExpertID) && (!flCanBeSuspended || item.Status == TMeasurementExpertStatus.Online))
                    {
                        dispatchExpertItem = item;
                        TExpertMeasurementProcess measurementProcess;
                        // A matching process already with this expert is kept, and only its expert
                        // queue is replaced by the incoming one.
                        if (dispatchExpertItem.ProcessIsExist(MeasurementProcess.MeasurementID, MeasurementProcess.ProcessType, MeasurementProcess.Priority, out measurementProcess))
                            measurementProcess.SetExpertQueue(MeasurementProcess.GetExpertQueue());
                        else dispatchExpertItem.EnqueueProcess(MeasurementProcess);
                        break;
                    }
                }
            return dispatchExpertItem;
        }
        /// <summary>
        /// Field-based variant. An existing matching process gets the new expert queue; otherwise a
        /// process is created with policy None and the given sender ID and expert queue. The
        /// process found or created is returned through MeasurementProcess, which stays null when
        /// the ID is unknown.
        /// </summary>
        public TDispatchExpertItem DispatchToSpecifiedExpert(string ExpertID, string[] ExpertQueue,
            string SenderID, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            bool flCanBeSuspended = false; // временно исключаем приостановку
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            foreach (TDispatchExpertItem item in Experts)
                lock (item)
                {
                    if (item.ExpertID.Equals(ExpertID) && (!flCanBeSuspended || item.Status == TMeasurementExpertStatus.Online))
                    {
                        dispatchExpertItem = item;
                        if (dispatchExpertItem.ProcessIsExist(MeasurementID, ProcessType, Priority, out MeasurementProcess))
                            MeasurementProcess.SetExpertQueue(ExpertQueue);
                        else MeasurementProcess = dispatchExpertItem.EnqueueProcess(TDispatchExpertPolicy.None, ExpertQueue, SenderID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                        break;
                    }
                }
            return dispatchExpertItem;
        }
        /// <summary>
        /// Moves a process to a named expert. When the measurement already sits with that expert,
        /// it is reported as dispatched again. Otherwise the assignment is retried every 100 ms
        /// until it succeeds, the timeout passes or flCancel is set, and after success the copy at
        /// the previous expert is cancelled.
        /// </summary>
        public TDispatchExpertItem DispatchMeasurementToSpecifiedExpert(string SpecifiedExpertID, TExpertMeasurementProcess MeasurementProcess, int DispatchExpertTimeout,
            TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched,
            ref bool flCancel)
        {
            // подготовка: проверяем, не назначен ли ЭГК уже
            TDispatchExpertItem dispatchExpertItem_Current, dispatchExpertItem_Specified = null;
            TExpertMeasurementProcess measurementProcess_Current;
            MeasurementIsBeingProcessed(MeasurementProcess.MeasurementID, MeasurementProcess.Order, MeasurementProcess.ProcessType, MeasurementProcess.Priority, out dispatchExpertItem_Current, out measurementProcess_Current);
            // подготовка: если ЭГК не назначен, то проводим назначение
            if (dispatchExpertItem_Current == null || dispatchExpertItem_Current.ExpertID != SpecifiedExpertID)
            {
                // делаем подготовку назначения
                DateTime dispatchTime;
                // flUnlimited records the -1 case, so the loop ignores the clock entirely.
                bool flUnlimited;
                if (DispatchExpertTimeout != -1)
                {
                    dispatchTime = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                    flUnlimited = false;
                }
                else
                {
                    dispatchTime = DateTime.MaxValue;
                    flUnlimited = true;
                }
                // Loops until the named expert accepts; with -1 this waits until an expert with
                // that ID appears in the list or the caller cancels.
                while (dispatchExpertItem_Specified == null)
                {
                    // производим назначение ЭГК
                    dispatchExpertItem_Specified = DispatchToSpecifiedExpert(SpecifiedExpertID, MeasurementProcess);
                    // мягкое снятие с выполнения
                    if (dispatchExpertItem_Specified != null && dispatchExpertItem_Current != null && measurementProcess_Current != null)
                    {
                        bool flCancelled;
                        dispatchExpertItem_Current.CancelProcess(MeasurementProcess.MeasurementID, out flCancelled);
                    }
                    // The 100 ms sleep runs even after a successful assignment, and a cancel set
                    // in the meantime still throws.
                    System.Threading.Thread.Sleep(100);
                    if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                    if (!flUnlimited && dispatchExpertItem_Specified == null && DateTime.Now.Ticks > dispatchTime.Ticks) break;
                }
                if (dispatchExpertItem_Specified == null)
                    return null;
                else
                {
                    if (DoOnExpertIsDispatched != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        TMeasurementExpertStatus expertStatus;
                        lock (dispatchExpertItem_Specified)
                        {
                            expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                            expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                            expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                            expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                            expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                            expertStatus = dispatchExpertItem_Specified.Status;
                        }
                        try
                        {
                            DoOnExpertIsDispatched(expertItem, expertStatus);
                            // сохраняем очередь эксперта
                            dispatchExpertItem_Specified.ProcessQueue_Save();
                            // послать уведомление эксперту
                            if (
                                (dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority))
                                &&
                                SMSNotifier != null && 
                                !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") &&
                                TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                                )
                            {
                                // Same notice rules and text as in DispatchMeasurement, with the
                                // priority and ID taken from the process.
                                string prefix;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority))
                                    prefix = "!!! CITO ";
                                else prefix = "! ";
                                string text = prefix + " EGC #" + MeasurementProcess.MeasurementID.ToString() + " postupila";
                                SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
            {
                // Already with the named expert: the existing process is used, and the dispatched
                // callback, queue save and SMS still run.
                dispatchExpertItem_Specified = dispatchExpertItem_Current;
                MeasurementProcess = measurementProcess_Current;
                // посылаем событие диспетчера
                TExpertItem expertItem = new TExpertItem();
                TMeasurementExpertStatus expertStatus;
                lock (dispatchExpertItem_Specified)
                {
                    expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                    expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                    expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                    expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                    expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                    expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                    expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                    expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                    expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                    expertStatus = dispatchExpertItem_Specified.Status;
                }
                try
                {
                    DoOnExpertIsDispatched(expertItem, expertStatus);
                    // сохраняем очередь эксперта
                    dispatchExpertItem_Specified.ProcessQueue_Save();
                    // послать уведомление эксперту
                    if (
                        (dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority))
                        &&
                        SMSNotifier!=null && !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                        )
                    {
                        string prefix;
                        if (TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority))
                            prefix = "!!! CITO ";
                        else prefix = "! ";
                        string text = prefix + " EGC #" + MeasurementProcess.MeasurementID.ToString() + " postupila";
                        SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                    }
                }
                catch
                {
                }
            }
            return dispatchExpertItem_Specified;
        }
        /// <summary>
        /// Same flow as the overload above, but the process is created from the given fields, with
        /// the device ID as sender and no expert queue, and the created or found process is
        /// returned through MeasurementProcess.
        /// </summary>
        public TDispatchExpertItem DispatchMeasurementToSpecifiedExpert(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType,
            string SpecifiedExpertID,
            int DispatchExpertTimeout, TMeasurementProcessPriority Priority,
            TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched,
            out TExpertMeasurementProcess MeasurementProcess,
            ref bool flCancel)
        {
            // подготовка: проверяем, не назначен ли ЭГК уже
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem_Current, dispatchExpertItem_Specified = null;
            TExpertMeasurementProcess measurementProcess_Current;
            MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out dispatchExpertItem_Current, out measurementProcess_Current);
            // подготовка: если ЭГК не назначен, то проводим назначение
            if (dispatchExpertItem_Current == null || dispatchExpertItem_Current.ExpertID != SpecifiedExpertID)
            {
                // делаем подготовку назначения
                DateTime dispatchTime;
                bool flUnlimited;
                if (DispatchExpertTimeout != -1)
                {
                    dispatchTime = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                    flUnlimited = false;
                }
                else
                {
                    dispatchTime = DateTime.MaxValue;
                    flUnlimited = true;
                }
                while (dispatchExpertItem_Specified == null)
                {
                    // производим назначение ЭГК
                    dispatchExpertItem_Specified = DispatchToSpecifiedExpert(SpecifiedExpertID, null, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
                    // мягкое снятие с выполнения
                    if (dispatchExpertItem_Specified != null && dispatchExpertItem_Current != null && measurementProcess_Current != null)
                    {
                        bool flCancelled;
                        // Soft removal from the previous expert, done only after the named expert
                        // has the measurement.
                        dispatchExpertItem_Current.CancelProcess(MeasurementID, out flCancelled);
                    }
                    System.Threading.Thread.Sleep(100);
                    if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                    if (!flUnlimited && dispatchExpertItem_Specified == null && DateTime.Now.Ticks > dispatchTime.Ticks) break;
                }
                if (dispatchExpertItem_Specified == null)
                    return null;
                else
                {
                    if (DoOnExpertIsDispatched != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        TMeasurementExpertStatus expertStatus;
                        lock (dispatchExpertItem_Specified)
                        {
                            expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                            expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                            expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                            expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                            expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                            expertStatus = dispatchExpertItem_Specified.Status;
                        }
                        try
                        {
                            DoOnExpertIsDispatched(expertItem, expertStatus);
                            // сохраняем очередь эксперта
                            dispatchExpertItem_Specified.ProcessQueue_Save();
                            // послать уведомление эксперту
                            if (
                                (dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                &&
                                SMSNotifier != null && !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") &&
                                TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                                )
                            {
                                string prefix;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                    prefix = "!!! CITO ";
                                else prefix = "! ";
                                string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                                SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
            {
                // Measurement already with the named expert: its process is returned, and the
                // dispatched callback still runs.
                dispatchExpertItem_Specified = dispatchExpertItem_Current;
                MeasurementProcess = measurementProcess_Current;
                TExpertItem expertItem = new TExpertItem();
                TMeasurementExpertStatus expertStatus;
                lock (dispatchExpertItem_Specified)
                {
                    expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                    expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                    expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                    expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                    expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                    expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                    expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                    expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                    expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                    expertStatus = dispatchExpertItem_Specified.Status;
                }
                try
                {
                    DoOnExpertIsDispatched(expertItem, expertStatus);
                    // сохраняем очередь эксперта
                    dispatchExpertItem_Specified.ProcessQueue_Save();
                    // послать уведомление эксперту
                    if (
                        (dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                        &&
                        SMSNotifier!=null && !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") &&
                        TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                        )
                    {
                        string prefix;
                        if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                            prefix = "!!! CITO ";
                        else prefix = "! ";
                        string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                        SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                    }
                }
                catch
                {
                }
            }
            return dispatchExpertItem_Specified;
        }
        /// <summary>
        /// Dispatch restricted to an explicit domain list. Zones are compared as exact strings with
        /// no climbing, and candidates from all listed domains go into one pool before the random
        /// pick, first among online experts, then among those on standby. An expert that matches
        /// several entries, or has an empty zone, is added once per entry. Example: domains X and
        /// Y, expert E with an empty zone and F with zone X give the pool [E, F, E], so E is picked
        /// two times in three.
        /// </summary>
        public TDispatchExpertItem DispatchToSpecifiedDomains(TDispatchExpertPolicy Policy, string[] Domains,
            TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
            TDispatchExpertItem ExceptExpert,
            out TExpertMeasurementProcess MeasurementProcess)
        {
            // flObjectName holds whether the priority is CITO; as in the Ekaterinburg rule, it
            // limits the pool to CITO-role experts and drops the queue cap.
            bool flObjectName = TMeasurementProcessPriorityClass.IsCITOPriority(Priority);
            MeasurementProcess = null;
            TDispatchExpertItem dispatchExpertItem = null;
            TDispatchExpertItem dispatchExpertItem_Redispatcher = null;
            ArrayList foundExpertsForProcess = new ArrayList();
            for (int i = 0; i < Domains.Length; i++)
            {
                foreach (TDispatchExpertItem item in Experts)
                    if (item != ExceptExpert)
                        lock (item)
                        {
                            if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                            {
                                if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                    if (flObjectName)
                                    { // CITO - only cito-experts
                                        if ((item.ExpertZone == "" || Domains[i].Equals(item.ExpertZone)) &&
                                        TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
                                        item.Status == TMeasurementExpertStatus.Online
                                       )
                                            foundExpertsForProcess.Add(item);
                                    }
                                    else
                                    {
                                        // Normal priority: non-cardiologists that are online and
                                        // under the queue cap.
                                        if (
                                            !TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()) &&
                                            (item.ExpertZone == "" || Domains[i].Equals(item.ExpertZone)) &&
                                            item.Status == TMeasurementExpertStatus.Online &&
                                            item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                           )
                                            foundExpertsForProcess.Add(item);
                                    }
                            }
                            else
                            {
                                if (item.Status == TMeasurementExpertStatus.Online)
                                    dispatchExpertItem_Redispatcher = item;
                            }
                        }
            }

            // Candidates from all domains are pooled, so the pick is made across the whole list
            // rather than domain by domain.
            if (foundExpertsForProcess.Count > 0)
            {
                if (foundExpertsForProcess.Count == 1)
                    dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                // Enqueued with the policy passed in, unlike the other rules, which use their own
                // fixed tag.
                MeasurementProcess = dispatchExpertItem.EnqueueProcess(Policy, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
            }

            // проверяем альтернативу среди дежурных экспертов
            if (dispatchExpertItem == null)
            {
                foundExpertsForProcess.Clear();
                for (int i = 0; i < Domains.Length; i++)
                {
                    foreach (TDispatchExpertItem item in Experts)
                        if (item != ExceptExpert)
                            lock (item)
                            {
                                if (item.ExpertRole != TMeasurementExpertRole.Redispatcher)
                                {
                                    if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
                                        if (flObjectName)
                                        { // CITO - true standby only cito-experts
                                            if ((item.ExpertZone == "" || Domains[i].Equals(item.ExpertZone)) &&
                                            TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
                                            item.flStandby
                                           )
                                                foundExpertsForProcess.Add(item);
                                        }
                                        else
                                        {
                                            if (
                                                !TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()) &&
                                                (item.ExpertZone == "" || Domains[i].Equals(item.ExpertZone)) &&
                                                item.flStandby &&
                                                item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength
                                               )
                                                foundExpertsForProcess.Add(item);
                                        }
                                }
                            }
                }

                // Random pick within the standby pool, enqueued with the policy passed in.
                if (foundExpertsForProcess.Count > 0)
                {
                    if (foundExpertsForProcess.Count == 1)
                        dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[0];
                    else dispatchExpertItem = (TDispatchExpertItem)foundExpertsForProcess[random.Next(0, foundExpertsForProcess.Count)];
                    MeasurementProcess = dispatchExpertItem.EnqueueProcess(Policy, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
                }
            }

            if (dispatchExpertItem != null)
                return dispatchExpertItem;
            else return dispatchExpertItem;
        }

        /// <summary>
        /// Convenience overload: Normal priority and the configured policy.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, int DispatchExpertTimeout,
            TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing,
            ref bool flCancel)
        {
            return ProcessMeasurement(MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, DispatchExpertTimeout,
                TMeasurementProcessPriority.Normal, ExpertsServer.Configuration.Dispatcher_ExpertPolicy, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);
        }
        /// <summary>
        /// Takes the policy before the timeout; an Unknown policy is replaced by the configured one
        /// before forwarding.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TDispatchExpertPolicy DispatchExpertPolicy, int DispatchExpertTimeout,
            TMeasurementProcessPriority Priority, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing,
            ref bool flCancel)
        {
            if (DispatchExpertPolicy == TDispatchExpertPolicy.Unknown)
                DispatchExpertPolicy = ExpertsServer.Configuration.Dispatcher_ExpertPolicy;
            return ProcessMeasurement(MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, DispatchExpertTimeout,
                Priority, DispatchExpertPolicy, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);
        }
        /// <summary>
        /// Dispatches a measurement and blocks until its process finishes. Each outer pass finds
        /// the expert already holding the process or runs the dispatch retry loop, then polls the
        /// process every 100 ms, raising the arrived and processing callbacks once each, until the
        /// process and all its child processes are finished. A Redirected result carrying Data
        /// sends the loop round again with whatever process now holds the measurement; any other
        /// result is returned.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, int DispatchExpertTimeout,
            TMeasurementProcessPriority Priority, TDispatchExpertPolicy DispatchExpertPolicy, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing,
            ref bool flCancel)
        {
            // подготовка: проверяем, не назначен ли ЭГК уже
            TDispatchExpertItem dispatchExpertItem = null;
            TExpertMeasurementProcess measurementProcess = null;
            // Outer loop: one pass per expert that ends up holding the process. The lookup is
            // skipped after a redirect, whose own lookup has already filled both variables.
            while (true)
            {
                // подготовка: проверяем, не назначен ли ЭГК уже
                if (dispatchExpertItem == null)
                    MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out dispatchExpertItem, out measurementProcess);
                // подготовка: если ЭГК не назначен, то проводим назначение
                if (dispatchExpertItem == null)
                {
                    // делаем подготовку назначения
                    DateTime dispatchTime;
                    // Same deadline rule as in DispatchMeasurement: -1 waits without limit, any
                    // other value counts seconds from now.
                    if (DispatchExpertTimeout != -1)
                    {
                        dispatchTime = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                    }
                    else
                    {
                        dispatchTime = DateTime.MaxValue;
                    }
                    TDispatchExpertOption Option = (TDispatchExpertOption)ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options;
                    try
                    {
                        // производим назначение ЭГК
                        while (true)
                        {
                            dispatchExpertItem = DispatchExpert(DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out measurementProcess);
                            if (dispatchExpertItem != null) break;

                            System.Threading.Thread.Sleep(1000);
                            if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                            if (DateTime.Now.Ticks > dispatchTime.Ticks) break;
                        }
                    }
                    finally
                    {
                        // Parks the measurement only when it was cancelled with no expert found;
                        // the cancel exception still propagates after this.
                        if (flCancel && dispatchExpertItem == null)
                        {
                            TExpertDispatchingItem expertDispatchingItem = new TExpertDispatchingItem(
                                DateTime.Now, DispatchExpertPolicy, Option,
                                MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority
                                );
                            ExpertDispatching.AddItem(expertDispatchingItem);
                        }
                    }
                    // A timeout with no expert ends with a NotProcessed result rather than null.
                    if (dispatchExpertItem == null)
                        return new TMeasurementProcessResult() { Code = TMeasurementProcessResultCode.NotProcessed };
                    else
                    {
                        if (DoOnExpertIsDispatched != null)
                        {
                            TExpertItem expertItem = new TExpertItem();
                            TMeasurementExpertStatus expertStatus;
                            lock (dispatchExpertItem)
                            {
                                expertItem.ExpertID = dispatchExpertItem.ExpertID;
                                expertItem.ExpertName = dispatchExpertItem.ExpertName;
                                expertItem.ExpertPassword = dispatchExpertItem.ExpertPassword;
                                expertItem.ExpertZone = dispatchExpertItem.ExpertZone;
                                expertItem.ExpertTextDescription = dispatchExpertItem.ExpertTextDescription;
                                expertItem.ExpertPhone = dispatchExpertItem.ExpertPhone;
                                expertItem.ExpertRole = dispatchExpertItem.ExpertRole;
                                expertItem.WorkMode = dispatchExpertItem.WorkMode;
                                expertItem.flStandby = dispatchExpertItem.flStandby;
                                expertStatus = dispatchExpertItem.Status;
                            }
                            try
                            {
                                DoOnExpertIsDispatched(expertItem, expertStatus);
                                // сохраняем очередь эксперта
                                dispatchExpertItem.ProcessQueue_Save();
                                // послать уведомление эксперту
                                if ((dispatchExpertItem.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                    &&
                                    SMSNotifier != null && !dispatchExpertItem.ExpertPhoneNumber().Equals("") &&
                                    TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                                    )
                                {
                                    string prefix;
                                    if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                        prefix = "!!! CITO ";
                                    else prefix = "! ";
                                    string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                                    SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem.ExpertPhoneNumber(), text);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }


                // обработка: обработываем исследование экспертом
                UInt32 wasMeasurementArrived = 0, wasMeasurementProcessing = 0;
                bool wasMeasurementFinished = false;
                TMeasurementProcessResult measurementProcessResult = new TMeasurementProcessResult();
                while (true)
                {

                    // отмечаем состояние эксперта
                    lock (measurementProcess) // 16.12.2011
                    {
                        // Flags and result are read together under the process lock. The counters
                        // count polls that saw each flag set, and a counter equal to 1 marks the
                        // first such poll. Example: arrived seen on polls 3, 4 and 5 makes the
                        // counter 1, 2, 3, so the arrived callback fires only on poll 3.
                        if (measurementProcess.flArrived) wasMeasurementArrived++;
                        if (measurementProcess.flProcessing) wasMeasurementProcessing++;
                        wasMeasurementFinished = measurementProcess.flFinished;
                        measurementProcessResult = measurementProcess.ProcessResult;
                    }

                    // Finishing needs both the process flag and finished children; a finished
                    // parent with running children keeps being polled.
                    if (wasMeasurementFinished && measurementProcess.ChildProcesses_AreFinished())
                    {
                        // Any result other than NotProcessed is passed to the children's check,
                        // which may change it through ref.
                        if (measurementProcessResult.Code != TMeasurementProcessResultCode.NotProcessed)
                            measurementProcess.ChildProcesses_CheckForFinishSuccessResult(ref measurementProcessResult);
                        break;
                    }

                    // Checked after the finish test, so when the process and its children are
                    // already finished on the poll where arrival is first seen, this callback is
                    // not raised.
                    if (wasMeasurementArrived == 1 && DoOnMeasurementIsArrived != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        lock (dispatchExpertItem)
                        {
                            expertItem.ExpertID = dispatchExpertItem.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem.ExpertZone;
                            expertItem.ExpertTextDescription = dispatchExpertItem.ExpertTextDescription;
                            expertItem.ExpertPhone = dispatchExpertItem.ExpertPhone;
                            expertItem.ExpertRole = dispatchExpertItem.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem.WorkMode;
                            expertItem.flStandby = dispatchExpertItem.flStandby;
                        }
                        try
                        {
                            // Exceptions from the caller's callback are swallowed, so polling
                            // continues.
                            DoOnMeasurementIsArrived(expertItem);
                        }
                        catch
                        {
                        }
                    }
                    if (wasMeasurementProcessing == 1 && DoOnExpertIsProcessing != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        lock (dispatchExpertItem)
                        {
                            expertItem.ExpertID = dispatchExpertItem.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem.ExpertZone;
                            expertItem.ExpertTextDescription = dispatchExpertItem.ExpertTextDescription;
                            expertItem.ExpertPhone = dispatchExpertItem.ExpertPhone;
                            expertItem.ExpertRole = dispatchExpertItem.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem.WorkMode;
                            expertItem.flStandby = dispatchExpertItem.flStandby;
                        }
                        try
                        {
                            DoOnExpertIsProcessing(expertItem);
                        }
                        catch
                        {
                        }
                    }

                    // Poll interval; cancellation throws a CancelException out of the method, and
                    // the process itself is not cancelled here.
                    System.Threading.Thread.Sleep(100);
                    if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                }

                // Redirect: the lookup finds the process now holding the measurement; if none is
                // found, dispatchExpertItem becomes null and the next pass dispatches afresh.
                if (measurementProcessResult.Code == TMeasurementProcessResultCode.Redirected && measurementProcessResult.Data != null)
                {
                    // нужно проверить, что в результате обработки оказался признак перенаправления, но при этом есть новый процесс
                    MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out dispatchExpertItem, out measurementProcess);
                    continue;
                }
                else return measurementProcessResult;
            }
        }
        /// <summary>
        /// Like ProcessMeasurement, but aimed at one named expert, given as the first entry of a
        /// comma-separated list whose remaining IDs form the process's expert queue. The
        /// measurement is moved to that expert if it is elsewhere, the dispatched callback fires,
        /// and the process is polled until it and its children finish; the result is returned as
        /// is, with no redirect handling.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurementWithSpecifiedExpert(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType,
            string SpecifiedExpertID,
            int DispatchExpertTimeout, TMeasurementProcessPriority Priority,
            TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing,
            ref bool flCancel)
        {
            // получаем ID дополнительных экспертов
            string[] sl = SpecifiedExpertID.Split(',');
            string[] expertQueue = null;
            // Example: "e1,e2,e3" gives SpecifiedExpertID e1 and expertQueue [e2, e3]; a single ID
            // leaves expertQueue null.
            if (sl.Length > 1)
            {
                SpecifiedExpertID = sl[0];
                int len = (sl.Length - 1);
                expertQueue = new string[len];
                for (int i = 0; i < len; i++)
                    expertQueue[i] = sl[i + 1];
            }

            // подготовка: проверяем, не назначен ли ЭГК уже
            TDispatchExpertItem dispatchExpertItem_Current = null, dispatchExpertItem_Specified = null;
            TExpertMeasurementProcess measurementProcess_Current = null, measurementProcess_Specified = null;
            while (true)
            {
                // подготовка: проверяем, не назначен ли ЭГК уже
                MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out dispatchExpertItem_Current, out measurementProcess_Current);
                // подготовка: если ЭГК не назначен, то проводим назначение
                if (dispatchExpertItem_Current == null || dispatchExpertItem_Current.ExpertID != SpecifiedExpertID)
                {
                    // делаем подготовку назначения
                    DateTime dispatchTime;
                    bool flUnlimited;
                    if (DispatchExpertTimeout != -1)
                    {
                        dispatchTime = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                        flUnlimited = false;
                    }
                    else
                    {
                        dispatchTime = DateTime.MaxValue;
                        flUnlimited = true;
                    }
                    // dispatchExpertItem_Specified starts null, so this loop runs at least once;
                    // the 100 ms retry and the timeout follow the other named-expert methods.
                    while (dispatchExpertItem_Specified == null)
                    {
                        // производим назначение ЭГК
                        dispatchExpertItem_Specified = DispatchToSpecifiedExpert(SpecifiedExpertID, expertQueue, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out measurementProcess_Specified);
                        // мягкое снятие с выполнения
                        if (dispatchExpertItem_Specified != null && dispatchExpertItem_Current != null && measurementProcess_Current != null)
                        {
                            bool flCancelled;
                            // Cancels the measurement at the previous expert only once the named
                            // expert holds it.
                            dispatchExpertItem_Current.CancelProcess(MeasurementID, out flCancelled);
                        }
                        System.Threading.Thread.Sleep(100);
                        if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                        if (!flUnlimited && dispatchExpertItem_Specified == null && DateTime.Now.Ticks > dispatchTime.Ticks) break;
                    }
                    // NotProcessed when the named expert never accepted within the timeout.
                    if (dispatchExpertItem_Specified == null)
                        return new TMeasurementProcessResult() { Code = TMeasurementProcessResultCode.NotProcessed };
                    else
                    {
                        if (DoOnExpertIsDispatched != null)
                        {
                            TExpertItem expertItem = new TExpertItem();
                            TMeasurementExpertStatus expertStatus;
                            lock (dispatchExpertItem_Specified)
                            {
                                expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                                expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                                expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                                expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                                expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                                expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                                expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                                expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                                expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                                expertStatus = dispatchExpertItem_Specified.Status;
                            }
                            try
                            {
                                DoOnExpertIsDispatched(expertItem, expertStatus);
                                // сохраняем очередь эксперта
                                dispatchExpertItem_Specified.ProcessQueue_Save();
                                // послать уведомление эксперту
                                if ((dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                    &&
                                    SMSNotifier != null && !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") &&
                                    TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                                    )
                                {
                                    string prefix;
                                    if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                        prefix = "!!! CITO ";
                                    else prefix = "! ";
                                    string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                                    SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else
                {
                    // Already with the named expert: that process is polled, and the dispatched
                    // callback, queue save and SMS still run.
                    dispatchExpertItem_Specified = dispatchExpertItem_Current;
                    measurementProcess_Specified = measurementProcess_Current;
                    TExpertItem expertItem = new TExpertItem();
                    TMeasurementExpertStatus expertStatus;
                    lock (dispatchExpertItem_Specified)
                    {
                        expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                        expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                        expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                        expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                        expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                        expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                        expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                        expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                        expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                        expertStatus = dispatchExpertItem_Specified.Status;
                    }
                    try
                    {
                        DoOnExpertIsDispatched(expertItem, expertStatus);
                        // сохраняем очередь эксперта
                        dispatchExpertItem_Specified.ProcessQueue_Save();
                        // послать уведомление эксперту
                        if ((dispatchExpertItem_Specified.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                            &&
                            SMSNotifier != null && !dispatchExpertItem_Specified.ExpertPhoneNumber().Equals("") &&
                            TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                            )
                        {
                            string prefix;
                            if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
                                prefix = "!!! CITO ";
                            else prefix = "! ";
                            string text = prefix + " EGC #" + MeasurementID.ToString() + " postupila";
                            SMSNotifier.SendNotification(expertItem.ExpertID, dispatchExpertItem_Specified.ExpertPhoneNumber(), text);
                        }
                    }
                    catch
                    {
                    }
                }


                // обработка: обработываем исследование экспертом
                UInt32 wasMeasurementArrived = 0, wasMeasurementProcessing = 0;
                bool wasMeasurementFinished = false;
                TMeasurementProcessResult measurementProcessResult = new TMeasurementProcessResult();
                while (true)
                {
                    // отмечаем состояние эксперта
                    lock (measurementProcess_Specified) // 16.12.2011
                    {
                        // Same first-poll counters as in ProcessMeasurement, read under the
                        // process lock.
                        if (measurementProcess_Specified.flArrived) wasMeasurementArrived++;
                        if (measurementProcess_Specified.flProcessing) wasMeasurementProcessing++;
                        wasMeasurementFinished = measurementProcess_Specified.flFinished;
                        measurementProcessResult = measurementProcess_Specified.ProcessResult;
                    }

                    // Here the callbacks run before the finish test, so a process seen arrived and
                    // finished on the same poll still raises them.
                    if (wasMeasurementArrived == 1 && DoOnMeasurementIsArrived != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        lock (dispatchExpertItem_Specified)
                        {
                            expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                            expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                            expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                            expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                            expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                        }
                        try
                        {
                            DoOnMeasurementIsArrived(expertItem);
                        }
                        catch
                        {
                        }
                    }
                    if (wasMeasurementProcessing == 1 && DoOnExpertIsProcessing != null)
                    {
                        TExpertItem expertItem = new TExpertItem();
                        lock (dispatchExpertItem_Specified)
                        {
                            expertItem.ExpertID = dispatchExpertItem_Specified.ExpertID;
                            expertItem.ExpertName = dispatchExpertItem_Specified.ExpertName;
                            expertItem.ExpertPassword = dispatchExpertItem_Specified.ExpertPassword;
                            expertItem.ExpertZone = dispatchExpertItem_Specified.ExpertZone;
                            expertItem.ExpertTextDescription = dispatchExpertItem_Specified.ExpertTextDescription;
                            expertItem.ExpertPhone = dispatchExpertItem_Specified.ExpertPhone;
                            expertItem.ExpertRole = dispatchExpertItem_Specified.ExpertRole;
                            expertItem.WorkMode = dispatchExpertItem_Specified.WorkMode;
                            expertItem.flStandby = dispatchExpertItem_Specified.flStandby;
                        }
                        try
                        {
                            DoOnExpertIsProcessing(expertItem);
                        }
                        catch
                        {
                        }
                    }

                    // Finished only when the process and all its child processes are; the child
                    // check may change a result other than NotProcessed.
                    if (wasMeasurementFinished && measurementProcess_Specified.ChildProcesses_AreFinished())
                    {
                        if (measurementProcessResult.Code != TMeasurementProcessResultCode.NotProcessed)
                            measurementProcess_Specified.ChildProcesses_CheckForFinishSuccessResult(ref measurementProcessResult);
                        break;
                    }

                    System.Threading.Thread.Sleep(100);
                    if (flCancel) throw new CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                }
                return measurementProcessResult;
            }
        }
        /// <summary>
        /// Cancels a measurement everywhere: removes it from ExpertDispatching if it is parked
        /// there, asks every expert to cancel its process, then reports state 1 for the measurement
        /// with CallerID to the devices server. flCancelled ends true if the parked entry was
        /// removed or any expert's cancel reported it.
        /// </summary>
        public bool CancelMeasurementProcessing(string CallerID, int MeasurementID, out bool flCancelled)
        {
            flCancelled = false;
            bool Result = false;
            
            if (!Result)
            {
                Result = ExpertDispatching.RemoveItem(MeasurementID);
                if (Result) flCancelled = true;
            }

            // Each expert's cancel runs under its lock, and flCancelled is OR-ed, so one success
            // keeps it true.
            foreach (TDispatchExpertItem item in Experts)
                lock (item)
                {
                    bool flCancelled2;
                    if (item.CancelProcess(MeasurementID, out flCancelled2))
                    {
                        flCancelled = flCancelled || flCancelled2;
                        Result = true;
                    }
                }

            // The state report is sent after the loop, whatever the cancel outcome.
            Measurement_State_Set(MeasurementID, 1, CallerID);
            return true;
        }
        /// <summary>
        /// Cancels the measurement at every expert except ExceptExpertID, leaving ExpertDispatching
        /// alone and sending no state report; flCancelled collects the experts' reports as in
        /// CancelMeasurementProcessing.
        /// </summary>
        public bool CancelMeasurementProcessesOfExperts(int MeasurementID, string ExceptExpertID, out bool flCancelled)
        {
            flCancelled = false;
            bool Result = false;
            
            foreach (TDispatchExpertItem item in Experts)
                if (!item.ExpertID.Equals(ExceptExpertID))
                lock (item)
                {
                    bool flCancelled2;
                    if (item.CancelProcess(MeasurementID, out flCancelled2))
                    {
                        flCancelled = flCancelled || flCancelled2;
                        Result = true;
                    }
                }

            return true;
        }
        /// <summary>
        /// Cancels the processes linked to MeasurementProcess: its children if it has any,
        /// otherwise its siblings and its parent. Each linked process still active is marked
        /// cancelled and finished, its expert gets a cancellation SMS when allowed, and each
        /// affected expert's queue is saved once at the end. Returns false when there is no child
        /// list and either no parent or a parent without one; otherwise true.
        /// </summary>
        public bool CancelMeasurementProcessAssotiatedProcesses(TExpertMeasurementProcess MeasurementProcess)
        {
            TExpertMeasurementProcess[] processes = MeasurementProcess.ChildProcesses_GetList();
            if (processes == null)
            {
                TExpertMeasurementProcess parentProcess = MeasurementProcess.GetParentProcess();
                if (parentProcess == null) return false;
                processes = parentProcess.ChildProcesses_GetList();
                if (processes == null) return false;
                // The process's own slot in the parent's list is replaced by the parent. Example:
                // parent P with children [A, B, C], called for B, gives [A, P, C], so B itself is
                // left alone while A, P and C are considered.
                for (int i = 0; i < processes.Length; i++)
                    if (processes[i] == MeasurementProcess)
                    {
                        processes[i] = parentProcess;
                        break;
                    }
            }
            ArrayList changedExperts = new ArrayList();
            for (int i = 0; i < processes.Length; i++)
            {
                TExpertMeasurementProcess process = processes[i];
                TDispatchExpertItem QueueExpert = null;
                TMeasurementProcessPriority processPriority = TMeasurementProcessPriority.Unknown;
                int processMeasurementID = 0;
                // State is changed under the process lock; the expert, priority and ID are copied
                // out, so the SMS and the save run after the lock is released.
                lock (process)
                {
                    if (process.IsActive())
                    {
                        // Tested on MeasurementProcess, the one passed in, not on the linked
                        // process: when it is already cancelled, none of the linked processes is
                        // touched.
                        if (!MeasurementProcess.flCancelled)
                        {
                            process.ProcessResult.Code = TMeasurementProcessResultCode.Cancelled;
                            process.ProcessResult.Data = null;
                            process.flFinished = true;
                            process.flCancelled = true;
                            QueueExpert = process.Expert;
                            processPriority = process.Priority;
                            processMeasurementID = process.MeasurementID;
                        }
                    }
                }
                if (QueueExpert != null)
                {
                    // Each expert is recorded once, so an expert holding two linked processes gets
                    // one queue save, though it may still get two SMS.
                    if (!changedExperts.Contains(QueueExpert))
                        changedExperts.Add(QueueExpert);

                    if (
                        (QueueExpert.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(processPriority))
                        &&
                        SMSNotifier != null && !QueueExpert.ExpertPhoneNumber().Equals("") &&
                        TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                        )
                    {
                        string prefix;
                        if (TMeasurementProcessPriorityClass.IsCITOPriority(processPriority))
                            prefix = "!!! CITO ";
                        else prefix = "! ";
                        // Same message layout as the dispatch notices, ending in otmenena instead
                        // of postupila.
                        string text = prefix + " EGC #" + processMeasurementID.ToString() + " otmenena";
                        SMSNotifier.SendNotification(QueueExpert.ExpertID, QueueExpert.ExpertPhoneNumber(), text);
                    }
                }
            }

            // сохраняем очередь экспертов
            for (int i = 0; i < changedExperts.Count; i++)
                ((TDispatchExpertItem)changedExperts[i]).ProcessQueue_Save();
            return true;
        }

        /// <summary>
        /// Moves one process, by ID, from one expert to another; an unknown source or destination
        /// expert throws. The source process is cloned, a new process is enqueued at the
        /// destination from the clone's fields, and only then is the source cancelled. The
        /// destination may get an SMS, and the new process is returned.
        /// </summary>
        public TExpertMeasurementProcess RedirectProcess(string SrcExpertID, int ProcessID, string DestExpertID)
        {
            TDispatchExpertItem srcItem = Experts_GetItem(SrcExpertID);
            if (srcItem == null) throw new Exception("source expert is not found");
            TDispatchExpertItem destItem = Experts_GetItem(DestExpertID);
            if (destItem == null) throw new Exception("destination expert is not found");
            TExpertMeasurementProcess srcProcess = srcItem.GetProcessByID(ProcessID);
            if (srcProcess != null)
            {
                TExpertMeasurementProcess newMeasurementProcess = srcProcess.Clone();
                // EnqueueProcess builds the destination's process from the clone's policy, sender,
                // object, measurement, type, order, process type and priority.
                TExpertMeasurementProcess destMeasurementProcess = destItem.EnqueueProcess(newMeasurementProcess.DispatchExpertPolicy, newMeasurementProcess.SenderID, newMeasurementProcess.ObjectID, newMeasurementProcess.MeasurementID, newMeasurementProcess.MeasurementType, newMeasurementProcess.Order, newMeasurementProcess.ProcessType, newMeasurementProcess.Priority);
                bool flCancelled;
                srcItem.CancelProcessByID(ProcessID, out flCancelled);
                // посылаем уведомление эксперту
                TExpertItem Expert = destItem.GetInfo();
                // GetInfo supplies the expert ID for the SMS log line, while the phone number and
                // call acceptability are read from the item; the rest of the notice rules match
                // DispatchMeasurement.
                if ((destItem.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(newMeasurementProcess.Priority))
                    &&
                    SMSNotifier != null && !destItem.ExpertPhoneNumber().Equals("") &&
                    TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy)
                    )
                {
                    string prefix;
                    if (TMeasurementProcessPriorityClass.IsCITOPriority(newMeasurementProcess.Priority))
                        prefix = "!!! CITO ";
                    else prefix = "! ";
                    string text = prefix + " EGC #" + newMeasurementProcess.MeasurementID.ToString() + " postupila";
                    SMSNotifier.SendNotification(Expert.ExpertID, destItem.ExpertPhoneNumber(), text);
                }
                return destMeasurementProcess;
            }
            else
            {
                // Source process not found: state 3 is reported for the given ID with the
                // destination expert as caller, and null is returned.
                Measurement_State_Set(ProcessID, 3, DestExpertID);
                return null;
            }
        }

        // ищем статус по очереди экспертов
        public bool GetMeasurementProcessStatusInfo(int MeasurementID, out TMeasurementProcessStatusInfo Info)
        {
            // A parked measurement reports Dispatching before any expert is asked. Otherwise the
            // first expert, in list order and under its lock, whose own lookup succeeds fills
            // Info; the result is false when none does.
            Info = null;
            // на всякий случай сначала проверяем, что исследование в диспетчере заданий - не получили мы еще даже назначения
            if (ExpertDispatching.IsMeasurementExist(MeasurementID))
            {
                Info=new TMeasurementProcessStatusInfo();
                Info.Status=TMeasurementProcessStatus.Dispatching;
                return true;
            }
            else
            {
                // ищем статус - проходим по всем экспертам
                foreach (TDispatchExpertItem items in Experts)
                    lock (items)
                    {
                        if (items.GetMeasurementProcessStatusInfo(MeasurementID, out Info)) return true;
                    }
                return false;
            }
        }
        
        /// <summary>
        /// Reports a state for a measurement to the devices server and waits for the answer. It
        /// builds a document with a declaration and a ROOT element holding Type, MeasurementID,
        /// State and CALLERID, sends its text through ProcessRequest and parses the reply. Example:
        /// ID 42, state 1 and caller e1 give ROOT children holding Measurement.State.Set, 42, 1 and
        /// e1.
        /// </summary>
        public void Measurement_State_Set(int MeasurementID, int State, string ExpertID)
        {
            XmlDocument requestXmlDocument = new XmlDocument();
            requestXmlDocument.PreserveWhitespace = true;
            requestXmlDocument.AppendChild(requestXmlDocument.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
            XmlNode rootXmlNode = requestXmlDocument.CreateElement("", "ROOT", "");
            XmlNode typeXmlNode = requestXmlDocument.CreateElement("Type");
            typeXmlNode.InnerText = "Measurement.State.Set";
            rootXmlNode.AppendChild(typeXmlNode);
            XmlNode measurementIDXmlNode = requestXmlDocument.CreateElement("MeasurementID");
            measurementIDXmlNode.InnerText = Convert.ToString(MeasurementID);
            rootXmlNode.AppendChild(measurementIDXmlNode);
            XmlNode stateXmlNode = requestXmlDocument.CreateElement("State");
            stateXmlNode.InnerText = Convert.ToString(State);
            rootXmlNode.AppendChild(stateXmlNode);
            XmlNode callerIDXmlNode = requestXmlDocument.CreateElement("CALLERID");
            callerIDXmlNode.InnerText = ExpertID;
            rootXmlNode.AppendChild(callerIDXmlNode);
            requestXmlDocument.AppendChild(rootXmlNode);

            XmlDocument responseXmlDocument = new XmlDocument();
            // Synchronous call: the caller, such as CancelMeasurementProcessing, waits here for
            // the reply, and a reply that is not well-formed XML makes LoadXml throw to that
            // caller.
            responseXmlDocument.LoadXml(ExpertsServer.DevicesServer.ESNServer.ProcessRequest(requestXmlDocument.OuterXml));
            rootXmlNode = responseXmlDocument.DocumentElement;
        }
    }
}
