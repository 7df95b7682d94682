/*
 * Re-dispatches expert measurement processes that have stayed idle too long. A background thread
 * runs one pass per second. Each pass converts the configured timeouts into cut-off times and
 * scans every expert's process queue twice, once for urgent (CITO) processes and once for regular
 * ones. An eligible process is cloned and dispatched to another expert, and the resulting new
 * process is linked as its child. The receiving expert's queue is then saved and, if configuration
 * and the expert allow it, an SMS is sent.
 */
using System;
using EvroVio;
using System.Threading;

namespace ExpertsServer
{
    public class TExpertProcessMonitor
    {
        private TExpertsDispatcher Dispatcher;
        private Thread ProcessThread = null;
        public TExpertProcessMonitor(TExpertsDispatcher pDispatcher)
        {
            Dispatcher = pDispatcher;
        }
        public void Destroy()
        {
            Finalize();
        }

        /// <summary>
        /// Only starts the worker thread, with nothing loaded first. A second call starts another
        /// worker.
        /// </summary>
        public void Initialize()
        {
            // start experts process monitoring
            {
                ThreadStart ts = new ThreadStart(Processing);
                ProcessThread = new Thread(ts);
                ProcessThread.IsBackground = true;
                ProcessThread.Start();
            }
        }

        /// <summary>
        /// The worker is aborted, exceptions from Abort are ignored and the field is cleared, so
        /// later calls do nothing more.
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
        // ---------- Processing
        private void Processing()
        {
            while (true)
            {
                try
                {
                    Process();
                }
                catch (System.Threading.ThreadAbortException) { return; }
                catch (System.Exception) { }
                System.Threading.Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Runs one full scan over all experts. The cut-offs are computed once at the start, so
        /// every process in this pass is compared against the same moment.
        /// </summary>
        private void Process()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            // Each timeout in seconds becomes the tick value of now minus that timeout, and a
            // negative timeout yields -1, which turns that case off. For example, a timeout of 300
            // gives a cut-off five minutes in the past. A process qualifies once its latest
            // activity is older than that.
            long CITOTo = (Dispatcher.ExpertsServer.Configuration.Dispatcher_CITOMeasurementTimeout < 0 ? -1 : DateTime.Now.AddSeconds(-Dispatcher.ExpertsServer.Configuration.Dispatcher_CITOMeasurementTimeout).Ticks);
            long CITODirectTo = (Dispatcher.ExpertsServer.Configuration.Dispatcher_CITODirectMeasurementTimeout < 0 ? -1 : DateTime.Now.AddSeconds(-Dispatcher.ExpertsServer.Configuration.Dispatcher_CITODirectMeasurementTimeout).Ticks);
            long NonCITOTo = (Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITOMeasurementTimeout < 0 ? -1 : DateTime.Now.AddSeconds(-Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITOMeasurementTimeout).Ticks);
            long NonCITODirectTo = (Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITODirectMeasurementTimeout < 0 ? -1 : DateTime.Now.AddSeconds(-Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITODirectMeasurementTimeout).Ticks);
            foreach (TDispatchExpertItem Expert in Dispatcher.Experts)
            {
                // try to redispatch CITO messages
                foreach (TExpertMeasurementProcess Process in Expert.ProcessQueue)
                {
                    // The resolved policy, where None is replaced by the configured default, is
                    // used only for the dispatch call. The switch below branches on the process's
                    // own value.
                    TDispatchExpertPolicy DispatchExpertPolicy = Process.DispatchExpertPolicy;
                    if (DispatchExpertPolicy == TDispatchExpertPolicy.None) DispatchExpertPolicy = Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy;
                    bool flCITO;
                    long CITOPolicyTo;
                    switch (Process.DispatchExpertPolicy)
                    {
                        // A process whose own policy is None uses the two Direct timeouts, chosen
                        // by whether its priority is CITO.
                        case TDispatchExpertPolicy.None:
                            flCITO = TMeasurementProcessPriorityClass.IsCITOPriority(Process.Priority);
                            CITOPolicyTo = (flCITO ? CITODirectTo : NonCITODirectTo);
                            break;

                        case TDispatchExpertPolicy.FFEP:
                        case TDispatchExpertPolicy.FFZEP:
                        case TDispatchExpertPolicy.Ekaterinburg:
                        case TDispatchExpertPolicy.Arkhangelsk:
                            flCITO = TMeasurementProcessPriorityClass.IsCITOPriority(Process.Priority);
                            CITOPolicyTo = (flCITO ? CITOTo : NonCITOTo);
                            break;
                        // Under Moscow every process passes the CITO check in this pass, whatever
                        // its priority. The priority only chooses between the CITO and non-CITO
                        // cut-off.
                        case TDispatchExpertPolicy.Moscow:
                            flCITO = true;
                            CITOPolicyTo = (TMeasurementProcessPriorityClass.IsCITOPriority(Process.Priority) ? CITOTo : NonCITOTo);
                            break;
                        // Any policy not listed above is never re-dispatched in this pass.
                        default:
                            flCITO = false;
                            CITOPolicyTo = -1;
                            break;
                    }
                    // Eligible only when all of these hold: the cut-off is enabled, the process is
                    // idle and is not itself a clone, any parent process is no longer active, and
                    // the process counts as CITO here.
                    if (CITOPolicyTo > 0 &&
                        Process.IsIdleState() &&
                        !Process.flCloned &&
                        ((Process.ParentProcess == null) || !Process.ParentProcess.IsActive()) &&
                        flCITO)
                    {
                        // The latest timestamp across the process and its children is compared to
                        // the cut-off. For example, a process idle since 10:00 whose child last
                        // changed at 10:04 is measured from 10:04.
                        DateTime LastTimeStamp = Process.TimeStamp;
                        Process.ChildProcesses_GetLastTimestamp(ref LastTimeStamp);
                        if (LastTimeStamp.Ticks < CITOPolicyTo)
                        {
                            TExpertMeasurementProcess NewProcess;
                            TExpertMeasurementProcess P1 = Process;
                            // The clone serves as the source of the measurement fields. The
                            // original P1 keeps its place and receives the new process as a child.
                            TExpertMeasurementProcess P2 = P1.Clone();
                            // If the sender device can no longer be found, nothing is done, and
                            // the process is checked again on the next pass.
                            DevicesServer.TDeviceItem Device = Dispatcher.ExpertsServer.DevicesServer.Devices.Devices_GetItem(P2.SenderID);
                            if (Device != null)
                            {
                                // The process's current expert is passed to the dispatcher
                                // together with the measurement data.
                                TDispatchExpertItem ExpertItem =
                                    Dispatcher.DispatchExpert(DispatchExpertPolicy,
                                                              (TDispatchExpertOption)Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options,
                                                              Device,
                                                              P2.ObjectID,
                                                              P2.MeasurementID,
                                                              P2.MeasurementType,
                                                              P2.Order,
                                                              P2.ProcessType,
                                                              P2.Priority,
                                                              P1.Expert,
                                                              out NewProcess);
                                // A null result means no expert was found, and the process is
                                // tried again on a later pass.
                                if (ExpertItem != null)
                                {
                                    P1.ChildProcesses_Add(NewProcess);
                                    ExpertItem.ProcessQueue_Save();
                                    // sms notification service
                                    if (TDispatchExpertPolicyClass.NotificationEnabledPolicy(Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy) &&
                                        (ExpertItem.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly ||
                                         TMeasurementProcessPriorityClass.IsCITOPriority(P2.Priority)))
                                        if (Dispatcher.SMSNotifier != null &&
                                            !ExpertItem.ExpertPhoneNumber().Equals(""))
                                        {
                                            // The prefix already ends with a space, so measurement
                                            // 42 at CITO priority gives "!!! CITO  EGC #42
                                            // postupila" with two spaces.
                                            string msg = (TMeasurementProcessPriorityClass.IsCITOPriority(P2.Priority) ? "!!! CITO " : "! ") + " EGC #" + P2.MeasurementID.ToString() + " postupila";
                                            Dispatcher.SMSNotifier.SendNotification(ExpertItem.ExpertID, ExpertItem.ExpertPhoneNumber(), msg);
                                        }
                                }
                            }
                        }
                    }
                }
                // redispatch REGULAR processes
                foreach (TExpertMeasurementProcess Process in Expert.ProcessQueue)
                {
                    TDispatchExpertPolicy DispatchExpertPolicy = Process.DispatchExpertPolicy;
                    if (DispatchExpertPolicy == TDispatchExpertPolicy.None) DispatchExpertPolicy = Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy;
                    long NonCITOPolicyTo;
                    switch (Process.DispatchExpertPolicy)
                    {
                        case TDispatchExpertPolicy.None:
                            NonCITOPolicyTo = NonCITODirectTo;
                            break;

                        case TDispatchExpertPolicy.FFEP:
                        case TDispatchExpertPolicy.FFZEP:
                        case TDispatchExpertPolicy.Ekaterinburg:
                        case TDispatchExpertPolicy.Arkhangelsk:
                            NonCITOPolicyTo = NonCITOTo;
                            break;
                        default:
                            NonCITOPolicyTo = -1;
                            break;
                    }
                    // The same conditions as the first pass apply, except that the priority must
                    // be non-CITO.
                    if (NonCITOPolicyTo > 0 &&
                        Process.IsIdleState() &&
                        !Process.flCloned &&
                        ((Process.ParentProcess == null) || !Process.ParentProcess.IsActive()) &&
                        TMeasurementProcessPriorityClass.IsNonCITOPriority(Process.Priority))
                    {
                        DateTime LastTimeStamp = Process.TimeStamp;
                        Process.ChildProcesses_GetLastTimestamp(ref LastTimeStamp);
                        if (LastTimeStamp.Ticks < NonCITOPolicyTo)
                        {
                            TExpertMeasurementProcess NewProcess;
                            TExpertMeasurementProcess P1 = Process;
                            TExpertMeasurementProcess P2 = P1.Clone();
                            DevicesServer.TDeviceItem Device = Dispatcher.ExpertsServer.DevicesServer.Devices.Devices_GetItem(P2.SenderID);
                            if (Device != null)
                            {
                                TDispatchExpertItem ExpertItem;
                                // When processing domains are configured for non-CITO
                                // measurements, dispatch is limited to those domains and no option
                                // value is passed. Otherwise the same call as in the first pass is
                                // used.
                                if (Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITOMeasurementProcessingDomains != null)
                                    ExpertItem =
                                    Dispatcher.DispatchToSpecifiedDomains(DispatchExpertPolicy,
                                                                          Dispatcher.ExpertsServer.Configuration.Dispatcher_NonCITOMeasurementProcessingDomains,
                                                                          Device,
                                                                          P2.ObjectID,
                                                                          P2.MeasurementID,
                                                                          P2.MeasurementType,
                                                                          P2.Order,
                                                                          P2.ProcessType,
                                                                          P2.Priority,
                                                                          P1.Expert,
                                                                          out NewProcess);
                                else
                                    ExpertItem =
                                     Dispatcher.DispatchExpert(DispatchExpertPolicy,
                                                               (TDispatchExpertOption)Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy_Options,
                                                               Device,
                                                               P2.ObjectID,
                                                               P2.MeasurementID,
                                                               P2.MeasurementType,
                                                               P2.Order,
                                                               P2.ProcessType,
                                                               P2.Priority,
                                                               P1.Expert,
                                                               out NewProcess);
                                // On success the same linking, queue save and notification rules
                                // as the first pass apply.
                                if (ExpertItem != null)
                                {
                                    P1.ChildProcesses_Add(NewProcess);
                                    ExpertItem.ProcessQueue_Save();
                                    // sms notification service
                                    if (TDispatchExpertPolicyClass.NotificationEnabledPolicy(Dispatcher.ExpertsServer.Configuration.Dispatcher_ExpertPolicy) &&
                                        (ExpertItem.ExpertPhoneCallAcceptability() != MeasurementExperts.TExpertPhoneCallAcceptability.CITOOnly ||
                                         TMeasurementProcessPriorityClass.IsCITOPriority(P2.Priority)))
                                        if (Dispatcher.SMSNotifier != null &&
                                            !ExpertItem.ExpertPhoneNumber().Equals(""))
                                        {
                                            string msg = (TMeasurementProcessPriorityClass.IsCITOPriority(P2.Priority) ? "!!! CITO " : "! ") + " EGC #" + P2.MeasurementID.ToString() + " postupila";
                                            Dispatcher.SMSNotifier.SendNotification(ExpertItem.ExpertID, ExpertItem.ExpertPhoneNumber(), msg);
                                        }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
