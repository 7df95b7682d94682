/*
 * Keeps one expert's profile, domain access rules and saved queue of measurement processes on the
 * dispatching side. TDispatchExpertItem loads its queue from an XML file under the dispatcher's
 * experts folder when it is constructed. It numbers each newly enqueued process from a running
 * counter and rewrites the file after every enqueue, removal or cancellation. ID lookups,
 * existence checks and cancellations lock each process while its flags are read or changed, and a
 * cancellation may send an SMS notice through the dispatcher's notifier. TExpertDispatchingItem is
 * a plain record of a device, object, measurement, order, process type, priority and dispatch
 * policy.
 */
using MeasurementExperts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Xml;
using Utils;
using EvroVio;
using TMeasurementExpertStatus = ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus;

namespace ExpertsServer
{
    /// <summary>
    /// The constructor sets only the dispatcher link, the log and the loaded queue. The profile
    /// fields are public and are read under the instance lock by the accessors below. ProcessQueue
    /// serves as a lock only while the queue is being saved.
    /// </summary>
    public class TDispatchExpertItem
    {
        //////////////////////
        // Константы:
        public const string ProcessQueueFileName = "ProcessQueue.xml";

        //////////////////////
        // Поля:

        // Ссылка на родительский диспетчер (создавший данный объект):
        internal TExpertsDispatcher ExpertsDispatcher;

        public string ExpertID;
        public string ExpertName;
        public string ExpertPassword;
        public string ExpertZone;
        public string ExpertTextDescription;
        /// <summary>
        /// Parsed by ExpertPhoneNumber and ExpertPhoneCallAcceptability below; the part after the
        /// first comma is read as an integer and cast to TExpertPhoneCallAcceptability.
        /// </summary>
        public string ExpertPhone; // "номер" или "номер,допустимость звонков"
        public TMeasurementExpertRole ExpertRole;
        public int ExpertState; // меньше нуля - эксперт неактивен
        public double OnlineStatusTimestamp;
        public double OfflineStatusTimestamp;
        public double StandbyStatusTimestamp;
        public TExpertLog Log;
        /// <summary>
        /// Null until ExpertDomains_Create runs; while it is null, every access check below returns
        /// false.
        /// </summary>
        public TDomains ExpertDomains = null;
        public TExpertWorkMode WorkMode = TExpertWorkMode.Home;
        public TExpertSession Session = null;
        public TMeasurementExpertStatus Status = TMeasurementExpertStatus.Offline;
        public bool flStandby = false; // false - только основная очередь, true - в т.ч. очереди резерва
        /// <summary>
        /// Queue of this expert's measurement processes; the loader fills it through List(), and
        /// ProcessQueue_Save locks it while writing the file.
        /// </summary>
        public CopyOnWriteArrayList<TExpertMeasurementProcess> ProcessQueue = new CopyOnWriteArrayList<TExpertMeasurementProcess>();
        /// <summary>
        /// Highest process ID issued or loaded so far; EnqueueProcess increments it before
        /// assigning, so on an empty queue the first ID is 1.
        /// </summary>
        private int LastProcessID = 0;
        public ArrayList TextMessageQueue = new ArrayList(5);
        public ArrayList VoiceMessageQueue = new ArrayList(5);
        /// <summary>
        /// Declared volatile so that reads from other threads see the latest written count.
        /// </summary>
        public volatile int ProcessedCount = 0;

        //////////////////////
        // Конструкторы:
        public TDispatchExpertItem(TExpertsDispatcher pExpertsDispatcher)
        {
            // The dispatcher must be stored before ProcessQueue_Load runs, because the queue file
            // path is built from its ExpertsFolder; the load also reads ExpertID, and any load
            // error surfaces from this constructor as an IOException.
            ExpertsDispatcher = pExpertsDispatcher;
            Log = new TExpertLog(this);
            ProcessQueue_Load();
        }

        //////////////////////
        // Финализация:
        public void Finalize()
        {
            // Takes the instance lock and then finalizes the log if one exists; the queue and its
            // processes are left as they are.
            lock (this)
            {
                if (Log != null)
                {
                    Log.Finalize();
                }
            }
        }

        //////////////////////
        // Управление доменами:
        public void ExpertDomains_Create()
        {
            // Builds the domain set from the current ExpertZone, so a later change of zone is not
            // reflected until this is called again; until the first call, every access check
            // returns false.
            ExpertDomains = new TDomains(ExpertZone);
        }

