/*
 * Keeps one XML operations log per calendar day for an expert, held in memory and written to a
 * file named after the day in the log folder. Each Write...Event method locks the instance, gets
 * the OperationsLog node through OperationsLogNode and appends a MSG element whose name ends in
 * the numeric event type, with a Time child plus event-specific children. OperationsLogNode may
 * first save the in-memory document, then calls GetDayLog, which switches to a new document when
 * the day changes. Finalize writes out and drops the current document. ArchiveOldLogFiles and
 * GetSpecifiedDayLogData work on the day files already in the folder.
 */
using System;
using System.IO;

namespace ExpertsServer
{
	public class TExpertLog
	{
		// Explicit private members
		private const int Saving_TriggerCount = 0;
		
		/// <summary>
		/// Owning expert: supplies the ExpertID used for the default log folder and the archive
		/// subfolder, and the configuration path read by ArchiveOldLogFiles.
		/// </summary>
		private TDispatchExpertItem Expert;
		
		/// <summary>
		/// Name of the file behind DayLog. GetDayLog compares it with today's name to detect a day
		/// change, and GetSpecifiedDayLogData compares it with the requested day.
		/// </summary>
		private string DayLogFileName = "";
		/// <summary>
		/// In-memory log for DayLogFileName. It is null until the first GetDayLog and again after
		/// MoveDayLogToFile, so every access goes through GetDayLog first.
		/// </summary>
		private System.Xml.XmlDocument DayLog = null;
		/// <summary>
		/// Cached ROOT/OperationsLog element of DayLog that events are appended to; it is set and
		/// cleared together with DayLog.
		/// </summary>
		private System.Xml.XmlNode _OperationsLogNode = null;
		
		/// <summary>
		/// Counts checks since the last save against Saving_TriggerCount. With that constant at 0,
		/// the counter equals it on every call, so CheckForSave saves each time and resets the
		/// counter to 0.
		/// </summary>
		private int Saving_TriggerCounter = 0;
		
		/// <summary>
		/// With this constructor the log folder is derived from the expert, on demand, in
		/// LogFolder.
		/// </summary>
		public TExpertLog(TDispatchExpertItem pExpert)
		{
			this.Expert = pExpert;
		}

		private string _LogFolder = null;

		/// <summary>
		/// Uses the given folder instead of the expert-derived one; Expert stays null with this
		/// constructor.
		/// </summary>
		public TExpertLog(string pLogFolder)
		{
			this._LogFolder = pLogFolder;
		}

		/// <summary>
		/// Writes the current day log to its file and releases it; a later write reloads it from
		/// that file through GetDayLog.
		/// </summary>
		public void Finalize()
		{
			MoveDayLogToFile();
		}
		
		/// <summary>
		/// Builds day_month_year.log with no zero padding, so day 5 of month 3 gives "5_3_", then
		/// the year, then ".log". GetSpecifiedDayLogData builds names the same way, so the two must
		/// stay in step.
		/// </summary>
		private string GetCurrentDayLogFileName()
		{
			return DateTime.Now.Day.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Year.ToString() + ".log";
		}

		public string LogFolder()
		{
			// The explicit folder wins when given; otherwise the path is
			// ExpertsFolder/ExpertID/LOG. The directory is created if missing on every call, so
			// callers can write into the result directly.
			string Result = _LogFolder ?? EvroVio.TElviTro.ExpertsFolder + "/" + this.Expert.ExpertID + "/LOG";

			if(!Directory.Exists(Result))
				Directory.CreateDirectory(Result);

			return Result;
		}
		
