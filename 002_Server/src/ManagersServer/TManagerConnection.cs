/*
 * Runs one manager client session over a socket on a background thread. It reads integer command
 * descriptors in a loop and answers each one with result descriptors and length-prefixed payloads.
 * The commands register, remove or edit devices and experts by unpacking zipped folders or
 * applying XML, list devices and experts, return one day's log, send a domains file, and add,
 * remove, restart, stop or report the processor entries of the ESN server pool. Payloads are
 * decrypted and encrypted with the configured manager password, except the password field of the
 * pool commands, which arrives as plain ASCII. Folder changes are done under TNamedLock locks, and
 * the session ends on descriptor 4 or when an exception escapes a handler.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using SocketConnection;
using System.Net;
using EvroVio;
using MeasurementDevices;
using MeasurementExperts;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.Collections.Generic;

namespace ManagersServer
{
	/// <summary>
	/// Handles one accepted manager connection. The constructor starts the worker thread, so the
	/// session is already running when construction returns, and the caller should not read from or
	/// write to the same connection afterwards.
	/// </summary>
	public class TManagerConnection
	{
		/// <summary>
		/// Owning server; provides the configuration (protocol version, manager password), database
		/// adapter, devices server and experts server used by the handlers.
		/// </summary>
		private TManagersServer Server;
		/// <summary>
		/// Socket wrapper for this client; its flCancel field is also passed by reference into the
		/// processor status checks of descriptor 24.
		/// </summary>
		private TSocketConnection Connection;
		/// <summary>
		/// Thread that runs DoProcess for the lifetime of the session.
		/// </summary>
		private Thread Processing;
		public bool flTerminated = false;
		/// <summary>
		/// Marking the thread as background means an open session does not keep the process alive
		/// when the foreground threads exit.
		/// </summary>
		public TManagerConnection(TManagersServer pServer, TSocketConnection pConnection) {
			Server = pServer;
			Connection = pConnection;
			ThreadStart ts = new ThreadStart(DoProcess);
			Processing = new Thread(ts);
			Processing.IsBackground = true;
			Processing.Start();			
		}
		private void DoProcess() {
			// Fixes this thread's culture so culture-sensitive number formatting and parsing done
			// on it do not depend on the machine's regional settings.
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
			// Holds the password sent with the most recent pool command (descriptors 19 to 25,
			// except 24); each of those commands overwrites it and checks it again, so it carries
			// no login state between commands.
			string adminPassword = "";
			// The outer try only logs; the inner finally makes sure the socket is closed however
			// the command loop ends.
			try {
				try {
					// The socket must be initialised before the handshake and any reads.
					Connection.socket.Init();
					Encoding DosANSI = Encoding.ASCII;
					IPEndPoint remoteip = (IPEndPoint)Connection.socket.RemoteEndPoint;
					// Handshake: the server sends its protocol version and then a 1 before it
					// reads any command, so the client must consume both descriptors first.
					TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);
					TConnection.Connection_WriteDescriptor(Connection, 1);						
					// Each pass reads one descriptor, and the handler then reads exactly the
					// fields that command defines, in order. If a client sends extra or missing
					// fields, the stream goes out of step and later descriptors are misread.
					while(true) {
						int descr = TConnection.Connection_ReadDescriptor(Connection);
						// Descriptor 4 is the only normal way out of the loop; leaving it runs the
						// finally that closes the socket.
						if (descr == 4) {
							TLog.Instance.WriteInfo("ManagersServer.Session", "client is logged out");
							break;
						}
						else if (descr == 5) {
							// Descriptor 5 registers a device from a zipped folder. "??" is the
							// name logged if the handler fails before any zip entry has been read.
							string DeviceName = "??";
							// The encrypted archive is read and decrypted in place before the try,
							// so a socket failure here skips the -1 reply and ends the whole
							// session through the outer catch.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							// This try answers -1 for failures outside the unzip block; the inner
							// catch at the "password error" branch answers -4 for any exception
							// raised while unpacking, writing files or registering.
							try {
								// The decrypted bytes are copied into a memory stream and rewound
								// to position 0 so the zip reader starts at the archive's first
								// byte.
								MemoryStream writer = new MemoryStream();
								try {
									writer.Write(buffer, 0, buffer.Length);
									writer.Position = 0;
									try {
										ZipInputStream zip = new ZipInputStream(writer);
										try {
											string devicefolder = "";
											bool flFolderChecked = false;
											ZipEntry zipentry;
											TNamedLock devicelock = null;
											try {
												while ((zipentry = zip.GetNextEntry()) != null) {
												    // The directory part of each entry becomes the
												    // device name; for example, the entry
												    // "Dev01/config.xml" gives DeviceName "Dev01" and
												    // file name "config.xml". The target folder is
												    // recomputed for every entry.
												    DeviceName = Path.GetDirectoryName(TElviTro.FileSystem_Path_Normalize(zipentry.Name));
													// A name that fails the relative-path check throws
													// here, and the inner catch turns that into reply
													// -4.
													if (!DevicesServer.TDeviceSession.IsSafeRelativePath(DeviceName)) throw new Exception("invalid device name: " + DeviceName);
													devicefolder = EvroVio.TElviTro.DevicesFolder + "/" + DeviceName;
													string filename2= Path.GetFileName(TElviTro.FileSystem_Path_Normalize(zipentry.Name));
												    // Entries with an empty file name part, such as the
												    // directory entry "Dev01/", write nothing; both
												    // conditions test the same thing.
												    if ((filename2 != String.Empty)&&(filename2 != "")) {
														// The lock is taken and the folder created only
														// once, for the folder of the first entry that
														// carries a file name.
														if (!flFolderChecked) {
															// The device lock stays held until the finally
															// below, so it covers every file write and the
															// database registration.
															devicelock = TNamedLock.Lock(devicefolder);//device
															if (!Directory.Exists(devicefolder)) Directory.CreateDirectory(devicefolder);
															flFolderChecked = true;
														}
												        // File.Create truncates an existing file of the same
												        // name, so registering again replaces those files
												        // but leaves other files in the folder untouched.
												        FileStream streamWriter = File.Create(devicefolder + "/" + filename2);
												        try {
												            // Copies the current entry in 2048-byte chunks;
												            // zip.Read returns 0 at the end of the entry, which
												            // ends the loop.
												            int size = 2048;
												            byte[] data = new byte[size];
												            while (true) {
												                size = zip.Read(data, 0, data.Length);
												                if (size > 0) streamWriter.Write(data, 0, size);
												                else break;
												            }
												        }
												        finally {
												            streamWriter.Close();
												        }
													}
												}
												// Runs only if at least one file was written and the
												// database is connected. The device object is built
												// from the folder just written, and its properties
												// are registered under the folder name DeviceName.
												if (flFolderChecked && Server.DatabaseAdapter.IsConnected()) {
													using (TMeasurementDevice device = new TMeasurementDevice(devicefolder)) {
														Server.DatabaseAdapter.RegisterDevice(DeviceName, device.Name, device.Password, device.Zone, device.PhoneNumber, device.TextDescription);
													}
												}
											}
											finally {
												// devicelock is still null when the archive had no
												// file entries, because no lock was taken.
												if (devicelock != null) devicelock.Unlock();
											}
										}
										finally {
											// The zip reader is closed before the device list
											// refresh and the reply, whether or not unpacking
											// succeeded.
											zip.Close();
										}
										// The device list is refreshed and 1 is sent even if the
										// archive held no files; in that case the logged name is
										// still "??".
										Server.DevicesServer.Devices.UpdateDevices();
										TConnection.Connection_WriteDescriptor(Connection, 1);
										TLog.Instance.WriteInfo("ManagersServer.Session", "client registered a device: " + DeviceName.ToString());
									}
									catch (Exception E) {
										// Sent for any exception from unpacking, writing,
										// validation or registration. The log text says "password
										// error" whatever the actual cause.
										TConnection.Connection_WriteDescriptor(Connection, -4);
										TLog.Instance.WriteError("ManagersServer.Session", "password error: " + DeviceName.ToString() + ", " + E.Message, E);
									}
								}
								finally {
									writer.Close();
								}
							}
							catch (Exception E) {
								// Reached for exceptions thrown outside the inner try, for example
								// from the memory stream.
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error while registering device: " + DeviceName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 6) {
							// Descriptor 6 removes a device. The payload is the encrypted device
							// name, read before the try like the other handlers.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							string DeviceName = "??";
							try {
								DosANSI = Encoding.ASCII;
								// The whole decrypted buffer is taken as the ASCII device name,
								// with no terminator expected.
								DeviceName = DosANSI.GetString(buffer, 0, buffer.Length);
								if (!DevicesServer.TDeviceSession.IsSafeRelativePath(DeviceName)) throw new Exception("invalid device name: " + DeviceName);
								bool flExists = false;
								// The lock on the whole devices folder is taken first and the
								// per-device lock second. Every handler here that takes both locks
								// (6, 8, 9, 11, and 7 for experts) takes them in this order.
								TNamedLock Lock = TNamedLock.Lock(EvroVio.TElviTro.DevicesFolder);
								try {
									string DevicePath = EvroVio.TElviTro.DevicesFolder + "/" + DeviceName;
									TNamedLock devicelock = TNamedLock.Lock(DevicePath);
									try {
										if (Directory.Exists(DevicePath)) {
											flExists = true;
											// Recursive delete removes the device folder and all
											// its files. flExists is set only when the folder was
											// there, which decides between reply 1 and -5.
											Directory.Delete(DevicePath, true);
										}
									}
									finally {
										devicelock.Unlock();
									}
								}
								finally {
									Lock.Unlock();
								}
								// The device list refresh and the reply happen after both locks
								// are released.
								if (flExists) {
									Server.DevicesServer.Devices.UpdateDevices();
									TConnection.Connection_WriteDescriptor(Connection, 1);
									TLog.Instance.WriteInfo("ManagersServer.Session", "client unregistered a device: " + DeviceName.ToString());
								}
								else {
									// -5 means the device folder did not exist; nothing was
									// changed.
									TConnection.Connection_WriteDescriptor(Connection, -5);
									TLog.Instance.WriteError("ManagersServer.Session", "device is not found while unregistering: " + DeviceName.ToString());
								}
							}
							catch (Exception E) {
								// Covers a failed name check, a failed lock and I/O errors from
								// the delete.
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error while un-registering device: " + DeviceName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 17) {
							// Descriptor 17 edits a device: first an encrypted ASCII name, then an
							// encrypted XML text. Only the name is read before the try.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							string DeviceName = "??";
							try {
								DeviceName = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
								// The second field is read inside the try, so a failure while
								// reading it is answered with -1 instead of ending the session.
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								// The XML text is decoded with code page 1251, while names in this
								// handler are decoded as ASCII.
								string TextData = Encoding.GetEncoding(1251).GetString(data, 0, data.Length);
								bool flChanged = false;
								string devicefolder = EvroVio.TElviTro.DevicesFolder + "/" + DeviceName;
								// Whether the device folder exists decides the reply. flChanged is
								// set before parsing, so malformed XML still throws into the catch
								// and gets -1, not 1.
								if (Directory.Exists(devicefolder)) {
									flChanged = true;	
									XmlDocument doc = new XmlDocument();
									// With no resolver, the document does not fetch external
									// resources such as DTDs while loading.
									doc.XmlResolver = null;
									doc.LoadXml(TextData);
									
									string XmlPath = "PhoneNumber";
                                    // Only PhoneNumber and Zone elements directly under the root
                                    // are used, each only when present. For example,
                                    // <Device><Zone>North</Zone></Device> updates Zone and leaves
                                    // PhoneNumber as it was. The values go to the items data
                                    // provider keyed by DeviceName, not to files in the folder.
                                    XmlNode node = doc.DocumentElement.SelectSingleNode(XmlPath);
                                    if (node != null) Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(DeviceName, XmlPath, node.InnerText);
                                    XmlPath = "Zone";
                                    node = doc.DocumentElement.SelectSingleNode(XmlPath);
                                    if (node != null) Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(DeviceName, XmlPath, node.InnerText);
									// Reloads the device list so the new property values are
									// picked up.
									Server.DevicesServer.Devices.UpdateDevices();
								}
								if (flChanged) {
									TConnection.Connection_WriteDescriptor(Connection, 1);
									TLog.Instance.WriteInfo("ManagersServer.Session", "client has modified the device: " + DeviceName.ToString());
								}
								else {
									// -5 when the folder is missing; in that case the XML is never
									// parsed.
									TConnection.Connection_WriteDescriptor(Connection, -5);
									TLog.Instance.WriteError("ManagersServer.Session", "device is not found while modifying: " + DeviceName.ToString());
								}
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error while modifying the device: " + DeviceName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 7) {
							// Descriptor 7 registers an expert from a zipped folder. It works like
							// descriptor 5 but also holds the lock on the whole experts folder for
							// the entire unpack.
							string ExpertName = "??";
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							try {
								MemoryStream writer = new MemoryStream();
								try {
									writer.Write(buffer, 0, buffer.Length);
									writer.Position = 0;
									try {
										ZipInputStream zip = new ZipInputStream(writer);
										try {
											// This lock covers every entry and the database
											// registration, and is released only after the
											// per-expert lock.
											TNamedLock Lock = TNamedLock.Lock(EvroVio.TElviTro.ExpertsFolder);
											try {
												string expertfolder = "";
												bool flFolderChecked = false;
												ZipEntry zipentry;
												TNamedLock expertlock = null;
												try {
													while ((zipentry = zip.GetNextEntry()) != null) {
													    // The expert name is the entry's directory part; for
													    // example, "Exp1/rules.xml" gives ExpertName "Exp1"
													    // and file "rules.xml".
													    ExpertName = Path.GetDirectoryName(TElviTro.FileSystem_Path_Normalize(zipentry.Name));
														if (!DevicesServer.TDeviceSession.IsSafeRelativePath(ExpertName)) throw new Exception("invalid expert name: " + ExpertName);
														expertfolder = EvroVio.TElviTro.ExpertsFolder + "/" + ExpertName;
														string filename2 = Path.GetFileName(TElviTro.FileSystem_Path_Normalize(zipentry.Name));
													    if ((filename2 != String.Empty)&&(filename2 != "")) {
															// As with devices, only the first entry that has a
															// file name takes the expert lock and creates the
															// folder.
															if (!flFolderChecked) {
																expertlock = TNamedLock.Lock(expertfolder);
																if (!Directory.Exists(expertfolder)) Directory.CreateDirectory(expertfolder);
																flFolderChecked = true;
															}
													        // Replaces a file of the same name; other files
													        // already in the folder stay.
													        FileStream streamWriter = File.Create(expertfolder + "/" + filename2);
													        try {
													            int size = 2048;
													            byte[] data = new byte[size];
													            while (true) {
													                size = zip.Read(data, 0, data.Length);
													                if (size > 0) streamWriter.Write(data, 0, size);
													                else break;
													            }
													        }
													        finally {
													            streamWriter.Close();
													        }
														}
													}
													// The expert's properties are read from the folder
													// just written and stored under the folder name, but
													// only when the database is connected and at least
													// one file was written.
													if (flFolderChecked && Server.DatabaseAdapter.IsConnected()) {
														using (TMeasurementExpert expert = new TMeasurementExpert(expertfolder)) {
															Server.DatabaseAdapter.RegisterExpert(ExpertName, expert.Name, expert.Password, expert.Zone, expert.PhoneNumber, expert.TextDescription);
														}
													}
												}
												finally {
													// expertlock stays null when the archive held only
													// directory entries.
													if (expertlock != null) expertlock.Unlock();
												}
											}
											finally {
												Lock.Unlock();
											}
										}
										finally {
											zip.Close();
										}
										// The dispatcher reloads its experts after the files are
										// in place, and then 1 is sent.
										Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();
										TConnection.Connection_WriteDescriptor(Connection, 1);
										TLog.Instance.WriteInfo("ManagersServer.Session", "client registered an expert: " + ExpertName.ToString());
									}
									catch (Exception E) {
										// Any exception raised inside the unzip block, including a
										// name that fails the path check, produces -4.
										TConnection.Connection_WriteDescriptor(Connection, -4);
										TLog.Instance.WriteError("ManagersServer.Session", "password error: " + ExpertName.ToString() + ", " + E.Message, E);
									}
								}
								finally {
									writer.Close();
								}
							}
							catch (Exception E) {
								// This outer failure log does not include the expert name.
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 8) {
							// Descriptor 8 removes an expert folder. It mirrors descriptor 6,
							// using the experts folder and the experts dispatcher.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							string ExpertName = "??";
							try {
								DosANSI = Encoding.ASCII;
								ExpertName = DosANSI.GetString(buffer, 0, buffer.Length);
								if (!DevicesServer.TDeviceSession.IsSafeRelativePath(ExpertName)) throw new Exception("invalid expert name: " + ExpertName);
								bool flExists = false;
								// Same lock order as the device handlers: the experts folder
								// first, then the single expert.
								TNamedLock Lock = TNamedLock.Lock(EvroVio.TElviTro.ExpertsFolder);
								try {
									string ExpertPath = EvroVio.TElviTro.ExpertsFolder + "/" + ExpertName;
									TNamedLock expertlock = TNamedLock.Lock(ExpertPath);
									try {
										if (Directory.Exists(ExpertPath)) {
											flExists = true;
											// flExists records whether a folder was actually
											// deleted, and that decides between reply 1 and -5.
											Directory.Delete(ExpertPath, true);
										}
									}
									finally {
										expertlock.Unlock();
									}
								}
								finally {
									Lock.Unlock();
								}
								// The dispatcher is refreshed only when something was deleted.
								if (flExists) {
									Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();
									TConnection.Connection_WriteDescriptor(Connection, 1);
									TLog.Instance.WriteInfo("ManagersServer.Session", "client unregistered an expert: " + ExpertName.ToString());
								}
								else {
									TConnection.Connection_WriteDescriptor(Connection, -5);
									TLog.Instance.WriteError("ManagersServer.Session", "expert is not found while unregistering: " + ExpertName.ToString());
								}
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error while un-registering expert: " + ExpertName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 18) {
							// Descriptor 18 edits an expert's phone and zone from XML. It mirrors
							// descriptor 17, but the name refers to the experts folder.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							string ExpertName = "??";
							try {
								ExpertName = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								// XML text is decoded with code page 1251; the name above is
								// decoded as ASCII.
								string TextData = Encoding.GetEncoding(1251).GetString(data, 0, data.Length);
								bool flChanged = false;
								string ExpertFolder = EvroVio.TElviTro.ExpertsFolder + "/" + ExpertName;
								if (Directory.Exists(ExpertFolder)) {
									flChanged = true;
									XmlDocument doc = new XmlDocument();
									// No resolver is set, so loading does not fetch external
									// resources.
									doc.XmlResolver = null;
									doc.LoadXml(TextData);
									
									string XmlPath = "PhoneNumber";
                                    // The same items data provider holds device and expert
                                    // properties, keyed by the item name.
                                    XmlNode node = doc.DocumentElement.SelectSingleNode(XmlPath);
                                    if (node != null) Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(ExpertName, XmlPath, node.InnerText);
                                    XmlPath = "Zone";
                                    node = doc.DocumentElement.SelectSingleNode(XmlPath);
                                    if (node != null) Server.ExpertsServer.ItemsDataServer.Provider.SetItemProperty(ExpertName, XmlPath, node.InnerText);
									// The dispatcher reloads so the changed values are picked up.
									Server.ExpertsServer.ExpertsDispatcher.UpdateExperts();
								}
								if (flChanged) {
									TConnection.Connection_WriteDescriptor(Connection, 1);
									TLog.Instance.WriteInfo("ManagersServer.Session", "client has modified the expert: " + ExpertName.ToString());
								}
								else {
									// -5 when the expert folder is missing; no XML is parsed then.
									TConnection.Connection_WriteDescriptor(Connection, -5);
									TLog.Instance.WriteError("ManagersServer.Session", "expert is not found while modifying: " + ExpertName.ToString());
								}
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error while modifying the expert: " + ExpertName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 10) {
							// Descriptor 10 takes no request payload. It replies with the expert
							// count and then, for each expert, three encrypted length-prefixed
							// fields in the order ID, name, zone.
							TExpertListItem[] experts;
							// A list taken once here fixes the count sent to the client, so the
							// number of records written always matches the count.
							List<ExpertsServer.TDispatchExpertItem> list = Server.ExpertsServer.ExpertsDispatcher.Experts.List();
							experts = new TExpertListItem[list.Count];
							// Array elements of a struct type can be assigned field by field in
							// place; each element starts with null fields.
							for (int i = 0; i < list.Count; i++) {
								experts[i].ExpertID = list[i].ExpertID;
								experts[i].ExpertName = list[i].ExpertName;
								experts[i].ExpertZone = list[i].ExpertZone;
							}
							// An empty list sends 0 and no records.
							TConnection.Connection_WriteDescriptor(Connection, experts.Length);
							for (int i = 0; i < experts.Length; i++) {
								// An empty string produces a zero-length field. This handler has
								// no try, so an exception here or while writing ends the session
								// through the outer catch.
								Encoding TextEncoding = Encoding.GetEncoding(1251);
								byte[] b1 = TextEncoding.GetBytes(experts[i].ExpertID);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertName);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertZone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
							}
						}
						else if (descr == 15) {
							// Descriptor 15 is the extended expert list: the same layout as
							// descriptor 10, with phone and text description added, so each expert
							// sends five fields.
							TExpertListItem1[] experts;
							List<ExpertsServer.TDispatchExpertItem> list = Server.ExpertsServer.ExpertsDispatcher.Experts.List();
							experts = new TExpertListItem1[list.Count];
							for (int i = 0; i < list.Count; i++) {
								experts[i].ExpertID = list[i].ExpertID;
								experts[i].ExpertName = list[i].ExpertName;
								experts[i].ExpertZone = list[i].ExpertZone;
								experts[i].ExpertPhone = list[i].ExpertPhone;
								experts[i].ExpertTextDescription = list[i].ExpertTextDescription;
							}
							// The count comes first, then the records in list order.
							TConnection.Connection_WriteDescriptor(Connection, experts.Length);
							for (int i = 0; i < experts.Length; i++) {
								Encoding TextEncoding = Encoding.GetEncoding(1251);
								// Field order per expert is ID, name, zone, phone, description;
								// each field is encrypted separately and preceded by its own
								// length.
								byte[] b1 = TextEncoding.GetBytes(experts[i].ExpertID);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertName);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertZone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertPhone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(experts[i].ExpertTextDescription);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
							}
						}
						else if (descr == 9) {
							// Descriptor 9 returns one day of an expert's log. It reads an
							// encrypted ASCII name and then an encrypted value field, both before
							// the try.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							int datalength = TConnection.Connection_ReadDescriptor(Connection);
							byte[] data = new byte[datalength];
							TConnection.Connection_ReadData(Connection, data);
							TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
							string ExpertName = "??";
							try {
								DosANSI = Encoding.ASCII;
								ExpertName = DosANSI.GetString(buffer, 0, buffer.Length);
								// The day is taken from the first 8 bytes of the second field as a
								// double, in the machine's byte order. A field shorter than 8
								// bytes throws and gets -1.
								double time = BitConverter.ToDouble(data, 0);
								// Both locks are held while the log is read and sent, so the
								// expert folder cannot be deleted or replaced meanwhile by
								// handlers that take the same locks.
								TNamedLock Lock = TNamedLock.Lock(EvroVio.TElviTro.ExpertsFolder);
								try {
									string ExpertPath = EvroVio.TElviTro.ExpertsFolder + "/" + ExpertName;
									TNamedLock expertlock = TNamedLock.Lock(ExpertPath);
									try {
										// The expert is looked up in the dispatcher, not on disk;
										// a name the dispatcher does not know throws and gets -1.
										ExpertsServer.TDispatchExpertItem expert = Server.ExpertsServer.ExpertsDispatcher.Experts_GetItem(ExpertName);
										if (expert == null) throw new Exception("expert item: " + ExpertName + " is not found");
										byte[] log;
										// On success the log bytes are encrypted in place and sent
										// as length plus data. -6 is sent when no log data is
										// returned for that day.
										if (expert.Log.GetSpecifiedDayLogData(time, out log)) {
											TConnection.EncryptDataV1(log, Server.Configuration.ManagerPassword);
											TConnection.Connection_WriteDescriptor(Connection, log.Length);
											TConnection.Connection_WriteData(Connection, log);
										}
										else TConnection.Connection_WriteDescriptor(Connection, -6);
									}
									finally {
										expertlock.Unlock();
									}
								}
								finally {
									Lock.Unlock();
								}
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + ExpertName.ToString() + ", " + E.Message, E);
							}
						}
						else if (descr == 12) {
							// Descriptor 12 lists devices with no request payload. It sends the
							// count and then three encrypted length-prefixed fields per device:
							// ID, name, zone.
							List<DevicesServer.TDeviceItem> list = Server.DevicesServer.Devices.Devices.List();
							TDeviceListItem[] devices = new TDeviceListItem[list.Count];
							for (int i = 0; i < list.Count; i++) {
								devices[i].DeviceID = list[i].DeviceID;
								devices[i].DeviceName = list[i].DeviceName;
								devices[i].DeviceZone = list[i].DeviceZone;
							}
							TConnection.Connection_WriteDescriptor(Connection, devices.Length);
							for (int i = 0; i < devices.Length; i++) {
								// Each string is encoded with code page 1251 before it is
								// encrypted.
								Encoding TextEncoding = Encoding.GetEncoding(1251);
								byte[] b1 = TextEncoding.GetBytes(devices[i].DeviceID);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DeviceName);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DeviceZone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
							}
						}
						else if (descr == 16) {
							// Descriptor 16 is the extended device list; each device sends ID,
							// name, zone, phone number and text description.
							List<DevicesServer.TDeviceItem> list = Server.DevicesServer.Devices.Devices.List();
							TDeviceListItem1[] devices = new TDeviceListItem1[list.Count];
							for (int i = 0; i < list.Count; i++) {
								devices[i].DeviceID = list[i].DeviceID;
								devices[i].DeviceName = list[i].DeviceName;
								devices[i].DeviceZone = list[i].DeviceZone;
								// The source field is DevicePhoneNumber, sent in the phone
								// position.
								devices[i].DevicePhone = list[i].DevicePhoneNumber;
								devices[i].DeviceTextDescription = list[i].DeviceTextDescription;
							}
							// The count is sent first so the client knows how many five-field
							// records follow.
							TConnection.Connection_WriteDescriptor(Connection, devices.Length);
							for (int i = 0; i < devices.Length; i++) {
								Encoding TextEncoding = Encoding.GetEncoding(1251);
								byte[] b1 = TextEncoding.GetBytes(devices[i].DeviceID);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DeviceName);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DeviceZone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DevicePhone);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
								b1 = TextEncoding.GetBytes(devices[i].DeviceTextDescription);
								TConnection.EncryptDataV1(b1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, b1.Length);
								TConnection.Connection_WriteData(Connection, b1);
							}
						}
						else if (descr == 11) {
							// Descriptor 11 returns one day of a device's log. It mirrors
							// descriptor 9, using the devices folder and the device list.
							int length = TConnection.Connection_ReadDescriptor(Connection);
							byte[] buffer = new byte[length];
							TConnection.Connection_ReadData(Connection, buffer);
							TConnection.DecryptDataV1(buffer, Server.Configuration.ManagerPassword);
							int datalength = TConnection.Connection_ReadDescriptor(Connection);
							byte[] data = new byte[datalength];
							TConnection.Connection_ReadData(Connection, data);
							TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
							string DeviceName = "??";
							try {
								DosANSI = Encoding.ASCII;
								DeviceName = DosANSI.GetString(buffer, 0, buffer.Length);
								// Reads the day as a double from bytes 0 to 7 of the decrypted
								// second field.
								double time = BitConverter.ToDouble(data, 0);
								// The devices folder lock is taken before the per-device lock, the
								// same order as the delete handler.
								TNamedLock Lock = TNamedLock.Lock(EvroVio.TElviTro.DevicesFolder);
								try {
									string DevicePath = EvroVio.TElviTro.DevicesFolder + "/" + DeviceName;
									TNamedLock devicelock = TNamedLock.Lock(DevicePath);
									try {
										// A device not in the loaded list throws and gets -1.
										DevicesServer.TDeviceItem device = Server.DevicesServer.Devices.Devices_GetItem(DeviceName);
										if (device == null) throw new Exception("device item: " + DeviceName + " is not found");
										byte[] log;
										// Sends the encrypted log with its length, or -6 when no
										// data is returned for that day.
										if (device.Log.GetSpecifiedDayLogData(time, out log)) {
											TConnection.EncryptDataV1(log, Server.Configuration.ManagerPassword);
											TConnection.Connection_WriteDescriptor(Connection, log.Length);
											TConnection.Connection_WriteData(Connection, log);
										}
										else TConnection.Connection_WriteDescriptor(Connection, -6);
									}
									finally {
										devicelock.Unlock();
									}
								}
								finally {
									Lock.Unlock();
								}
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 13) {
							// Descriptor 13 sends the whole domains configuration file, encrypted,
							// with its length; it takes no request payload.
							try {
								// BaseDirectory ends with a separator, so GetDirectoryName only
								// trims that separator. For example, "C:\App\bin\" becomes
								// "C:\App\bin", and the path resolves to C:\App\CFG\Domains.xml.
								string path = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/Domains.xml";
								using (FileStream reader = new FileStream(path, FileMode.Open, FileAccess.Read)) {
									byte[] b = new byte[reader.Length];
									// The buffer is sized to the file length and filled with a
									// single Read call.
									reader.Read(b, 0, b.Length);
									TConnection.EncryptDataV1(b, Server.Configuration.ManagerPassword);
									TConnection.Connection_WriteDescriptor(Connection, b.Length);
									TConnection.Connection_WriteData(Connection, b);
								}
							}
							catch (Exception E) {
								// A missing or unreadable file produces -1, and the session
								// continues.
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 19) {
							// Descriptor 19 adds a processor to the ESN server pool. The request
							// carries a plain, unencrypted ASCII password that must equal the
							// manager password.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    // On a mismatch, -4 is sent and continue goes straight to the next
							    // descriptor. Nothing further is read for this command.
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								// The pool creates the entry and returns its name, which is sent
								// back UTF-8 encoded, encrypted and length-prefixed.
								string newprocessor = Server.DevicesServer.ESNServer.ServerPool.Items_AddItem();
								byte[] buffer1 = Encoding.UTF8.GetBytes(newprocessor);
								TConnection.EncryptDataV1(buffer1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, buffer1.Length);
								TConnection.Connection_WriteData(Connection, buffer1);
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 20) {
							// Descriptor 20 removes a processor: a plain ASCII password, then an
							// encrypted UTF-8 processor name.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    // On a wrong password, the loop continues before the name field is
							    // read, so a client must not send the name in that case. Otherwise
							    // the name bytes would be read as the next descriptor.
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								string procname = Encoding.UTF8.GetString(data, 0, data.Length);
								// Removes the named item from the pool, passing true as the second
								// argument, and sends 1 if no exception is thrown.
								Server.DevicesServer.ESNServer.ServerPool.Items_Item_Remove(procname, true);
								TConnection.Connection_WriteDescriptor(Connection, 1);
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 21) {
							// Descriptor 21 updates a named processor, with the same password and
							// name layout as descriptor 20.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								string procname = Encoding.UTF8.GetString(data, 0, data.Length);
								// Sends 1 when the update returns; any exception gives -1.
								Server.DevicesServer.ESNServer.ServerPool.Items_Item_Update(procname, true);
								TConnection.Connection_WriteDescriptor(Connection, 1);
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 22) {
							// Descriptor 22 restarts a named processor, with the same password and
							// name layout as descriptor 20.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								string procname = Encoding.UTF8.GetString(data, 0, data.Length);
								EvroVio.TESNServer.TServerPool.TItem procitem = Server.DevicesServer.ESNServer.ServerPool.Items_Item_Get(procname);
								// An unknown name is thrown as an exception so that it reaches the
								// shared -1 reply and the error log.
								if (procitem != null) {
									procitem.Restart();
									TConnection.Connection_WriteDescriptor(Connection, 1);
								}
								else throw new Exception("processor " + procname + " is not found");
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 23) {
							// Descriptor 23 stops a named processor; the layout and the not-found
							// handling match descriptor 22.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								int datalength = TConnection.Connection_ReadDescriptor(Connection);
								byte[] data = new byte[datalength];
								TConnection.Connection_ReadData(Connection, data);
								TConnection.DecryptDataV1(data, Server.Configuration.ManagerPassword);
								string procname = Encoding.UTF8.GetString(data, 0, data.Length);
								EvroVio.TESNServer.TServerPool.TItem procitem = Server.DevicesServer.ESNServer.ServerPool.Items_Item_Get(procname);
								if (procitem != null) {
									// DoStop is called on the pool item found, and then 1 is sent.
									procitem.DoStop();
									TConnection.Connection_WriteDescriptor(Connection, 1);
								}
								else throw new Exception("processor " + procname + " is not found");
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 24) {
							// Descriptor 24 reports the status of every pool processor as one
							// encrypted UTF-8 text. It needs no password and no request payload.
							try {
								// The pool is reloaded before the item array is taken, so the
								// report reflects the current pool contents.
								Server.DevicesServer.ESNServer.ServerPool.Items_Load();
								EvroVio.TESNServer.TServerPool.TItem[] Processings = Server.DevicesServer.ESNServer.ServerPool.Items_Get();
								// Every item's active flag is refreshed first, with argument 20,
								// before any line of the report is built.
								foreach (EvroVio.TESNServer.TServerPool.TItem itemprocessing in Processings) itemprocessing.flActive_Update(20);
								StringBuilder b = new StringBuilder();
								foreach (EvroVio.TESNServer.TServerPool.TItem itemprocessing in Processings) {
									string procnames1 = "";
									string procnames2 = "";
									// Only started processors are checked, and only if their named
									// lock is obtained. TryLock returns null when it is not, and
									// then the two check fields stay empty.
									if (itemprocessing.IsStarted()){
										TNamedLock Lock = TNamedLock.TryLock(itemprocessing.Lock_Name(), 10);
										if (Lock != null) {
											try {
												// Checks 1 and 2 each return an integer. A negative
												// result leaves its field empty, and a non-negative
												// one is written in decimal. Connection.flCancel is
												// passed by reference so the checks can see a
												// cancellation of this connection.
												int serv1 = itemprocessing.Check(1, ref Connection.flCancel);
												if (serv1 >= 0) procnames1 = Convert.ToString(serv1);
												int serv2 = itemprocessing.Check(2, ref Connection.flCancel);
												if (serv2 >= 0) procnames2 = Convert.ToString(serv2);
											}
											finally {
												Lock.Unlock();
											}
										}
									}
									// Record layout: name, started 1/0, active 1/0, active
									// operations, total operations, check 1, check 2. For example,
									// "P1,1,1,3,120,5," is a started, active processor whose
									// second check was negative.
									string s = itemprocessing.Name + "," + (itemprocessing.IsStarted() ? "1" : "0") + "," + (itemprocessing.flActive ? "1" : "0") + "," + Convert.ToString(itemprocessing.Operations_Active) + "," + Convert.ToString(itemprocessing.Operations_Summary) + "," + procnames1 + "," + procnames2;
									// Records are joined with ";" and have no trailing separator.
									// An empty pool sends a zero-length payload.
									if (b.Length == 0) b.Append(s); else b.Append(";" + s);
								}
								string text = b.ToString();
								byte[] buffer1 = Encoding.UTF8.GetBytes(text);
								TConnection.EncryptDataV1(buffer1, Server.Configuration.ManagerPassword);
								TConnection.Connection_WriteDescriptor(Connection, buffer1.Length);
								TConnection.Connection_WriteData(Connection, buffer1);
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else if (descr == 25) {
							// Descriptor 25 reloads and starts the pool's items after the usual
							// plain ASCII password check.
							try {
								int length = TConnection.Connection_ReadDescriptor(Connection);
								byte[] buffer = new byte[length];
								TConnection.Connection_ReadData(Connection, buffer);
							    adminPassword = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
							    if (adminPassword != Server.Configuration.ManagerPassword) {
							        TConnection.Connection_WriteDescriptor(Connection, -4);
							        TLog.Instance.WriteWarning("ManagersServer.Session", "manager password error");
							        continue;
							    }
								// Sends 1 when the call returns; an exception gives -1.
								Server.DevicesServer.ESNServer.ServerPool.Items_UpdateAndStart();
								TConnection.Connection_WriteDescriptor(Connection, 1);
							}
							catch (Exception E) {
								TConnection.Connection_WriteDescriptor(Connection, -1);
								TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
							}
						}
						else {
							// An unknown descriptor gets -2, no payload is read, and the loop
							// waits for the next descriptor.
							TConnection.Connection_WriteDescriptor(Connection, -2);
						}
					}
				}
				finally {
					// Runs on logout, on an escaping exception and on a failed handshake, so the
					// socket is always closed before the thread ends.
					Connection.socket.Close();
				}
			}
			catch (Exception E) {
				// Exceptions from the handshake, from the payload reads outside the handler try
				// blocks, and from the list handlers end up here; after logging, the thread ends.
				TLog.Instance.WriteError("ManagersServer.Session", "error: " + E.Message, E);
			}
		}
		/// <summary>
		/// Holds one device's fields for the short list (descriptor 12) before they are encoded and
		/// written.
		/// </summary>
		private struct TDeviceListItem {
			public string DeviceID;
			public string DeviceName;
			public string DeviceZone;
		}
		/// <summary>
		/// Holds one device's fields for the extended list (descriptor 16), including phone and
		/// text description.
		/// </summary>
		private struct TDeviceListItem1 {
			public string DeviceID;
			public string DeviceName;
			public string DeviceZone;
			public string DevicePhone;
			public string DeviceTextDescription;
		}
		/// <summary>
		/// Holds one expert's fields for the short list (descriptor 10).
		/// </summary>
		private struct TExpertListItem {
			public string ExpertID;
			public string ExpertName;
			public string ExpertZone;
		}
		/// <summary>
		/// Holds one expert's fields for the extended list (descriptor 15), including phone and
		/// text description.
		/// </summary>
		private struct TExpertListItem1 {
			public string ExpertID;
			public string ExpertName;
			public string ExpertZone;
			public string ExpertPhone;
			public string ExpertTextDescription;
		}
		
	}
}
