using System;
using System.IO;
using System.Threading;
using System.Collections;

namespace unitChanels
{
    #region Каналы 
    
	/// <summary>
	/// На вход поступает отсчёт измерений.
	/// </summary>
	public class TChanels : ArrayList
	{
        public TChanels FLastChanels;
        public TOnAddSelectionsEvent FLastOnAddSelections;
        public TChanels LastChanels
        {
            get { return FLastChanels; }
            set { setLastChanels(value); }
        }

        public TOnAddSelectionsEvent OnAddSelections;
        public TOnBeforeAddSelectionsEvent OnBeforeAddSelections;
        public int CyclicBuffersCount;
        public TChanels(TChanels pChanels)
		{
            CyclicBuffersCount = 0;
            setLastChanels(pChanels);
        }
        ~TChanels()
        {

            if (FLastChanels != null)
            {
                FLastChanels.OnAddSelections = FLastOnAddSelections;

            }
            Clear();
        }
        new public void Clear()
        {
            int i;
            lock (this)
            {
                for (i = 0; i <= Count - 1; i++)
                {
                    this[i] = null;
                }
                base.Clear();
            }
        }
        
        public void Init()
        {
            int i;
            lock (this)
            {
                for (i = 0; i <= Count - 1; i++)
                {
                    ((TChanel)this[i]).CyclicBuffer.BufferHeadOffset = 0;
                    ((TChanel)this[i]).CyclicBuffer.Count = 0;
                }
            }
        }

        public int EnabledCount()
        {
            lock (this)
            {
                int result = 0;
                for (int i = 0; i <= Count - 1; i++)
                {
                    if (((TChanel)this[i]).Enabled) result++;
                }
                return result;
            }
        }

        private void setLastChanels(TChanels Chanels)
        {
            int i;
            if (Chanels != null)
            {
                if (FLastChanels != null)
                {
                    FLastChanels.OnAddSelections = FLastOnAddSelections;
                }

                FLastOnAddSelections = Chanels.OnAddSelections;
                Chanels.OnAddSelections = DoOnAddSelections;

                SetChanels(Chanels.Count);
                for (i = 0; i <= Count - 1; i++)
                {
                    ((TChanel)this[i]).Name = ((TChanel)Chanels[i]).Name;
                    ((TChanel)this[i]).Range = ((TChanel)Chanels[i]).Range;
                    ((TChanel)this[i]).ZeroLevel = ((TChanel)Chanels[i]).ZeroLevel;
                    ((TChanel)this[i]).Enabled = ((TChanel)Chanels[i]).Enabled;
                }

                FLastChanels = Chanels;
            }
            else
            {
                if (FLastChanels != null)
                {
                    FLastChanels.OnAddSelections = FLastOnAddSelections;
                }
                FLastOnAddSelections = null;
                FLastChanels = null;
            }
        }
        
        public void SetChanels(int ChanelsCount)
        {
            int i;
            TChanel Chanel;
            lock (this)
            {
                Clear();
                for (i = 0; i <= ChanelsCount - 1; i++)
                {
                    Chanel = new TChanel();
                    Chanel.Name = i.ToString();
                    this.Add(Chanel);
                }
                ResizeCyclicBuffers(CyclicBuffersCount);
            }
        }
        
        public void ResizeCyclicBuffers(int NewSize)
        {
            int i;
            lock (this)
            {
                for (i = 0; i <= Count - 1; i++)
                {
                    ((TChanel)this[i]).CyclicBuffer.SetSize(NewSize);
                }
                CyclicBuffersCount = NewSize;
            }
            Init();
        }

        public virtual void DoOnAddSelections(int[] Selections)
        {
            int i;
            if (FLastOnAddSelections != null)
            {
                FLastOnAddSelections(Selections);
            }

            if (OnBeforeAddSelections != null)
            {
                OnBeforeAddSelections();
            }

            lock (this)
            {
                for (i = 0; i <= Count - 1; i++)
                {
                    ((TChanel)this[i]).CyclicBuffer.Insert(Selections[i]);
                }
            }

            if (OnAddSelections != null)
            {
                OnAddSelections(Selections);
            }
        }

