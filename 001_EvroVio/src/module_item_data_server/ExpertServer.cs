/*
 * Models measurement processes assigned to experts, with helpers that sort priorities and dispatch
 * policies into groups. A TExpertMeasurementProcess holds the request identity, progress flags and
 * result. It can link to other processes as parent and children: the parent keeps an ArrayList of
 * children, and each child points back through ParentProcess. Most accessors lock the object
 * itself. Tree operations take the parent's lock and then each child's lock one after another
 * rather than nested, and they copy the child list into an array first so that children are
 * examined without holding the parent's lock. Detach unlinks a process from its parent and orphans
 * its own children.
 */
using System;
using System.Collections;
using System.Net.Sockets;

using EvroVio;

namespace ExpertsServer
{
public class TMeasurementProcessPriorityClass
{
    /// <summary>
    /// True for whichever enum member has numeric value 0, or for Minor; every other member is
    /// excluded.
    /// </summary>
    public static bool IsNonCITOPriority(TMeasurementProcessPriority P)
    {
        return (int)P == 0 || P == TMeasurementProcessPriority.Minor;
    }
    /// <summary>
    /// Only Major and Critical count here, so a member that is not zero-valued and not Minor, Major
    /// or Critical satisfies neither this check nor IsNonCITOPriority.
    /// </summary>
    public static bool IsCITOPriority(TMeasurementProcessPriority P)
    {
        return P == TMeasurementProcessPriority.Major || P == TMeasurementProcessPriority.Critical;
    }
}
//=============================================================================
public class TMeasurementProcessStatusInfo
{
    public DateTime Timestamp = new DateTime();
    public TMeasurementProcessStatus Status = TMeasurementProcessStatus.Unknown;
    public String ExpertID = "";
    public String ExpertName = "";
    public string ExpertZone = "";
}


//=============================================================================
public class TDispatchExpertPolicyClass
{
    /// <summary>
    /// True only for the FFZEP and Ekaterinburg policies; every other policy value yields false.
    /// </summary>
    public static bool NotificationEnabledPolicy(TDispatchExpertPolicy Policy)
    {
        return Policy == TDispatchExpertPolicy.FFZEP || Policy == TDispatchExpertPolicy.Ekaterinburg;
        }
    }
//=============================================================================
public class TExpertMeasurementProcess
{
    public TDispatchExpertItem Expert = null;
    /// <summary>
    /// Unlike the public fields, this is read and written through SetExpertQueue and GetExpertQueue
    /// under the object's lock; the array instance itself is stored and handed out, not copied.
    /// </summary>
    String[] ExpertQueue = null;
    public TExpertMeasurementProcess ParentProcess = null;
    public ArrayList ChildProcesses = null;
    public TDispatchExpertPolicy DispatchExpertPolicy;
    public int ID = 0;
    public DateTime TimeStamp = new DateTime();
    public String SenderID = null;
    public String SenderName = null;
    public String SenderZone = null;
    public int ObjectID = 0;
    public int MeasurementID = 0;
    public TMeasurementType MeasurementType;
    public TBillingOrder Order;
    public TMeasurementProcessType ProcessType = TMeasurementProcessType.Diagnose;
    public TMeasurementProcessPriority Priority = TMeasurementProcessPriority.Normal;
    /// <summary>
    /// Set only by Clone, marking the object as a copy rather than the live process.
    /// </summary>
    public bool flCloned = false;
    public bool flStarted = false;
    public bool flArrived = false;
    public bool flProcessing = false;
    /// <summary>
    /// DateTime.MinValue stands for "not set"; Reset returns the field to it.
    /// </summary>
    public DateTime Processing_Timestamp = DateTime.MinValue;
    public bool flFinished = false;
    public bool flCancelled = false;
    public bool flUpdated = false;
    public TMeasurementProcessResult ProcessResult;

    // other
    public volatile int NextPortionInterval = -1;
    public volatile String NextPortionThresholds = null;
    public volatile int Command = 0;
    public volatile int RequestDataCounter = 0;
    public TProcessData ProcessData = new TProcessData();

    /// <summary>
    /// Type is meant to hold one of the TYPE_ constants; it starts at 0, which is TYPE_PLAIN, and
    /// Data starts null.
    /// </summary>
    public class TProcessData
    {
     public const int TYPE_PLAIN = 0;
     public const int TYPE_TMH = 1;
     public const int TYPE_TMHWITHHEADER = 101;
     public int Type;
     public byte[] Data;
    }