        /// <summary>
        /// Reads the domain set under the instance lock; a null set means no access, otherwise the
        /// answer comes from TDomains.CheckAccess with flCheckExactly passed through.
        /// </summary>
        public bool ExpertDomains_CheckAccess(string pDomains, bool flCheckExactly)
        {
            lock (this)
            {
                if (ExpertDomains == null) return false;
                return ExpertDomains.CheckAccess(pDomains, flCheckExactly);
            }
        }

        /// <summary>
        /// Same as the string overload, but takes an already built TDomains.
        /// </summary>
        public bool ExpertDomains_CheckAccess(TDomains pDomains, bool flCheckExactly)
        {
            lock (this)
            {
                if (ExpertDomains == null) return false;
                return ExpertDomains.CheckAccess(pDomains, flCheckExactly);
            }
        }

        /// <summary>
        /// Shorthand for the non-exact check (flCheckExactly = false).
        /// </summary>
        public bool ExpertDomains_CheckAccess(TDomains pDomains)
        {
            return ExpertDomains_CheckAccess(pDomains, false);
        }

        /// <summary>
        /// The mutual check always uses the non-exact mode; a missing domain set again yields
        /// false.
        /// </summary>
        public bool ExpertDomains_CheckMutualAccess(TDomains pDomains)
        {
            lock (this)
            {
                if (ExpertDomains == null) return false;
                return ExpertDomains.CheckMutualAccess(pDomains, false);
            }
        }

        //////////////////////
        // Предоставляет роль эксперта:
        public TMeasurementExpertRole GetExpertRole()
        {
            // Read under the instance lock, like the other profile accessors.
            lock (this)
            {
                return ExpertRole;
            }
        }

        //////////////////////
        // Предоставляет информацию об эксперте:
        public TExpertItem GetInfo()
        {
            // Copies the profile into a new TExpertItem under a single lock, so the caller gets a
            // snapshot taken at one moment; state, status, timestamps, session and the queue are
            // not part of it.
            TExpertItem tmp_Info = new TExpertItem();
            lock (this)
            {
                tmp_Info.ExpertID = ExpertID;
                tmp_Info.ExpertName = ExpertName;
                tmp_Info.ExpertPassword = ExpertPassword;
                tmp_Info.ExpertZone = ExpertZone;
                tmp_Info.ExpertPhone = ExpertPhone;
                tmp_Info.ExpertTextDescription = ExpertTextDescription;
                tmp_Info.ExpertRole = ExpertRole;
                tmp_Info.WorkMode = WorkMode;
                tmp_Info.flStandby = flStandby;
            }
            return tmp_Info;
        }

        //////////////////////////////////
        // Предоставление данных базы данных не поддерживается:
        public byte[] GetDatabaseInfo()
        {
            // Always returns null, so callers must handle a missing result.
            return null;
        }

        //////////////////////
        // Предоставляет пароль для генерации ключей шифрования:
        public string EncryptionPassword()
        {
            // The password is copied under the lock and returned after the lock is released, so
            // key generation runs in the caller without holding it.
            string tmp_Password;
            lock (this)
            {
                tmp_Password = ExpertPassword;
            }
            return tmp_Password;
        }

        //////////////////////
        // Управление очередью измерений:

        // Загружает пользовательскую очередь измерений из файла:
        public void ProcessQueue_Load()
        {
            // The file lives at ExpertsFolder/ExpertID/ProcessQueue.xml. The queue and counter are
            // reset before the existence check, so a missing or zero-length file leaves an empty
            // queue with LastProcessID 0.
            string tmp_QueueFileName = ExpertsDispatcher.ExpertsFolder + "/" + ExpertID + "/" + ProcessQueueFileName;
            try
            {
                ProcessQueue.List().Clear();
                LastProcessID = 0;
                if (!Utils.File.Exists(tmp_QueueFileName)) return;
                FileInfo fi = new FileInfo(tmp_QueueFileName);
                if (fi.Length == 0) return;
                XmlDocument tmp_Document = new XmlDocument();
                tmp_Document.Load(tmp_QueueFileName);
                // Each child of the Items element is read by position, so the I0, I1 names written
                // by ProcessQueue_Save are not checked. ID, TimeStamp, SenderID, ObjectID,
                // MeasurementID, MeasurementType, ProcessType and Priority are required: if one is
                // missing, SelectSingleNode returns null, and the resulting exception is wrapped
                // by the catch below.
                XmlNode tmp_ItemsNode = tmp_Document.DocumentElement.SelectSingleNode("Items");
                for (int i = 0; i < tmp_ItemsNode.ChildNodes.Count; i++)
                {
                    XmlNode tmp_MeasurementNode = tmp_ItemsNode.ChildNodes[i];
                    TExpertMeasurementProcess tmp_Measurement = new TExpertMeasurementProcess();
                    tmp_Measurement.ID = Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("ID").InnerText);
                    tmp_Measurement.TimeStamp = DateTime.FromOADate(Convert.ToDouble(tmp_MeasurementNode.SelectSingleNode("TimeStamp").InnerText));
                    // Files without this element load with the policy None.
                    XmlNode tmp_SubNode = tmp_MeasurementNode.SelectSingleNode("DispatchExpertPolicy");
                    if (tmp_SubNode != null)
                        tmp_Measurement.DispatchExpertPolicy = (TDispatchExpertPolicy)Convert.ToInt32(tmp_SubNode.InnerText);
                    else
                        tmp_Measurement.DispatchExpertPolicy = TDispatchExpertPolicy.None;
                    // Expert IDs are read in child order; an absent element restores a null expert
                    // queue, matching the saver, which omits the element for a null queue.
                    tmp_SubNode = tmp_MeasurementNode.SelectSingleNode("ExpertQueue");
                    if (tmp_SubNode != null)
                    {
                        int n = tmp_SubNode.ChildNodes.Count;
                        string[] ExpertQueue = new string[n];
                        for (int j = 0; j < n; j++)
                        {
                            XmlNode tmp_ExpertNode = tmp_SubNode.ChildNodes[j];
                            ExpertQueue[j] = tmp_ExpertNode.InnerText;
                        }
                        tmp_Measurement.SetExpertQueue(ExpertQueue);
                    }
                    else
                        tmp_Measurement.SetExpertQueue(null);
                    tmp_Measurement.SenderID = tmp_MeasurementNode.SelectSingleNode("SenderID").InnerText;
                    tmp_Measurement.ObjectID = Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("ObjectID").InnerText);
                    tmp_Measurement.MeasurementID = Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("MeasurementID").InnerText);
                    tmp_Measurement.MeasurementType = (TMeasurementType)Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("MeasurementType").InnerText);
                    // Only OrderID is saved, so the restored order is a fresh TBillingOrder
                    // carrying just that ID.
                    if (tmp_MeasurementNode.SelectSingleNode("Order") != null)
                    {
                        tmp_Measurement.Order = new TBillingOrder();
                        tmp_Measurement.Order.OrderID = Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("Order").InnerText);
                    }
                    tmp_Measurement.ProcessType = (TMeasurementProcessType)Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("ProcessType").InnerText);
                    tmp_Measurement.Priority = (TMeasurementProcessPriority)Convert.ToInt32(tmp_MeasurementNode.SelectSingleNode("Priority").InnerText);
                    // A reloaded process always starts as not started, whatever state it had when
                    // it was saved.
                    tmp_Measurement.flStarted = false;
                    // The stored value is still converted before being replaced, so a non-integer
                    // flArrived aborts the whole load even though every loaded process ends up not
                    // arrived.
                    tmp_SubNode = tmp_MeasurementNode.SelectSingleNode("flArrived");
                    if (tmp_SubNode != null)
                    {
                        int n = Convert.ToInt32(tmp_SubNode.InnerText);
                        tmp_Measurement.flArrived = (n != 0);
                        tmp_Measurement.flArrived = false; // заглушка, при перезапуске ставим в состояние "не начато"
                    }
                    else
                        tmp_Measurement.flArrived = false;
                    // flProcessing survives a restart only for measurement types where
                    // Expert_KeepProcessing is true. Processing_Timestamp is read whenever the
                    // stored flag is 1, before that check, so the element must exist in that case
                    // even if the flag is cleared afterwards.
                    tmp_SubNode = tmp_MeasurementNode.SelectSingleNode("flProcessing");
                    if (tmp_SubNode != null)
                    {
                        int n = Convert.ToInt32(tmp_SubNode.InnerText);
                        tmp_Measurement.flProcessing = (n != 0);
                        if (tmp_Measurement.flProcessing) // эта инфо загружается только в случае flProcessing == true
                            tmp_Measurement.Processing_Timestamp = DateTime.FromOADate(Convert.ToDouble(tmp_MeasurementNode.SelectSingleNode("Processing_Timestamp").InnerText));
                        if (!TMeasurementTypeHelper.Expert_KeepProcessing(tmp_Measurement.MeasurementType))
                            tmp_Measurement.flProcessing = false;
                    }
                    else
                        tmp_Measurement.flProcessing = false;
                    // A missing flCancelled element means not cancelled.
                    tmp_SubNode = tmp_MeasurementNode.SelectSingleNode("flCancelled");
                    if (tmp_SubNode != null)
                    {
                        int n = Convert.ToInt32(tmp_SubNode.InnerText);
                        tmp_Measurement.flCancelled = (n != 0);
                    }
                    else
                        tmp_Measurement.flCancelled = false;
                    // The back reference to this expert is set for every loaded item, and
                    // LastProcessID tracks the largest ID seen; for IDs 3, 7 and 5 it ends at 7,
                    // and the next EnqueueProcess assigns 8.
                    ProcessQueue.List().Add(tmp_Measurement);
                    tmp_Measurement.Expert = this;
                    if (tmp_Measurement.ID > LastProcessID)
                        LastProcessID = tmp_Measurement.ID;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a malformed file or a missing required element, becomes
                // an IOException that names the expert; the queue keeps whatever items were added
                // before the error.
                throw new System.IO.IOException("Ошибка загрузки очереди эксперта: " + ExpertID + ", " + e.Message);
            }
        }

        // Сохраняет очередь измерений в файле:
        public void ProcessQueue_Save()
        {
            // Locking ProcessQueue keeps two saves from writing the same temporary file at once.
            lock (ProcessQueue)
            {
            string tmp_QueueFileName = ExpertsDispatcher.ExpertsFolder + "/" + ExpertID + "/" + ProcessQueueFileName;
            // The XML is written to a .tmp file first. If writing throws, the finally block closes
            // the writer and the exception skips the delete and move, so the previous queue file
            // stays in place.
            string tmp_TmpFileName = tmp_QueueFileName + ".tmp";
            XmlTextWriter tmp_Writer = new XmlTextWriter(tmp_TmpFileName, System.Text.Encoding.UTF8);
            try
            {
                tmp_Writer.WriteStartDocument();
                tmp_Writer.WriteStartElement("ROOT");
                tmp_Writer.WriteStartElement("Items");
                // j counts only the elements actually written, so the names stay contiguous (I0,
                // I1, ...) even when items are skipped.
                int j = 0;
                foreach (TExpertMeasurementProcess tmp_Measurement in ProcessQueue)
                {
                    TExpertMeasurementProcess tmp_Parent = tmp_Measurement.GetParentProcess();
                    // An item is written only if it is active and either has no parent or has a
                    // parent that is not active; inactive items and children of an active parent
                    // are left out of the file.
                    if ((tmp_Measurement.IsActive()) && ((tmp_Parent == null) || (!tmp_Parent.IsActive())))
                    { // пропускает элементы очереди, установленные на выполнение в ручном режиме и их потомков
                        tmp_Writer.WriteStartElement("I" + j.ToString());
                        tmp_Writer.WriteStartElement("ID");
                        tmp_Writer.WriteString(tmp_Measurement.ID.ToString());
                        tmp_Writer.WriteEndElement(); // end ID
                        tmp_Writer.WriteStartElement("TimeStamp");
                        tmp_Writer.WriteString(tmp_Measurement.TimeStamp.ToOADate().ToString());
                        tmp_Writer.WriteEndElement(); // end TimeStamp
                        tmp_Writer.WriteStartElement("DispatchExpertPolicy");
                        tmp_Writer.WriteString(((int)tmp_Measurement.DispatchExpertPolicy).ToString());
                        tmp_Writer.WriteEndElement(); // end DispatchExpertPolicy
                        string[] tmp_ExpertQueue = tmp_Measurement.GetExpertQueue();
                        // The ExpertQueue element and its E0, E1 children are written only for a
                        // non-null queue; an empty array still produces an empty element, which
                        // loads back as an empty array.
                        if (tmp_ExpertQueue != null)
                        {
                            tmp_Writer.WriteStartElement("ExpertQueue");
                            for (int k = tmp_ExpertQueue.Length, i = 0; i < k; i++)
                            {
                                tmp_Writer.WriteStartElement("E" + Convert.ToString(i));
                                tmp_Writer.WriteString(tmp_ExpertQueue[i]);
                                tmp_Writer.WriteEndElement(); // end E#
                            }
                            tmp_Writer.WriteEndElement(); // end ExpertQueue
                        }
                        tmp_Writer.WriteStartElement("SenderID");
                        tmp_Writer.WriteString(tmp_Measurement.SenderID);
                        tmp_Writer.WriteEndElement(); // end SenderID
                        tmp_Writer.WriteStartElement("ObjectID");
                        tmp_Writer.WriteString(tmp_Measurement.ObjectID.ToString());
                        tmp_Writer.WriteEndElement(); // end ObjectID
                        tmp_Writer.WriteStartElement("MeasurementID");
                        tmp_Writer.WriteString(tmp_Measurement.MeasurementID.ToString());
                        tmp_Writer.WriteEndElement(); // end MeasurementID
                        tmp_Writer.WriteStartElement("MeasurementType");
                        tmp_Writer.WriteString(((int)tmp_Measurement.MeasurementType).ToString());
                        tmp_Writer.WriteEndElement(); // end MeasurementType
                        // Order is optional in both directions, and only its OrderID is stored.
                        if (tmp_Measurement.Order != null)
                        {
                            tmp_Writer.WriteStartElement("Order");
                            tmp_Writer.WriteString(tmp_Measurement.Order.OrderID.ToString());
                            tmp_Writer.WriteEndElement(); // end Order
                        }
                        tmp_Writer.WriteStartElement("ProcessType");
                        tmp_Writer.WriteString(((int)tmp_Measurement.ProcessType).ToString());
                        tmp_Writer.WriteEndElement(); // end ProcessType
                        tmp_Writer.WriteStartElement("Priority");
                        tmp_Writer.WriteString(((int)tmp_Measurement.Priority).ToString());
                        tmp_Writer.WriteEndElement(); // end Priority
                        // Booleans are stored as 0 or 1, the form that the loader compares against
                        // zero.
                        int n;
                        n = 0;
                        if (tmp_Measurement.flArrived) n = 1;
                        tmp_Writer.WriteStartElement("flArrived");
                        tmp_Writer.WriteString(n.ToString());
                        tmp_Writer.WriteEndElement(); // end flArrived
                        n = 0;
                        if (tmp_Measurement.flProcessing) n = 1;
                        tmp_Writer.WriteStartElement("flProcessing");
                        tmp_Writer.WriteString(n.ToString());
                        tmp_Writer.WriteEndElement(); // end flProcessing
                        // Processing_Timestamp is written only while flProcessing is set, matching
                        // the loader, which reads it only when the stored flag is 1.
                        if (tmp_Measurement.flProcessing)
                        {
                            tmp_Writer.WriteStartElement("Processing_Timestamp");
                            tmp_Writer.WriteString(tmp_Measurement.Processing_Timestamp.ToOADate().ToString());
                            tmp_Writer.WriteEndElement(); // end Processing_Timestamp
                        }
                        n = 0;
                        if (tmp_Measurement.flCancelled) n = 1;
                        tmp_Writer.WriteStartElement("flCancelled");
                        tmp_Writer.WriteString(n.ToString());
                        tmp_Writer.WriteEndElement(); // end flCancelled
                        tmp_Writer.WriteEndElement(); // end I#
                        j++;
                    }
                }
                tmp_Writer.WriteEndElement(); // end Items
                tmp_Writer.WriteEndElement(); // end ROOT
                tmp_Writer.WriteEndDocument();
            }
            finally
            {
                tmp_Writer.Close();
            }
            // Delete followed by Move replaces the old file with the finished temporary one;
            // File.Move does not overwrite an existing target, which is why the old file is
            // deleted first.
            System.IO.File.Delete(tmp_QueueFileName);
            System.IO.File.Move(tmp_TmpFileName, tmp_QueueFileName);
            }
        }

        // Подсчитывает, сколько заметок и записей об измерениях содержится в очереди измерений:
        public int ProcessQueue_Count()
        {
            // Counts every entry, including finished, cancelled or otherwise inactive ones.
            int tmp_Count;
            tmp_Count = ProcessQueue.Count;
            return tmp_Count;
        }

        // Подсчитывает, сколько записей об измерениях формата "Вне очереди" содержится в очереди измерений:
        public int ProcessQueue_CITOCount()
        {
            // Counts by priority alone, so finished or cancelled CITO entries are still counted.
            int tmp_Count = 0;
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                if (TMeasurementProcessPriorityClass.IsCITOPriority(item.Priority)) tmp_Count++;
            }
            return tmp_Count;
        }

        // Подсчитывает, сколько записей об измерениях, не стартовавших ещё, содержится в очереди измерений:
        public int ProcessQueue_NotStartedCount()
        {
            // Every item loaded from the file counts here, because the loader resets flStarted to
            // false.
            int tmp_Count = 0;
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                if (!item.flStarted) tmp_Count++;
            }
            return tmp_Count;
        }

        // Добавляет измерение в очередь:
        public void EnqueueProcess(TExpertMeasurementProcess Item)
        {
            // The ID comes from the incremented counter; with LastProcessID 7 the item gets 8. The
            // back reference is set after adding, and the whole file is rewritten on every call.
            LastProcessID++;
            Item.ID = LastProcessID;
            ProcessQueue.Add(Item);
            Item.Expert = this;
            ProcessQueue_Save();
        }

        /// <summary>
        /// Builds a not-yet-started process stamped with local DateTime.Now and passes it to the
        /// item overload, which assigns the ID, links it to this expert and saves the queue; the
        /// returned object is the queued instance itself.
        /// </summary>
        public TExpertMeasurementProcess EnqueueProcess(TDispatchExpertPolicy DispatchExpertPolicy, string[] ExpertQueue, string SenderID, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority)
        {
            TExpertMeasurementProcess tmp_Measurement = new TExpertMeasurementProcess();
            tmp_Measurement.TimeStamp = DateTime.Now;
            tmp_Measurement.DispatchExpertPolicy = DispatchExpertPolicy;
            tmp_Measurement.SetExpertQueue(ExpertQueue);
            tmp_Measurement.SenderID = SenderID;
            tmp_Measurement.ObjectID = ObjectID;
            tmp_Measurement.MeasurementID = MeasurementID;
            tmp_Measurement.MeasurementType = MeasurementType;
            tmp_Measurement.Order = Order;
            tmp_Measurement.ProcessType = ProcessType;
            tmp_Measurement.Priority = Priority;
            tmp_Measurement.flStarted = false;
            EnqueueProcess(tmp_Measurement);
            return tmp_Measurement;
        }

        /// <summary>
        /// Enqueues with no per-process expert queue; SetExpertQueue receives null, and the saved
        /// entry then has no ExpertQueue element.
        /// </summary>
        public TExpertMeasurementProcess EnqueueProcess(TDispatchExpertPolicy DispatchExpertPolicy, string SenderID, int ObjectID, int MeasurementID, TMeasurementType MeasurementType, TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority)
        {
            return EnqueueProcess(DispatchExpertPolicy, null, SenderID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
        }

        // Удаляет измерение из очереди:
        public void RemoveProcess(TExpertMeasurementProcess Item)
        {
            // Clears the back reference, removes the item, rewrites the file and finalizes the
            // item last. An item that is not in the queue is still unlinked and finalized, and the
            // file is rewritten anyway.
            Item.Expert = null;
            ProcessQueue.Remove(Item);
            ProcessQueue_Save();
            Item.Finalize();
        }

        // Предоставляет измерение, объявленное в очереди по его идентификатору или null, если измерение не объявлено:
        public TExpertMeasurementProcess GetProcessByID(int ID)
        {
            // Предоставление результата:
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                // Each item is locked while its state and ID are checked; only active items match,
                // and the first match is returned.
                lock (item)
                {
                    if ((item.IsActive()) && (item.ID == ID)) return item;
                }
            }
            return null;
        }

        // Отменяет выполнение измерения по его идентификатору:
        public bool CancelProcessByID(int ID, out bool flCancelled)
        {
            // Cancels the first active process with this queue ID: the result code becomes
            // CancelledBySender, the data is cleared and the item is marked finished and
            // cancelled. flCancelled and the return value are both true exactly when a match was
            // found.
            flCancelled = false;
            bool tmp_Result = false;
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                TDispatchExpertItem tmp_Expert = null;
                TMeasurementProcessPriority tmp_Priority = TMeasurementProcessPriority.Unknown;
                int tmp_MeasurementID = 0;
                lock (item)
                {
                    if ((item.IsActive()) && (item.ID == ID))
                    {
                        item.ProcessResult.Code = TMeasurementProcessResultCode.CancelledBySender;
                        item.ProcessResult.Data = null;
                        item.flFinished = true;
                        item.flCancelled = true;
                        flCancelled = true;
                        tmp_Expert = item.Expert;
                        tmp_Priority = item.Priority;
                        tmp_MeasurementID = item.MeasurementID;
                        tmp_Result = true;
                    }
                }
                // The SMS goes out after the item lock is released, using values copied inside it,
                // and only if the item had an Expert. Both ifs must pass: either the expert's
                // acceptability is not CITOOnly or the item has CITO priority; and the notifier
                // exists, the phone number is non-empty and the configured dispatcher policy
                // enables notifications.
                if (tmp_Expert != null)
                {
                    if (
                        (tmp_Expert.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly) ||
                        (TMeasurementProcessPriorityClass.IsCITOPriority(tmp_Priority))
                       )
                    if ((ExpertsDispatcher.SMSNotifier != null) && (!tmp_Expert.ExpertPhoneNumber().Equals("")) && (TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsDispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy)))
                    {
                        string tmp_NotifyMessage;
                        // For MeasurementID 42, a CITO item produces "!!! CITO  EGC #42 otmenena"
                        // and any other priority produces "!  EGC #42 otmenena"; the prefix's
                        // trailing space plus the leading space give two spaces.
                        if (TMeasurementProcessPriorityClass.IsCITOPriority(tmp_Priority))
                            tmp_NotifyMessage = "!!! CITO ";
                        else
                            tmp_NotifyMessage = "! ";
                        tmp_NotifyMessage = tmp_NotifyMessage + " EGC #" + tmp_MeasurementID.ToString() + " otmenena";
                        ExpertsDispatcher.SMSNotifier.SendNotification(tmp_Expert.ExpertID, tmp_Expert.ExpertPhoneNumber(), tmp_NotifyMessage);
                    }
                }
                // Stops after the first match; the queue is saved afterwards even when nothing was
                // found.
                if (tmp_Result) break;
            }
            ProcessQueue_Save();
            return tmp_Result;
        }

        // Отменяет выполнение измерения по идентификатору измерения:
        public bool CancelProcess(int MeasurementID, out bool flCancelled)
        {
            // Same steps as CancelProcessByID, but matches on MeasurementID instead of the queue's
            // own process ID, stopping at the first active match.
            flCancelled = false;
            bool tmp_Result = false;
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                TDispatchExpertItem tmp_Expert = null;
                TMeasurementProcessPriority tmp_Priority = TMeasurementProcessPriority.Unknown;
                int tmp_MeasurementID = 0;
                lock (item)
                {
                    if ((item.IsActive()) && (item.MeasurementID == MeasurementID))
                    {
                        item.ProcessResult.Code = TMeasurementProcessResultCode.CancelledBySender;
                        item.ProcessResult.Data = null;
                        item.flFinished = true;
                        item.flCancelled = true;
                        flCancelled = true;
                        tmp_Expert = item.Expert;
                        tmp_Priority = item.Priority;
                        tmp_MeasurementID = item.MeasurementID;
                        tmp_Result = true;
                    }
                }
                // Notification rules and message format are the same as in CancelProcessByID.
                if (tmp_Expert != null)
                {
                    if (
                        (tmp_Expert.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly) ||
                        (TMeasurementProcessPriorityClass.IsCITOPriority(tmp_Priority))
                       )
                    if ((ExpertsDispatcher.SMSNotifier != null) && (!tmp_Expert.ExpertPhoneNumber().Equals("")) && (TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsDispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy)))
                    {
                        string tmp_NotifyMessage;
                        if (TMeasurementProcessPriorityClass.IsCITOPriority(tmp_Priority))
                            tmp_NotifyMessage = "!!! CITO ";
                        else
                            tmp_NotifyMessage = "! ";
                        tmp_NotifyMessage = tmp_NotifyMessage + " EGC #" + tmp_MeasurementID.ToString() + " otmenena";
                        ExpertsDispatcher.SMSNotifier.SendNotification(tmp_Expert.ExpertID, tmp_Expert.ExpertPhoneNumber(), tmp_NotifyMessage);
                    }
                }
                if (tmp_Result) break;
            }
            ProcessQueue_Save();
            return tmp_Result;
        }

        // Предоставляет текущее состояние измерения по его идентификатору:
        public bool GetMeasurementProcessStatusInfo(int MeasurementID, out TMeasurementProcessStatusInfo Info)
        {
            // Unlike the lookups above, items are checked without taking their locks, and the only
            // filter is !flCancelled rather than IsActive, so finished entries are still found.
            Info = null;
            bool tmp_Success = false;
            foreach (TExpertMeasurementProcess item in ProcessQueue)
            {
                if ((!item.flCancelled) && (item.MeasurementID == MeasurementID))
                {
                    Info = new TMeasurementProcessStatusInfo();
                    // Not started: Processing with Processing_Timestamp if flProcessing is set,
                    // else Dispatched, and flFinished is not consulted. Started and finished:
                    // Completed. Started and unfinished: Processing with the timestamp, else
                    // ArrivedToExpert or SentToExpert depending on flArrived. Timestamp is set
                    // only for Processing.
                    if (!item.flStarted)
                    {
                        if (!item.flProcessing)
                            Info.Status = TMeasurementProcessStatus.Dispatched;
                        else
                        {
                            Info.Status = TMeasurementProcessStatus.Processing;
                            Info.Timestamp = item.Processing_Timestamp;
                        }
                    }
                    else
                        if (!item.flFinished)
                        if (!item.flProcessing)
                            if (!item.flArrived)
                                Info.Status = TMeasurementProcessStatus.SentToExpert;
                            else
                                Info.Status = TMeasurementProcessStatus.ArrivedToExpert;
                        else
                        {
                            Info.Status = TMeasurementProcessStatus.Processing;
                            Info.Timestamp = item.Processing_Timestamp;
                        }
                    else
                        Info.Status = TMeasurementProcessStatus.Completed;
                    // The expert fields come from this object rather than from the process's
                    // Expert reference; the first uncancelled match wins.
                    Info.ExpertID = ExpertID;
                    Info.ExpertName = ExpertName;
                    Info.ExpertZone = ExpertZone;
                    tmp_Success = true;
                    break;
                }
            }
            return tmp_Success;
        }

        // Проверяет, есть ли такой текущий процесс измерения, как требуется, и, если есть, возвращает true и сам процесс, иначе возвращает false.
        public bool ProcessIsExist(int MeasurementID, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority)
        {
            // Convenience overload that discards the found process.
            TExpertMeasurementProcess MeasurementProcess;
            return ProcessIsExist(MeasurementID, ProcessType, Priority, out MeasurementProcess);
        }

        /// <summary>
        /// Matches only an active item with the same MeasurementID, ProcessType and Priority,
        /// checked under that item's lock; the first match is returned through MeasurementProcess,
        /// otherwise it stays null.
        /// </summary>
        public bool ProcessIsExist(int MeasurementID, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, out TExpertMeasurementProcess MeasurementProcess)
        {
            MeasurementProcess = null;
            foreach (TExpertMeasurementProcess Item in ProcessQueue)
            {
                lock (Item)
                {
                    if ((Item.IsActive()) && (Item.MeasurementID == MeasurementID) && (Item.ProcessType == ProcessType) && (Item.Priority == Priority))
                    {
                        MeasurementProcess = Item;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Возвращает контактный номер телефона эксперта (или "", если он не задан).</summary>
        public string ExpertPhoneNumber()
        {
            // Захват экземпляра:
            lock (this)
            {
                // Returns the part before the first comma, so "123,2" gives "123" and "123" gives
                // "123".
                if (ExpertPhone.Equals("")) return "";
                string[] tmp_Values = ExpertPhone.Split(',');
                return tmp_Values[0];
            }
        }

        /// <summary>
        /// An empty phone string, or one without a comma, yields CITOOnly. Otherwise the second
        /// comma-separated part is converted to an integer and cast, so "123,2" gives the enum
        /// value 2; a non-numeric second part makes Convert.ToInt32 throw.
        /// </summary>
        public TExpertPhoneCallAcceptability ExpertPhoneCallAcceptability()
        {
            // Захват экземпляра:
            lock (this)
            {
                if (ExpertPhone.Equals("")) return TExpertPhoneCallAcceptability.CITOOnly;
                string[] tmp_Values = ExpertPhone.Split(',');
                if (tmp_Values.Length < 2) return TExpertPhoneCallAcceptability.CITOOnly;
                return (TExpertPhoneCallAcceptability)Convert.ToInt32(tmp_Values[1]);
            }
        }
    }

    /// <summary>
    /// Plain record of one measurement's dispatch data: timestamp, policy, option, source device,
    /// object, measurement, order, process type and priority. The full constructor fills every
    /// field except MeasurementDeviceName and MeasurementDeviceZone, which stay null unless they
    /// are set directly.
    /// </summary>
    public class TExpertDispatchingItem
    {
        public DateTime TimeStamp;
        public TDispatchExpertPolicy DispatchExpertPolicy;
        /// <summary>
        /// Stays None when the parameterless constructor is used.
        /// </summary>
        public TDispatchExpertOption DispatchOption = TDispatchExpertOption.None;
        public DevicesServer.TDeviceItem MeasurementDevice;
        public string MeasurementDeviceName = null;
        public string MeasurementDeviceZone = null;
        public int ObjectID;
        public TMeasurementType MeasurementType;
        public int MeasurementID;
        public TMeasurementProcessType ProcessType;
        public TMeasurementProcessPriority Priority;
        public TBillingOrder Order;

        /// <summary>
        /// Leaves every field at its default: DispatchOption None, references null and numbers
        /// zero.
        /// </summary>
        public TExpertDispatchingItem()
        {
        }

        public TExpertDispatchingItem(DateTime pTimeStamp, TDispatchExpertPolicy pDispatchExpertPolicy, TDispatchExpertOption pDispatchOption, DevicesServer.TDeviceItem pMeasurementDevice, int pObjectID, int pMeasurementID, TMeasurementType pMeasurementType, TBillingOrder pOrder, TMeasurementProcessType pProcessType, TMeasurementProcessPriority pPriority)
        {
            TimeStamp = pTimeStamp;
            DispatchExpertPolicy = pDispatchExpertPolicy;
            DispatchOption = pDispatchOption;
            // Only the device reference is stored; the name and zone fields are not derived from
            // it here.
            MeasurementDevice = pMeasurementDevice;
            ObjectID = pObjectID;
            MeasurementID = pMeasurementID;
            MeasurementType = pMeasurementType;
            Order = pOrder;
            ProcessType = pProcessType;
            Priority = pPriority;
        }
    }
}