		/// <summary>
		/// Makes sure DayLog belongs to the current day. If a document for an earlier day is open,
		/// it is saved and dropped first. Today's document is then loaded from its file or, when no
		/// file exists yet, built as ROOT with Version "0" and an empty OperationsLog.
		/// </summary>
		private void GetDayLog()
		{
			lock(this)
			{
				string NewDayLogFileName = GetCurrentDayLogFileName();

				if(DayLog != null)
				{
					if(NewDayLogFileName != DayLogFileName)
						MoveDayLogToFile();
				}
				
				// Also reached after the rollover above cleared DayLog, or when nothing has been
				// loaded yet.
				if(DayLog == null)
				{
					DayLogFileName = NewDayLogFileName;
					
					DayLog = new System.Xml.XmlDocument();
					// Keeps the whitespace of a loaded file unchanged when the document is later
					// saved back.
					DayLog.PreserveWhitespace = true;
					
					if(!Utils.File.Exists(LogFolder() + "/" + DayLogFileName))
					{
						System.Xml.XmlNode docNode = DayLog.CreateNode(System.Xml.XmlNodeType.XmlDeclaration, "", "");
						DayLog.AppendChild(docNode);

						System.Xml.XmlNode rootNode = DayLog.CreateElement("", "ROOT", "");

						System.Xml.XmlNode versionNode = DayLog.CreateElement("", "Version", "");
						versionNode.InnerText = "0";
						rootNode.AppendChild(versionNode);

						_OperationsLogNode = DayLog.CreateElement("", "OperationsLog", "");
						rootNode.AppendChild(_OperationsLogNode);

						DayLog.AppendChild(rootNode);
					}
					else
					{
						// An existing file must have a ROOT element containing OperationsLog; that
						// element becomes the node events are appended to.
						DayLog.Load(LogFolder() + "/" + DayLogFileName);

						System.Xml.XmlNode rootNode = DayLog.SelectSingleNode("ROOT");

						_OperationsLogNode = rootNode.SelectSingleNode("OperationsLog");
					}
				}
			}
		}
		
		/// <summary>
		/// Saves DayLog to its file, then sets both DayLog and the cached node to null, which
		/// forces GetDayLog to load or build a fresh document. Does nothing when no log is open.
		/// </summary>
		private void MoveDayLogToFile()
		{
			lock (this)
			{
				if(DayLog != null)
				{
					string fileName = LogFolder() + "/" + DayLogFileName;
					string TmpFileName = fileName + ".tmp";
	
					// Serializes to a .tmp file first and copies it over the real file only after
					// the save completes, so a failed save leaves the previous file content in
					// place.
					DayLog.Save(TmpFileName);
	
					File.Copy(TmpFileName, fileName, true); File.Delete(TmpFileName);
	
					DayLog = null;
					_OperationsLogNode = null;
				}
			}
		}

		/// <summary>
		/// Same write as MoveDayLogToFile, but keeps the document open for further appends.
		/// </summary>
		private void SaveDayLogToFile()
		{
			lock(this)
			{
				if(DayLog != null)
				{
					string FileName = LogFolder() + "/" + DayLogFileName;
					string TmpFileName = FileName + ".tmp";
					DayLog.Save(TmpFileName);
					File.Copy(TmpFileName, FileName, true); File.Delete(TmpFileName);
				}
			}
		}
		
		/// <summary>
		/// Runs before the node is handed out, so a save stores the document as it was before the
		/// record the caller is about to append. That record reaches the file at the next save, at
		/// a day rollover or at Finalize.
		/// </summary>
		private void CheckForSave()
		{
			lock(this)
			{
				if(Saving_TriggerCounter == Saving_TriggerCount)
				{
					SaveDayLogToFile();
					Saving_TriggerCounter = 0;
				}
				else
					Saving_TriggerCounter++;
			}
		}

