using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using EvroVio;
using DevicesServer;

namespace ExpertsServer
{
	/// <summary>
	/// Owns the expert list and every dispatch, processing, cancellation and redirection path.
	/// Callers hold one instance per TExpertsServer and reach experts only through it.
	/// </summary>
	public class TExpertsDispatcher
	{
		/// <summary>
		/// Back reference used for configuration values, the ItemsDataServer provider and the ESN
		/// server request channel.
		/// </summary>
		public TExpertsServer ExpertsServer;
		/// <summary>
		/// Root folder scanned by LoadExperts and UpdateExperts. Each expert lives in a subfolder,
		/// and the removal pass in UpdateExperts rebuilds that path as ExpertsFolder + "/" +
		/// ExpertID.
		/// </summary>
		public string ExpertsFolder;
		/// <summary>
		/// LoadExperts fills this list through List() before any dispatch runs, and UpdateExperts
		/// changes it through Add and Remove while dispatching goes on. Every dispatch and cancel
		/// method walks it by index using Count and the indexer.
		/// </summary>
		public Utils.CopyOnWriteArrayList<TDispatchExpertItem> Experts = new Utils.CopyOnWriteArrayList<TDispatchExpertItem>();
		/// <summary>
		/// Round-robin cursor used only by DispatchExpertFFEP. It is wrapped back to 0 whenever it
		/// reaches Experts.Count, so a shrunken list cannot push it out of range before it is used.
		/// </summary>
		private int DispatchIndex = 0;
		/// <summary>
		/// One shared generator picks uniformly among equally eligible experts in every policy
		/// except FFEP.
		/// </summary>
		Random random = new Random();
		/// <summary>
		/// Fires once a day and archives each expert's old log files.
		/// </summary>
		private Timer Experts_Timer;
		/// <summary>
		/// Stays null unless SMSNotifierPort is configured. Every send site checks for null before
		/// it queues a message.
		/// </summary>
		public TSMSNotifier SMSNotifier = null;
		/// <summary>
		/// Holds dispatch requests whose caller cancelled before an expert was found. It is also
		/// consulted by the cancel and status methods.
		/// </summary>
		public TExpertDispatching ExpertDispatching;
		TExpertProcessMonitor ExpertProcessMonitor;

		/// <summary>
		/// Order matters here. ExpertsFolder must be set before LoadExperts runs, and the two
		/// helpers are built only after the list is filled, since both receive this dispatcher.
		/// </summary>
		public TExpertsDispatcher(TExpertsServer pExpertsServer)
		{
			ExpertsServer = pExpertsServer;
			ExpertsFolder = TElviTro.ExpertsFolder;

			TLog.Instance.WriteInfo("ExpertsServer", "ExpertsDispatcher is loading experts from Experts folder...");
			LoadExperts();
			TLog.Instance.WriteInfo("ExpertsServer", "ExpertsDispatcher have loaded experts.");

			ExpertDispatching = new TExpertDispatching(this);
			ExpertProcessMonitor = new TExpertProcessMonitor(this);

			// An empty port string disables SMS entirely. The value "gate" or any other non-empty
			// string is passed on to TSMSNotifier, which picks the sender from it.
			if (!ExpertsServer.Configuration.SMSNotifierPort.Equals("")) SMSNotifier = new TSMSNotifier(this);

			// 24 * 3,600,000 ms = 86,400,000 ms, which is one day. The same value is used as due
			// time and period, so the first archive pass runs one day after construction.
			int delay = 24 * 3600000;
			Experts_Timer = new Timer(Experts_Timer_DoOnTime, null, delay, delay);
		}

		/// <summary>
		/// Tears down in a fixed order: the timer first, so no further archive callbacks are
		/// scheduled, then the SMS worker, then the two helpers, and last the experts. Each
		/// reference is nulled, so a second call skips the parts already released.
		/// </summary>
		public void Destroy()
		{
			if (Experts_Timer != null) { Experts_Timer.Dispose(); Experts_Timer = null; }

			if (SMSNotifier != null) { SMSNotifier.Destroy(); SMSNotifier = null; }

			if (ExpertProcessMonitor != null) { ExpertProcessMonitor.Destroy(); ExpertProcessMonitor = null; }
			if (ExpertDispatching != null) { ExpertDispatching.Destroy(); ExpertDispatching = null; }

			// Every expert is finalized before the list is emptied; Clear alone would skip this
			// per-expert teardown.
			for (int i = 0; i < Experts.Count; i++) Experts[i].Finalize();
			Experts.Clear();
		}

		/// <summary>
		/// Starts the helper objects. It must follow construction, and the helpers are started in
		/// the reverse of the order Finalize stops them.
		/// </summary>
		public void Initialize()
		{
			ExpertDispatching.Initialize();
			ExpertProcessMonitor.Initialize();
		}

		/// <summary>
		/// Stops the process monitor before ExpertDispatching, the reverse of Initialize.
		/// </summary>
		public void Finalize()
		{
			ExpertProcessMonitor.Finalize();
			ExpertDispatching.Finalize();
		}

		/// <summary>
		/// Rebuilds the list from disk. The outer folder lock is held for the whole scan and each
		/// subfolder lock while that expert is read, in the same outer-then-inner order
		/// UpdateExperts uses. An exception from one expert leaves the experts read so far in the
		/// list; both locks are still released by the finally blocks.
		/// </summary>
		public void LoadExperts()
		{
			// Starting from an empty list keeps a second call from duplicating items. Provider
			// entries registered by an earlier load are only overwritten by SetItem below, never
			// removed here.
			Experts.List().Clear();

			string folder_name;
			DirectoryInfo di = new DirectoryInfo(ExpertsFolder);

			TNamedLock _lock1 = TNamedLock.Lock(ExpertsFolder);
			try
			{
				// The "*.*" pattern returns every subfolder. Each one is treated as an expert
				// folder whether or not it holds valid expert data, so a bad folder makes the
				// TMeasurementExpert constructor decide the outcome.
				DirectoryInfo[] sub_dis = di.GetDirectories("*.*");
				for (int i = 0; i < sub_dis.Length; i++)
				{
					folder_name = sub_dis[i].Name;
					string dir = ExpertsFolder + "/" + folder_name;
					di = new DirectoryInfo(dir);

					// This path uses Lock rather than the TryLock with a timeout seen in
					// UpdateExperts, and the result is not null-checked.
					TNamedLock _lock2 = TNamedLock.Lock(dir);
					try
					{
						MeasurementExperts.TMeasurementExpert expert = new MeasurementExperts.TMeasurementExpert(di.FullName);
						TDispatchExpertItem item = new TDispatchExpertItem(this);
						item.ExpertID = expert.ID;
						item.ExpertState = expert.State;
						item.ExpertName = expert.Name;
						item.ExpertPassword = expert.Password;
						item.ExpertZone = expert.Zone;
						item.ExpertTextDescription = expert.TextDescription;
						item.ExpertPhone = expert.PhoneNumber;
						item.ExpertRole = expert.Role;
						item.flStandby = expert.flStandby;
						// Called only after ExpertZone and the other fields above are assigned.
						item.ExpertDomains_Create();
						// The item is appended before its queue is loaded and before it is
						// registered with the provider.
						Experts.List().Add(item);
						item.ProcessQueue_Load();
						// Publishes the item to the ItemsDataServer under its ExpertID;
						// UpdateExperts clears the entry by passing null.
						ExpertsServer.ItemsDataServer.Provider.SetItem(item.ExpertID, item);
					}
					finally
					{
						_lock2.Unlock();
					}
				}
			}
			finally
			{
				_lock1.Unlock();
			}
		}

		/// <summary>
		/// Linear scan that returns the first item whose ExpertID equals the argument under
		/// ordinal, case-sensitive string ==. It returns null when no item matches, or when
		/// ExpertID is null and no item has a null ID.
		/// </summary>
		public TDispatchExpertItem Experts_GetItem(string ExpertID)
		{
			foreach (TDispatchExpertItem item in Experts) if (item.ExpertID == ExpertID) return item;
			return null;
		}

		/// <summary>
		/// Returns false when no expert has the ID. flStandby is then false too, so callers must
		/// check the return value to tell "unknown expert" from "not on standby".
		/// </summary>
		public bool Experts_GetItemStandbyStatus(string ExpertID, out bool flStandby)
		{
			flStandby = false;
			foreach (TDispatchExpertItem item in Experts) if (item.ExpertID == ExpertID) { flStandby = item.flStandby; return true; }
			return false;
		}

		/// <summary>
		/// Changes only the first matching item and returns false when none matches. The change is
		/// in memory only; nothing here writes it back to the expert's folder.
		/// </summary>
		public bool Experts_SetItemStandbyStatus(string ExpertID, bool flStandby)
		{
			foreach (TDispatchExpertItem item in Experts) if (item.ExpertID == ExpertID) { item.flStandby = flStandby; return true; }
			return false;
		}

		/// <summary>
		/// Same lookup rule as the standby setter. The new role takes effect for the next dispatch
		/// scan, since every policy reads ExpertRole during selection.
		/// </summary>
		public bool Experts_SetItemRole(string ExpertID, MeasurementExperts.TMeasurementExpertRole ExpertRole)
		{
			foreach (TDispatchExpertItem item in Experts) if (item.ExpertID == ExpertID) { item.ExpertRole = ExpertRole; return true; }
			return false;
		}