        public TChanels ROOTChanels()
        {
            TChanels result;
            result = FLastChanels;
            if (result != null)
            {
                while (result.FLastChanels != null)
                {
                    result = result.FLastChanels;
                }
            }
            return result;
        }

        public virtual void CopyChanelsFrom(TChanels Chanels)
        {
            int i;
            if (Count != Chanels.Count)
            {
                SetChanels(Chanels.Count);
            }
            for (i = 0; i <= Count - 1; i++)
            {
                ((TChanel)this[i]).Name = ((TChanel)Chanels[i]).Name;
                ((TChanel)this[i]).Range = ((TChanel)Chanels[i]).Range;
                ((TChanel)this[i]).ZeroLevel = ((TChanel)Chanels[i]).ZeroLevel;
                ((TChanel)this[i]).Enabled = ((TChanel)Chanels[i]).Enabled;
            }
        }

        public void Process(TChanels Chanels, ref TChanels ROOT)
        {
            if (Chanels.LastChanels != null)
            {
                Process(Chanels.LastChanels, ref ROOT);
                Chanels.CopyChanelsFrom(ROOT);
                ROOT = Chanels;
            }
            else
            {
                ROOT = Chanels;
            }
        }

        public void CopyChanelsFromROOT()
        {
            TChanels ROOT = null;
            lock (this)
            {
                Process(this, ref ROOT);
            }
        }

        public void LoadFromStream(Stream Stream)
        {

        }
    }

    public class TSelectionsSaver : TChanels
    {
        public int CurrentCount;
        public int SavingCount;
        public string FileName;
        public Queue WorkQueue;
        public Mutex WorkQueueLock;
        public Thread WorkerThread;
        public bool flWorking;
        public bool flTerminate;
        public TSelectionsSaver(TChanels pChanels) : base(pChanels)
        {
            FileName = "";
            CopyChanelsFromROOT();
            WorkQueue = new Queue();
            WorkQueueLock = new Mutex();
            SetSavingCount(100);
        }
        ~TSelectionsSaver()
        {
            StopSaving();
        }
        public void StartSaving(string pFileName)
        {
            StopSaving();
            Init();
            CurrentCount = 0;
            FileName = pFileName;
            WorkQueue.Clear();
            ThreadStart A = new ThreadStart(this.WorkerProc);
            WorkerThread = new Thread(A);
            WorkerThread.IsBackground = true;
            flTerminate = false;
            flWorking = true;
            WorkerThread.Start();

        }
        public void StopSaving()
        {
            if (CurrentCount > 0)
            {
                SaveSelectionsPortion();
            }
            flTerminate = true;
            while (flWorking)
            {
                System.Threading.Thread.Sleep(15);
            }
        }
        public void SetSavingCount(int pSavingCount)
        {
            SavingCount = pSavingCount;
            ResizeCyclicBuffers(SavingCount);
            CurrentCount = 0;
        }

