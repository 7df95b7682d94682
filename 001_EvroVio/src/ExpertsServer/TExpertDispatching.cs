/*
 * Keeps a queue of measurements waiting for an expert, persists it as XML in the experts folder,
 * and drains it from a background thread. Initialize first reloads the saved queue and then starts
 * the worker. The worker wakes every 10 seconds, or earlier when Processing_Iteration_Start sets
 * the signal. On each wake it offers every queued item to the dispatcher and removes the ones that
 * get an expert. AddItem and RemoveItem change the shared list under a lock on Items, and every
 * change that alters the queue is written back through Items_Save.
 */
using System;
using System.Collections;
using System.Text;
using EvroVio;
using System.Threading;
using System.IO;
using System.Xml;
using DevicesServer;

namespace ExpertsServer
{
    public class TExpertDispatching
    {
        /// <summary>
        /// The file is joined to Dispatcher.ExpertsFolder with a '/' separator, and Items_Save
        /// writes a sibling with an added ".tmp" suffix before swapping it in.
        /// </summary>
        public static string DispatchingQueueFileName = "DispatchingQueue.xml";

        private TExpertsDispatcher Dispatcher;
        private Thread ProcessThread = null;
        /// <summary>
        /// Pending TExpertDispatchingItem objects in arrival order. The access methods and the
        /// worker lock on this list. AddItem keeps at most one entry per MeasurementID.
        /// </summary>
        private ArrayList Items = new ArrayList();
        /// <summary>
        /// Auto-reset, so one Set releases the worker's current or next wait once. Several Sets
        /// made before the worker waits collapse into a single early pass.
        /// </summary>
        private AutoResetEvent Processing_Signal = new AutoResetEvent(false);
        public TExpertDispatching(TExpertsDispatcher pDispatcher)
        {
            Dispatcher = pDispatcher;
        }
        public void Destroy()
        {
            Finalize();
        }

        /// <summary>
        /// The queue is loaded before the thread starts, so the first pass already sees the
        /// persisted items. A second call would load the file again, append its items a second time
        /// and start another worker.
        /// </summary>
        public void Initialize()
        {
            Items_Load();
            // start experts dispatching
            {
                ThreadStart ts = new ThreadStart(Processing);
                ProcessThread = new Thread(ts);
                ProcessThread.IsBackground = true;
                ProcessThread.Start();
            }
        }

        /// <summary>
        /// The worker is aborted and any exception from Abort is ignored. The field is then
        /// cleared, so repeated calls, including through Destroy, do nothing more.
        /// </summary>
        public void Finalize()
        {
            if (ProcessThread != null)
            {
                try
                {
                    ProcessThread.Abort();
                }
                catch (System.Exception) { };
                ProcessThread = null;

            }
        }

