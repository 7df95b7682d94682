/*
 * Runs a pool of local worker processes, one for each numbered instance folder, and forwards typed
 * requests to them over loopback TCP. Each public method of TESNServer builds a small JSON
 * request, with string arguments Base64-encoded from UTF-8, and passes it to DoProcessRequest.
 * DoProcessRequest hands the request to the pool, parses the JSON reply and turns an "Exception"
 * member into a thrown exception. TServerPool builds its TItem array from the instance folders,
 * starts every item when it is constructed, restarts them when its hourly timer fires during local
 * hour 2, and chooses items round-robin for each request. Each TItem owns one process, and its
 * start, stop and request paths are guarded by a named lock derived from the item's name.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Diagnostics;

namespace EvroVio
{
	/// <summary>
	/// Client facade: each operation becomes one JSON request served by whichever pool item is free
	/// first, and the reply is decoded back into return values or out parameters.
	/// </summary>
	public class TESNServer : IESNServer
	{
        /// <summary>
        /// Owns the set of worker instances. The Items array is replaced as a whole rather than
        /// edited in place, so readers copy the reference once and work on that snapshot.
        /// Structural changes (adding, removing or rebuilding an item) are serialized with
        /// lock(this).
        /// </summary>
        public class TServerPool
        {
            /// <summary>
            /// One worker instance: a folder holding the executable, a TCP port derived from its
            /// name, and the process handle once it has been started.
            /// </summary>
            public class TItem
            {
                public const string Process_Name = "MiocService";
                public const string Process_ExeName = "MiocService.exe";

                /// <summary>
                /// Workers are reached only through the IPv4 loopback address.
                /// </summary>
                public const string Server_Address = "127.0.0.1";
                /// <summary>
                /// Each item listens on this base plus its numeric name, so item "3" uses port
                /// 30003.
                /// </summary>
                public const int Server_Port_Base = 30000;

                public string Folder;
                public string Name;
                public int Port;
                private Process Process = null;
                private System.Net.Sockets.Socket Connection;

                /// <summary>
                /// Set only by flActive_Update, so it holds the result of the last probe rather
                /// than the live state.
                /// </summary>
                public bool flActive = false;

                /// <summary>
                /// The name must be an integer string, because Convert.ToInt32 throws on anything
                /// else.
                /// </summary>
                public TItem(string pFolder, string pName)
                {
                    Folder = pFolder;
                    Name = pName;
                    Port = Server_Port_Base + Convert.ToInt32(Name);
                }

                public void Destroy()
                {
                    Stop();
                }

                /// <summary>
                /// Every lock for this item uses this name: Start, Stop and Restart here, plus
                /// removal, rebuild and request dispatch in the pool. That makes those operations
                /// exclusive per item.
                /// </summary>
                public string Lock_Name()
                {
                    return "ESNProcessor#" + Name;
                }


                /// <summary>
                /// Caller must hold the item's named lock. Does nothing if a process handle already
                /// exists, so repeated starts never launch a second copy.
                /// </summary>
                private void DoStart()
                {
                    if (Process == null)
                    {
                        Process = new Process();
                        // Picks the executable without the .exe extension when IsOnLinux is true,
                        // and the .exe name otherwise.
                        Process.StartInfo.FileName = Folder + "/" + (IsOnLinux ? Process_Name : Process_ExeName);
                        Process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        Process.Start();

                        // Polls the port up to 50 times, each connect attempt waiting at most 20
                        // ms, and returns as soon as one succeeds. If the worker never answers,
                        // the method still returns normally and the process stays recorded as
                        // started.
                        for (int i = 0; i < 50; i++)
                            if (IsActive(20)) return;
                    }
                }

                /// <summary>
                /// Locked wrapper around DoStart, for callers that do not already hold the item's
                /// lock.
                /// </summary>
                public void Start()
                {
                    TNamedLock Lock = TNamedLock.Lock(Lock_Name());
                    try
                    {
                        DoStart();
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }

                /// <summary>
                /// Stop and start run under one hold of the lock, so no request can be dispatched
                /// to the item between them.
                /// </summary>
                public void Restart()
                {
                    TNamedLock Lock = TNamedLock.Lock(Lock_Name());
                    try
                    {
                        DoStop();
                        DoStart();
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }

                /// <summary>
                /// Unlocked variant, called directly by the pool's remove and rebuild paths, which
                /// already hold the item's lock. Waiting for exit before clearing the handle
                /// ensures the process is gone before its folder is deleted or recopied.
                /// </summary>
                public void DoStop()
                {
                    if (Process != null)
                    {
                        Process.Kill();
                        Process.WaitForExit();
                        Process = null;
                    }
                }

                public void Stop()
                {
                    TNamedLock Lock = TNamedLock.Lock(Lock_Name());
                    try
                    {
                        DoStop();
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }

                /// <summary>
                /// Reports only whether a process handle is held, not whether the worker answers on
                /// its port.
                /// </summary>
                public bool IsStarted()
                {
                    return Process != null;
                }

                /// <summary>
                /// Opens and immediately closes a connection to the item's port. Any connect that
                /// has not completed within Timeout milliseconds becomes TimeoutException in
                /// Connect, and is reported here as false.
                /// </summary>
                public bool IsActive(int Timeout)
                {
                    try
                    {
                        Connect(Timeout);
                        try
                        {
                            return true;
                        }
                        finally
                        {
                            Disconnect();
                        }
                    }
                    catch (TimeoutException)
                    {
                        return false;
                    }
                }

                public void flActive_Update(int Timeout)
                {
                    flActive = IsActive(Timeout);
                }

                /// <summary>
                /// Sets the shared Connection field, so one TItem supports only one conversation at
                /// a time. The named lock held by every caller provides that.
                /// </summary>
                private void Connect(int Timeout)
                {
                    IPAddress IP = IPAddress.Parse(Server_Address);
                    IPEndPoint remoteEP = new IPEndPoint(IP, Port);

                    Connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IAsyncResult ar = Connection.BeginConnect(remoteEP, null, null);
                    // The wait returns early when the attempt completes, whether it succeeded or
                    // was refused. Only Connected then decides between completing the connect and
                    // throwing TimeoutException.
                    ar.AsyncWaitHandle.WaitOne(Timeout, true);

                    if (Connection.Connected)
                        Connection.EndConnect(ar);
                    else
                    {
                        Connection.Close();
                        throw new TimeoutException();
                    }
                }

                /// <summary>
                /// Close runs even if the farewell write or the shutdown throws, so the socket is
                /// always released.
                /// </summary>
                private void Disconnect()
                {
                    try
                    {
                        // A descriptor of -1 is written on every disconnect, including the short
                        // probes made by IsActive.
                        ItemsDataServer.ItemsDataServerDefines.Connection_WriteDescriptor(Connection, -1);
                        Connection.Shutdown(SocketShutdown.Both);
                    }
                    finally
                    {
                        Connection.Close();
                    }
                }

                /// <summary>
                /// Length-prefixed exchange: write the request's byte count, then its UTF-8 bytes,
                /// then read the reply's byte count and that many bytes. Connecting gets 20 ms,
                /// while reading the reply body may take up to five minutes.
                /// </summary>
                public string ProcessRequest(string Request)
                {
                    int Timeout = 20;

                    Connect(Timeout);
                    try
                    {
                        Encoding StringEncoding = Encoding.UTF8;

                        byte[] WriteDataBD = StringEncoding.GetBytes(Request);

                        ItemsDataServer.ItemsDataServerDefines.Connection_WriteDescriptor(Connection, WriteDataBD.Length);
                        ItemsDataServer.ItemsDataServerDefines.Connection_WriteData(Connection, WriteDataBD);
                        int ReadDataCount = ItemsDataServer.ItemsDataServerDefines.Connection_ReadDescriptor(Connection);
                        // A reply length of zero or less yields an empty string.
                        // TESNServer.DoProcessRequest maps that to a null document.
                        if (ReadDataCount > 0)
                        {
                            byte[] ReadDataBD = new byte[ReadDataCount];
                            int ReadTimeout = 5 * 60 * 1000;
                            ItemsDataServer.ItemsDataServerDefines.Connection_ReadData(Connection, ReadDataBD, ReadTimeout);
                            return StringEncoding.GetString(ReadDataBD, 0, ReadDataBD.Length);
                        }
                        else
                            return "";
                    }
                    finally
                    {
                        Disconnect();
                    }
                }
            }

            /// <summary>
            /// The prototype folder is copied to create and rebuild instances. It is never loaded
            /// as an item itself.
            /// </summary>
            private const string Prototype_Item_Name = "0";
            /// <summary>
            /// Instance names range from 1 to this value, which caps the pool at 99 items.
            /// </summary>
            private const int Item_Index_Maximum = 99;

            private TESNServer ESNServer;
            public static bool IsOnLinux => Environment.OSVersion.Platform is PlatformID.Unix or PlatformID.MacOSX || (int)Environment.OSVersion.Platform == 128;
            /// <summary>
            /// Fires hourly and drives the nightly restart check in Items_Timer_DoOnTime.
            /// </summary>
            private System.Threading.Timer Items_Timer;

            /// <summary>
            /// Copies the tree recursively, overwriting existing files. Each target path is formed
            /// by replacing the Source text in the source path with Destination.
            /// </summary>
            private static void Folder_Copy(string Source, string Destination)
            {
                Directory.CreateDirectory(Destination);
                foreach (string dirPath in Directory.GetDirectories(Source, "*",SearchOption.AllDirectories))
                {
                    // Subfolders are created before files are copied, so every target directory
                    // exists by the time File.Copy runs.
                    Directory.CreateDirectory(dirPath.Replace(Source, Destination));
                }
                foreach (string newPath in Directory.GetFiles(Source, "*.*",SearchOption.AllDirectories))
                    File.Copy(newPath, newPath.Replace(Source, Destination), true);
            }

            private static void Folder_Remove(string Folder)
            {
                Directory.Delete(Folder, true);
            }

            /// <summary>
            /// Volatile so that a new array published by Items_Load is seen by other threads
            /// without taking a lock.
            /// </summary>
            private volatile TItem[] Items = new TItem[0];
            /// <summary>
            /// Round-robin cursor, read and advanced only under lock(this). It is reduced modulo
            /// the current item count before each use.
            /// </summary>
            private int Items_Process_Index = 0;

            /// <summary>
            /// Startup order: kill leftover worker processes, build items from disk, start them
            /// all, then schedule the hourly timer. The timer's first tick comes one hour after
            /// construction.
            /// </summary>
            public TServerPool(TESNServer pESNServer)
            {
                ESNServer = pESNServer;

                // Kills every process with this name on the machine, including workers this object
                // never started. This ensures the instance ports are free before new processes are
                // launched.
                Process[] AllRunningMIOCServices = Process.GetProcessesByName("MiocService");
                foreach (Process Iterator in AllRunningMIOCServices)
                    Iterator.Kill();

                Items_Load();
                Items_Start();

                int UpdateDataPeriod_ms = 60 * 60 * 1000;
                Items_Timer = new System.Threading.Timer(Items_Timer_DoOnTime, null, UpdateDataPeriod_ms, UpdateDataPeriod_ms);

                TLog.Instance.WriteInfo("ESNServer.ServerPool", "Instances have been started, count: " + Convert.ToString(Items.Length));
            }

            public void Destroy()
            {
                Items_Stop();
            }


            /// <summary>
            /// BaseDirectory normally ends with a separator, so GetDirectoryName returns the
            /// application folder itself. The instances live under its ESNServer/INSTANCEs
            /// subfolder.
            /// </summary>
            private string Items_Folder()
            {
                return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/ESNServer/INSTANCEs";
            }

            /// <summary>
            /// Rebuilds the item array from the subfolders on disk. Existing TItem objects are
            /// reused by name, so running processes keep their handles; newly found folders get
            /// fresh, unstarted items.
            /// </summary>
            public void Items_Load()
            {
                string[] FolderNames = Directory.GetDirectories(Items_Folder());
                int FolderCount = FolderNames.Length;

                // Sized one less than the folder count, so the folder named after the prototype is
                // expected to be present. With folders "0", "1" and "2", for example, the array
                // gets two slots.
                TItem[] NewItems = new TItem[FolderCount - 1];
                int Index = 0;
                for (int i = 0; i < FolderCount; i++)
                {
                    string InstanceFolder = FolderNames[i];
                    string InstanceName = new FileInfo(InstanceFolder).Name;
                    if (!InstanceName.Equals(Prototype_Item_Name))
                    {
                        TItem Item = Items_Item_Get(InstanceName);
                        if (Item == null)
                            Item = new TItem(InstanceFolder, InstanceName);
                        NewItems[Index] = Item;
                        Index++;
                    }
                }

                // Publishes the new array in one assignment. Items whose folders have disappeared
                // simply drop out of the pool.
                Items = NewItems;
            }

            /// <summary>
            /// Creates a new instance folder from the prototype, reloads the pool and returns the
            /// new name. The new item is loaded but not started.
            /// </summary>
            public string Items_AddItem()
            {
                string NewItemName;

                // Holding the lock across choosing the name and copying the folder keeps two
                // concurrent adds from picking the same free index.
                lock (this)
                {
                    int NameIndex = -1;
                    // Chooses the lowest unused name. With items 1, 2 and 4 present, the new item
                    // is named "3".
                    for (int i = 1; i <= Item_Index_Maximum; i++)
                        if (Items_Item_Get(Convert.ToString(i)) == null)
                        {
                            NameIndex = i;
                            break;
                        }
                    if (NameIndex == -1)
                        throw new Exception("there is no free item index");
                    NewItemName = Convert.ToString(NameIndex);

                    string SourceFolder = Items_Folder() + "/" + Prototype_Item_Name;
                    string DestinationFolder = Items_Folder() + "/" + NewItemName;
                    Folder_Copy(SourceFolder, DestinationFolder);
                }
                
                // Runs outside the lock. Until it completes, the new folder exists on disk but is
                // not yet in Items.
                Items_Load();

                return NewItemName;
            }

            /// <summary>
            /// Returns the live array. Callers should treat it as read-only, because the pool
            /// replaces it rather than changing it.
            /// </summary>
            public TItem[] Items_Get()
            {
                return Items;
            }

            /// <summary>
            /// Iterates over a local snapshot, so a concurrent Items_Load cannot change the set of
            /// items mid-loop.
            /// </summary>
            public void Items_Start()
            {
                TItem[] Items = this.Items;
                foreach (TItem Item in Items)
                    Item.Start();
            }

            public void Items_Stop()
            {
                TItem[] Items = this.Items;
                foreach (TItem Item in Items)
                    Item.Stop();
            }

            public void Items_Restart()
            {
                TItem[] Items = this.Items;
                foreach (TItem Item in Items)
                    Item.Restart();
            }

            /// <summary>
            /// Rebuilds every instance folder from the prototype and starts each one again. The
            /// array is reloaded once, at the end.
            /// </summary>
            public void Items_UpdateAndStart()
            {
                TItem[] Items = this.Items;
                foreach (TItem Item in Items)
                {
                    // Passing false skips the reload for each item. The returned object is the
                    // same item, now stopped, so calling Start relaunches it from the freshly
                    // copied folder.
                    TItem NewItem = Items_Item_Update(Item.Name, false);
                    if (NewItem != null)
                        NewItem.Start();
                }

                Items_Load();
            }

            /// <summary>
            /// Runs on a timer thread. When a tick lands in local hour 2, the restart is handed to
            /// a new thread so that stopping and starting every item does not block the timer.
            /// </summary>
            private void Items_Timer_DoOnTime(object stateObject)
            {
                int RestartingHour = 2;
                if (DateTime.Now.Hour == RestartingHour)
                {
                    // Errors are caught and logged here because an exception escaping this thread
                    // would otherwise go unhandled.
                    Thread InstancesRestartingThread = new Thread(new ThreadStart(() => {
                        try
                        {
                            Items_Restart();
                        }
                        catch (Exception e)
                        {
                            TLog.Instance.WriteError("ESNServer.Items.Restarting", ("error: " + e.Message), e);
                        }
                    }));

                    InstancesRestartingThread.Start();
                }
            }

            /// <summary>
            /// Linear search of the current snapshot by exact, case-sensitive name. Returns null
            /// when no item matches.
            /// </summary>
            public TItem Items_Item_Get(string ItemName)
            {
                TItem[] Items = this.Items;
                foreach (TItem Item in Items)
                    if (Item.Name.Equals(ItemName))
                        return Item;
                return null;
            }

            /// <summary>
            /// Stops the item and deletes its folder while holding both the pool lock and the
            /// item's named lock. Returns null when the name is unknown. The item stays in Items
            /// until the next Items_Load, which runs here only if flReloadItems is set.
            /// </summary>
            public TItem Items_Item_Remove(string Name, bool flReloadItems)
            {
                TItem Item;
                lock (this)
                {
                    Item = Items_Item_Get(Name);
                    if (Item == null)
                        return Item;

                    // The item lock waits for any request in progress on this item to finish
                    // before the process is killed.
                    TNamedLock Lock = TNamedLock.Lock(Item.Lock_Name());
                    try
                    {
                        Item.DoStop();

                        string FolderForRemove = Items_Folder() + "/" + Item.Name;
                        Folder_Remove(FolderForRemove);
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }

                if (flReloadItems)
                    Items_Load();

                return Item;
            }

            /// <summary>
            /// Resets an instance to the prototype. Under both locks it stops the process, deletes
            /// the folder and copies the prototype into the same path, then returns the same item,
            /// left stopped.
            /// </summary>
            public TItem Items_Item_Update(string Name, bool flReloadItems)
            {
                TItem Item;
                lock (this)
                {
                    Item = Items_Item_Get(Name);
                    if (Item == null)
                        return Item;

                    TNamedLock Lock = TNamedLock.Lock(Item.Lock_Name());
                    try
                    {
                        Item.DoStop();

                        string FolderForRemove = Items_Folder() + "/" + Item.Name;
                        Folder_Remove(FolderForRemove);

                        string SourceFolder = Items_Folder() + "/" + Prototype_Item_Name;
                        // The folder is deleted before copying, so no files left from the old
                        // instance survive the rebuild.
                        Folder_Copy(SourceFolder, FolderForRemove);
                    }
                    finally
                    {
                        Lock.Unlock();
                    }
                }

                if (flReloadItems)
                    Items_Load();

                return Item;
            }

            /// <summary>
            /// Dispatches one request to the first usable item, starting at the round-robin cursor
            /// and cycling through the items. An item is skipped when it is busy (its lock is not
            /// obtained), not started, or cannot be connected within 20 ms. The loop keeps cycling
            /// until an item answers or 300 seconds have passed.
            /// </summary>
            public string Items_NextFreeItem_ProcessRequest(string Request)
            {
                TItem[] Items = this.Items;
                int Count = Items.Length;

                // An empty pool fails at once instead of waiting for the deadline.
                if (Count == 0)
                    throw new Exception("none of ESNProcessor found");

                int ProcessIndex;
                lock (this)
                {
                    // Reducing the cursor before using it keeps it in range after the array has
                    // shrunk. With Count 3 and a cursor of 4, this request starts at item 1 and
                    // the next one at item 2.
                    Items_Process_Index %= Count;
                    ProcessIndex = Items_Process_Index;
                    Items_Process_Index++;
                }

                // The deadline is checked only after an attempt fails, so a request that has
                // already been sent can run past 300 seconds while its reply is being read.
                DateTime Deadline = DateTime.Now.AddSeconds(300);
                for (; ; )
                {
                    TItem Item = this.Items[ProcessIndex];
                    ProcessIndex++;
                    ProcessIndex %= Count;

                    // A null result means the item is held elsewhere, for example serving another
                    // request or being restarted, and the next item is tried.
                    TNamedLock Lock = TNamedLock.TryLock(Item.Lock_Name(), 10);
                    if (Lock != null)
                    {
                        try
                        {
                            if (Item.IsStarted())
                            {
                                try
                                {
                                    // Only connect timeouts move on to the next item. Any other
                                    // error while exchanging data propagates to the caller after
                                    // the lock is released.
                                    string Result = Item.ProcessRequest(Request);
                                    return Result;
                                }
                                catch (TimeoutException)
                                {
                                }
                            }
                        }
                        finally
                        {
                            Lock.Unlock();
                        }
                    }
                    if (DateTime.Now > Deadline)
                        throw new TimeoutException("ESNProcessor searching timeout");
                }
            }
        }

        /// <summary>
        /// Created in the constructor and cleared by Destroy. Requests made after Destroy find no
        /// pool.
        /// </summary>
        public TESNServer.TServerPool ServerPool;

		public TESNServer() : base()
		{
            ServerPool = new TESNServer.TServerPool(this);
        }

        /// <summary>
        /// Stops every worker process. Calling it again does nothing, because the pool reference is
        /// cleared on the first call.
        /// </summary>
        public void Destroy()
        {
            if (ServerPool != null)
            {
                ServerPool.Destroy();
                ServerPool = null;
            }
        }

        /// <summary>
        /// Sends the request to the pool and parses the reply. An empty reply returns null, and a
        /// reply with an "Exception" member is thrown as an Exception whose message is that
        /// member's Base64 "Text" field decoded from UTF-8.
        /// </summary>
        protected JsonDocument DoProcessRequest(string Request)
        {
            string JSONString = ServerPool.Items_NextFreeItem_ProcessRequest(Request);
            if (JSONString.Length == 0)
                return null;
            else
            {
                JsonDocument Result = JsonDocument.Parse(JSONString);
                if (Result.RootElement.TryGetProperty("Exception", out JsonElement Exception))
                {
                    // Code must parse as an integer, but only the text is carried into the thrown
                    // exception.
                    int ExceptionCode = Convert.ToInt32(Exception.GetProperty("Code").ToString());
                    string ExceptionText = Encoding.UTF8.GetString(Convert.FromBase64String(Exception.GetProperty("Text").ToString()));
                    throw new Exception(ExceptionText);
                }
                return Result;
            }
        }

        /// <summary>
        /// All string arguments in these requests are Base64 of their UTF-8 bytes. That keeps
        /// quotes and control characters out of the hand-built JSON, and the worker must decode
        /// them the same way.
        /// </summary>
        public void AddExpertStatistic(string str)
        {
            string Request = "{\"Type\": \"AddExpertStatistic\", " +
                "\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"}";
            DoProcessRequest(Request);
        }

        /// <summary>
        /// Numbers are sent as JSON strings. The reply's "Result" is read with ToString, so it may
        /// be either a JSON number or a numeric string.
        /// </summary>
        public int Check(int Code)
        {
            string Request = "{\"Type\": \"Check\", " +
                "\"Code\": \"" + Convert.ToString(Code) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Convert.ToInt32(Element.ToString());
        }
        /// <summary>
        /// MeasurementTimeID is formatted by Convert.ToString with the current culture, so its
        /// decimal separator depends on the machine's settings.
        /// </summary>
        public void CheckCreateMeasurement(int ObjectID, int MeasurementType, double MeasurementTimeID, int MeasurementFormat, out int MeasurementID)
        {
            string Request = "{\"Type\": \"CheckCreateMeasurement\", " +
                "\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
                "\"MeasurementType\": \"" + Convert.ToString(MeasurementType) + "\", " +
                "\"MeasurementTimeID\": \"" + Convert.ToString(MeasurementTimeID) + "\", " +
                "\"MeasurementFormat\": \"" + Convert.ToString(MeasurementFormat) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            MeasurementID = Convert.ToInt32(Element.ToString());
        }
        /// <summary>
        /// The string result comes back as Base64 in "Result" and is decoded to UTF-8 here. The
        /// methods below that return strings follow the same pattern.
        /// </summary>
        public void ConvertMeasurementUIDToTimeID(string UID, out string TimeID)
        {
            string Request = "{\"Type\": \"ConvertMeasurementUIDToTimeID\", " +
                "\"UID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UID)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            TimeID = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public string CreatePatient(string str)
        {
            string Request = "{\"Type\": \"CreatePatient\", " +
                "\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Fire-and-forget command: the reply is checked only for an "Exception" member and
        /// otherwise ignored.
        /// </summary>
        public void Finalize()
        {
            string Request = "{\"Type\": \"Finalize\"}";
            DoProcessRequest(Request);
        }
        public string GetHolterMeasurementsList(int Count)
        {
            string Request = "{\"Type\": \"GetHolterMeasurementsList\", " +
                "\"Count\": \"" + Convert.ToString(Count) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public string GetHolterMeasurementsListByObjectName(string ObjectName)
        {
            string Request = "{\"Type\": \"GetHolterMeasurementsListByObjectName\", " +
                "\"ObjectName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ObjectName)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Same shape as GetHolterMeasurementsListByObjectName, with a second Base64 field carrying
        /// UserDomains.
        /// </summary>
        public string GetHolterMeasurementsListByObjectName1(string ObjectName, string UserDomains)
        {
            string Request = "{\"Type\": \"GetHolterMeasurementsListByObjectName1\", " +
                "\"ObjectName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ObjectName)) + "\", " +
                "\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public string GetMeasurementDatabaseStatistics(string pRequest)
        {
            string Request = "{\"Type\": \"GetMeasurementDatabaseStatistics\", " +
                "\"Request\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pRequest)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// The diagnosis comes back in "Result" and is returned through the out parameter after
        /// Base64 decoding.
        /// </summary>
        public void GetMeasurementDiagnosys(int MeasurementID, out string Diagnosys)
        {
            string Request = "{\"Type\": \"GetMeasurementDiagnosys\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            Diagnosys = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public void GetMeasurementInfo(int MeasurementID, int Version, out string OutStr)
        {
            string Request = "{\"Type\": \"GetMeasurementInfo\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"Version\": \"" + Convert.ToString(Version) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            OutStr = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Returns the object ID for measurement MID, parsed from "Result" as an integer.
        /// </summary>
        public void GetMeasurementObject(int MID, out int OID)
        {
            string Request = "{\"Type\": \"GetMeasurementObject\", " +
                "\"MID\": \"" + Convert.ToString(MID) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            OID = Convert.ToInt32(Element.ToString());
        }
        public string GetMeasurementsList(string InData, string UserDomains)
        {
            string Request = "{\"Type\": \"GetMeasurementsList\", " +
                "\"InData\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(InData)) + "\", " +
                "\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public string GetObjectMeasurementsList(int ObjectID)
        {
            string Request = "{\"Type\": \"GetObjectMeasurementsList\", " +
                "\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        public string GetObjectMeasurementsList1(int ObjectID, string UserDomains)
        {
            string Request = "{\"Type\": \"GetObjectMeasurementsList1\", " +
                "\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
                "\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// ObjectID and MeasurementType go as plain numeric strings, and only UserDomains is
        /// Base64-encoded.
        /// </summary>
        public string GetObjectMeasurementsList2(Int32 ObjectID, Int32 MeasurementType, string UserDomains)
        {
            string Request = "{\"Type\": \"GetObjectMeasurementsList2\", " +
                "\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
                "\"MeasurementType\": \"" + Convert.ToString(MeasurementType) + "\", " +
                "\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }

        /// <summary>
        /// Params is passed as one opaque Base64 string, and the reply is decoded the same way.
        /// </summary>
        public string GetObjectMeasurementsList3(string Params)
        {
            string Request = "{\"Type\": \"GetObjectMeasurementsList3\", " +
                "\"Params\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Params)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }

        public string GetPatientIDsList(string str)
        {
            string Request = "{\"Type\": \"GetPatientIDsList\", " +
                "\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Unlike most calls, the reply carries three separate Base64 members, "Fam", "Name" and
        /// "PName", rather than one "Result".
        /// </summary>
        public void GetPatientInfo(int MeasurementID, out string Fam, out string Name, out string PName)
        {
            string Request = "{\"Type\": \"GetPatientInfo\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Fam");
            Fam = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
            Element = ResultJson.RootElement;
            Element = Element.GetProperty("Name");
            Name = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
            Element = ResultJson.RootElement;
            Element = Element.GetProperty("PName");
            PName = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Sent like Finalize: a request with no arguments whose only checked outcome is an
        /// "Exception" member.
        /// </summary>
        public void Initialize()
        {
            string Request = "{\"Type\": \"Initialize\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Reads two members from the reply: "flExpertProcessed" as an integer flag and "Result" as
        /// the return code.
        /// </summary>
        public int ProcessMeasurementFolder(string MeasurementFolder, out bool flExpertProcessed)
        {
            string Request = "{\"Type\": \"ProcessMeasurementFolder\", " +
                "\"MeasurementFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementFolder)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("flExpertProcessed");
            // Any nonzero value counts as true, so "2" is read the same as "1".
            flExpertProcessed = (Convert.ToInt32(Element.ToString()) != 0);
            Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Convert.ToInt32(Element.ToString());
        }
        /// <summary>
        /// MeasurementFragment must actually be a byte array, because the cast throws for any other
        /// array type.
        /// </summary>
        public string ProcessMeasurementFragment(int MeasurementID, Array MeasurementFragment)
        {
            string Request = "{\"Type\": \"ProcessMeasurementFragment\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"MeasurementFragment\": \"" + Convert.ToBase64String((Byte[])MeasurementFragment) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// The textual result is returned through ProcessResult (Base64-decoded) and the integer
        /// code through the return value.
        /// </summary>
        public int ProcessMeasurementFragmentFolder(string MeasurementFolder, out string ProcessResult)
        {
            string Request = "{\"Type\": \"ProcessMeasurementFragmentFolder\", " +
                "\"MeasurementFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementFolder)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("ProcessResult");
            ProcessResult = Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
            Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Convert.ToInt32(Element.ToString());
        }
        /// <summary>
        /// The reply's "Result" is Base64-decoded and returned as a raw byte array, not as text.
        /// </summary>
        public Array ProcessMeasurementSpecifically(int MeasurementID, int ProcessType)
        {
            string Request = "{\"Type\": \"ProcessMeasurementSpecifically\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"ProcessType\": \"" + Convert.ToString(ProcessType) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Convert.FromBase64String(Element.ToString());
        }
        /// <summary>
        /// Wraps an arbitrary caller-supplied request inside the envelope as a Base64 string. The
        /// worker's answer is returned decoded but otherwise untouched.
        /// </summary>
        public string ProcessRequest(string pRequest)
        {
            string Request = "{\"Type\": \"ProcessRequest\", " +
                "\"Request\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pRequest)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Expert name and signature are sent as separate Base64 fields alongside the diagnosis
        /// text.
        /// </summary>
        public void SetMeasurementDiagnosys(int MeasurementID, string Diagnosys, string ExpertName, string ExpertSignature)
        {
            string Request = "{\"Type\": \"SetMeasurementDiagnosys\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"Diagnosys\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Diagnosys)) + "\", " +
                "\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
                "\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Sends the same Type as SetMeasurementDiagnosys and differs only by the extra Base64
        /// "ExpertID" field.
        /// </summary>
        public void SetMeasurementDiagnosys1(int MeasurementID, string Diagnosys, string ExpertName, string ExpertSignature, string ExpertID)
        {
            string Request = "{\"Type\": \"SetMeasurementDiagnosys\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"Diagnosys\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Diagnosys)) + "\", " +
                "\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
                "\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\", " +
                "\"ExpertID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertID)) + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// The diagnosis here is binary: Diagnosys must be a byte array and is Base64-encoded
        /// directly, without UTF-8 conversion.
        /// </summary>
        public void SetMeasurementHolterDiagnosys(int MeasurementID, Array Diagnosys, string ExpertName, string ExpertSignature)
        {
            string Request = "{\"Type\": \"SetMeasurementHolterDiagnosys\", " +
                "\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
                "\"Diagnosys\": \"" + Convert.ToBase64String((Byte[])Diagnosys) + "\", " +
                "\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
                "\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\"}";
            DoProcessRequest(Request);
        }
        public void UpdateObjectMeasurementFolder(string PatientFolder, string TimeID)
        {
            string Request = "{\"Type\": \"UpdateObjectMeasurementFolder\", " +
                "\"PatientFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(PatientFolder)) + "\", " +
                "\"TimeID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(TimeID)) + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Booleans travel as the strings "0" and "1".
        /// </summary>
        public void UpdatePatientFolder(string PatientFolder, bool UpdateFiles, bool UpdateSubFolders)
        {
            string Request = "{\"Type\": \"UpdatePatientFolder\", " +
                "\"PatientFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(PatientFolder)) + "\", " +
                "\"UpdateFiles\": \"" + (UpdateFiles == false ? "0" : "1") + "\", " +
                "\"UpdateSubFolders\": \"" + (UpdateSubFolders == false ? "0" : "1") + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Returns nothing. Failures surface only as an "Exception" member in the reply, which
        /// DoProcessRequest throws.
        /// </summary>
        public void UploadNewCGMs(string MeasurementsFolder)
        {
            string Request = "{\"Type\": \"UploadNewCGMs\", " +
                "\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Same request as UploadNewCGMs under its own Type, but it also returns the decoded
        /// "Result" text.
        /// </summary>
        public string UploadNewCGMs1(string MeasurementsFolder)
        {
            string Request = "{\"Type\": \"UploadNewCGMs1\", " +
                "\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
        /// <summary>
        /// Command-only counterpart of UploadPacientsCGMs1. Any reply beyond an exception is
        /// ignored.
        /// </summary>
        public void UploadPacientsCGMs(string MeasurementsFolder)
        {
            string Request = "{\"Type\": \"UploadPacientsCGMs\", " +
                "\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"}";
            DoProcessRequest(Request);
        }
        /// <summary>
        /// Returns the worker's Base64 "Result" decoded as UTF-8 text.
        /// </summary>
        public string UploadPacientsCGMs1(string MeasurementsFolder)
        {
            string Request = "{\"Type\": \"UploadPacientsCGMs1\", " +
                "\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"}";
            JsonDocument ResultJson = DoProcessRequest(Request);

            JsonElement Element = ResultJson.RootElement;
            Element = Element.GetProperty("Result");
            return Encoding.UTF8.GetString(Convert.FromBase64String(Element.ToString()));
        }
	}
}