		/// <summary>
		/// Moves or deletes *.log files in the log folder whose last write time is more than
		/// Expert_LogFileLifeTime days before now. With a lifetime of 30, a file last written 31
		/// days ago is affected and one written 29 days ago is kept.
		/// </summary>
		public void ArchiveOldLogFiles()
		{
			string logsDir = this.LogFolder();
			DateTime oldestDate = DateTime.Now.AddDays(-this.Expert.ExpertsDispatcher.ExpertsServer.Configuration.Expert_LogFileLifeTime);
			
			DirectoryInfo di = new DirectoryInfo(logsDir);
			FileInfo[] files = di.GetFiles("*.log");
			
			foreach(FileInfo fi in files)
			{
				if(fi.LastWriteTime.Ticks < oldestDate.Ticks)
				{
					// A non-empty archive folder receives the files under a subfolder named by
					// ExpertID; an empty setting means old files are deleted outright.
					if(this.Expert.ExpertsDispatcher.ExpertsServer.Configuration.Expert_ArchiveFolder != "")
					{
						string dirName = this.Expert.ExpertsDispatcher.ExpertsServer.Configuration.Expert_ArchiveFolder + "/" + this.Expert.ExpertID;
						Directory.CreateDirectory(dirName);
						
						// Removes an archived file of the same name first, because FileInfo.MoveTo
						// fails when the destination already exists.
						if(Utils.File.Exists(dirName + "/" + fi.Name))
							File.Delete(dirName + "/" + fi.Name);
						
						fi.MoveTo(dirName + "/" + fi.Name);
					}
					else
						fi.Delete();
				}
			}
		}
		
		/// <summary>
		/// Pass false to append without going through CheckForSave;
		/// WriteMeasurementProcessIsArrivedEvent does this.
		/// </summary>
		public System.Xml.XmlNode OperationsLogNode(bool flCheckForSave)
		{
			if(flCheckForSave)
				CheckForSave();
			
			GetDayLog();
			
			return _OperationsLogNode;
		}
		
		public System.Xml.XmlNode OperationsLogNode()
		{
			return OperationsLogNode(true);
		}
		
		/// <summary>
		/// Returns the bytes of the log for the day in DayDate, an OLE Automation date. Its time
		/// part does not matter, since only day, month and year form the name. Returns false, with
		/// LogData null, when no such file exists.
		/// </summary>
		public bool GetSpecifiedDayLogData(double DayDate, out byte[] LogData)
		{
			LogData = null;
			
			lock(this)
			{
				// Checking for log-file availability

				DateTime DT = DateTime.FromOADate(DayDate);
				string SpecifiedDayLogFileName = DT.Day.ToString() + "_" + DT.Month.ToString() + "_" + DT.Year.ToString() + ".log";
				
				// Loads or rolls over the current day first, so DayLogFileName names today and the
				// comparison below picks the right source.
				GetDayLog();
				
				// Past days are read from their files; the current day is serialized from memory,
				// so records not yet saved are included.
				if(SpecifiedDayLogFileName != DayLogFileName)
				{
					string FileName = LogFolder() + "/" + SpecifiedDayLogFileName;
					
					if(!Utils.File.Exists(FileName))
						return false;
					
					// Loading data from file
					
					FileStream FS = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					
					try
					{
						LogData = new byte[FS.Length];
						FS.Read(LogData, 0, LogData.Length);
					}
					finally
					{
						FS.Close();
					}
				}
				else
				{
					// Taking data of current day log from memory
					
					MemoryStream MS = new MemoryStream();
					
					try
					{
						DayLog.Save(MS);
						LogData = MS.ToArray();
					}
					finally
					{
						MS.Close();
					}
				}
			}
			
			return true;
		}