        // -------------------
        public void Items_Load()
        {
            string fn = Dispatcher.ExpertsFolder + "/" + DispatchingQueueFileName;
            lock (this)
            {
                // A missing or zero-length file leaves the queue unchanged and is not treated as
                // an error.
                if (!Utils.File.Exists(fn)) return;
                if (new FileInfo(fn).Length == 0) return;
                XmlDocument doc = new XmlDocument();
                doc.Load(fn);
                // The file is expected to have the ROOT/Items layout that Items_Save writes. Every
                // child element is read by position, whatever its name (I0, I1, ...).
                XmlNode n = doc.DocumentElement.SelectSingleNode("Items");
                for (int i = 0; i < n.ChildNodes.Count; i++)
                {
                    XmlNode n_i = n.ChildNodes[i];
                    TExpertDispatchingItem Item = new TExpertDispatchingItem();
                    XmlNode nTim = n_i.SelectSingleNode("TimeStamp");
                    // TimeStamp is stored as an OLE Automation date number in invariant culture.
                    // If the element is missing, FromOADate(0) is used.
                    if (nTim != null)
                        Item.TimeStamp = DateTime.FromOADate(Convert.ToDouble(nTim.InnerText, System.Globalization.CultureInfo.InvariantCulture));
                    else
                        Item.TimeStamp = DateTime.FromOADate(0);
                    Item.DispatchExpertPolicy = (TDispatchExpertPolicy)Convert.ToInt32(n_i.SelectSingleNode("DispatchExpertPolicy").InnerText);
                    // DispatchOption is not stored in the file, so every reloaded item takes the
                    // option currently set in configuration.
                    Item.DispatchOption = (TDispatchExpertOption)Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options;
                    string SenderID = n_i.SelectSingleNode("SenderID").InnerText;
                    TDeviceItem Device = Dispatcher.ExpertsServer.DevicesServer.Devices.Devices_GetItem(SenderID);
                    Item.MeasurementDevice = Device;
                    Item.ObjectID = Convert.ToInt32(n_i.SelectSingleNode("ObjectID").InnerText);
                    Item.MeasurementID = Convert.ToInt32(n_i.SelectSingleNode("MeasurementID").InnerText);
                    Item.MeasurementType = (TMeasurementType)Convert.ToInt32(n_i.SelectSingleNode("MeasurementType").InnerText);
                    // nTim is reused for the optional Order element. Only OrderID is restored, and
                    // the rest of the TBillingOrder keeps its defaults.
                    nTim = n_i.SelectSingleNode("Order");
                    if (nTim != null)
                    {
                        Item.Order = new TBillingOrder();
                        Item.Order.OrderID = Convert.ToInt32(nTim.InnerText);
                    }
                    Item.ProcessType = (TMeasurementProcessType)Convert.ToInt32(n_i.SelectSingleNode("ProcessType").InnerText);
                    Item.Priority = (TMeasurementProcessPriority)Convert.ToInt32(n_i.SelectSingleNode("Priority").InnerText);
                    // An item whose SenderID no longer resolves to a device is dropped. It also
                    // disappears from the file at the next save.
                    if (Item.MeasurementDevice != null) Items.Add(Item);
                }
            }
        }
        /// <summary>
        /// The whole queue is written to the .tmp file, and the real file is replaced only after
        /// the writer is closed. If writing fails, the previous file is left in place.
        /// </summary>
        public void Items_Save()
        {
            string fn = Dispatcher.ExpertsFolder + "/" + DispatchingQueueFileName;
            string fn_tmp = fn + ".tmp";
            lock (Items)
            {
                XmlTextWriter xml = new XmlTextWriter(fn_tmp, ASCIIEncoding.UTF8);
                try
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("ROOT");

                    xml.WriteStartElement("Items");
                    for (int i = 0; i < Items.Count; i++)
                    {
                        TExpertDispatchingItem Item = (TExpertDispatchingItem)Items[i];
                        // Element names come from the list position only. Items_Load ignores them
                        // and relies on the order of the children.
                        xml.WriteStartElement("I" + i.ToString());
                        // timestamp
                        xml.WriteStartElement("TimeStamp");
                        xml.WriteString(Item.TimeStamp.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture));
                        xml.WriteEndElement();
                        // dispatchpolicy
                        xml.WriteStartElement("DispatchExpertPolicy");
                        xml.WriteString(((int)Item.DispatchExpertPolicy).ToString());
                        xml.WriteEndElement();
                        // sender
                        xml.WriteStartElement("SenderID");
                        // Precondition: every queued item has a MeasurementDevice. Items_Load
                        // filters loaded items for this, and items added through AddItem are
                        // written as given.
                        xml.WriteString(Item.MeasurementDevice.DeviceID);
                        xml.WriteEndElement();
                        // object id
                        xml.WriteStartElement("ObjectID");
                        xml.WriteString(Item.ObjectID.ToString());
                        xml.WriteEndElement();
                        // measurement
                        xml.WriteStartElement("MeasurementID");
                        xml.WriteString(Item.MeasurementID.ToString());
                        xml.WriteEndElement();
                        // measuerment type
                        xml.WriteStartElement("MeasurementType");
                        xml.WriteString(((int)Item.MeasurementType).ToString());
                        xml.WriteEndElement();
                        // Order
                        if (Item.Order != null)
                        {
                            xml.WriteStartElement("Order");
                            xml.WriteString(Item.Order.OrderID.ToString());
                            xml.WriteEndElement();
                        }
                        // proce type
                        xml.WriteStartElement("ProcessType");
                        xml.WriteString(((int)Item.ProcessType).ToString());
                        xml.WriteEndElement();
                        // proce priority
                        xml.WriteStartElement("Priority");
                        xml.WriteString(((int)Item.Priority).ToString());
                        xml.WriteEndElement();

                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                }
                finally
                {
                    xml.Close();
                }
                // The old file is deleted first because File.Move throws when the destination
                // exists. File.Delete does not throw when the file is missing, so the first save
                // also works.
                File.Delete(fn);
                File.Move(fn_tmp, fn);
            }
        }

        // ---------- Access
        public ArrayList Items_Get()
        {
            lock (Items)
            {
                // Returns a snapshot copy, so callers can iterate it without holding the lock
                // while the worker changes the list.
                return new ArrayList(Items);
            }
        }