        private void WorkerProc()
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                
                int[] buffer;
                Stream FileStream = new FileStream(FileName, FileMode.Create);
                try
                {
                    BinaryWriter BW = new BinaryWriter(FileStream);
                    BW.Write((short)Count);
                    for (int i = 0; i <= Count - 1; i++)
                    {
                        TChanel Chanel = (TChanel)this[i];
                        BW.Write(Chanel.Name);
                        BW.Write(Chanel.Range);
                        BW.Write(Chanel.ZeroLevel);
                        BW.Write(Chanel.Enabled);
                    }

                    while (true)
                    {
                        WorkQueueLock.WaitOne();
                        try
                        {
                            if (WorkQueue.Count > 0)
                            {
                                buffer = new int[WorkQueue.Count];
                                for (int i = 0; i < buffer.Length; i++)
                                {
                                    buffer[i] = (int)WorkQueue.Dequeue();
                                }
                            }
                            else
                            {
                                if (flTerminate) break;
                                buffer = null;
                            }
                        }
                        finally
                        {
                            WorkQueueLock.ReleaseMutex();
                        }

                        if (buffer != null)
                        {
                            for (int i = 0; i < buffer.Length; i++)
                            {
                                BW.Write((short)buffer[i]);
                            }
                            BW.Flush();
                        }
                        System.Threading.Thread.Sleep(15);
                    }
                }
                finally
                {
                    flWorking = false;
                    FileStream.Close();
                }

            }
            catch (Exception E) { EvroVio.TLog.Instance.WriteError("SelectionsSaver", "saving to " + FileName + " is stopped, " + E.Message, E); flWorking = false; }
        }
        private void SaveSelectionsPortion()
        {
            if (!flWorking) return;
            WorkQueueLock.WaitOne();
            try
            {
                for (int i = 0; i < CurrentCount; i++)
                {
                    for (int j = 0; j < Count; j++)
                    {
                        WorkQueue.Enqueue(((TChanel)this[j]).CyclicBuffer.Buffer[i]);
                    }
                }
            }
            finally
            {
                WorkQueueLock.ReleaseMutex();
            }
            lock (this)
            {
                CurrentCount = 0;
            }
        }
        public override void DoOnAddSelections(int[] Selections)
        {
            int i;
            if (FLastOnAddSelections != null)
            {
                FLastOnAddSelections(Selections);
            }

            if (OnBeforeAddSelections != null)
            {
                OnBeforeAddSelections();
            }

            lock (this)
            {
                for (i = 0; i <= Count - 1; i++)
                {
                    ((TChanel)this[i]).CyclicBuffer.Insert(Selections[i]);
                }
                CurrentCount++;
                if (CurrentCount >= SavingCount)
                {
                    SaveSelectionsPortion();
                }
            }

            if (OnAddSelections != null)
            {
                OnAddSelections(Selections);
            }
        }
    }

    public class TSelectionsFile : TChanels
    {
        public string FileName;
        public int Position;
        public int BufferSize;
        private const int ValueSize = 2;
        private FileStream FS;
        public long FileSize;
        private long DataOrigin;
        private BinaryReader FBR;
        public int RecordCount;

        public TSelectionsFile(string pFileName, int pBufferSize) : base(null)
        {
            FileName = pFileName;
            FS = new FileStream(FileName, FileMode.Open, FileAccess.Read);
            FileSize = FS.Length;
            FBR = new BinaryReader(FS);
            Int16 Chanels = FBR.ReadInt16();
            SetChanels(Chanels);
            SetBufferSize(pBufferSize);
            for (int i = 0; i <= Chanels-1; i++)
            {
                TChanel Chanel = (TChanel)this[i];
                Chanel.Name = FBR.ReadString();
                Chanel.Range = FBR.ReadInt32();
                Chanel.ZeroLevel = FBR.ReadInt32();
                Chanel.Enabled = FBR.ReadBoolean();
            }
            DataOrigin = FS.Position;
            RecordCount = (int)((FileSize - DataOrigin) / (2 * Count));
        }
        ~TSelectionsFile()
        {
        }
        public void Close()
        {
            FS.Close();
        }


        public void SetBufferSize(int pBufferSize)
        {
            ResizeCyclicBuffers(pBufferSize);
            BufferSize = pBufferSize;
        }
        public void SetPosition(int pPosition)
        {
            FS.Seek(DataOrigin + pPosition * 2 * Count, SeekOrigin.Begin);
            this.Position = pPosition;
        }
        public void GetBufferFromPosition(int pPosition)
        {
            int dCount;
            int[] T = new int[Count];
            int ByteSize = 2 * Count;
            byte[] values = new byte[ByteSize];
            SetPosition(pPosition);
            if (Position + BufferSize < RecordCount)
            {
                dCount = BufferSize;
            }
            else
            {
                dCount = RecordCount - Position;
            }
            lock (this)
            {
                for (int i = 0; i < dCount; i++)
                {
                    values = FBR.ReadBytes(ByteSize);
                    for (int j = 0; j < Count; j++)
                    {
                        T[j] = (short)(values[j * 2] + (values[j * 2 + 1] << 8));
                    }
                    DoOnAddSelections(T);
                }
            }
        }

    }

    #endregion
}