		/// <summary>
		/// Refreshes the list from disk without dropping queues: unknown folders become new items,
		/// known ones get their fields rewritten, and offline experts whose folder no longer holds
		/// an expert are removed. Subfolders whose lock cannot be taken within the TryLock timeout
		/// are skipped on this pass and picked up on a later call.
		/// </summary>
		public void UpdateExperts()
		{
			string folder_name;
			DirectoryInfo di = new DirectoryInfo(ExpertsFolder);

			TNamedLock _lock1 = TNamedLock.Lock(ExpertsFolder);
			try
			{
				DirectoryInfo[] sub_dis = di.GetDirectories("*.*");
				for (int i = 0; i < sub_dis.Length; i++)
				{
					folder_name = sub_dis[i].Name;
					string dir = ExpertsFolder + "/" + folder_name;

					TNamedLock _lock2 = TNamedLock.TryLock(dir, 10000);
					try
					{
						if (_lock2 != null)
						{
							// only when is locked
							di = new DirectoryInfo(dir);
							MeasurementExperts.TMeasurementExpert expert = new MeasurementExperts.TMeasurementExpert(di.FullName);
							// Existing items are matched by folder name, while new items take
							// their ID from expert.ID. The removal pass below also rebuilds the
							// path from ExpertID, so this logic assumes every expert folder is
							// named after its ID.
							TDispatchExpertItem item = Experts_GetItem(folder_name);
							if (item == null)
							{
								item = new TDispatchExpertItem(this);
								item.ExpertID = expert.ID;
								item.ExpertState = expert.State;
								item.ExpertName = expert.Name;
								item.ExpertPassword = expert.Password;
								item.ExpertZone = expert.Zone;
								item.ExpertTextDescription = expert.TextDescription;
								item.ExpertPhone = expert.PhoneNumber;
								item.ExpertRole = expert.Role;
								item.flStandby = expert.flStandby;
								item.ExpertDomains_Create();
								// Uses Experts.Add rather than List().Add because dispatch threads
								// may be scanning the list at this moment.
								Experts.Add(item);
								item.ProcessQueue_Load();
								ExpertsServer.ItemsDataServer.Provider.SetItem(item.ExpertID, item);
							}
							else
							{
								// The item is locked so dispatch scans, which read these fields
								// under the same lock, never see a half-updated expert. ExpertID,
								// the process queue and the provider entry are left as they are.
								lock (item)
								{
									item.ExpertState = expert.State;
									item.ExpertName = expert.Name;
									item.ExpertPassword = expert.Password;
									item.ExpertZone = expert.Zone;
									item.ExpertTextDescription = expert.TextDescription;
									item.ExpertPhone = expert.PhoneNumber;
									item.ExpertRole = expert.Role;
									item.flStandby = expert.flStandby;
									item.ExpertDomains_Create();
								}
							}
						}
					}
					finally
					{
						if (_lock2 != null) _lock2.Unlock();
					}
				}

				// k advances only when the current item is kept, because Remove(k) shifts the next
				// item into slot k. For example, with [A, B, C] where B is offline and its folder
				// is gone, k = 1 removes B, C moves to index 1, and k stays 1 to test C.
				int k = 0;
				while (k < Experts.Count)
				{
					// Only offline experts are candidates for removal; an online expert stays in
					// the list even if its folder has vanished.
					if (Experts[k].Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Offline)
					{
						string dir = ExpertsFolder + "/" + Experts[k].ExpertID;

						// If the folder lock is not obtained, the expert is kept and checked again
						// on the next UpdateExperts call.
						TNamedLock _lock = TNamedLock.TryLock(dir, 10000);
						try
						{
							if (_lock != null)
							{
								if (!MeasurementExperts.TMeasurementExpert.IsExists(dir))
								{
									// The provider entry is cleared before the item leaves the
									// list, so lookups by ID stop finding it.
									ExpertsServer.ItemsDataServer.Provider.SetItem(Experts[k].ExpertID, null);
									Experts.Remove(k);
								}
								else k++;
							}
							else k++;
						}
						finally
						{
							if (_lock != null) _lock.Unlock();
						}
					}
					else k++;
				}
			}
			finally
			{
				_lock1.Unlock();
			}
		}

		/// <summary>
		/// Runs on a timer thread. Each expert's archiving is wrapped separately, so a failure for
		/// one expert does not stop the others and is not reported.
		/// </summary>
		void Experts_Timer_DoOnTime(Object stateObject)
		{
			for (int i = 0; i < Experts.Count; i++)
			{
				try
				{
					Experts[i].Log.ArchiveOldLogFiles();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Finds the first expert whose queue already has a process matching MeasurementID,
		/// ProcessType and Priority, and returns that expert and process. Every dispatch entry
		/// point calls this first, so a measurement already queued is not queued a second time.
		/// </summary>
		public bool MeasurementIsBeingProcessed(int MeasurementID, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, out TDispatchExpertItem DispatchedExpertItem, out TExpertMeasurementProcess MeasurementProcess)
		{
			DispatchedExpertItem = null;
			MeasurementProcess = null;

			for (int i = 0; i < Experts.Count; i++)
			{
				TDispatchExpertItem expert = Experts[i];

				// The match is delegated to ProcessIsExist with all three keys, so the same
				// MeasurementID under another type or priority counts as a separate process.
				if (expert.ProcessIsExist(MeasurementID, ProcessType, Priority, out MeasurementProcess))
				{
					DispatchedExpertItem = expert;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Round-robin policy. It examines at most Experts.Count items starting at DispatchIndex
		/// and takes the first eligible one. For example, with three experts and DispatchIndex = 2,
		/// it examines 2 and then 0; if 0 is taken, DispatchIndex ends at 1, so the next call
		/// starts there. The device zone and Option play no part here.
		/// </summary>
		private TDispatchExpertItem DispatchExpertFFEP(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, out TExpertMeasurementProcess MeasurementProcess)
		{
			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			for (int i = 0; i < Experts.Count; i++)
			{
				// Re-wrapped on every pass because the list may have shrunk since DispatchIndex
				// was last set.
				if (DispatchIndex >= Experts.Count) DispatchIndex = 0;
				TDispatchExpertItem item = Experts[DispatchIndex];
				// The cursor advances even when the examined item is rejected, so consecutive
				// calls spread load instead of always starting from the same expert.
				DispatchIndex++; if (DispatchIndex >= Experts.Count) DispatchIndex = 0;

				lock (item)
				{
					// A negative ExpertState excludes the expert from this policy entirely.
					if (item.ExpertState >= 0)
					{
						if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
						{
							// This line and the next form one condition. The expert must not
							// already hold the process, must be Online, and must have a queue
							// shorter than Dispatcher_ExpertQueueMaxLength unless the priority is
							// CITO, which ignores the limit.
							if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
								if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online && (item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
								{
									selected_expert = item;
									MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.FFEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
									break;
								}
						}
						else
							if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
					}
				}
			}

			// A redispatcher is used only when no regular expert qualified. Its duplicate check is
			// made here because the scan did not test it. If several redispatchers are online, the
			// last one scanned wins.
			if (selected_expert == null)
			{
				if (redispatcher_expert != null && !redispatcher_expert.ProcessIsExist(MeasurementID, ProcessType, Priority))
				{
					selected_expert = redispatcher_expert;
					MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.FFEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
				}
			}

			return selected_expert;
		}

		/// <summary>
		/// Zone-aware random policy. Every eligible regular expert whose domains accept the device
		/// zone is collected, one is chosen uniformly at random, and an online redispatcher serves
		/// as fallback. Option matters only as the LocalLevelOnly flag passed to the access check.
		/// </summary>
		private TDispatchExpertItem DispatchExpertFFZEP(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, out TExpertMeasurementProcess MeasurementProcess)
		{
			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			ArrayList appropriated_experts = new ArrayList();
			// The device zone is parsed into a TDomains object once per call and reused for every
			// expert's access check.
			TDomains device_doms = new TDomains(MeasurementDevice.DeviceZone);
			for (int i = 0; i < Experts.Count; i++)
			{
				TDispatchExpertItem item = Experts[i];

				lock (item)
				{
					if (item.ExpertState >= 0)
					{
						if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
						{
							// An expert qualifies only if it does not already hold the process,
							// its domains accept the device, it is Online, and its queue is below
							// the maximum unless the priority is CITO.
							if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority) &&
								item.ExpertDomains_CheckAccess(device_doms, Option == TDispatchExpertOption.LocalLevelOnly) &&
								item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online &&
								(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength || TMeasurementProcessPriorityClass.IsCITOPriority(Priority))
								) appropriated_experts.Add(item);
						}
						else
							if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
					}
				}
			}

			if (appropriated_experts.Count > 0)
			{
				// A single candidate skips the random draw. random.Next(0, n) returns an index
				// from 0 to n - 1, so every candidate is equally likely.
				if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
				else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
				MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.FFZEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
			}

			if (selected_expert == null)
			{
				// Holter measurements never fall back to a redispatcher; the call returns null, so
				// the caller's retry loop keeps trying.
				if (MeasurementType == EvroVio.TMeasurementType.Holter)
					return selected_expert;

				if (redispatcher_expert != null && !redispatcher_expert.ProcessIsExist(MeasurementID, ProcessType, Priority))
				{
					selected_expert = redispatcher_expert;
					MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.FFZEP, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
				}
			}

			return selected_expert;
		}

		/// <summary>
		/// Walks up the device's dotted zone until a level has a candidate. CITO requests need an
		/// Online expert with a CITO role; other requests need a non-cardiolog role, Online or
		/// standby status, and a queue below the maximum. In both cases the expert must have an
		/// empty zone or access to the current level. ExceptExpert is never chosen. If a CITO
		/// request finds nothing, standby CITO experts are searched in a second climb.
		/// </summary>
		private TDispatchExpertItem DispatchExpertEkaterinburg(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, TDispatchExpertItem ExceptExpert, out TExpertMeasurementProcess MeasurementProcess)
		{
			bool flCITO = TMeasurementProcessPriorityClass.IsCITOPriority(Priority);
			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			ArrayList appropriated_experts = new ArrayList();

			string dev_zone = MeasurementDevice.DeviceZone;
			while (true)
			{
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					// ExpertState and the ExceptExpert test are checked before the item lock is
					// taken; the remaining tests run under the lock.
					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
						{
							lock (item)
							{
								if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
								{
									if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
									{
										if (flCITO)
										{
											// An expert with an empty ExpertZone passes at every
											// level, so such an expert is found at the first level
											// tried.
											if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
												MeasurementExperts.TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
												item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online
												) appropriated_experts.Add(item);
										}
										else
										{
											// Uses GetExpertRole() here while the CITO branch
											// reads the ExpertRole field directly.
											if (!MeasurementExperts.TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()))
												if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
													(item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online || item.flStandby) &&
													(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
													) appropriated_experts.Add(item);
										}
									}
								}
								else
									if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
							}
						}
				}

				if (appropriated_experts.Count > 0)
				{
					if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
					else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
					MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Ekaterinburg, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
					break;
				}
				else
				{
					// LocalLevelOnly confines the search to the device's own zone.
					if (Option == TDispatchExpertOption.LocalLevelOnly) break;

					// Drops the last dotted segment. A zone with no dot, or whose only dot is at
					// position 0, ends the search, and so does an empty zone.
					int p = dev_zone.LastIndexOf(".");
					if (p <= 0) break;
					dev_zone = dev_zone.Substring(0, p);

					// For non-CITO requests, and for any request under ExceptLevel0, the climb
					// stops before the top segment. For example, "1.2.3" tries "1.2.3" and "1.2",
					// but trimming to "1" leaves no dot, so "1" is not tried. A CITO request
					// without ExceptLevel0 goes on to try "1".
					if (Option == TDispatchExpertOption.ExceptLevel0 || !flCITO)
					{
						p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
					}
				}
			}

			if (selected_expert == null && flCITO)
			{
				appropriated_experts.Clear();
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
							if (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
											if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online)
												appropriated_experts.Add(item);
									}
								}
							}
				}