        /// <summary>
        /// Replaces any queued entry for the same MeasurementID with the new item, which goes to
        /// the end of the queue. The index advances only when nothing was removed, because Remove
        /// shifts the next entry into slot i. Saving happens after the lock is released, since
        /// Items_Save takes the same lock itself.
        /// </summary>
        public void AddItem(TExpertDispatchingItem Item)
        {
            lock (Items)
            {
                int i = 0;
                // if there are the same measurements - 
                //    remove it
                while (i < Items.Count)
                {
                    TExpertDispatchingItem Item_i = (TExpertDispatchingItem)Items[i];
                    if (Item_i.MeasurementID == Item.MeasurementID)
                        Items.Remove(Item_i);
                    else
                        i++;
                }
                // add 
                Items.Add(Item);
            }
            Items_Save();
        }

        /// <summary>
        /// Removes every entry with the given MeasurementID and returns true if at least one was
        /// found. The file is rewritten only in that case.
        /// </summary>
        public bool RemoveItem(int pMeasurementID)
        {
            bool res = false;
            lock (Items)
            {
                // find and remove
                int i = 0;
                while (i < Items.Count)
                {
                    TExpertDispatchingItem Item_i = (TExpertDispatchingItem)Items[i];
                    if (Item_i.MeasurementID == pMeasurementID)
                    {
                        Items.Remove(Item_i);
                        res = true;
                    }
                    else
                        i++;
                }
            }
            if (res) Items_Save();
            return res;
        }
        public bool IsMeasurementExist(int pMeasurementID)
        {
            lock (Items)
            {
                // find
                for (int i = 0; i < Items.Count; i++)
                {
                    TExpertDispatchingItem Item_i = (TExpertDispatchingItem)Items[i];
                    if (Item_i.MeasurementID == pMeasurementID)
                        return true;
                }
            }
            return false;
        }
        // ---------- processing
        private void Processing()
        {
            // Idle wait between passes, in milliseconds.
            int dt = 10000;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            while (true)
            {
                try
                {
                    bool flModify = false;
                    int i = 0;
                    // The lock is held only to read the entry at i, so dispatching runs unlocked
                    // and AddItem or RemoveItem can proceed meanwhile. After a successful dispatch
                    // i stays put, because removing the item shifts the next one into that slot; a
                    // failed item is skipped by incrementing i.
                    while (true)
                    {
                        TExpertDispatchingItem Item = null;
                        lock (Items)
                        {
                            if (i < Items.Count)
                                Item = (TExpertDispatchingItem)Items[i];
                        }
                        if (Item == null) break;
                        // process using this item
                        TDispatchExpertItem ExpertItem = null;
                        TExpertMeasurementProcess NewProcess = null;
                        // The dispatcher is first asked whether the measurement is already being
                        // processed. If so, the expert it returns counts as success and no second
                        // dispatch is made.
                        Dispatcher.MeasurementIsBeingProcessed(Item.MeasurementID, Item.Order, Item.ProcessType, Item.Priority,
                            out ExpertItem, out NewProcess);
                        if (ExpertItem == null)
                            ExpertItem = Dispatcher.DispatchExpert(Item.DispatchExpertPolicy,
                                                                   Item.DispatchOption,
                                                                   Item.MeasurementDevice,
                                                                   Item.ObjectID,
                                                                   Item.MeasurementID,
                                                                   Item.MeasurementType,
                                                                   Item.Order,
                                                                   Item.ProcessType,
                                                                   Item.Priority,
                                                                   out NewProcess);
                        if (ExpertItem != null)
                        {
                            // The start of the measurement order is recorded only while the
                            // database is connected. The item leaves the queue either way.
                            if (Dispatcher.ExpertsServer.DatabaseAdapter.IsConnected())
                            {
                                Dispatcher.ExpertsServer.DatabaseAdapter.StartMeasurementOrder(Item.Order,
                                                                                                Item.MeasurementDevice.DeviceID,
                                                                                                Item.MeasurementType,
                                                                                                Item.MeasurementID,
                                                                                                ExpertItem.ExpertID);
                            }
                            lock (Items)
                            {
                                Items.Remove(Item);
                            }
                            flModify = true;
                        }
                        else
                            i++;
                    }
                    // The file is saved at most once per pass, and only if some item was
                    // dispatched.
                    if (flModify) Items_Save();
                }
                catch (System.Exception e)
                {
                    TLog.Instance.WriteError("ExpertDispatching", "error: " + e.Message, e);
                }
                // Returns after 10 seconds, or earlier when Processing_Iteration_Start sets the
                // signal.
                Processing_Signal.WaitOne(dt);
            }
        }

        // начать следующий проход очереди сразу (например, эксперт вошёл)
        public void Processing_Iteration_Start()
        {
            Processing_Signal.Set();
        }
    }
}
