/*
 * Runs one expert client connection on its own background thread: a handshake and credential
 * check, a login that claims the expert's dispatcher item, then a polling loop that pushes queued
 * measurement processes and text and voice messages to the client and handles the client's
 * replies. Another expert's session, or the dispatcher, fills the item's process and message
 * queues, and this thread drains them under locks on the item and on each process. A newer login
 * of the same expert evicts the older session by setting its cancel and termination flags, then
 * waits for the item's Session slot to be cleared. Destroy stops the session from outside and
 * waits for the thread to finish its cleanup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Globalization;

using EvroVio;
using DevicesAdapters;
using SocketConnection;

using MeasurementExperts;
using DevicesServer;

namespace ExpertsServer
{

	/// <summary>
	/// Each instance owns one socket connection and one worker thread; the thread is started by the
	/// constructor and runs DoProcess until the client logs out, the connection fails, the session
	/// is evicted or Destroy is called.
	/// </summary>
	public class TExpertSession
	{
		/// <summary>
		/// Owning server; it supplies the configuration, experts dispatcher, database adapter and
		/// devices server used throughout the session.
		/// </summary>
		private TExpertsServer Server;

		/// <summary>
		/// Public because a newer login of the same expert sets this connection's flCancel to break
		/// this session's blocking socket calls.
		/// </summary>
		public TSocketConnection Connection;

		/// <summary>
		/// Worker thread running DoProcess; Destroy joins it and then sets it to null, so a second
		/// Destroy skips the join.
		/// </summary>
		private Thread Processing;
		/// <summary>
		/// Checked by the main loop at the top of each pass; set by Destroy or by an evicting
		/// login, and also used to suppress error logging for exceptions raised after termination
		/// was requested.
		/// </summary>
		public bool flTerminated = false;

		/// <summary>
		/// Seconds between keep-alive writes; at 600 a pair of zero descriptors is sent about every
		/// ten minutes.
		/// </summary>
		private const int CheckpointInterval = 600;

		/// <summary>
		/// Fields are assigned before the thread starts, so DoProcess always sees the server and
		/// the connection set.
		/// </summary>
		public TExpertSession(TExpertsServer pServer, TSocketConnection pConnection)
		{
		Server = pServer;
		Connection = pConnection;

		ThreadStart ts = new ThreadStart(DoProcess);
		Processing = new Thread(ts);
		// A background thread does not keep the process alive if a session is still blocked on its
		// socket at shutdown.
		Processing.IsBackground = true;
		Processing.Start();
		}

		/// <summary>
		/// Sets the connection cancel flag first so that pending socket calls abort, then the loop
		/// flag, then blocks until DoProcess has returned, including its logout bookkeeping and the
		/// socket close.
		/// </summary>
		public void Destroy()
		{
		Connection.flCancel = true;

		flTerminated = true;
		if (Processing != null)
			{
			Processing.Join();
			Processing = null;
			}
		}

		/// <summary>
		/// Protocol order: the server writes its protocol version, then reads the expert ID, then a
		/// security descriptor; it replies with 1 or a negative error code, checks the database,
		/// waits for TermLogin, claims the item, sends the configuration and enters the loop. Every
		/// failure path replies with a code where one is defined and then throws, so the finally
		/// blocks close the socket and release the item.
		/// </summary>
		private void DoProcess()
		{
		TMessage Message;

		TDispatchExpertItem Robot = null;

		// Registered before any I/O and removed in the outermost finally, so the server's list
		// holds this session for exactly as long as the thread runs, whatever the exit path.
		Server.ExpertSessions.Add(this);
		try
			{
			// Pins the thread culture so culture-sensitive formatting on this thread does not
			// depend on the host settings.
			Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");

			// Placeholder shown in log lines when the session fails before the expert ID has been
			// read.
			string sRobotID = "??";
			try
				{
				try
					{
					Connection.socket.Init();

					IPEndPoint ip = (IPEndPoint)Connection.socket.RemoteEndPoint;

					// The server speaks first, announcing its protocol version before reading
					// anything from the client.
					TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);

					int To = 30; //сек.
					//
					int ExpertIDLen = TConnection.Connection_ReadDescriptor(Connection, To);
					// A negative length ends the session through the IOException handler, which
					// closes the socket without logging.
					if (ExpertIDLen < 0)
						throw (new IOException("!!! Invalid expert ID length"));
					MemoryStream ExpertIDStream = new MemoryStream();
					// The buffer is capped at 256 bytes, so a large claimed length is read in
					// pieces rather than allocated at once; for a length of 600 the chunks are
					// 256, 256 and 88. A length of 0 gives an empty buffer, the loop never runs
					// and the ID is empty.
					byte[] ExpertIDChunk = new byte[Math.Min(ExpertIDLen, 256)];
					while (ExpertIDStream.Length < ExpertIDLen)
						{
						// The cast is in range because the minimum never exceeds the buffer length
						// of at most 256.
						int ChunkLen = (int)Math.Min(ExpertIDChunk.Length, ExpertIDLen - ExpertIDStream.Length);
						TConnection.Connection_ReadData(Connection, ExpertIDChunk, ChunkLen, To);
						ExpertIDStream.Write(ExpertIDChunk, 0, ChunkLen);
						}
					byte[] ExpertID = ExpertIDStream.ToArray();

					//
					ASCIIEncoding Encoding = new ASCIIEncoding();
					// Decoded as ASCII; this same local Encoding variable is reused later in the
					// method for every sender and recipient ID sent or received.
					sRobotID = Encoding.GetString(ExpertID, 0, ExpertID.Length);

					//
					TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] connection is established");
					
					//
					int SecurityDescriptorLen = TConnection.Connection_ReadDescriptor(Connection, To);
					byte[] SecurityDescriptor;
					// A zero or negative length leaves the descriptor null, and the security test
					// is called with null.
					if (SecurityDescriptorLen > 0)
						{
						SecurityDescriptor = new byte[SecurityDescriptorLen];
						TConnection.Connection_ReadData(Connection, SecurityDescriptor, SecurityDescriptor.Length, To);
						}
					else
						SecurityDescriptor = null;

					//
					bool flSecurity = false;
					// Returns null for an unknown ID; the code below then replies -3, so Robot is
					// non-null everywhere after the credential check.
					Robot = Server.ExpertsDispatcher.Experts_GetItem(sRobotID);
					if (Robot != null)
						{
						// The name and password are read under the item lock, the same lock this
						// file uses for the item's other shared fields.
						lock (Robot)
							{
							flSecurity = TConnection.TestSecurityDescriptorV1(SecurityDescriptor, Robot.ExpertName, Robot.ExpertPassword); // version=1
							}
						}

					//
					if (flSecurity == true)
						{
						TConnection.Connection_WriteDescriptor(Connection, 1);
						}
					else
						{
						if (Robot != null)
							{
							TConnection.Connection_WriteDescriptor(Connection, -4);
							throw (new Exception("!!! Expert name or password error"));
							}
						else
							{
							TConnection.Connection_WriteDescriptor(Connection, -3);
							throw (new Exception("!!! Expert is not found"));
							}
						}

					//
					if (Server.DatabaseAdapter.IsConnected())
						{
						int Res = Server.DatabaseAdapter.IsExpertEnabled(sRobotID);
						if (Res != 1)
							{
							TConnection.Connection_WriteDescriptor(Connection, Res);
							throw (new Exception("!!! Expert is disabled in database - " + sRobotID + ", RC = " + Res.ToString()));
							}
						}

					//
					bool flSendedManualSMS = false;
					// The first message after authentication must be TermLogin; anything else gets
					// -2 in the else branch and ends the session.
					Message = (TMessage)TConnection.Connection_ReadDescriptor(Connection);
					if (Message == TMessage.TermLogin)
						{
						// An evicted session has up to 1200 seconds to release the item before
						// this login gives up.
						DateTime TimeoutT = System.DateTime.Now.AddSeconds(1200);

						// Each pass either claims a free Session slot under the item lock or tells
						// the current holder to cancel and stop, then retries after 100 ms; the
						// slot becomes free only when the old session's finally block sets it to
						// null, so the claim succeeds on the first pass after that.
						while (true)
							{
							lock (Robot)
								{
								if (Robot.Session == null)
									{
									Robot.Session = this;
									Robot.Status = TMeasurementExpertStatus.Online;
									Robot.OnlineStatusTimestamp = System.DateTime.Now.ToOADate();
									Robot.Log.WriteLoginEvent();
									break;
									}
								else
									{
									// The old session's own thread does the cleanup; only its
									// flags are set here, which avoids joining another session's
									// thread while holding the item lock.
									TExpertSession s = Robot.Session;

									s.Connection.flCancel = true;
									s.flTerminated = true;
									}
								}

							System.Threading.Thread.Sleep(100);
							if (System.DateTime.Now > TimeoutT)
								{
								// -5 tells the client that the previous login could not be evicted
								// within the deadline.
								TConnection.Connection_WriteDescriptor(Connection, -5);
								throw (new Exception("!!! Expert is already logged in"));
								}
							}

						//
						try
							{
							// Login acknowledged; from here until the end of this try the finally
							// block below runs and returns the item to offline.
							TConnection.Connection_WriteDescriptor(Connection, 1);

							//
							if (Server.DatabaseAdapter.IsConnected())
								Server.DatabaseAdapter.SetExpertOnlineStatus(sRobotID, true);

							//
							TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] is logged in");

							//
							byte[] Data;
							// Per-expert database info takes precedence and the server-wide info
							// is used when it returns null; a failure is reported to the client as
							// -1 and then rethrown.
							try
								{
								Data = Robot.GetDatabaseInfo();
								if (Data == null)
									Data = Server.GetDatabaseInfo();
								}
							catch (Exception)
								{
								TConnection.Connection_WriteDescriptor(Connection, -1);
								throw;
								}

							//
							TConnection.Connection_WriteDescriptor(Connection, Data.Length);
							TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Data, Robot.EncryptionPassword()));

							//
							TConnection.Connection_WriteDescriptor(Connection, Server.ItemsDataServer.Configuration.ListeningPort);

							//
							TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] configuration has been sent");

							//
							DateTime CheckPointT = DateTime.Now.AddSeconds(CheckpointInterval);

							// Each pass pushes process changes, then text messages, then voice
							// messages, reads at most one client message if a header is waiting,
							// sleeps 100 ms, expires overdue processes and sends a keep-alive when
							// due; it ends on flTerminated or on TermSession.
							while (flTerminated == false)
								{
								//
								lock (Robot)
									{
									// Per process, checked in order: a cancelled process is
									// announced and removed, a process not yet started is
									// announced, an updated process gets an update notice and
									// nothing else this pass, and otherwise any pending process
									// data is sent.
									foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
										{
										lock (p)
											{
											//
											if (p.flCancelled)
												{
												//
												try
													{
													TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.CancelCommand);
													TConnection.Connection_WriteDescriptor(Connection, p.ID);
													}
												finally
													{
													p.flFinished = true;
													Robot.RemoveProcess(p);
													}

												//
												continue;
												}

											//
											if (p.flStarted == false)
												{
												// Standard announcements omit the measurement type
												// descriptor: the ID, then the encrypted sender ID,
												// then the object, measurement, process type and
												// priority. All other types send the type between
												// the measurement ID and the process type, so the
												// client must pick its read layout from the message
												// code.
												if (p.MeasurementType == TMeasurementType.Standard)
													{
													TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.MeasurementIsReady);
													TConnection.Connection_WriteDescriptor(Connection, p.ID);
													
													//
													var Coder = Encoding;
													byte[] ArrayData = Coder.GetBytes(p.SenderID);
													TConnection.Connection_WriteDescriptor(Connection, ArrayData.Length);
													TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ArrayData, Robot.EncryptionPassword()));
												
													//
													TConnection.Connection_WriteDescriptor(Connection, p.ObjectID);
													TConnection.Connection_WriteDescriptor(Connection, p.MeasurementID);
													TConnection.Connection_WriteDescriptor(Connection, (int)p.ProcessType);
													TConnection.Connection_WriteDescriptor(Connection, (int)p.Priority);
													}
												else
													{
													TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.FullDisclosure_MeasurementIsReady);
													TConnection.Connection_WriteDescriptor(Connection, p.ID);
													
													//
													var Coder = Encoding;
													byte[] ArrayData = Coder.GetBytes(p.SenderID);
													TConnection.Connection_WriteDescriptor(Connection, ArrayData.Length);
													TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ArrayData, Robot.EncryptionPassword()));
												
													//
													TConnection.Connection_WriteDescriptor(Connection, p.ObjectID);
													TConnection.Connection_WriteDescriptor(Connection, p.MeasurementID);
													TConnection.Connection_WriteDescriptor(Connection, (int)p.MeasurementType);
													TConnection.Connection_WriteDescriptor(Connection, (int)p.ProcessType);
													TConnection.Connection_WriteDescriptor(Connection, (int)p.Priority);
													}

												//
												Robot.Log.WriteProcessMeasurementWithPriorityEvent(p.SenderID, p.MeasurementType, p.MeasurementID, p.ProcessType, p.Priority);

												//
												p.flFinished = false;
												p.flArrived = false;
												if (TMeasurementTypeHelper.Expert_KeepProcessing(p.MeasurementType) == false)
													p.flProcessing = false;
												p.flStarted = true;
												}

											//
											if (p.flUpdated)
												{
												try
													{
													TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.UpdateMeasurement);
													TConnection.Connection_WriteDescriptor(Connection, p.ID);
													TConnection.Connection_WriteDescriptor(Connection, 0); // Undefined Type
													}
												finally
													{
													p.flUpdated = false;
													}

												continue;
												}

											//
											int ProcessDataType = 0;
											byte[] ProcessData;
											// The chunk is taken and cleared under the process
											// data lock, so each stored chunk is handed out once
											// by this session.
											lock (p.ProcessData)
												{
												if (p.ProcessData.Data != null)
													{
													ProcessDataType = p.ProcessData.Type;
													ProcessData = p.ProcessData.Data;
													p.ProcessData.Data = null;
													}
												else
													ProcessData = null;
												}

											//
											if (ProcessData != null)
												{
												// Layout: message code, process ID, a zero type, the
												// data type, the length and the raw bytes; unlike
												// the ID strings this payload is not encrypted here.
												TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.ProcessDataUpdate);
												TConnection.Connection_WriteDescriptor(Connection, p.ID);
												TConnection.Connection_WriteDescriptor(Connection, 0); // Undefined Type
												TConnection.Connection_WriteDescriptor(Connection, ProcessDataType); 
												TConnection.Connection_WriteDescriptor(Connection, ProcessData.Length);
												TConnection.Connection_WriteData(Connection, ProcessData);
												}
											}
										}
									}

								//
								lock (Robot)
									{
									// Senders add to this queue under this item's lock, as the
									// SendTextMessageToExpert case shows, so draining and clearing
									// under the same lock loses no message added in between.
									if (Robot.TextMessageQueue.Count > 0)
										{
										for (int i = 0; i < Robot.TextMessageQueue.Count; i++)
											{
											TExpertTextMessage r = (TExpertTextMessage)Robot.TextMessageQueue[i];

											TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.TextMessage);

											//
											System.Text.Encoding Coder = Encoding;
											byte[] ArrayData = Coder.GetBytes(r.SenderID);
											TConnection.Connection_WriteDescriptor(Connection, ArrayData.Length);
											if (ArrayData.Length > 0)
												TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ArrayData, Robot.EncryptionPassword()));

											//
											Coder = System.Text.Encoding.GetEncoding(1251);
											ArrayData = Coder.GetBytes(r.Message);
											// An empty body sends length 0 and no payload, which
											// the client must accept.
											TConnection.Connection_WriteDescriptor(Connection, ArrayData.Length);
											if (ArrayData.Length > 0)
												TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ArrayData, Robot.EncryptionPassword()));
											}
										Robot.TextMessageQueue.Clear();
										}
									}

								//
								lock (Robot)
									{
									// Same drain-and-clear pattern as the text queue; the voice
									// payload is already bytes and is only encrypted.
									if (Robot.VoiceMessageQueue.Count > 0)
										{
										for (int i = 0; i < Robot.VoiceMessageQueue.Count; i++)
											{
											TExpertVoiceMessage r = (TExpertVoiceMessage)Robot.VoiceMessageQueue[i];

											TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.VoiceMessage);

											//
											var Coder = Encoding;
											byte[] ArrayData = Coder.GetBytes(r.SenderID);
											TConnection.Connection_WriteDescriptor(Connection, ArrayData.Length);
											if (ArrayData.Length > 0)
												TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ArrayData, Robot.EncryptionPassword()));

											//
											TConnection.Connection_WriteDescriptor(Connection, r.Message.Length);
											if (r.Message.Length > 0)
												TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(r.Message, Robot.EncryptionPassword()));
											}
										Robot.VoiceMessageQueue.Clear();
										}
									}

								//
								if (Connection.socket.Available >= 4)
									{
									Message = (TMessage)TConnection.Connection_ReadDescriptor(Connection);
									ExpertsServerDefines.CheckMessage(Message);

									// A client-initiated logout ends the loop without sending
									// TermConnection; the flag makes the finally block send the
									// standby SMS notice.
									if (Message == TMessage.TermSession)
										{
										flSendedManualSMS = true;
										break;
										}

									switch (Message)
										{
										case TMessage.CheckPoint:
											// Sleep(0) only yields the time slice; a checkpoint
											// carries no payload and needs no reply.
											System.Threading.Thread.Sleep(0);

											TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] checkpoint");
											break;

										case TMessage.MeasurementIsArrived:
											//
											int xxID = TConnection.Connection_ReadDescriptor(Connection);

											//
											bool flManyControl = (Robot.ProcessQueue.Count <= 50);

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == xxID)
														{
														p.flArrived = true;

														if (flManyControl)
															Robot.Log.WriteMeasurementProcessIsArrivedEvent(p.SenderID, p.MeasurementType, p.MeasurementID);
														break;
														}
													}
												}

											break;

										// Marks the matching process as in progress, keeps the
										// time it first entered processing, saves the queue, then
										// asks the dispatcher to cancel other processes of the
										// same measurement, either across experts by measurement
										// ID or only the associated ones, as configured.
										case TMessage.MeasurementIsProcessing:
											int xID = TConnection.Connection_ReadDescriptor(Connection);

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == xID)
														{
														p.flProcessing = true;
														if (p.Processing_Timestamp == System.DateTime.MinValue)
															p.Processing_Timestamp = System.DateTime.Now;

														//
														Robot.ProcessQueue_Save();

														//
														if (Server.Configuration.Option_flCancelProcessDuplicatesByMeasurementID)
															{
															bool flSended;
															Server.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(p.MeasurementID, Robot.ExpertID, out flSended);
															}
														else
															{
															Server.ExpertsDispatcher.CancelMeasurementProcessAssotiatedProcesses(p);
															}

														//
														Robot.Log.WriteMeasurementProcessIsProcessingEvent(p.SenderID, p.MeasurementType, p.MeasurementID);
														break;
														}
													}
												}

											break;

										case TMessage.MeasurementIsProcessed:
											// Payload: process ID, result code, then an optional
											// encrypted result decrypted in place; it is read in
											// full even when no matching process is found, which
											// keeps the stream aligned.
											int ID = TConnection.Connection_ReadDescriptor(Connection);

											TMeasurementProcessResult Result = default(TMeasurementProcessResult);
											Result.Code = (TMeasurementProcessResultCode)TConnection.Connection_ReadDescriptor(Connection);
											int xsize = TConnection.Connection_ReadDescriptor(Connection);
											if (xsize > 0)
												{
												Result.Data = new byte[xsize];
												TConnection.Connection_ReadData(Connection, Result.Data);
												TConnection.DecryptDataV1(Result.Data, Robot.EncryptionPassword());
												}

											//
											TExpertMeasurementProcess Process = null;
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == ID)
														{
														Process = p;
														break;
														}
													}
												}

											//
											if (Process != null)
												{
												// A non-negative code counts as success: the result
												// is stored, the processed count increases and,
												// unless the database is disconnected or the expert
												// is a redispatcher, the order is recorded.
												if ((int)Result.Code >= 0) // IsSucceeded
													{
													lock (Process)
														{
														Process.ProcessResult = Result;
														Process.flFinished = true;
														}

													lock (Robot)
														{
														Robot.ProcessedCount++;
														if (Server.DatabaseAdapter.IsConnected() &&
															Robot.ExpertRole != TMeasurementExpertRole.Redispatcher)
															{
															// An order ID of 0 means no order yet, so one is
															// started and the ID is checked again; if it is
															// still 0 nothing is written.
															if (Process.Order.OrderID == 0)
																Server.DatabaseAdapter.StartMeasurementOrder(Process.Order, Process.SenderID, Process.MeasurementType, Process.MeasurementID, Robot.ExpertID);

															if (Process.Order.OrderID != 0)
																{
																//
																if (Process.ProcessResult.Code == TMeasurementProcessResultCode.Succeeded)
																	{
																	string ItemPatientName, ItemPatientPhone, ItemPatientAddress;
																	Server.DevicesServer.ESNServer.GetPatientInfo(Process.MeasurementID, out ItemPatientName, out ItemPatientPhone, out ItemPatientAddress);
																	//

																	string ItemXmlInfo;
																	Server.DevicesServer.ESNServer.GetMeasurementInfo(Process.MeasurementID, 0, out ItemXmlInfo);

																	System.Xml.XmlDocument O = new System.Xml.XmlDocument();
																	// LoadXml throws on malformed info; a missing
																	// TaktikaText element leaves the text empty.
																	O.LoadXml(ItemXmlInfo);

																	string str_taktikatext = "";
																	if (O.DocumentElement.SelectSingleNode("TaktikaText") != null)
																		str_taktikatext = O.DocumentElement.SelectSingleNode("TaktikaText").InnerText;

																	Server.DatabaseAdapter.SetOrderStatus(Process.Order.OrderID, (int)EnumVALVIVEX_OrderStatus.Result_Ready, Process.MeasurementType, Process.MeasurementID, ItemPatientPhone, ItemPatientName, ItemPatientAddress, str_taktikatext);
																	// The last flag turns billing off when the expert's
																	// work mode is WorkNoBillingTransactions.
																	Server.DatabaseAdapter.CommitDeviceOrderTransaction(Process.SenderID, Robot.ExpertID, Process.Order.OrderID, Robot.WorkMode != TExpertWorkMode.WorkNoBillingTransactions, str_taktikatext);
																	}
																else
																	{
																	throw (new Exception("order is not set for sender - " + Process.SenderID));
																	}
																}
															}
														}

													//
													Robot.RemoveProcess(Process);

													//
													string[] ExpertQueque = Process.GetExpertQueue();
													if (ExpertQueque != null)
														{
														// Повторная диспетчеризация на указанного эксперта

														//
														TExpertMeasurementProcess p = Process.Clone();

														//
														string RecepientGUID = ExpertQueque[0];
														string[] q;
														if (ExpertQueque.Length > 1)
															{
															int l = ExpertQueque.Length - 1;

															q = new string[l];
															for (int i = 0; i < l; i++)
																q[i] = ExpertQueque[i + 1];
															}
														else
															q = null;

														//
														p.Reset();
														p.SetExpertQueue(q);

														//
														bool flCancelBillingOrder = false;

														//
														Server.ExpertsDispatcher.DispatchMeasurementToSpecifiedExpert(RecepientGUID, p, -1, null, ref flCancelBillingOrder);
														}
													else
														{
														// No redispatching to other experts

														//
														switch (Server.Configuration.Dispatcher_ExpertPolicy)
															{
															case TDispatchExpertPolicy.Ekaterinburg:
																{
																//
																if (Robot.GetExpertRole() == TMeasurementExpertRole.CITOOnlyCardiolog)
																	{
																	// мероприятие было отправлено CITOonly эксперту на проверку 
																	// процесс чтения заключения экспертом выполнен, 
																	// нужно провести повторную диспетчеризацию учитывая только уровни диспетчеризации этого прибора

																	TExpertMeasurementProcess p = Process.Clone();
																	p.Priority = TMeasurementProcessPriority.Normal;

																	//
																	TDeviceItem LocalDevice = Server.DevicesServer.Devices.Devices_GetItem(p.SenderID);
																	if (LocalDevice != null)
																		{
																		TExpertDispatchingItem Item = new TExpertDispatchingItem(
																			System.DateTime.Now,
																			p.DispatchExpertPolicy,
																			TDispatchExpertOption.LocalLevelOnly,
																			LocalDevice,
																			p.ObjectID,
																			p.MeasurementID,
																			p.MeasurementType,
																			p.Order,
																			p.ProcessType,
																			p.Priority
																			);

																		//
																		Server.ExpertsDispatcher.ExpertDispatching.AddItem(Item);
																		}
																	}

																break;
																}

															}
														}
													}
												else
													{
													// Negative codes are failures; only Redirected gets
													// extra handling, using its result data as the
													// recipient's ID in ASCII.
													switch (Result.Code)
														{
														case TMeasurementProcessResultCode.Redirected: // Редиректированно
															{
															//
															if (Result.Data != null)
																{
																string RecepientGUID = Encoding.GetString(Result.Data, 0, Result.Data.Length);

																//
																TExpertMeasurementProcess r = Process.Clone();
																TExpertMeasurementProcess p;
																TDispatchExpertItem Robot2 = Server.ExpertsDispatcher.DispatchToSpecifiedExpert(
																			RecepientGUID,
																			null,
																			r.SenderID,
																			r.ObjectID,
																			r.MeasurementID,
																			r.MeasurementType,
																			r.Order,
																			r.ProcessType,
																			r.Priority,
																			out p
																			);

																//
																if (Robot2 != null)
																	{
																	// если нужно выполняем отмену всех процессов обработки мероприятия данного эксперта
																	bool flCancelBillingOrder;
																	Server.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(p.MeasurementID, Robot2.ExpertID, out flCancelBillingOrder);

																	//
																	Robot.Log.WriteRedirectEvent(p.MeasurementType, p.MeasurementID, RecepientGUID, p.Priority);

																	//
																	if (Robot2.ExpertPhoneCallAcceptability() != TExpertPhoneCallAcceptability.CITOOnly ||
																		TMeasurementProcessPriorityClass.IsCITOPriority(r.Priority)
																		)
																		{
																		if (Server.ExpertsDispatcher.SMSNotifier != null &&
																			Robot2.ExpertPhoneNumber().Equals("") == false &&
																			TDispatchExpertPolicyClass.NotificationEnabledPolicy(Server.Configuration.Dispatcher_ExpertPolicy) == true)
																			{
																			//
																			string MessageText;

																			//
																			if (TMeasurementProcessPriorityClass.IsCITOPriority(r.Priority))
																				MessageText = "!!! CITO ";
																			else
																				MessageText = "! ";

																			//
																			MessageText += " EGC #" + r.MeasurementID.ToString() + " postupila";

																			//
																			Server.ExpertsDispatcher.SMSNotifier.SendNotification(Robot2.ExpertID, Robot2.ExpertPhoneNumber(), MessageText);
																			}
																		}
																	}
																else
																	{
																	// (!!!Error) выводим сообщение о том, что указанный получатель не найден
																	TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] unknown recepient on measurement redirection, RecepientGUID: " + RecepientGUID);
																	}
																}

															break;
															}
														}
													//
													lock (Process)
														{
														Process.ProcessResult = Result;
														Process.flFinished = true;
														}

													Robot.RemoveProcess(Process);
													}

												//
												Robot.Log.WriteMeasurementProcessIsFinishedEvent(Process.SenderID, Process.MeasurementType, Process.MeasurementID, Process.Priority, Process.ProcessResult);

												//
												TDeviceItem Device = Server.DevicesServer.Devices.Devices_GetItem(Process.SenderID);
												if (Device != null)
													Device.Log.WriteMeasurementIsProcessedWithPriorityEvent(Process.MeasurementType, Process.MeasurementID, Process.Priority, Process.ProcessResult);
												}
											break;

										// Payload: encrypted sender ID, object ID, measurement ID,
										// priority and encrypted recipient ID; a zero length
										// leaves the ID empty. It is dispatched as a Standard
										// consultancy process without an order and logged only
										// when a recipient was found.
										case TMessage.RequestExpertConsultancy:
											string ConsultancySenderID = "";
											int csize = TConnection.Connection_ReadDescriptor(Connection);
											if (csize > 0)
												{
												byte[] SenderIDBuf = new byte[csize];
												TConnection.Connection_ReadData(Connection, SenderIDBuf);
												TConnection.DecryptDataV1(SenderIDBuf, Robot.EncryptionPassword());
												ConsultancySenderID = Encoding.GetString(SenderIDBuf, 0, SenderIDBuf.Length);
												}

											int ConsultancyObjectID = TConnection.Connection_ReadDescriptor(Connection);
											int ConsultancyMeasurementID = TConnection.Connection_ReadDescriptor(Connection);
											TMeasurementProcessPriority ConsultancyPriority = (TMeasurementProcessPriority)TConnection.Connection_ReadDescriptor(Connection);

											string ConsultancyRecepientGUID = "";
											csize = TConnection.Connection_ReadDescriptor(Connection);
											if (csize > 0)
												{
												byte[] RecepientBuf = new byte[csize];
												TConnection.Connection_ReadData(Connection, RecepientBuf);
												TConnection.DecryptDataV1(RecepientBuf, Robot.EncryptionPassword());
												ConsultancyRecepientGUID = Encoding.GetString(RecepientBuf, 0, RecepientBuf.Length);
												}

											//
											TExpertMeasurementProcess ConsultancyProcess;
											TDispatchExpertItem ConsultantRobot = Server.ExpertsDispatcher.DispatchToSpecifiedExpert(
														ConsultancyRecepientGUID,
														null,
														ConsultancySenderID,
														ConsultancyObjectID,
														ConsultancyMeasurementID,
														TMeasurementType.Standard,
														null,
														TMeasurementProcessType.Consultancy,
														ConsultancyPriority,
														out ConsultancyProcess
														);

											//
											if (ConsultantRobot != null)
												Robot.Log.WriteRequestExpertConsultancyEvent(TMeasurementType.Standard, ConsultancyMeasurementID, ConsultancyRecepientGUID, ConsultancyPriority);

											break;

										// Payload: encrypted recipient ID and an encrypted code
										// page 1251 text; the message is queued on the recipient
										// with this expert's ID as the sender, and the recipient's
										// own session delivers it on its next pass.
										case TMessage.SendTextMessageToExpert:
											string x5 = "";
											int size = TConnection.Connection_ReadDescriptor(Connection);
											if (size > 0)
												{
												byte[] SenderIDBuf = new byte[size];
												TConnection.Connection_ReadData(Connection, SenderIDBuf);
												TConnection.DecryptDataV1(SenderIDBuf, Robot.EncryptionPassword());
												x5 = Encoding.GetString(SenderIDBuf, 0, SenderIDBuf.Length);
												}

											size = TConnection.Connection_ReadDescriptor(Connection);
											string x6 = "";
											if (size > 0)
												{
												byte[] TextBuf = new byte[size];
												TConnection.Connection_ReadData(Connection, TextBuf);
												TConnection.DecryptDataV1(TextBuf, Robot.EncryptionPassword());
												x6 = System.Text.Encoding.GetEncoding(1251).GetString(TextBuf, 0, TextBuf.Length);
												}

											TDispatchExpertItem ReceiverRobot = Server.ExpertsDispatcher.Experts_GetItem(x5);
											if (ReceiverRobot != null)
												{
												lock (ReceiverRobot)
													{
													TExpertTextMessage R;
													R.SenderID = "";
													lock (Robot)
														{
														R.SenderID = Robot.ExpertID;
														}
													R.Message = x6;
													ReceiverRobot.TextMessageQueue.Add(R);
													}
												}

											//
											Robot.Log.WriteSendTextMessageToExpertEvent(x5, x6);

											break;

										// Same layout as text, but the body stays as bytes; an
										// empty body or an unknown recipient drops the message
										// without a log entry.
										case TMessage.SendVoiceMessageToExpert:
											string x23 = "";
											int xsize2 = TConnection.Connection_ReadDescriptor(Connection);
											if (xsize2 > 0)
												{
												byte[] SenderIDBuf = new byte[xsize2];
												TConnection.Connection_ReadData(Connection, SenderIDBuf);
												TConnection.DecryptDataV1(SenderIDBuf, Robot.EncryptionPassword());
												x23 = Encoding.GetString(SenderIDBuf, 0, SenderIDBuf.Length);
												}

											byte[] x24 = null;
											xsize2 = TConnection.Connection_ReadDescriptor(Connection);
											if (xsize2 > 0)
												{
												x24 = new byte[xsize2];
												TConnection.Connection_ReadData(Connection, x24);
												TConnection.DecryptDataV1(x24, Robot.EncryptionPassword());
												}

											if (x24 != null)
												{
												TDispatchExpertItem VoiceReceiverRobot = Server.ExpertsDispatcher.Experts_GetItem(x23);
												if (VoiceReceiverRobot != null)
													{
													lock (VoiceReceiverRobot)
														{
														TExpertVoiceMessage R;
														R.SenderID = "";
														lock (Robot)
															{
															R.SenderID = Robot.ExpertID;
															}
														R.Message = x24;
														VoiceReceiverRobot.VoiceMessageQueue.Add(R);
														}
													}
												}

											break;

										case TMessage.SetWorkMode:
											int WorkMode = TConnection.Connection_ReadDescriptor(Connection);

											lock (Robot)
												{
												// The raw integer is cast with no range check; the
												// mode later decides whether a billing transaction
												// is committed.
												Robot.WorkMode = (TExpertWorkMode)WorkMode;
												Robot.Log.WriteExpertSetWorkModeEvent(Robot.WorkMode);
												}

											break;

										// Payload: process ID and interval; an ID not in the queue
										// is ignored.
										case TMessage.SetNextPortionInterval:
											int xn1 = TConnection.Connection_ReadDescriptor(Connection);
											int NextPortionInterval = TConnection.Connection_ReadDescriptor(Connection);

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == xn1)
														{
														p.NextPortionInterval = NextPortionInterval;
														break;
														}
													}
												}

											break;

										// Payload: process ID and a UTF-8 string, not encrypted; a
										// zero length stores null on the matching process.
										case TMessage.SetNextPortionThresholds:
											int xn2 = TConnection.Connection_ReadDescriptor(Connection);
											int sizeBuf = TConnection.Connection_ReadDescriptor(Connection);
											string NextPortionThresholds;
											if (sizeBuf > 0)
												{
												byte[] Buf = new byte[sizeBuf];
												TConnection.Connection_ReadData(Connection, Buf);
												NextPortionThresholds = System.Text.Encoding.UTF8.GetString(Buf, 0, Buf.Length);
												}
											else
												NextPortionThresholds = null;

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == xn2)
														{
														p.NextPortionThresholds = NextPortionThresholds;
														break;
														}
													}
												}

											break;

										// Payload: process ID and command; the command is only
										// stored on the matching process.
										case TMessage.SendCommand:
											int xn3 = TConnection.Connection_ReadDescriptor(Connection);
											int Command = TConnection.Connection_ReadDescriptor(Connection);

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == xn3)
														{
														p.Command = Command;
														break;
														}
													}
												}

											break;

										// Increments the matching process's request counter; both
										// descriptors are consumed to keep the stream aligned.
										case TMessage.NotifyDataRequested:
											//
											int yn1 = TConnection.Connection_ReadDescriptor(Connection);
											int yn2 = TConnection.Connection_ReadDescriptor(Connection);

											//
											foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
												{
												lock (p)
													{
													if (p.ID == yn1)
														{
														p.RequestDataCounter++;
														break;
														}
													}
												}

											break;

										// Any other code gets -2 and ends the session, because its
										// payload length is unknown and the stream could not be
										// resynchronised.
										default:
											TConnection.Connection_WriteDescriptor(Connection, -2);
											throw (new Exception("!!! Expert sent unknown message during the session, MessageCode: " + ((int)Message).ToString()));
										}
									}

								//
								System.Threading.Thread.Sleep(100);

								//
								foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
									{
									lock (p)
										{
										// A process older than Dispatcher_MaxProcessingTime
										// seconds is finished as CancelledByTimeout; with 3600 and
										// a stamp of 10:00:00 it expires on the first pass after
										// 11:00:00.
										if (System.DateTime.Now > p.TimeStamp.AddSeconds(Server.Configuration.Dispatcher_MaxProcessingTime))
											{
											p.ProcessResult.Code = TMeasurementProcessResultCode.CancelledByTimeout;
											p.ProcessResult.Data = null;
											p.flFinished = true;
											Robot.RemoveProcess(p);
											Robot.Log.WriteMeasurementProcessIsFinishedEvent(p.SenderID, p.MeasurementType, p.MeasurementID, p.Priority, p.ProcessResult);
											}
										}
									}

								//
								DateTime T = DateTime.Now;
								// The next deadline counts from now, not from the old deadline, so
								// a late pass does not trigger two keep-alives in a row.
								if (T > CheckPointT)
									{
									CheckPointT = T.AddSeconds(CheckpointInterval);

									//
									try
										{
										TConnection.Connection_WriteDescriptor(Connection, 0);
										TConnection.Connection_WriteDescriptor(Connection, 0);
										}
									catch (Exception) // Timeout expired
										{
										// A write failure becomes an IOException, which the outer
										// handler swallows, so the session ends without an error
										// log.
										throw (new IOException("!!! Expert connection is closed abnormally"));
										}
									}
								}

							//
							if (flTerminated == true)
								TConnection.Connection_WriteDescriptor(Connection, (int)TMessage.TermConnection);
							}
						finally
							{
							//
							foreach (TExpertMeasurementProcess p in Robot.ProcessQueue)
								{
								lock (p)
									{
									if (p.flStarted)
										{
										p.flArrived = false;
										if (TMeasurementTypeHelper.Expert_KeepProcessing(p.MeasurementType) == false)
											p.flProcessing = false;
										p.flFinished = false;
										p.flStarted = false;
										}
									}
								}

							//
							Robot.Status = TMeasurementExpertStatus.Offline;
							Robot.OfflineStatusTimestamp = System.DateTime.Now.ToOADate();
							// Clearing the slot is what lets a waiting login of the same expert
							// claim the item.
							Robot.Session = null;
							Robot.Log.WriteLogoutEvent();

							//
							if (Server.DatabaseAdapter.IsConnected())
								Server.DatabaseAdapter.SetExpertOnlineStatus(sRobotID, false);

							//
							TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] is logged out");

							//
							if (flSendedManualSMS)
								{
								// Sent only on a client-initiated logout while the expert is in
								// standby and a notifier is configured.
								if (Robot.flStandby && Server.ExpertsDispatcher.SMSNotifier != null)
									{
									string Message1 = "Vnimanie !!! Uvedomlenie ob ECG pridet po SMS";
									Server.ExpertsDispatcher.SMSNotifier.SendNotification(Robot.ExpertID, Robot.ExpertPhoneNumber(), Message1);
									}
								}
							}
						}
					else
						{
						// Reply -2 for anything but TermLogin after authorization.
						TConnection.Connection_WriteDescriptor(Connection, -2);
						throw (new Exception("! Expert sent unknown message after autorization, MessageCode: " + ((int)Message).ToString()));
						}

					// Reached only when the login branch returns without an exception.
					TLog.Instance.WriteInfo("ExpertsServer.Session", "[" + sRobotID + "] connection is closed gracefully");
					}
				finally
					{
					//
					if (Connection.flCancel)
						{
						byte[] BytesMessage = BitConverter.GetBytes((int)TMessage.TermConnection);
						Connection.socket.Send(BytesMessage);
						}

					//
					Connection.socket.Close();
					}
			}
			catch (TAbstractClientSocket.CancelException)
			{
			}
			catch (TAbstractClientSocket.TimeoutException)
			{
			}
			catch (TAbstractClientSocket.ConnectionIsClosedException)
			{
			}
			catch (SocketException)
			{
			}
			catch (IOException)
			{
			}
			catch (Exception e)
			{
				if (flTerminated == false)
					TLog.Instance.WriteError("ExpertsServer.Session", "[" + sRobotID + "] error: " + e.Message, e);
			}
			}
			finally
			{
			// Runs on every exit path, including failures before login.
			Server.ExpertSessions.Remove(this);
			}
		}
	}
}