		/// <summary>
		/// Records a login with the given address. Each writer locks the instance for the whole
		/// append, and the nested locks taken by OperationsLogNode are reentrant on the same
		/// thread.
		/// </summary>
		public void WriteLoginEvent(string Address)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			// The element name is "MSG" followed by the integer value of the event type, so
			// readers identify the event by that number.
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevLogin)).ToString(), "");

				System.Xml.XmlNode Record_Time = Records.OwnerDocument.CreateElement("", "Time", "");
				// Time is stored as the OLE Automation date of now, converted to text with
				// double.ToString.
				Record_Time.InnerText = DateTime.Now.ToOADate().ToString();

			MSG.AppendChild(Record_Time);

				System.Xml.XmlNode Record_Address = Records.OwnerDocument.CreateElement("", "Address", "");
				Record_Address.InnerText = Address;
			MSG.AppendChild(Record_Address);

			Records.AppendChild(MSG);
			}
		}
		
		/// <summary>
		/// A logout record carries only the time.
		/// </summary>
		public void WriteLogoutEvent()
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevLogout)).ToString(), "");

				System.Xml.XmlNode Record_Time = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_Time.InnerText = DateTime.Now.ToOADate().ToString();

			MSG.AppendChild(Record_Time);

			Records.AppendChild(MSG);
			}
		}

		/// <summary>
		/// The work mode is written as its integer value.
		/// </summary>
		public void WriteExpertSetWorkModeEvent(TExpertWorkMode WorkMode)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevSetWorkMode)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_WorkMode = Records.OwnerDocument.CreateElement("", "WorkMode", "");
				Record_WorkMode.InnerText = ((int)WorkMode).ToString();
			MSG.AppendChild(Record_WorkMode);
			
			
			Records.AppendChild(MSG);
			}
		}

		public void WriteProcessMeasurementEvent(int MeasurementID)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevProcessMeasurement)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
			
			Records.AppendChild(MSG);
			}
		}

		/// <summary>
		/// Enum arguments are written as their integer values and SenderID as given.
		/// </summary>
		public void WriteProcessMeasurementWithPriorityEvent(string SenderID, EvroVio.TMeasurementType MeasurementType, int MeasurementID, TMeasurementProcessType ProcessType, TMeasurementProcessPriority Priority)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();

			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevProcessMeasurementWithPriority)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_SenderID = Records.OwnerDocument.CreateElement("", "SenderID", "");
				Record_SenderID.InnerText = SenderID;
			MSG.AppendChild(Record_SenderID);
			
				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);

				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
				System.Xml.XmlNode Record_ProcessType = Records.OwnerDocument.CreateElement("", "ProcessType", "");
				Record_ProcessType.InnerText = ((int)ProcessType).ToString();
			MSG.AppendChild(Record_ProcessType);
			
				System.Xml.XmlNode Record_Priority = Records.OwnerDocument.CreateElement("", "Priority", "");
				Record_Priority.InnerText = ((int)Priority).ToString();
			MSG.AppendChild(Record_Priority);
			
			
			Records.AppendChild(MSG);
			}
		}

		public void WriteMeasurementProcessIsArrivedEvent(string SenderID, EvroVio.TMeasurementType MeasurementType, int MeasurementID)
		{
			lock(this)
			{
			// Appends without calling CheckForSave, so this record changes neither the save
			// counter nor the file.
			System.Xml.XmlNode Records = OperationsLogNode(false);

			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevMeasurementProcessIsArrived)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_SenderID = Records.OwnerDocument.CreateElement("", "SenderID", "");
				Record_SenderID.InnerText = SenderID;
			MSG.AppendChild(Record_SenderID);
			
				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);
			
				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
			
			Records.AppendChild(MSG);
			}
		}

		/// <summary>
		/// Same fields as the arrived event, but this one goes through CheckForSave.
		/// </summary>
		public void WriteMeasurementProcessIsProcessingEvent(string SenderID, EvroVio.TMeasurementType MeasurementType, int MeasurementID)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();

			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevMeasurementProcessIsProcessing)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_SenderID = Records.OwnerDocument.CreateElement("", "SenderID", "");
				Record_SenderID.InnerText = SenderID;
			MSG.AppendChild(Record_SenderID);
			
				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);
			
				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
			
			Records.AppendChild(MSG);
			}
		}

		/// <summary>
		/// Adds Priority and the integer value of Result.Code to the measurement fields.
		/// </summary>
		public void WriteMeasurementProcessIsFinishedEvent(string SenderID, EvroVio.TMeasurementType MeasurementType, int MeasurementID, TMeasurementProcessPriority Priority, TMeasurementProcessResult Result)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();

			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevMeasurementProcessIsFinished)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_SenderID = Records.OwnerDocument.CreateElement("", "SenderID", "");
				Record_SenderID.InnerText = SenderID;
			MSG.AppendChild(Record_SenderID);
			
				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);
			
				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
				System.Xml.XmlNode Record_Priority = Records.OwnerDocument.CreateElement("", "Priority", "");
				Record_Priority.InnerText = ((int)Priority).ToString();
			MSG.AppendChild(Record_Priority);
			
				System.Xml.XmlNode Record_Result = Records.OwnerDocument.CreateElement("", "Result", "");
				Record_Result.InnerText = ((int)(Result.Code)).ToString();
			MSG.AppendChild(Record_Result);
			
			
			Records.AppendChild(MSG);
			}
		}
		
		/// <summary>
		/// ConsultantID holds the ID of the expert whose consultancy is requested.
		/// </summary>
		public void WriteRequestExpertConsultancyEvent(EvroVio.TMeasurementType MeasurementType, int MeasurementID, string ConsultancyExpertID, TMeasurementProcessPriority Priority)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevRequestExpertConsultancy)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);
			
				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
				System.Xml.XmlNode Record_ConsultantID = Records.OwnerDocument.CreateElement("", "ConsultantID", "");
				Record_ConsultantID.InnerText = ConsultancyExpertID.ToString();
			MSG.AppendChild(Record_ConsultantID);
			
				System.Xml.XmlNode Record_Priority = Records.OwnerDocument.CreateElement("", "Priority", "");
				Record_Priority.InnerText = ((int)Priority).ToString();
			MSG.AppendChild(Record_Priority);
			
			
			Records.AppendChild(MSG);
			}
		}

		/// <summary>
		/// RecipientID holds the expert the measurement is redirected to.
		/// </summary>
		public void WriteRedirectEvent(EvroVio.TMeasurementType MeasurementType, int MeasurementID, string RedirectionExpertID, TMeasurementProcessPriority Priority)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevRedirect)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_MeasurementType = Records.OwnerDocument.CreateElement("", "MeasurementType", "");
				Record_MeasurementType.InnerText = ((int)MeasurementType).ToString();
			MSG.AppendChild(Record_MeasurementType);
			
				System.Xml.XmlNode Record_MeasurementID = Records.OwnerDocument.CreateElement("", "MeasurementID", "");
				Record_MeasurementID.InnerText = MeasurementID.ToString();
			MSG.AppendChild(Record_MeasurementID);
			
				System.Xml.XmlNode Record_RecipientID = Records.OwnerDocument.CreateElement("", "RecipientID", "");
				Record_RecipientID.InnerText = RedirectionExpertID.ToString();
			MSG.AppendChild(Record_RecipientID);
			
				System.Xml.XmlNode Record_Priority = Records.OwnerDocument.CreateElement("", "Priority", "");
				Record_Priority.InnerText = ((int)Priority).ToString();
			MSG.AppendChild(Record_Priority);
			
			
			Records.AppendChild(MSG);
			}
		}
		
		/// <summary>
		/// Stores the recipient and the full message text as element text; XmlDocument escapes that
		/// text when the log is saved.
		/// </summary>
		public void WriteSendTextMessageToExpertEvent(string RecipientID, string TextMessage)
		{
			lock(this)
			{
			System.Xml.XmlNode Records = OperationsLogNode();
			
			System.Xml.XmlNode MSG = Records.OwnerDocument.CreateElement("", "MSG" + ((int)(TOperationMessageType.omevSendTextMessageToExpert)).ToString(), "");

				System.Xml.XmlNode Record_DateTime = Records.OwnerDocument.CreateElement("", "Time", "");
				Record_DateTime.InnerText = DateTime.Now.ToOADate().ToString();
			MSG.AppendChild(Record_DateTime);

				System.Xml.XmlNode Record_RecipientID = Records.OwnerDocument.CreateElement("", "RecipientID", "");
				Record_RecipientID.InnerText = RecipientID.ToString();
			MSG.AppendChild(Record_RecipientID);
			
				System.Xml.XmlNode Record_TextMessage = Records.OwnerDocument.CreateElement("", "Message", "");
				Record_TextMessage.InnerText = TextMessage.ToString();
			MSG.AppendChild(Record_TextMessage);
			
			
			Records.AppendChild(MSG);
			}
		}
	}
}