				appropriated_experts.Clear();
				// Second climb for CITO only: it restarts from the device zone and accepts standby
				// CITO experts where the first climb required Online ones.
				dev_zone = MeasurementDevice.DeviceZone;
				while (true)
				{
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
										{
											if (flCITO)
											{
												// The zone and role tests are the same as in the
												// first climb, with flStandby replacing the Online
												// status.
												if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
													MeasurementExperts.TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
													item.flStandby
													) appropriated_experts.Add(item);
											}
											else
											{
												if (!MeasurementExperts.TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()))
													if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
														item.flStandby &&
														(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
														) appropriated_experts.Add(item);
											}
										}
									}
								}
							}
					}

					if (appropriated_experts.Count > 0)
					{
						if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
						else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
						MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Ekaterinburg, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
						break;
					}
					else
					{
						if (Option == TDispatchExpertOption.LocalLevelOnly) break;

						int p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
						dev_zone = dev_zone.Substring(0, p);

						// Unlike the first climb, this one stops short of the top segment only
						// under ExceptLevel0, and by this point the request is always CITO.
						if (Option == TDispatchExpertOption.ExceptLevel0)
						{
							p = dev_zone.LastIndexOf(".");
							if (p <= 0) break;
						}
					}
				}

				if (selected_expert == null)
				{
					appropriated_experts.Clear();
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
								if (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0)
								{
									lock (item)
									{
										if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
										{
											if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
												if (item.flStandby)
													appropriated_experts.Add(item);
										}
									}
								}
					}
				}
			}

			return selected_expert;
		}

		/// <summary>
		/// First climb: any non-redispatcher role that is Online or on standby, has a queue below
		/// the maximum and whose domains pass the non-local access check. If that finds nothing, a
		/// second climb runs with a different test.
		/// </summary>
		private TDispatchExpertItem DispatchExpertArkhangelsk(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, TDispatchExpertItem ExceptExpert, out TExpertMeasurementProcess MeasurementProcess)
		{
			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			ArrayList appropriated_experts = new ArrayList();

			string dev_zone = MeasurementDevice.DeviceZone;
			while (true)
			{
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
						{
							lock (item)
							{
								if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
								{
									// Passes false as the second argument to
									// ExpertDomains_CheckAccess, where the Ekaterinburg and Moscow
									// policies pass true.
									if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
										if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, false)) &&
											(item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online || item.flStandby) &&
											(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
											)
											appropriated_experts.Add(item);
								}
								else
									if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
							}
						}
				}

				if (appropriated_experts.Count > 0)
				{
					if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
					else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
					MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Arkhangelsk, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
					break;
				}
				else
				{
					// The climb rules match those of the Moscow policy: LocalLevelOnly stops at
					// once, each step trims one segment, and ExceptLevel0 stops short of the top
					// segment.
					if (Option == TDispatchExpertOption.LocalLevelOnly) break;

					int p = dev_zone.LastIndexOf(".");
					if (p <= 0) break;
					dev_zone = dev_zone.Substring(0, p);

					if (Option == TDispatchExpertOption.ExceptLevel0)
					{
						p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
					}
				}
			}

			if (selected_expert == null)
			{
				appropriated_experts.Clear();
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
							if (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
											if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, false)) &&
												(item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online || item.flStandby) &&
												(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
												) appropriated_experts.Add(item);
									}
								}
							}
				}

				appropriated_experts.Clear();
				// The second climb starts again from the device zone.
				dev_zone = MeasurementDevice.DeviceZone;
				while (true)
				{
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										// The candidate test here uses neither dev_zone nor the
										// queue length, so any Online, non-redispatcher expert
										// that lacks the process and is not ExceptExpert
										// qualifies. The climb therefore only repeats the same
										// scan.
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
											if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online)
												appropriated_experts.Add(item);
									}
								}
							}
					}

					if (appropriated_experts.Count > 0)
					{
						if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
						else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
						MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Arkhangelsk, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
						break;
					}
					else
					{
						if (Option == TDispatchExpertOption.LocalLevelOnly) break;

						int p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
						dev_zone = dev_zone.Substring(0, p);

						if (Option == TDispatchExpertOption.ExceptLevel0)
						{
							p = dev_zone.LastIndexOf(".");
							if (p <= 0) break;
						}
					}
				}

				if (selected_expert == null)
				{
					appropriated_experts.Clear();
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
								if (Option != TDispatchExpertOption.ExceptLevel0 || item.ExpertZone.LastIndexOf(".") > 0)
								{
									lock (item)
									{
										if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
										{
											if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
												if (item.flStandby)
													appropriated_experts.Add(item);
										}
									}
								}
					}
				}
			}

			return selected_expert;
		}

		/// <summary>
		/// Two climbs with identical zone and queue tests. The first accepts only Online experts,
		/// the second only experts on standby. A standby expert is therefore used only when no
		/// Online one exists at any reachable level.
		/// </summary>
		private TDispatchExpertItem DispatchExpertMoscow(TDispatchExpertOption Option, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, TDispatchExpertItem ExceptExpert, out TExpertMeasurementProcess MeasurementProcess)
		{
			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			ArrayList appropriated_experts = new ArrayList();

			string dev_zone = MeasurementDevice.DeviceZone;
			while (true)
			{
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
						{
							lock (item)
							{
								if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
								{
									// Access is checked with true for the current level. An expert
									// with an empty ExpertZone qualifies anywhere, as in the
									// Ekaterinburg policy.
									if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
										if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
											item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online &&
											(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
											)
											appropriated_experts.Add(item);
								}
								else
									if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
							}
						}
				}

				if (appropriated_experts.Count > 0)
				{
					if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
					else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
					MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Moscow, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
					break;
				}
				else
				{
					if (Option == TDispatchExpertOption.LocalLevelOnly) break;

					int p = dev_zone.LastIndexOf(".");
					if (p <= 0) break;
					dev_zone = dev_zone.Substring(0, p);

					if (Option == TDispatchExpertOption.ExceptLevel0)
					{
						p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
					}
				}
			}

			// The candidate list needs no Clear here: the first climb ends without a selection
			// only when the list is empty.
			if (selected_expert == null)
			{
				dev_zone = MeasurementDevice.DeviceZone;
				while (true)
				{
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										// The standby pass keeps the queue-length limit, so a full
										// queue excludes an expert from both passes.
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
											if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(dev_zone, true)) &&
												item.flStandby &&
												(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
												)
												appropriated_experts.Add(item);
									}
								}
							}
					}

					if (appropriated_experts.Count > 0)
					{
						if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
						else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
						MeasurementProcess = selected_expert.EnqueueProcess(TDispatchExpertPolicy.Moscow, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
						break;
					}
					else
					{
						if (Option == TDispatchExpertOption.LocalLevelOnly) break;

						int p = dev_zone.LastIndexOf(".");
						if (p <= 0) break;
						dev_zone = dev_zone.Substring(0, p);

						if (Option == TDispatchExpertOption.ExceptLevel0)
						{
							p = dev_zone.LastIndexOf(".");
							if (p <= 0) break;
						}
					}
				}
			}

			return selected_expert;
		}

		/// <summary>
		/// Convenience overload with no expert excluded.
		/// </summary>
		public TDispatchExpertItem DispatchExpert(TDispatchExpertPolicy Policy,
												TDispatchExpertOption Option,
												TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
												out TExpertMeasurementProcess MeasurementProcess)
		{
			return DispatchExpert(Policy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, null, out MeasurementProcess);
		}

		public TDispatchExpertItem DispatchExpert(TDispatchExpertPolicy Policy,
												TDispatchExpertOption Option,
												TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
												TDispatchExpertItem ExceptExpert,
												out TExpertMeasurementProcess MeasurementProcess)
		{
			// FFEP and FFZEP do not take ExceptExpert, so an exclusion passed with those policies
			// is ignored. Any policy not listed falls back to FFZEP.
			switch (Policy)
			{
				case TDispatchExpertPolicy.FFEP: return DispatchExpertFFEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
				case TDispatchExpertPolicy.FFZEP: return DispatchExpertFFZEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
				case TDispatchExpertPolicy.Ekaterinburg: return DispatchExpertEkaterinburg(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
				case TDispatchExpertPolicy.Arkhangelsk: return DispatchExpertArkhangelsk(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
				case TDispatchExpertPolicy.Moscow: return DispatchExpertMoscow(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, ExceptExpert, out MeasurementProcess);
				default: return DispatchExpertFFZEP(Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
			}
		}

		/// <summary>
		/// Makes sure some expert holds the measurement and returns that expert, or null on
		/// timeout. If an expert already holds it, that expert is returned at once, with no
		/// callback and no SMS.
		/// </summary>
		public TDispatchExpertItem DispatchMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, int DispatchExpertTimeout, TMeasurementProcessPriority Priority, TDispatchExpertPolicy DispatchExpertPolicy, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, out TExpertMeasurementProcess MeasurementProcess, ref bool flCancel)
		{
			TDispatchExpertItem DispatchedExpertItem;
			MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out DispatchedExpertItem, out MeasurementProcess);

			if (DispatchedExpertItem == null)
			{
				DateTime timeout_time;
				// DispatchExpertTimeout is in seconds, and -1 means no deadline. With a timeout of
				// 5, attempts come about once a second, and the first check after the deadline
				// stops them, after roughly six attempts.
				if (DispatchExpertTimeout != -1) timeout_time = DateTime.Now.AddSeconds(DispatchExpertTimeout);
				else timeout_time = DateTime.MaxValue;

				// The options are read from configuration on every call, so a configuration change
				// applies to the next dispatch.
				TDispatchExpertOption Option = (TDispatchExpertOption)ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options;
				try
				{
					while (true)
					{
						DispatchedExpertItem = DispatchExpert(DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
						if (DispatchedExpertItem != null) break;

						// The one-second pause comes before the cancel and timeout checks, so
						// every failed attempt waits one second first.
						Thread.Sleep(1000);

						// CancelException propagates to the caller, but the finally block below
						// runs first.
						if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");

						if (DateTime.Now.Ticks > timeout_time.Ticks) break;
					}
				}
				finally
				{
					// Only a cancelled, still undispatched request is parked in ExpertDispatching
					// with the current time. A plain timeout returns null and parks nothing.
					if (flCancel && DispatchedExpertItem == null)
					{
						TExpertDispatchingItem item = new TExpertDispatchingItem(DateTime.Now, DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
						ExpertDispatching.AddItem(item);
					}
				}

				if (DispatchedExpertItem != null)
				{
					if (DoOnExpertIsDispatched != null)
					{
						// The expert's fields are copied under its lock, so the callback gets a
						// consistent snapshot and runs with no lock held.
						TExpertItem expert = new TExpertItem();
						ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
						lock (DispatchedExpertItem)
						{
							expert.ExpertID = DispatchedExpertItem.ExpertID;
							expert.ExpertState = DispatchedExpertItem.ExpertState;
							expert.ExpertName = DispatchedExpertItem.ExpertName;
							expert.ExpertPassword = DispatchedExpertItem.ExpertPassword;
							expert.ExpertZone = DispatchedExpertItem.ExpertZone;
							expert.ExpertTextDescription = DispatchedExpertItem.ExpertTextDescription;
							expert.ExpertPhone = DispatchedExpertItem.ExpertPhone;
							expert.ExpertRole = DispatchedExpertItem.ExpertRole;
							expert.WorkMode = DispatchedExpertItem.WorkMode;
							expert.flStandby = DispatchedExpertItem.flStandby;
							expert_status = DispatchedExpertItem.Status;
						}

						try
						{
							// The callback, the queue save and the SMS share one try block. An
							// exception from the callback skips the save and the SMS, and it is
							// not passed to the caller.
							DoOnExpertIsDispatched(expert, expert_status);
							DispatchedExpertItem.ProcessQueue_Save();

							// An SMS is queued only when the expert accepts calls for this
							// priority, a notifier exists, the phone number is not empty, and the
							// configured dispatcher policy enables notification. The
							// DispatchExpertPolicy argument is not consulted for this.
							if ((DispatchedExpertItem.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
								if (SMSNotifier != null && !DispatchedExpertItem.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
								{
									string msg_header;
									if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
									// The text is the header followed by " EGC #", the measurement
									// number and a fixed word. For example, measurement 42 at
									// normal priority gives "!  EGC #42 " plus that word, with two
									// spaces, since the header ends in a space too.
									string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
									if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, DispatchedExpertItem.ExpertPhoneNumber(), msg_text);
								}
						}
						catch (Exception E) { }
					}
				}
				else return null;
			}

			return DispatchedExpertItem;
		}

        /// <summary>
        /// Puts the given process on the expert with the given ID, provided its ExpertState is not
        /// negative. If that expert already holds a matching process, only the expert queue is
        /// copied onto the existing one. Returns null when no such expert exists.
        /// </summary>
        public TDispatchExpertItem DispatchToSpecifiedExpert(string ExpertID, TExpertMeasurementProcess MeasurementProcess)
        {
            // With this flag false, Online status is not required, so an offline expert is
            // accepted.
            bool flOnlyOnline = false;

            TDispatchExpertItem DispatchedExpert = null;
            for (int i = 0; i < Experts.Count; i++)
            {
                TDispatchExpertItem item = Experts[i];

                lock (item)
                {
                    if (item.ExpertState >= 0 && item.ExpertID.Equals(ExpertID) && (!flOnlyOnline || item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online))
                    {
                        DispatchedExpert = item;
                        TExpertMeasurementProcess MP;
                        // Matching uses the process's MeasurementID, ProcessType and Priority, as
                        // MeasurementIsBeingProcessed does, so the same process object is not
                        // enqueued twice on one expert.
                        if (DispatchedExpert.ProcessIsExist(MeasurementProcess.MeasurementID, MeasurementProcess.ProcessType, MeasurementProcess.Priority, out MP))
                            MP.SetExpertQueue(MeasurementProcess.GetExpertQueue());
                        else
                            DispatchedExpert.EnqueueProcess(MeasurementProcess);
                        
                        break;
                    }
                }
            }

            return DispatchedExpert;
        }

		/// <summary>
		/// Same lookup as the overload above, but it creates the process itself with policy None,
		/// the given expert queue and SenderID. The resulting process is returned through
		/// MeasurementProcess.
		/// </summary>
		public TDispatchExpertItem DispatchToSpecifiedExpert(string ExpertID, string[] ExpertQueue, string SenderID, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority,
														out TExpertMeasurementProcess MeasurementProcess)
		{
			bool flOnlyOnline = false;

			MeasurementProcess = null;
			TDispatchExpertItem DispatchedExpert = null;
			for (int i = 0; i < Experts.Count; i++)
			{
				TDispatchExpertItem item = Experts[i];

				lock (item)
				{
					if (item.ExpertState >= 0 && item.ExpertID.Equals(ExpertID) && (!flOnlyOnline || item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online))
					{
						DispatchedExpert = item;
						// An existing process only has its expert queue replaced. The other
						// arguments are ignored in that case.
						if (DispatchedExpert.ProcessIsExist(MeasurementID, ProcessType, Priority, out MeasurementProcess))
							MeasurementProcess.SetExpertQueue(ExpertQueue);
						else
							MeasurementProcess = DispatchedExpert.EnqueueProcess(TDispatchExpertPolicy.None, ExpertQueue, SenderID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
						break;
					}
				}
			}

			return DispatchedExpert;
		}

		/// <summary>
		/// Makes sure the named expert holds the given process. If the expert already holds the
		/// measurement, the existing process is reused; otherwise the process is placed on the
		/// named expert, and a copy held by another expert is cancelled. Retries run every 100 ms
		/// until success, the timeout, or the cancel flag. Returns null on timeout.
		/// </summary>
		public TDispatchExpertItem DispatchMeasurementToSpecifiedExpert(string SpecifiedExpertID, TExpertMeasurementProcess MeasurementProcess, int DispatchExpertTimeout, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, ref bool flCancel)
		{
			TDispatchExpertItem DispatchedExpertItem = null;
			TDispatchExpertItem ResNewDispatchedExpert = null;
            TExpertMeasurementProcess ExistentMeasurementProcess = null;

            MeasurementIsBeingProcessed(MeasurementProcess.MeasurementID, MeasurementProcess.Order, MeasurementProcess.ProcessType, MeasurementProcess.Priority, out DispatchedExpertItem, out ExistentMeasurementProcess);

            // The wait loop is skipped only when the named expert itself already holds the
            // measurement; a holding by any other expert leads to moving the process.
            if (DispatchedExpertItem == null || DispatchedExpertItem.ExpertID != SpecifiedExpertID)
            {
                bool flNotTimeout;
                DateTime timeout_time;
                // flNotTimeout marks the -1 case, so no deadline is checked and the loop runs
                // until success or cancel.
                if (DispatchExpertTimeout != -1)
                {
                    timeout_time = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                    flNotTimeout = false;
                }
                else
                {
                    timeout_time = DateTime.MaxValue;
                    flNotTimeout = true;
                }

                while (ResNewDispatchedExpert == null)
                {
                    ResNewDispatchedExpert = this.DispatchToSpecifiedExpert(SpecifiedExpertID, MeasurementProcess);
                    // The previous holder's process is cancelled only after the named expert has
                    // accepted it, so the measurement is never left unqueued between the two
                    // steps.
                    if (ResNewDispatchedExpert != null && DispatchedExpertItem != null && ExistentMeasurementProcess != null)
                    {
                        bool fCancelled;
                        DispatchedExpertItem.CancelProcess(MeasurementProcess.MeasurementID, out fCancelled);
                    }

                    // The sleep and the cancel check follow every attempt, including the
                    // successful one.
                    Thread.Sleep(100);
                    if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");

                    if (!flNotTimeout)
                        if (ResNewDispatchedExpert == null && DateTime.Now.Ticks > timeout_time.Ticks) break;
                }

                // Reached only when the deadline passed with no expert found.
                if (ResNewDispatchedExpert == null) return null;

                if (DoOnExpertIsDispatched != null)
                {
                    TExpertItem expert = new TExpertItem();
                    ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                    lock (ResNewDispatchedExpert)
                    {
                        expert.ExpertID = ResNewDispatchedExpert.ExpertID;
                        expert.ExpertState = ResNewDispatchedExpert.ExpertState;
                        expert.ExpertName = ResNewDispatchedExpert.ExpertName;
                        expert.ExpertPassword = ResNewDispatchedExpert.ExpertPassword;
                        expert.ExpertZone = ResNewDispatchedExpert.ExpertZone;
                        expert.ExpertPhone = ResNewDispatchedExpert.ExpertPhone;
                        expert.ExpertTextDescription = ResNewDispatchedExpert.ExpertTextDescription;
                        expert.ExpertRole = ResNewDispatchedExpert.ExpertRole;
                        expert.WorkMode = ResNewDispatchedExpert.WorkMode;
                        expert.flStandby = ResNewDispatchedExpert.flStandby;
                        expert_status = ResNewDispatchedExpert.Status;
                    }

                    try
                    {
                        DoOnExpertIsDispatched(expert, expert_status);
                        ResNewDispatchedExpert.ProcessQueue_Save();

                        if ((ResNewDispatchedExpert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority)))
                            if (SMSNotifier != null && !ResNewDispatchedExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                            {
                                string msg_header;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                                string msg_text = msg_header + " EGC #" + MeasurementProcess.MeasurementID.ToString() + " postupila";
                                if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ResNewDispatchedExpert.ExpertPhoneNumber(), msg_text);
                            }
                    }
                    catch (Exception E) { }
                }
            }
            else
            {
                // The existing holder and process are reused.
                ResNewDispatchedExpert = DispatchedExpertItem;
                MeasurementProcess = ExistentMeasurementProcess;
                TExpertItem expert = new TExpertItem();
                ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                lock (ResNewDispatchedExpert)
                {
                    expert.ExpertID = ResNewDispatchedExpert.ExpertID;
                    expert.ExpertState = ResNewDispatchedExpert.ExpertState;
                    expert.ExpertName = ResNewDispatchedExpert.ExpertName;
                    expert.ExpertPassword = ResNewDispatchedExpert.ExpertPassword;
                    expert.ExpertZone = ResNewDispatchedExpert.ExpertZone;
                    expert.ExpertPhone = ResNewDispatchedExpert.ExpertPhone;
                    expert.ExpertTextDescription = ResNewDispatchedExpert.ExpertTextDescription;
                    expert.ExpertRole = ResNewDispatchedExpert.ExpertRole;
                    expert.WorkMode = ResNewDispatchedExpert.WorkMode;
                    expert.flStandby = ResNewDispatchedExpert.flStandby;
                    expert_status = ResNewDispatchedExpert.Status;
                }

                try
                {
                    // This branch calls DoOnExpertIsDispatched without a null check; the
                    // surrounding try catches the failure when the delegate is null, and the queue
                    // save and SMS are then skipped.
                    DoOnExpertIsDispatched(expert, expert_status);
                    ResNewDispatchedExpert.ProcessQueue_Save();

                    if ((ResNewDispatchedExpert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority)))
                        if (SMSNotifier != null && !ResNewDispatchedExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                        {
                            string msg_header;
                            if (TMeasurementProcessPriorityClass.IsCITOPriority(MeasurementProcess.Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                            string msg_text = msg_header + " EGC #" + MeasurementProcess.MeasurementID.ToString() + " postupila";
                            if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ResNewDispatchedExpert.ExpertPhoneNumber(), msg_text);
                        }
                }
                catch (Exception E) { }
            }

			return ResNewDispatchedExpert;
		}

		/// <summary>
		/// Same flow as the overload above, except that the process is built from the individual
		/// arguments. The device ID is passed as SenderID and no expert queue is given. The process
		/// actually used is returned through MeasurementProcess.
		/// </summary>
		public TDispatchExpertItem DispatchMeasurementToSpecifiedExpert(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, string SpecifiedExpertID, int DispatchExpertTimeout, TMeasurementProcessPriority Priority, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, out TExpertMeasurementProcess MeasurementProcess, ref bool flCancel)
		{
			MeasurementProcess = null;

			TDispatchExpertItem DispatchedExpertItem = null;
			TDispatchExpertItem ResNewDispatchedExpert = null;
            TExpertMeasurementProcess ExistentMeasurementProcess = null;

            // If another expert holds the measurement, its process is cancelled below once the
            // named expert has accepted the new one.
            MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out DispatchedExpertItem, out ExistentMeasurementProcess);

            if (DispatchedExpertItem == null || DispatchedExpertItem.ExpertID != SpecifiedExpertID)
            {
                bool flNotTimeout;
                DateTime timeout_time;
                if (DispatchExpertTimeout != -1)
                {
                    timeout_time = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                    flNotTimeout = false;
                }
                else
                {
                    timeout_time = DateTime.MaxValue;
                    flNotTimeout = true;
                }

                while (ResNewDispatchedExpert == null)
                {
                    // The expert queue argument is null, so the new process carries no follow-on
                    // experts.
                    ResNewDispatchedExpert = this.DispatchToSpecifiedExpert(SpecifiedExpertID, null, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
                    if (ResNewDispatchedExpert != null && DispatchedExpertItem != null && ExistentMeasurementProcess != null)
                    {
                        bool fCancelled;
                        DispatchedExpertItem.CancelProcess(MeasurementID, out fCancelled);
                    }

                    Thread.Sleep(100);
                    if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");

                    if (!flNotTimeout)
                        if (ResNewDispatchedExpert == null && DateTime.Now.Ticks > timeout_time.Ticks) break;
                }

                // MeasurementProcess is null or whatever the last failed attempt left in it when
                // this returns null.
                if (ResNewDispatchedExpert == null) return null;

                if (DoOnExpertIsDispatched != null)
                {
                    TExpertItem expert = new TExpertItem();
                    ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                    lock (ResNewDispatchedExpert)
                    {
                        expert.ExpertID = ResNewDispatchedExpert.ExpertID;
                        expert.ExpertState = ResNewDispatchedExpert.ExpertState;
                        expert.ExpertName = ResNewDispatchedExpert.ExpertName;
                        expert.ExpertPassword = ResNewDispatchedExpert.ExpertPassword;
                        expert.ExpertZone = ResNewDispatchedExpert.ExpertZone;
                        expert.ExpertPhone = ResNewDispatchedExpert.ExpertPhone;
                        expert.ExpertTextDescription = ResNewDispatchedExpert.ExpertTextDescription;
                        expert.ExpertRole = ResNewDispatchedExpert.ExpertRole;
                        expert.WorkMode = ResNewDispatchedExpert.WorkMode;
                        expert.flStandby = ResNewDispatchedExpert.flStandby;
                        expert_status = ResNewDispatchedExpert.Status;
                    }

                    try
                    {
                        DoOnExpertIsDispatched(expert, expert_status);
                        ResNewDispatchedExpert.ProcessQueue_Save();

                        if ((ResNewDispatchedExpert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
                            if (SMSNotifier != null && !ResNewDispatchedExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                            {
                                string msg_header;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                                string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
                                if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ResNewDispatchedExpert.ExpertPhoneNumber(), msg_text);
                            }
                    }
                    catch (Exception E) { }
                }
            }
            else
            {
                // The existing process is handed back through the out parameter.
                ResNewDispatchedExpert = DispatchedExpertItem;
                MeasurementProcess = ExistentMeasurementProcess;
                TExpertItem expert = new TExpertItem();
                ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                lock (ResNewDispatchedExpert)
                {
                    expert.ExpertID = ResNewDispatchedExpert.ExpertID;
                    expert.ExpertState = ResNewDispatchedExpert.ExpertState;
                    expert.ExpertName = ResNewDispatchedExpert.ExpertName;
                    expert.ExpertPassword = ResNewDispatchedExpert.ExpertPassword;
                    expert.ExpertZone = ResNewDispatchedExpert.ExpertZone;
                    expert.ExpertPhone = ResNewDispatchedExpert.ExpertPhone;
                    expert.ExpertTextDescription = ResNewDispatchedExpert.ExpertTextDescription;
                    expert.ExpertRole = ResNewDispatchedExpert.ExpertRole;
                    expert.WorkMode = ResNewDispatchedExpert.WorkMode;
                    expert.flStandby = ResNewDispatchedExpert.flStandby;
                    expert_status = ResNewDispatchedExpert.Status;
                }

                try
                {
                    DoOnExpertIsDispatched(expert, expert_status);
                    ResNewDispatchedExpert.ProcessQueue_Save();

                    if ((ResNewDispatchedExpert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
                        if (SMSNotifier != null && !ResNewDispatchedExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                        {
                            string msg_header;
                            if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                            string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
                            if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ResNewDispatchedExpert.ExpertPhoneNumber(), msg_text);
                        }
                }
                catch (Exception E) { }
            }

			return ResNewDispatchedExpert;
		}

		/// <summary>
		/// Searches several explicit domains rather than climbing one zone. Candidates from all
		/// domains go into one list before a random pick, so an expert that matches several domains
		/// appears several times. For example, with domains ["a", "b"], where X matches both and Y
		/// only "a", the list is [X, Y, X] and X is picked with probability 2/3.
		/// </summary>
		public TDispatchExpertItem DispatchToSpecifiedDomains(TDispatchExpertPolicy Policy, string[] Domains, TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority, TDispatchExpertItem ExceptExpert, out TExpertMeasurementProcess MeasurementProcess)
		{
			// CITO requests take only Online experts with a CITO role; other requests take
			// non-cardiolog experts that are Online and have a queue below the maximum.
			bool flCITO = TMeasurementProcessPriorityClass.IsCITOPriority(Priority);

			MeasurementProcess = null;
			TDispatchExpertItem selected_expert = null;
			TDispatchExpertItem redispatcher_expert = null;
			ArrayList appropriated_experts = new ArrayList();

			// An empty Domains array yields no candidates in either pass, so the call returns
			// null.
			for (int r = 0; r < Domains.Length; r++)
			{
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					if (item.ExpertState >= 0)
						if (item != ExceptExpert)
						{
							lock (item)
							{
								if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
								{
									if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
									{
										if (flCITO)
										{
											if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(Domains[r], true)) &&
												MeasurementExperts.TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
												item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online
												) appropriated_experts.Add(item);
										}
										else
										{
											if (!MeasurementExperts.TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()))
												if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(Domains[r], true)) &&
													item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online &&
													(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
													) appropriated_experts.Add(item);
										}
									}
								}
								else
									if (item.Status == ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus.Online) redispatcher_expert = item;
							}
						}
				}
			}

			// The chosen expert's process is tagged with the Policy argument rather than a fixed
			// policy.
			if (appropriated_experts.Count > 0)
			{
				if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
				else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
				MeasurementProcess = selected_expert.EnqueueProcess(Policy, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
			}

			// The standby pass mirrors the first one, with flStandby replacing Online status; the
			// queue-length limit still applies to non-CITO requests.
			if (selected_expert == null)
			{
				appropriated_experts.Clear();
				for (int r = 0; r < Domains.Length; r++)
				{
					for (int i = 0; i < Experts.Count; i++)
					{
						TDispatchExpertItem item = Experts[i];

						if (item.ExpertState >= 0)
							if (item != ExceptExpert)
							{
								lock (item)
								{
									if (item.ExpertRole != MeasurementExperts.TMeasurementExpertRole.Redispatcher)
									{
										if (!item.ProcessIsExist(MeasurementID, ProcessType, Priority))
										{
											if (flCITO)
											{
												if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(Domains[r], true)) &&
													MeasurementExperts.TMeasurementExpertRoleClass.IsCITO(item.ExpertRole) &&
													item.flStandby
													) appropriated_experts.Add(item);
											}
											else
											{
												if (!MeasurementExperts.TMeasurementExpertRoleClass.IsCardiolog(item.GetExpertRole()))
													if ((item.ExpertZone == "" || item.ExpertDomains_CheckAccess(Domains[r], true)) &&
														item.flStandby &&
														(item.ProcessQueue.Count < ExpertsServer.Configuration.Dispatcher_ExpertQueueMaxLength)
														) appropriated_experts.Add(item);
											}
										}
									}
								}
							}
					}
				}

				if (appropriated_experts.Count > 0)
				{
					if (appropriated_experts.Count == 1) selected_expert = (TDispatchExpertItem)appropriated_experts[0];
					else selected_expert = (TDispatchExpertItem)appropriated_experts[random.Next(0, appropriated_experts.Count)];
					MeasurementProcess = selected_expert.EnqueueProcess(Policy, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
				}
			}

			return selected_expert;
		}

        /// <summary>
        /// Normal priority and the configured dispatcher policy are filled in, then the full
        /// overload runs.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, int DispatchExpertTimeout, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing, ref bool flCancel)
        {
            return ProcessMeasurement(MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, DispatchExpertTimeout, TMeasurementProcessPriority.Normal, ExpertsServer.Configuration.Dispatcher_ExpertPolicy, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);
        }

		public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType,
															TDispatchExpertPolicy DispatchExpertPolicy,
															int DispatchExpertTimeout, TMeasurementProcessPriority Priority,
															TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing, ref bool flCancel)
		{
			// Unknown is replaced by the configured policy. The other overloads pass the policy on
			// unchanged. Note the different order of parameters between this overload and the
			// next.
			if (DispatchExpertPolicy == TDispatchExpertPolicy.Unknown) DispatchExpertPolicy = ExpertsServer.Configuration.Dispatcher_ExpertPolicy;

			return ProcessMeasurement(MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, DispatchExpertTimeout, Priority, DispatchExpertPolicy, DoOnExpertIsDispatched, DoOnMeasurementIsArrived, DoOnExpertIsProcessing, ref flCancel);
		}

		/// <summary>
		/// Dispatches the measurement and then blocks until its process finishes. It polls every
		/// 100 ms, runs the arrival and processing callbacks once each, and returns the final
		/// result. A Redirected result carrying data starts the loop again with the measurement's
		/// new holder. The method returns NotProcessed when no expert is found before the timeout,
		/// and a set cancel flag ends it with CancelException.
		/// </summary>
		public TMeasurementProcessResult ProcessMeasurement(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType,
															int DispatchExpertTimeout,
															TMeasurementProcessPriority Priority,
															TDispatchExpertPolicy DispatchExpertPolicy,
															TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing, ref bool flCancel)
		{
			TDispatchExpertItem ProcessingExpert = null;
			TExpertMeasurementProcess MeasurementProcess = null;
			while (true)
			{
				// After a redirection, ProcessingExpert has already been refreshed at the bottom
				// of the loop, so the lookup runs only when that refresh found nobody.
				if (ProcessingExpert == null) MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out ProcessingExpert, out MeasurementProcess);

				// Dispatch and the dispatched callback run only when no expert held the
				// measurement. Taking over an existing process skips DoOnExpertIsDispatched and
				// the SMS.
				if (ProcessingExpert == null)
				{
					DateTime timeout_time;
					if (DispatchExpertTimeout != -1)
						timeout_time = DateTime.Now.AddSeconds(DispatchExpertTimeout);
					else
						timeout_time = DateTime.MaxValue;

					TDispatchExpertOption Option = (TDispatchExpertOption)ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options;
					try
					{
						while (true)
						{
							ProcessingExpert = DispatchExpert(DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess);
							if (ProcessingExpert != null) break;

							Thread.Sleep(1000);

							if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");

							if (DateTime.Now.Ticks > timeout_time.Ticks) // reached limit of timeout
								break;
						}
					}
					finally
					{
						if (flCancel && ProcessingExpert == null)
						{
							TExpertDispatchingItem item = new TExpertDispatchingItem(DateTime.Now, DispatchExpertPolicy, Option, MeasurementDevice, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority);
							ExpertDispatching.AddItem(item);
						}
					}

					// On a timeout without cancel, nothing is parked in ExpertDispatching and
					// NotProcessed is returned.
					if (ProcessingExpert == null)
					{
						return new TMeasurementProcessResult() { Code = TMeasurementProcessResultCode.NotProcessed };
					}

					if (DoOnExpertIsDispatched != null)
					{
						TExpertItem expert = new TExpertItem();
						ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
						lock (ProcessingExpert)
						{
							expert.ExpertID = ProcessingExpert.ExpertID;
							expert.ExpertState = ProcessingExpert.ExpertState;
							expert.ExpertName = ProcessingExpert.ExpertName;
							expert.ExpertPassword = ProcessingExpert.ExpertPassword;
							expert.ExpertZone = ProcessingExpert.ExpertZone;
							expert.ExpertTextDescription = ProcessingExpert.ExpertTextDescription;
							expert.ExpertPhone = ProcessingExpert.ExpertPhone;
							expert.ExpertRole = ProcessingExpert.ExpertRole;
							expert.WorkMode = ProcessingExpert.WorkMode;
							expert.flStandby = ProcessingExpert.flStandby;
							expert_status = ProcessingExpert.Status;
						}

						try
						{
							DoOnExpertIsDispatched(expert, expert_status);
							ProcessingExpert.ProcessQueue_Save();

							if ((ProcessingExpert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
								if (SMSNotifier != null && !ProcessingExpert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
								{
									string msg_header;
									if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
									string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
									if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ProcessingExpert.ExpertPhoneNumber(), msg_text);
								}
						}
						catch (Exception E) { }
					}
				}

				// Both counters are reset for each expert the loop follows, so after a redirection
				// the callbacks fire again for the new holder.
				uint MeasurementArrived = 0;
				uint MeasurementProcessingStarted = 0;
				bool flFinished = false;
				TMeasurementProcessResult FinishResult = new TMeasurementProcessResult();
				while (true)
				{
					// All four values are read in one locked block so they describe the same
					// moment of the process.
					lock (MeasurementProcess)
					{
						if (MeasurementProcess.flArrived) MeasurementArrived++;
						if (MeasurementProcess.flProcessing) MeasurementProcessingStarted++;
						flFinished = MeasurementProcess.flFinished;
						FinishResult = MeasurementProcess.ProcessResult;
					}

					// Completion also waits for every child process. In this method the finish
					// check comes before the callbacks, so a process that finishes before its
					// first poll never triggers them.
					if (flFinished &&
						MeasurementProcess.ChildProcesses_AreFinished()
						)
					{
						// A known result code is checked against the children's results and may be
						// changed by that check; an Unknown code is returned as it stands.
						if (FinishResult.Code != TMeasurementProcessResultCode.Unknown)
							MeasurementProcess.ChildProcesses_CheckForFinishSuccessResult(ref FinishResult);
						break;
					}

					// Each counter grows on every poll while its flag is set, so a callback fires
					// only on the poll where the counter reaches 1. For example, if flArrived
					// first shows at poll 3, the callback fires then and not at poll 4 or later.
					if (MeasurementArrived == 1 && DoOnMeasurementIsArrived != null)
					{
						TExpertItem expert = new TExpertItem();
						lock (ProcessingExpert)
						{
							expert.ExpertID = ProcessingExpert.ExpertID;
							expert.ExpertState = ProcessingExpert.ExpertState;
							expert.ExpertName = ProcessingExpert.ExpertName;
							expert.ExpertPassword = ProcessingExpert.ExpertPassword;
							expert.ExpertZone = ProcessingExpert.ExpertZone;
							expert.ExpertTextDescription = ProcessingExpert.ExpertTextDescription;
							expert.ExpertPhone = ProcessingExpert.ExpertPhone;
							expert.ExpertRole = ProcessingExpert.ExpertRole;
							expert.WorkMode = ProcessingExpert.WorkMode;
							expert.flStandby = ProcessingExpert.flStandby;
						}

						try
						{
							DoOnMeasurementIsArrived(expert);
						}
						catch (Exception E) { }
					}

					// Runs under the same once-only rule as the arrival callback, keyed to
					// flProcessing.
					if (MeasurementProcessingStarted == 1 && DoOnExpertIsProcessing != null)
					{
						TExpertItem expert = new TExpertItem();
						lock (ProcessingExpert)
						{
							expert.ExpertID = ProcessingExpert.ExpertID;
							expert.ExpertState = ProcessingExpert.ExpertState;
							expert.ExpertName = ProcessingExpert.ExpertName;
							expert.ExpertPassword = ProcessingExpert.ExpertPassword;
							expert.ExpertZone = ProcessingExpert.ExpertZone;
							expert.ExpertTextDescription = ProcessingExpert.ExpertTextDescription;
							expert.ExpertPhone = ProcessingExpert.ExpertPhone;
							expert.ExpertRole = ProcessingExpert.ExpertRole;
							expert.WorkMode = ProcessingExpert.WorkMode;
							expert.flStandby = ProcessingExpert.flStandby;
						}

						try
						{
							DoOnExpertIsProcessing(expert);
						}
						catch (Exception E) { }
					}

					Thread.Sleep(100);

					// The cancel check comes after the sleep, so a cancel is noticed within about
					// 100 ms.
					if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
				}

				// Only a Redirected result that carries data causes another loop pass; any other
				// result, including Redirected without data, is returned.
				if (FinishResult.Code == TMeasurementProcessResultCode.Redirected && FinishResult.Data != null)
				{
					// If this lookup finds no holder, the next pass dispatches the measurement
					// again from scratch under the same policy.
					MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out ProcessingExpert, out MeasurementProcess);
					continue;
				}
				else
					return FinishResult;
			}
		}

        /// <summary>
        /// Runs the measurement on the expert named first in SpecifiedExpertID; any IDs after it
        /// become the process's expert queue. It then polls the process as ProcessMeasurement does,
        /// but returns the result as it is, with no redirection handling.
        /// </summary>
        public TMeasurementProcessResult ProcessMeasurementWithSpecifiedExpert(TDeviceItem MeasurementDevice, int ObjectID, int MeasurementID, EvroVio.TMeasurementType MeasurementType, EvroVio.TBillingOrder Order, TMeasurementProcessType ProcessType, string SpecifiedExpertID, int DispatchExpertTimeout, TMeasurementProcessPriority Priority, TDoOnExpertIsDispatchedDelegate DoOnExpertIsDispatched, TDoOnMeasurementIsArrivedDelegate DoOnMeasurementIsArrived, TDoOnExpertIsProcessingDelegate DoOnExpertIsProcessing, ref bool flCancel)
        {
            // "E1,E2,E3" yields the target "E1" and the queue ["E2", "E3"]. A single ID yields a
            // null queue, and an empty string yields the target "".
            string[] SpecExperts = SpecifiedExpertID.Split(new char[] { ',' }, StringSplitOptions.None);
            string[] queue;
            if (SpecExperts.Length > 1)
            {
                string s = SpecExperts[0];
                int N = SpecExperts.Length - 1;
                queue = new string[N];
                for (int i = 0; i < N; i++)
                    queue[i] = SpecExperts[i + 1];

                SpecifiedExpertID = s;
            }
            else
                queue = null;
            
            TDispatchExpertItem ProcessingExpert = null;
            TDispatchExpertItem ProcessingExpert2 = null;
            TExpertMeasurementProcess MeasurementProcess = null;
            TExpertMeasurementProcess MeasurementProcess2 = null;
            // Every path through this loop body ends in a return or an exception, so it runs at
            // most once.
            while (true)
            {
                MeasurementIsBeingProcessed(MeasurementID, Order, ProcessType, Priority, out ProcessingExpert, out MeasurementProcess);

                // The wait loop runs when nobody holds the measurement or another expert does; if
                // another expert does, its process is cancelled once the target accepts.
                if (ProcessingExpert == null || ProcessingExpert.ExpertID != SpecifiedExpertID)
                {
                    bool flNotTimeout;
                    DateTime timeout_time;
                    if (DispatchExpertTimeout != -1)
                    {
                        timeout_time = DateTime.Now.AddSeconds(DispatchExpertTimeout);
                        flNotTimeout = false;
                    }
                    else
                    {
                        timeout_time = DateTime.MaxValue;
                        flNotTimeout = true;
                    }

                    // Retries come every 100 ms. With a timeout of -1, only success or the cancel
                    // flag ends this loop.
                    while (ProcessingExpert2 == null)
                    {
                        ProcessingExpert2 = this.DispatchToSpecifiedExpert(SpecifiedExpertID, queue, MeasurementDevice.DeviceID, ObjectID, MeasurementID, MeasurementType, Order, ProcessType, Priority, out MeasurementProcess2);
                        if (ProcessingExpert2 != null && ProcessingExpert != null && MeasurementProcess != null)
                        {
                            bool fCancelled;
                            ProcessingExpert.CancelProcess(MeasurementID, out fCancelled);
                        }

                        Thread.Sleep(100);

                        if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");

                        if (!flNotTimeout)
                            if (ProcessingExpert2 == null && DateTime.Now.Ticks > timeout_time.Ticks) // reached limit of timeout
                                break;
                    }
                    // Timeout without success returns NotProcessed; no request is parked in
                    // ExpertDispatching on this path.
                    if (ProcessingExpert2 == null)
                    {
                        return new TMeasurementProcessResult() { Code = TMeasurementProcessResultCode.NotProcessed };
                    }

                    if (DoOnExpertIsDispatched != null)
                    {
                        TExpertItem expert = new TExpertItem();
                        ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                        lock (ProcessingExpert2)
                        {
                            expert.ExpertID = ProcessingExpert2.ExpertID;
                            expert.ExpertState = ProcessingExpert2.ExpertState;
                            expert.ExpertName = ProcessingExpert2.ExpertName;
                            expert.ExpertPassword = ProcessingExpert2.ExpertPassword;
                            expert.ExpertZone = ProcessingExpert2.ExpertZone;
                            expert.ExpertPhone = ProcessingExpert2.ExpertPhone;
                            expert.ExpertTextDescription = ProcessingExpert2.ExpertTextDescription;
                            expert.ExpertRole = ProcessingExpert2.ExpertRole;
                            expert.WorkMode = ProcessingExpert2.WorkMode;
                            expert.flStandby = ProcessingExpert2.flStandby;
                            expert_status = ProcessingExpert2.Status;
                        }

                        try
                        {
                            DoOnExpertIsDispatched(expert, expert_status);
                            ProcessingExpert2.ProcessQueue_Save();

                            if ((ProcessingExpert2.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
                                if (SMSNotifier != null && !ProcessingExpert2.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                                {
                                    string msg_header;
                                    if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                                    string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
                                    if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ProcessingExpert2.ExpertPhoneNumber(), msg_text);
                                }
                        }
                        catch (Exception E) { }
                    }
                }
                else
                {
                    // The existing process on the named expert is watched instead. As in the other
                    // specified-expert method, DoOnExpertIsDispatched is called without a null
                    // check inside the try.
                    ProcessingExpert2 = ProcessingExpert;
                    MeasurementProcess2 = MeasurementProcess;
                    TExpertItem expert = new TExpertItem();
                    ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus expert_status;
                    lock (ProcessingExpert2)
                    {
                        expert.ExpertID = ProcessingExpert2.ExpertID;
                        expert.ExpertState = ProcessingExpert2.ExpertState;
                        expert.ExpertName = ProcessingExpert2.ExpertName;
                        expert.ExpertPassword = ProcessingExpert2.ExpertPassword;
                        expert.ExpertZone = ProcessingExpert2.ExpertZone;
                        expert.ExpertPhone = ProcessingExpert2.ExpertPhone;
                        expert.ExpertTextDescription = ProcessingExpert2.ExpertTextDescription;
                        expert.ExpertRole = ProcessingExpert2.ExpertRole;
                        expert.WorkMode = ProcessingExpert2.WorkMode;
                        expert.flStandby = ProcessingExpert2.flStandby;
                        expert_status = ProcessingExpert2.Status;
                    }

                    try
                    {
                        DoOnExpertIsDispatched(expert, expert_status);
                        ProcessingExpert2.ProcessQueue_Save();

                        if ((ProcessingExpert2.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(Priority)))
                            if (SMSNotifier != null && !ProcessingExpert2.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
                            {
                                string msg_header;
                                if (TMeasurementProcessPriorityClass.IsCITOPriority(Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
                                string msg_text = msg_header + " EGC #" + MeasurementID.ToString() + " postupila";
                                if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, ProcessingExpert2.ExpertPhoneNumber(), msg_text);
                            }
                    }
                    catch (Exception E) { }
                }

                uint MeasurementArrived = 0;
                uint MeasurementProcessingStarted = 0;
                bool flFinished = false;
                TMeasurementProcessResult FinishResult = new TMeasurementProcessResult();
                while (true)
                {
                    lock (MeasurementProcess2)
                    {
                        if (MeasurementProcess2.flArrived) MeasurementArrived++;
                        if (MeasurementProcess2.flProcessing) MeasurementProcessingStarted++;
                        flFinished = MeasurementProcess2.flFinished;
                        FinishResult = MeasurementProcess2.ProcessResult;
                    }

                    // Here the callbacks run before the finish check, so a process that is already
                    // finished on the first poll still triggers them once.
                    if (MeasurementArrived == 1 && DoOnMeasurementIsArrived != null)
                    {
                        TExpertItem expert = new TExpertItem();
                        lock (ProcessingExpert2)
                        {
                            expert.ExpertID = ProcessingExpert2.ExpertID;
                            expert.ExpertState = ProcessingExpert2.ExpertState;
                            expert.ExpertName = ProcessingExpert2.ExpertName;
                            expert.ExpertPassword = ProcessingExpert2.ExpertPassword;
                            expert.ExpertZone = ProcessingExpert2.ExpertZone;
                            expert.ExpertTextDescription = ProcessingExpert2.ExpertTextDescription;
                            expert.ExpertPhone = ProcessingExpert2.ExpertPhone;
                            expert.ExpertRole = ProcessingExpert2.ExpertRole;
                            expert.WorkMode = ProcessingExpert2.WorkMode;
                            expert.flStandby = ProcessingExpert2.flStandby;
                        }

                        try
                        {
                            DoOnMeasurementIsArrived(expert);
                        }
                        catch (Exception E) { }
                    }

                    if (MeasurementProcessingStarted == 1 && DoOnExpertIsProcessing != null)
                    {
                        TExpertItem expert = new TExpertItem();
                        lock (ProcessingExpert2)
                        {
                            expert.ExpertID = ProcessingExpert2.ExpertID;
                            expert.ExpertState = ProcessingExpert2.ExpertState;
                            expert.ExpertName = ProcessingExpert2.ExpertName;
                            expert.ExpertPassword = ProcessingExpert2.ExpertPassword;
                            expert.ExpertZone = ProcessingExpert2.ExpertZone;
                            expert.ExpertTextDescription = ProcessingExpert2.ExpertTextDescription;
                            expert.ExpertPhone = ProcessingExpert2.ExpertPhone;
                            expert.ExpertRole = ProcessingExpert2.ExpertRole;
                            expert.WorkMode = ProcessingExpert2.WorkMode;
                            expert.flStandby = ProcessingExpert2.flStandby;
                        }

                        try
                        {
                            DoOnExpertIsProcessing(expert);
                        }
                        catch (Exception E) { }
                    }

                    if (flFinished && MeasurementProcess2.ChildProcesses_AreFinished())
                    {
                        if (FinishResult.Code != TMeasurementProcessResultCode.Unknown)
                            MeasurementProcess2.ChildProcesses_CheckForFinishSuccessResult(ref FinishResult);
                        break;
                    }

                    Thread.Sleep(100);

                    if (flCancel) throw new EvroVio.CancelException("TExpertsDispatcher.ProcessMeasurement: operation is cancelled");
                }

                // Redirected results are returned like any other code; unlike ProcessMeasurement,
                // this method does not follow the measurement to a new expert.
                return FinishResult;
            }
        }

		/// <summary>
		/// Cancels the measurement everywhere: it removes any request parked in ExpertDispatching,
		/// cancels it on every expert under that expert's lock, and then reports state 1 with
		/// CallerID to the ESN server. flCancelled becomes true if the parked request was removed
		/// or any expert reported a cancellation. The return value is true on every path.
		/// </summary>
		public bool CancelMeasurementProcessing(string CallerID, int MeasurementID, out bool flCancelled, ref bool flCancel)
		{
			flCancelled = false;
			bool flCancelledOnQueue = false;

			if (!flCancelledOnQueue)
			{
				// Parked requests are removed first, so the dispatch retry started by
				// ExpertDispatching cannot assign the measurement again while the experts are
				// being cancelled.
				flCancelledOnQueue = ExpertDispatching.RemoveItem(MeasurementID);
				if (flCancelledOnQueue) flCancelled = true;
			}

			for (int i = 0; i < Experts.Count; i++)
			{
				TDispatchExpertItem item = Experts[i];

				lock (item)
				{
					bool fCancelled;
					if (item.CancelProcess(MeasurementID, out fCancelled))
					{
						// The |= keeps flCancelled true once any expert reports a cancellation;
						// later experts cannot reset it.
						flCancelled |= fCancelled;
						flCancelledOnQueue = true;
					}
				}
			}

			// The state report runs even when nothing was found to cancel. It can throw if the
			// server's reply is not valid XML.
			Measurement_State_Set(MeasurementID, 1, CallerID, ref flCancel);

			return true;
		}

		/// <summary>
		/// Cancels the measurement on every expert except the one named. A null ExceptExpertID
		/// matches no expert, because string.Equals(null) is false, so all experts are cancelled.
		/// The return value is true on every path.
		/// </summary>
		public bool CancelMeasurementProcessesOfExperts(int MeasurementID, string ExceptExpertID, out bool flCancelled)
		{
			flCancelled = false;
			bool flCancelledOnQueue = false;

			for (int i = 0; i < Experts.Count; i++)
			{
				TDispatchExpertItem item = Experts[i];

				if (!item.ExpertID.Equals(ExceptExpertID))
					lock (item)
					{
						bool fCancelled;
						if (item.CancelProcess(MeasurementID, out fCancelled))
						{
							flCancelled |= fCancelled;
							flCancelledOnQueue = true;
						}
					}
			}

			return true;
		}

		/// <summary>
		/// Cancels the processes related to the given one. A process with children has all of its
		/// children cancelled. A child has its parent and siblings cancelled, with the parent
		/// taking its slot in the list. For example, for C2 under P with children [C1, C2, C3], the
		/// list becomes [C1, P, C3], so C2 itself is left active. Returns false when neither a
		/// child list nor a parent's child list exists.
		/// </summary>
		public bool CancelMeasurementProcessAssotiatedProcesses(TExpertMeasurementProcess MeasurementProcess)
		{
			TExpertMeasurementProcess[] processes = MeasurementProcess.ChildProcesses_GetList();
			// A null list means the process has no children, so the parent's children are used
			// instead.
			if (processes == null)
			{
				TExpertMeasurementProcess parent_process = MeasurementProcess.GetParentProcess();
				if (parent_process == null) return false;

				processes = parent_process.ChildProcesses_GetList();
				if (processes == null) return false;

				for (int i = 0; i < processes.Length; i++)
					if (processes[i] == MeasurementProcess)
					{
						processes[i] = parent_process;
						break;
					}
			}

			ArrayList fullfilled_experts = new ArrayList();
			// Each affected expert is recorded only once, so its queue is saved once at the end
			// however many of its processes were cancelled.
			for (int i = 0; i < processes.Length; i++)
			{
				TExpertMeasurementProcess item_mp = processes[i];
				TDispatchExpertItem item_expert = null;
				TMeasurementProcessPriority item_priority = TMeasurementProcessPriority.Unknown;
				int item_MeasurementID = 0;

				lock (item_mp)
				{
					// A process is marked only while active. Nothing is marked at all when the
					// given process is already flagged cancelled.
					if (item_mp.IsActive() && !MeasurementProcess.flCancelled)
					{
						// The result code, the finished flag and the cancelled flag are set
						// together under the process lock, so pollers in ProcessMeasurement see a
						// finished, cancelled process on their next locked read.
						item_mp.ProcessResult.Code = TMeasurementProcessResultCode.Cancelled;
						item_mp.ProcessResult.Data = null;
						item_mp.flFinished = true;
						item_mp.flCancelled = true;

						item_expert = item_mp.Expert;
						item_priority = item_mp.Priority;
						item_MeasurementID = item_mp.MeasurementID;
					}
				}

				if (item_expert != null)
				{
					if (!fullfilled_experts.Contains(item_expert)) fullfilled_experts.Add(item_expert);
					// The SMS test is the same as on dispatch, but the message ends in a different
					// fixed word.
					if (SMSNotifier != null && !item_expert.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(this.ExpertsServer.Configuration.Dispatcher_ExpertPolicy) &&
						(item_expert.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(item_priority))
						)
					{
						string msg_header;
						if (TMeasurementProcessPriorityClass.IsCITOPriority(item_priority)) msg_header = "!!! CITO "; else msg_header = "! ";
						string msg_text = msg_header + " EGC #" + item_MeasurementID.ToString() + " otmenena";
						if (SMSNotifier != null) SMSNotifier.SendNotification(item_expert.ExpertID, item_expert.ExpertPhoneNumber(), msg_text);
					}
				}
			}

			// Queues are saved after all processes are marked, outside any process lock.
			for (int i = 0; i < fullfilled_experts.Count; i++) ((TDispatchExpertItem)fullfilled_experts[i]).ProcessQueue_Save();

			return true;
		}

		/// <summary>
		/// Moves one process, looked up by ProcessID, from one expert to another. The process is
		/// cloned, a process with the same fields is enqueued on the destination, the original is
		/// cancelled on the source, and the destination is notified by SMS. It throws when either
		/// expert ID is unknown. If the process is not found, state 3 is reported with ProcessID as
		/// the measurement number, and null is returned.
		/// </summary>
		public TExpertMeasurementProcess RedirectProcess(string SrcExpertID, int ProcessID, string DestExpertID, ref bool flCancel)
		{
			TDispatchExpertItem Src = Experts_GetItem(SrcExpertID);
			if (Src == null) throw new Exception("source expert is not found");
			TDispatchExpertItem Dest = Experts_GetItem(DestExpertID);
			if (Dest == null) throw new Exception("destination expert is not found");

			TExpertMeasurementProcess SrcProcess = Src.GetProcessByID(ProcessID);
			if (SrcProcess != null)
			{
				// The clone is taken before CancelProcessByID so the new process is built from
				// values read before the source changes them.
				TExpertMeasurementProcess src = SrcProcess.Clone();
				// The new process keeps the source's policy, sender, measurement, order, type and
				// priority; its expert queue and progress flags do not come from these arguments.
				TExpertMeasurementProcess dst = Dest.EnqueueProcess(src.DispatchExpertPolicy, src.SenderID, src.ObjectID, src.MeasurementID, src.MeasurementType, src.Order, src.ProcessType, src.Priority);

				bool flCancelled;
				Src.CancelProcessByID(ProcessID, out flCancelled);

				// GetInfo is used here only to supply the expert ID for the SMS log entry.
				TExpertItem expert = Dest.GetInfo();
				if ((Dest.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly || TMeasurementProcessPriorityClass.IsCITOPriority(src.Priority)))
					if (SMSNotifier != null && !Dest.ExpertPhoneNumber().Equals("") && TDispatchExpertPolicyClass.NotificationEnabledPolicy(ExpertsServer.Configuration.Dispatcher_ExpertPolicy))
					{
						string msg_header;
						if (TMeasurementProcessPriorityClass.IsCITOPriority(src.Priority)) msg_header = "!!! CITO "; else msg_header = "! ";
						string msg_text = msg_header + " EGC #" + src.MeasurementID.ToString() + " postupila";
						if (SMSNotifier != null) SMSNotifier.SendNotification(expert.ExpertID, Dest.ExpertPhoneNumber(), msg_text);
					}

				return dst;
			}

			// Reached only when the source has no process with that ID. ProcessID is sent in the
			// MeasurementID field of the state request.
			Measurement_State_Set(ProcessID, 3, DestExpertID, ref flCancel);

			return null;
		}

		/// <summary>
		/// A request parked in ExpertDispatching reports the Dispatching status. Otherwise the
		/// first expert that knows the measurement fills Info. Returns false when no expert reports
		/// it.
		/// </summary>
		public bool GetMeasurementProcessStatusInfo(int MeasurementID, out TMeasurementProcessStatusInfo Info)
		{
			Info = null;

			if (ExpertDispatching.IsMeasurementExist(MeasurementID))
			{
				Info = new TMeasurementProcessStatusInfo();
				Info.Status = TMeasurementProcessStatus.Dispatching;
				return true;
			}
			else
			{
				for (int i = 0; i < Experts.Count; i++)
				{
					TDispatchExpertItem item = Experts[i];

					// Each expert is locked only while it is asked, so the answer reflects one
					// expert's state at that moment rather than a snapshot of all of them.
					lock (item)
					{
						if (item.GetMeasurementProcessStatusInfo(MeasurementID, out Info))
							return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Builds a small XML request and sends it through the ESN server's ProcessRequest, passing
		/// the cancel flag by reference. The reply is parsed with LoadXml, so a reply that is not
		/// XML throws XmlException to the caller; nothing from the reply is used beyond parsing it.
		/// </summary>
		private void Measurement_State_Set(int MeasurementID, int State, string ExpertID, ref bool flCancel)
		{
			List<TExpertMeasurementProcess> fullfilled_processes = new List<TExpertMeasurementProcess>();

			XmlDocument doc2 = new XmlDocument();
			// With whitespace preserved and no indentation added, the request is serialized on one
			// line.
			doc2.PreserveWhitespace = true;
			// CreateNode with the XmlDeclaration type adds a version 1.0 declaration before the
			// root element.
			doc2.AppendChild(doc2.CreateNode(XmlNodeType.XmlDeclaration, "", ""));

			XmlNode xmlnode2 = doc2.CreateElement("", "ROOT", "");

			XmlNode xn2 = doc2.CreateElement("Type"); xn2.InnerText = "Measurement.State.Set"; xmlnode2.AppendChild(xn2);
			
			xn2 = doc2.CreateElement("MeasurementID"); xn2.InnerText = Convert.ToString(MeasurementID); xmlnode2.AppendChild(xn2);
			xn2 = doc2.CreateElement("State"); xn2.InnerText = Convert.ToString(State); xmlnode2.AppendChild(xn2);
			// For example, measurement 42, state 1 and caller E1 produce
			// <ROOT><Type>Measurement.State.Set</Type><MeasurementID>42</MeasurementID><State>1</State><CALLERID>E1</CALLERID></ROOT>.
			xn2 = doc2.CreateElement("CALLERID"); xn2.InnerText = ExpertID; xmlnode2.AppendChild(xn2);

			doc2.AppendChild(xmlnode2);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(ExpertsServer.DevicesServer.ESNServer.ProcessRequest(doc2.OuterXml, ref flCancel));
			xmlnode2 = doc.DocumentElement;
		}

		/// <summary>
		/// Queues SMS messages and sends them from one background thread, at most one per second. A
		/// failed message is moved to the end of the queue and retried on later passes.
		/// </summary>
		public class TSMSNotifier
		{
			TExpertsDispatcher Dispatcher;
			/// <summary>
			/// The port value "gate" selects TSMSGateSender; any other non-empty value is passed to
			/// TSMSSender as its port.
			/// </summary>
			TAbstractSMSSender Sender;
			/// <summary>
			/// Guarded by locking the list itself in both the producer and the consumer.
			/// </summary>
			ArrayList Notifications = new ArrayList();
			Thread ProcessThread;

			public TSMSNotifier(TExpertsDispatcher pDispatcher)
			{
				Dispatcher = pDispatcher;

				if (Dispatcher.ExpertsServer.Configuration.SMSNotifierPort.Equals("gate")) Sender = new TSMSGateSender(); else Sender = new TSMSSender(Dispatcher.ExpertsServer.Configuration.SMSNotifierPort);

				ThreadStart ts = new ThreadStart(Processing);
				ProcessThread = new Thread(ts);
				// A background thread does not keep the process alive at shutdown.
				ProcessThread.IsBackground = true;
				ProcessThread.Start();
			}

			/// <summary>
			/// Aborts the worker and ignores any exception from Abort, then destroys the sender.
			/// Messages still queued are not sent.
			/// </summary>
			public void Destroy()
			{
				if (ProcessThread != null)
				{
					try { ProcessThread.Abort(); }
					catch (Exception) { }
					ProcessThread = null;
				}

				if (Sender != null) { Sender.Destroy(); Sender = null; }
			}

			/// <summary>
			/// Only appends to the queue and returns. Duplicate messages are not merged, so every
			/// call produces its own SMS.
			/// </summary>
			public void SendNotification(string ExpertID, string ExpertPhoneNumber, string Message)
			{
				TNotification item = new TNotification();
				item.ExpertID = ExpertID;
				item.ExpertPhoneNumber = ExpertPhoneNumber;
				item.Message = Message;
				lock (Notifications)
				{
					Notifications.Add(item);
				}
			}

			/// <summary>
			/// Plain holder for one queued message.
			/// </summary>
			public class TNotification
			{
				public string ExpertID;
				public string ExpertPhoneNumber;
				public string Message;
			}

			/// <summary>
			/// Each pass peeks at the oldest message, sends it without holding the list lock so
			/// producers are not blocked by a slow send, and removes it only after the send
			/// succeeds.
			/// </summary>
			private void Processing()
			{
				// Fixes the culture of this worker thread, so culture-dependent formatting in the
				// sender does not follow the machine settings.
				Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
				while (true)
				{
					TNotification item = null;
					try
					{
						lock (Notifications)
						{
							if (Notifications.Count > 0) item = (TNotification)Notifications[0];
						}

						if (item != null)
						{
							Sender.SendMessage(item.ExpertPhoneNumber, item.Message);
							lock (Notifications)
							{
								Notifications.Remove(item);
							}
							TLog.Instance.WriteInfo("ExpertsDispatcher.SMSNotifier", "SMS is sent to expert [" + item.ExpertID + "], " + item.Message);
						}
					}
					catch (Exception E)
					{
						// After a failure the message is moved to the end. For example, if A fails
						// in [A, B], the list becomes [B, A], so B is tried one second later and A
						// after that.
						TLog.Instance.WriteError("ExpertsDispatcher.SMSNotifier", "error: " + E.Message, E);
						lock (Notifications)
						{
							if (Notifications.Contains(item)) { Notifications.Remove(item); Notifications.Add(item); }
						}
					}

					// This pause applies after every pass, sent or not, which limits sending to
					// one message per second and makes an empty queue poll once a second.
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// The three callback types receive a snapshot of the expert copied under its lock and are
		/// invoked with no expert lock held. Only the dispatched callback also receives the
		/// expert's status.
		/// </summary>
		public delegate void TDoOnExpertIsDispatchedDelegate(TExpertItem Expert, ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus ExpertStatus);
		public delegate void TDoOnMeasurementIsArrivedDelegate(TExpertItem Expert);
		public delegate void TDoOnExpertIsProcessingDelegate(TExpertItem Expert);
	}
}