     /// <summary>
     /// Reads the fields under this object's lock so the copy matches what other locked accessors
     /// see. Expert, ParentProcess, ChildProcesses, ProcessData, Command, RequestDataCounter and
     /// the NextPortion fields are not copied and keep their defaults. ExpertQueue ends up as the
     /// same array instance in both objects.
     /// </summary>
     public TExpertMeasurementProcess Clone()
     {
         TExpertMeasurementProcess Process = new TExpertMeasurementProcess();
         lock(this)
         {
             Process.DispatchExpertPolicy = this.DispatchExpertPolicy;
             Process.ExpertQueue = this.ExpertQueue;
             Process.ID = this.ID;
             Process.TimeStamp = this.TimeStamp;
             Process.SenderID = this.SenderID;
             Process.SenderName = this.SenderName;
             Process.SenderZone = this.SenderZone;
             Process.ObjectID = this.ObjectID;
             Process.MeasurementID = this.MeasurementID;
             Process.MeasurementType = this.MeasurementType;
             Process.Order = this.Order;
             Process.ProcessType = this.ProcessType;
             Process.Priority = this.Priority;
             Process.flStarted = this.flStarted;
             Process.flArrived = this.flArrived;     
             Process.flProcessing = this.flProcessing;
             Process.Processing_Timestamp = this.Processing_Timestamp;
             Process.flFinished = this.flFinished;
             Process.flCancelled = this.flCancelled;
             Process.flUpdated = this.flUpdated;
             Process.ProcessResult = this.ProcessResult;
             Process.flCloned = true;
         }
         return Process;
     }

    public void Finalize()
    {
    }

    /// <summary>
    /// Clears every progress flag, the processing timestamp and the result, and swaps in a fresh
    /// TProcessData. Identity, sender, priority, expert queue and parent/child links are left
    /// untouched.
    /// </summary>
    public void Reset() 
    {
        flStarted = false;
        flArrived = false;
        flProcessing = false;
        Processing_Timestamp = DateTime.MinValue;
        flFinished = false;
        flCancelled = false;
        flUpdated = false;
        ProcessData = new TProcessData();
        ProcessResult = default(TMeasurementProcessResult);
   }

   public int GetID()
    {
       lock(this)
       {
           return ID;
       }
    }

    public void SetExpertQueue(String[] Value)
    {
        lock(this)
        {
            ExpertQueue = Value;
         }
    }

    public String[] GetExpertQueue()
    {
        lock(this)
        {
            return ExpertQueue;
         }
    }

    /// <summary>
    /// Active means neither finished nor cancelled, so a process that has not started yet still
    /// counts as active.
    /// </summary>
    public bool IsActive()
    {
        lock(this)
        {
            return !flFinished && !flCancelled;
        }
    }

     /// <summary>
     /// Idle also requires that the process is not processing; flStarted and flArrived are not
     /// consulted.
     /// </summary>
     public bool IsIdleState()
    {
        lock(this)
        {
            return !flProcessing && !flFinished && !flCancelled;
        }
    }

    bool HasParentProcess()
    {
        lock(this)
        {
            return ParentProcess != null;
        }
    }

    public void Updated()
    {
        flUpdated = true;
    }

    public TExpertMeasurementProcess GetParentProcess()
    {
      lock(this)
      {
         return this.ParentProcess;
      }
    }

    /// <summary>
    /// The list is created on first use, so a null ChildProcesses means "no children". The parent's
    /// lock is released before the child's lock is taken, so the two are never held together.
    /// Duplicates are not checked, so adding the same child twice stores it twice.
    /// </summary>
    public void ChildProcesses_Add(TExpertMeasurementProcess Process)
    {
      lock(this)
      {
          if(ChildProcesses == null) ChildProcesses = new ArrayList();
          ChildProcesses.Add(Process);
      }

      lock(Process)
      {
          Process.ParentProcess = this;
      }
    }

    void ChildProcesses_Remove(TExpertMeasurementProcess Process)
    {
      lock(Process)
      {
          // Only the recorded parent can unlink a child; a call from any other object returns here
          // without touching its list.
          if(Process.ParentProcess != this) return;

          Process.ParentProcess = null;
      }

      lock(this)
      {
          if(ChildProcesses == null) return;
          ChildProcesses.Remove(Process);

          // Restores the null-means-empty convention that ChildProcesses_AreExist and the other
          // child helpers test.
          if(ChildProcesses.Count == 0) ChildProcesses = null;
      }
    }

    void ChildProcesses_RemoveAll()
    {
      TExpertMeasurementProcess[] ProcessList;

      lock(this)
      {
          // ChildProcesses_GetList locks this object again, which does not block because C#
          // monitors are reentrant. The list is dropped while the lock is still held, and each
          // child's back link is then cleared under that child's lock alone.
          ProcessList = ChildProcesses_GetList();
          if(ProcessList == null) return;
          ChildProcesses = null;
      }

      for(int I = 0; I < ProcessList.Length; I++)
      {
        lock(ProcessList[I])
        {
          ProcessList[I].ParentProcess = null;
        }
      }
    }

    bool ChildProcesses_AreExist()
    {
      lock(this)
      {
        return ChildProcesses == null ? false : true;
      }
    }

    /// <summary>
    /// Returns a new array so callers can iterate without holding the lock, and returns null rather
    /// than an empty array when there are no children.
    /// </summary>
    public TExpertMeasurementProcess[] ChildProcesses_GetList()
    {
      lock(this)
      {
        if(ChildProcesses == null) return null;
        TExpertMeasurementProcess[] A = new TExpertMeasurementProcess[ChildProcesses.Count];
        for(int I = 0; I < ChildProcesses.Count; I++) A[I] = (TExpertMeasurementProcess)ChildProcesses[I];
        return A;
      }
    }

    /// <summary>
    /// Timestamp is both input and output and can only be raised. Example: passed 10:00, with one
    /// active child stamped 10:05 and one cancelled child stamped 10:10, it ends at 10:05. The
    /// return value is true whenever any child exists, active or not.
    /// </summary>
    public bool ChildProcesses_GetLastTimestamp(ref DateTime Timestamp)
    {
      bool flCP = false;
      TExpertMeasurementProcess[] List;

      lock(this)
      {
        if(ChildProcesses == null) return flCP;
        List = new TExpertMeasurementProcess[ChildProcesses.Count];
        for(int I = 0; I < ChildProcesses.Count; I++) List[I] = (TExpertMeasurementProcess)ChildProcesses[I];
      }

      for(int I = 0; I < List.Length; I++)
      {
        lock(List[I])
        {
          // IsActive locks the same child again, which is allowed because the lock is reentrant.
          if(List[I].IsActive() && List[I].TimeStamp.Ticks > Timestamp.Ticks) Timestamp = List[I].TimeStamp;
          flCP = true;
        }
      }

      return flCP;
    }

    /// <summary>
    /// Having no children counts as finished. A cancelled child whose flFinished is false makes
    /// this return false.
    /// </summary>
    public bool ChildProcesses_AreFinished()
    {
      TExpertMeasurementProcess[] List;

      lock(this)
      {
        if(ChildProcesses == null) return true;
        List = new TExpertMeasurementProcess[ChildProcesses.Count];
        for(int I = 0; I < ChildProcesses.Count; I++) List[I] = (TExpertMeasurementProcess)ChildProcesses[I];
      }

      for(int I = 0; I < List.Length; I++)
      {
        lock(List[I])
        {
          if(!List[I].flFinished) return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Scans the children in insertion order and copies the result of the first finished child
    /// whose code is Succeeded into Result; Result is left unchanged when false is returned.
    /// </summary>
    public bool ChildProcesses_CheckForFinishSuccessResult(ref TMeasurementProcessResult Result)
    {
      TExpertMeasurementProcess[] List;

      lock(this)
      {
        if(ChildProcesses == null) return false;
        List = new TExpertMeasurementProcess[ChildProcesses.Count];
        for(int I = 0; I < ChildProcesses.Count; I++) List[I] = (TExpertMeasurementProcess)ChildProcesses[I];
      }

      for(int I = 0; I < List.Length; I++)
      {
        lock(List[I])
        {
          if(List[I].flFinished && List[I].ProcessResult.Code == TMeasurementProcessResultCode.Succeeded)
          {
            Result = List[I].ProcessResult;
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Unlinks from the parent first, then clears the back links of its own children; grandchildren
    /// stay attached to those children.
    /// </summary>
    public void Detach()
    {
        TExpertMeasurementProcess Parent = GetParentProcess();
        if(Parent != null) Parent.ChildProcesses_Remove(this);
        ChildProcesses_RemoveAll();
    }
}

}
