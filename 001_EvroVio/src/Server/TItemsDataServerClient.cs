/*
 * A client for a TCP data server that fetches item details, expert statuses and zipped object or
 * measurement archives, and sends diagnoses back. Each public operation writes a numeric request
 * code and its arguments over one shared socket, then reads the reply in a fixed order. Strings
 * are sent and received as length-prefixed byte blocks passed through EncryptDataV1 or
 * DecryptDataV1 with the user password. Every request method holds a lock on the instance, so
 * concurrent callers cannot interleave their writes and reads. Both constructors connect at once,
 * and Disconnect or Destroy must be called to release the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using MeasurementObjects;

namespace ItemsDataServer
{
	/// <summary>
	/// Holds one live connection per instance. Request methods use ServerSocket directly, so they
	/// need Connect to have succeeded and Disconnect not to have run since.
	/// </summary>
	public class TItemsDataServerClient
	{
		/// <summary>
		/// Must be a literal IP address, because Connect passes it to IPAddress.Parse, which
		/// rejects host names.
		/// </summary>
		private string				ServerAddress;
		private int					ServerPort;
		private string				UserID;
		private string				UserName;
		/// <summary>
		/// Sent during negotiation and used as the key for every EncryptDataV1 and DecryptDataV1
		/// call, so it must match what the server expects for the whole session.
		/// </summary>
		private string				UserPassword;
		/// <summary>
		/// Set by Connect and reset to null by Disconnect.
		/// </summary>
		private Socket				ServerSocket = null;		

		/// <summary>
		/// Stores the credentials and connects at once, so any network or handshake failure
		/// surfaces as an exception from the constructor.
		/// </summary>
		public TItemsDataServerClient(string pServerAddress, int pServerPort, string pUserID, string pUserName, string pUserPassword)
		{
			ServerAddress = pServerAddress;
			ServerPort = pServerPort;
			UserID = pUserID;
			UserName = pUserName;
			UserPassword = pUserPassword;
			
			Connect();
		}
		public TItemsDataServerClient(string pServerURL, string pUserID, string pUserName, string pUserPassword) 
		{
			string[] URLParts = pServerURL.Split(':');
			ServerAddress = URLParts[0];
			if (URLParts.Length > 1) 
				ServerPort = Convert.ToInt32(URLParts[1]); 
			else
				ServerPort = 5002;
			
			UserID = pUserID;
			UserName = pUserName;
			UserPassword = pUserPassword;
			
			Connect();
		}

		/// <summary>
		/// Only delegates to Disconnect.
		/// </summary>
		public void Destroy()
		{
			Disconnect();
		}

		/// <summary>
		/// Throws when TargetPath, once resolved, falls outside ObjectsFolder, so "..\" segments in
		/// an archive entry name cannot place a file elsewhere.
		/// </summary>
		private static void CheckTargetPath(string ObjectsFolder, string TargetPath)
		{
			// The trailing separator makes the prefix test match whole folder names: with root
			// "C:\obj\", the path "C:\objects2\f" is rejected, while "C:\obj\a\f" passes.
			string Root = Path.GetFullPath(ObjectsFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(TargetPath).StartsWith(Root, StringComparison.OrdinalIgnoreCase))
				throw new Exception("недопустимый путь в архиве: " + TargetPath);
		}
		
		/// <summary>
		/// Handshake order: the server first sends descriptor 1, then credentials are negotiated,
		/// then code 3 is sent, and the reply must also be 1. Any other value aborts with an
		/// exception, leaving the socket open.
		/// </summary>
		public void Connect()
		{
			IPAddress	IP;
			IPEndPoint	EP;
			int			Descriptor;

			IP = IPAddress.Parse(ServerAddress);			
			EP = new IPEndPoint(IP, ServerPort);
			
			ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ServerSocket.Connect(EP);

			// The first descriptor identifies the server protocol; only 1 is accepted.
			Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket, 
																30);
			if (Descriptor != 1)
				throw new ItemsDataServerDefines.UnknownProtocolException("неизвестный протокол сервера данных");
			
			ItemsDataServerDefines.Connection_NegotiateV1(ServerSocket, UserID, UserName, UserPassword);
			// After negotiation the client sends 3 and expects 1 back before any request may be
			// made.
			ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 3);				
			Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
			ItemsDataServerDefines.CheckMessage(Descriptor);
			if (Descriptor != 1)
				throw new Exception("неизвестный ответ от сервера данных, errorcode: " + Descriptor.ToString());
		}
		/// <summary>
		/// Sends code 4, then shuts down and closes the socket. The nested finally blocks make
		/// Shutdown and Close run even when the write fails, and Close runs even when Shutdown
		/// throws.
		/// </summary>
		public void Disconnect()
		{
			try	{ ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
																 4); }
			finally { try 
					  { ServerSocket.Shutdown(SocketShutdown.Both); }
					  finally
					  { ServerSocket.Close(); ServerSocket = null; }
			}			
			
		}
		/// <summary>
		/// Sends request 7 with one ID, then reads four reply fields in fixed order: name, zone,
		/// text description, phone. A zero length yields an empty string. The ID goes out as ASCII,
		/// while replies are decoded as code page 1251.
		/// </summary>
		public void Item_GetInfo(string	ItemID, 
			out string ItemName, out string ItemZone, out string ItemTextDescription, out string ItemPhoneNumber)
		{
			// The request and its reply form one exchange on the shared socket; the lock keeps
			// another thread from writing or reading in between.
			lock (this)
			{			
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				int					Descriptor, Length;
				
				// Request code 7 is shared with Items_GetInfos; the server tells single and batch
				// lookups apart only by how many IDs come before the 0 terminator.
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					7);

				Data = Coder.GetBytes(ItemID);
				ItemsDataServerDefines.EncryptDataV1(Data, UserPassword);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, Data);
				// A zero descriptor ends the ID list.
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					0);
				
				// The first reply descriptor is a status check only; the field data starts with
				// the next descriptor.
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);
				
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				// The value returned by CheckMessage is used as the byte length of the field that
				// follows.
				Length = ItemsDataServerDefines.CheckMessage(Descriptor);
				if (Length > 0)
				{
					Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					Coder = System.Text.Encoding.GetEncoding(1251); 
					ItemName = Coder.GetString(Data, 0, Data.Length);
				}
				else 
					ItemName = "";
				
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Length = ItemsDataServerDefines.CheckMessage(Descriptor);
				if (Length > 0)
				{
					Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					Coder = System.Text.Encoding.GetEncoding(1251);				
					ItemZone = Coder.GetString(Data, 0, Data.Length);
				}
				else 
					ItemZone = "";
				
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Length = ItemsDataServerDefines.CheckMessage(Descriptor);
				if (Length > 0)
				{
					Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					Coder = System.Text.Encoding.GetEncoding(1251);
					ItemTextDescription = Coder.GetString(Data, 0, Data.Length);
				}
				else 
					ItemTextDescription = "";
				
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Length = ItemsDataServerDefines.CheckMessage(Descriptor);
				if (Length > 0)
				{
					Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);	
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					Coder = System.Text.Encoding.GetEncoding(1251);
					ItemPhoneNumber = Coder.GetString(Data, 0, Data.Length);
				}
				else
					ItemPhoneNumber = "";

			}
		}
		/// <summary>
		/// Batch form of Item_GetInfo. Each ID is sent as a length-prefixed block and the list ends
		/// with 0. Results are read back in the same order, so ItemInfos[i] belongs to IDsList[i].
		/// An empty IDsList sends just the terminator and returns an empty array after the status
		/// read.
		/// </summary>
		public void Items_GetInfos(string[] IDsList, 
			out ItemsDataServerDefines.TItemInfo[] ItemInfos)
		{
			lock (this)
			{			
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				int					Descriptor, Length;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					7);

				for (int i = 0; i < IDsList.Length; i++)
				{
					Data = Coder.GetBytes(IDsList[i]);
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword);
					ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
					ItemsDataServerDefines.Connection_WriteData(ServerSocket, Data);
				}
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					0);				

				// Overall status of the batch request, read before any per-item data.
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);				
				
				ItemInfos = new ItemsDataServerDefines.TItemInfo[IDsList.Length];
				
				for (int i = 0; i < ItemInfos.Length; i++)
				{
					Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
					// A non-negative descriptor is the name length and means the item was found. A
					// negative one is a per-item result code, and no further fields follow for
					// that item.
					if (Descriptor >= 0)
					{
						// A found item always gets ResultCode 1, even when its name length is 0
						// and Name ends up empty.
						ItemInfos[i].ResultCode = 1;
						Length = Descriptor;
						Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
						ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
						Coder = System.Text.Encoding.GetEncoding(1251); 
						ItemInfos[i].Name = Coder.GetString(Data, 0, Data.Length);
				
						Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
						Length = ItemsDataServerDefines.CheckMessage(Descriptor);
						if (Length > 0)
						{
							Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
							ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
							Coder = System.Text.Encoding.GetEncoding(1251);				
							ItemInfos[i].Zone = Coder.GetString(Data, 0, Data.Length);
						}
						else 
							ItemInfos[i].Zone = "";
				
						Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
						Length = ItemsDataServerDefines.CheckMessage(Descriptor);
						if (Length > 0)
						{
							Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
							ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
							Coder = System.Text.Encoding.GetEncoding(1251);
							ItemInfos[i].TextDescription = Coder.GetString(Data, 0, Data.Length);
						}
						else 
							ItemInfos[i].TextDescription = "";
				
						Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
						Length = ItemsDataServerDefines.CheckMessage(Descriptor);
						if (Length > 0)
						{
							Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);	
							ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
							Coder = System.Text.Encoding.GetEncoding(1251);
							ItemInfos[i].PhoneNumber = Coder.GetString(Data, 0, Data.Length);
						}
						else
							ItemInfos[i].PhoneNumber = "";
					}
					else
					{
						// The negative code is kept as is, and every text field is set to "?" so
						// callers can tell a failed item from an item with empty fields.
						ItemInfos[i].ResultCode = Descriptor;
						ItemInfos[i].Name = "?";
						ItemInfos[i].Zone = "?";
						ItemInfos[i].TextDescription = "?";
						ItemInfos[i].PhoneNumber = "?";
					}


				}

			}
		
		}
	
		/// <summary>
		/// Sends request 9 with one expert ID and no terminator. The reply is a status check, then
		/// ID, status code, address and three counters. Both strings are length-prefixed, encrypted
		/// and decoded as ASCII.
		/// </summary>
		public void Expert_GetStatus(string ExpertID, out ItemsDataServerDefines.TExpertStatus Status)
		{
			lock (this)
			{
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				int					Descriptor, Length;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					9);
				
				Data = Coder.GetBytes(ExpertID);
				ItemsDataServerDefines.EncryptDataV1(Data, UserPassword);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, Data);

				// Status check for the request as a whole.
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);				
				
				// The CheckMessage result is ignored here; the raw descriptor itself is used as
				// the ID length.
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);
				Length = Descriptor;
				Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
				ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
				Coder = System.Text.Encoding.ASCII; 
				Status.ExpertID = Coder.GetString(Data, 0, Data.Length);
				// The status travels as a plain descriptor, not encrypted, and is cast straight to
				// the enum, so unknown numbers pass through unchecked.
				Status.Status = (ItemsDataServerDefines.TMeasurementExpertStatus)
																ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);
				Length = Descriptor;
				Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
				ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
				Coder = System.Text.Encoding.ASCII; 
				Status.ExpertAddress = Coder.GetString(Data, 0, Data.Length);
				// The three counters follow the address as plain descriptors, in this order.
				Status.ProcessQueue = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Status.ProcessQueueItemsToStart = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				Status.ProcessedCount = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				


			}
		
		}
		/// <summary>
		/// Sends request 8 with no arguments. The first reply descriptor gives the number of
		/// experts. Each record holds a length-prefixed encrypted ID, a status and three counters.
		/// Unlike Expert_GetStatus, list records carry no address, so ExpertAddress stays at its
		/// default.
		/// </summary>
		public void Experts_GetStatusList(out ItemsDataServerDefines.TExpertStatus[] StatusList)
		{
			lock (this)
			{
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				int					Descriptor, Length;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					8);
				

				Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				ItemsDataServerDefines.CheckMessage(Descriptor);				
				
				// The descriptor passed to CheckMessage also serves as the element count; 0 yields
				// an empty array.
				int		ListLength = Descriptor;
				StatusList = new ItemsDataServerDefines.TExpertStatus[ListLength];			
				for (int i = 0; i < StatusList.Length; i++)
				{

					// Per-record ID length is read directly, without CheckMessage.
					Descriptor = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
					Length = Descriptor;
					Data = new byte[Length]; ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					Coder = System.Text.Encoding.ASCII; 
					StatusList[i].ExpertID = Coder.GetString(Data, 0, Data.Length);
					StatusList[i].Status = (ItemsDataServerDefines.TMeasurementExpertStatus)
						ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
					StatusList[i].ProcessQueue = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
					StatusList[i].ProcessQueueItemsToStart = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
					StatusList[i].ProcessedCount = ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket);
				}
			}
		
		}
	
		/// <summary>
		/// Sends request 11 with an object ID and unpacks the returned zip into
		/// ObjectsFolder/ObjectID. Entry folder parts are dropped, so every file lands flat in that
		/// one folder, and a later entry with the same file name overwrites an earlier one. Nothing
		/// is written when the reported length is 0 or less.
		/// </summary>
		public void Object_Download(string ObjectID, string ObjectsFolder)
		{
			lock (this)
			{			
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					11);

				Data = Coder.GetBytes(ObjectID);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				// The encrypted bytes returned by EncryptDataV1 are sent after the length of the
				// plain ID bytes.
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
							ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));
				
				int		DataLength = ItemsDataServerDefines.CheckMessage(
					ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket));

				if (DataLength > 0)
				{
					// The whole archive is held in memory before unpacking; the capacity is preset
					// to the announced length.
					MemoryStream		ms = new MemoryStream(DataLength);
					
					try
					{
						Data = new byte[DataLength]; 
						ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
						ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);

						ms.Write(Data, 0, Data.Length); 
				
						// Rewind so ZipInputStream reads from the start of the buffered archive,
						// not from the end where writing left it.
						ms.Position = 0;
						ZipInputStream zis = new ZipInputStream(ms);
						try
						{
							ZipEntry theEntry;
							while ((theEntry = zis.GetNextEntry()) != null) 
							{
								// Entries whose name ends in a separator are folder entries;
								// GetFileName returns an empty string for them, and they are
								// skipped.
								string	FileName = Path.GetFileName(theEntry.Name);

								if (FileName != String.Empty)
								{
									string TargetPath = ObjectsFolder + @"/" + ObjectID; 
									if (!Directory.Exists(TargetPath)) 
										Directory.CreateDirectory(TargetPath);
									TargetPath += @"/" + FileName;
										
									// File.Create truncates any existing file with this name.
									FileStream fs = System.IO.File.Create(TargetPath);
									try
									{
										// Copies the current entry in 2048-byte chunks until Read
										// returns 0, which marks the end of that entry.
										int size = 2048; byte[] data = new byte[size];
										while (true) 
										{
											size = zis.Read(data, 0, data.Length);
											if (size > 0) fs.Write(data, 0, size); else break;
										}
									}
									finally
									{ fs.Close(); }
								}
							}
						}
						catch
						{ throw; }
						finally
						{ zis.Close(); }
					}
					finally 
					{ ms.Close(); }
				}
			}
		
		}
		/// <summary>
		/// Sends request 12 and splits the decrypted reply on commas; "3,7,12" gives
		/// ["3","7","12"]. List stays null when the reported length is 0 or less. Here the ID is
		/// encoded with code page 1251, not ASCII.
		/// </summary>
		public void Object_GetMeasurementsList(string ObjectID, out string[] List)
		{
			// The out parameter is assigned before the lock so it has a value on every path that
			// returns normally.
			List = null;

			lock (this)
			{			
				Encoding			Coder = Encoding.GetEncoding(1251);
				byte[]				Data;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					12);

				Data = Coder.GetBytes(ObjectID);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
							ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));
				
				int		DataLength = ItemsDataServerDefines.CheckMessage(
					ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket));

				if (DataLength > 0)
				{
					Data = new byte[DataLength]; 
					ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
					ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);
					
					try
					{
						string returnString = Coder.GetString(Data, 0, Data.Length);
						List = returnString.Split(',');
					}
					catch
					{ throw; }
				}
			}
		
		}
		/// <summary>
		/// Sends request 13 with the path "ObjectID/&lt;MeasurementsFolder&gt;/MeasurementTimeID"
		/// and unpacks the returned zip under ObjectsFolder. The folder structure of each entry is
		/// kept, unlike in Object_Download, and existing files are deleted before being recreated.
		/// </summary>
		public void Object_DownloadMeasurement(string ObjectID, string MeasurementTimeID, 
											   string ObjectsFolder)
		{
			lock (this)
			{			
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					13);

				// запрос имени архива
				string name = ObjectID + @"/" + TMeasurementObject.MeasurementsFolder + @"/" + MeasurementTimeID;
				Data = Coder.GetBytes(name);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));
				
				int		DataLength = ItemsDataServerDefines.CheckMessage(
					ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket));

				if (DataLength > 0)
				{
					MemoryStream		ms = new MemoryStream(DataLength);
					
					try
					{
						Data = new byte[DataLength]; 
						ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
						ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);

						ms.Write(Data, 0, Data.Length); 

						ms.Position = 0;
						ZipInputStream zis = new ZipInputStream(ms);
						try
						{
							ZipEntry theEntry;
							while ((theEntry = zis.GetNextEntry()) != null) 
							{
								// GetDirectoryName keeps the entry's relative folder, so an entry
								// "a/b/f.dat" is written to ObjectsFolder/a/b/f.dat.
								string	DirName = Path.GetDirectoryName(theEntry.Name);
								string	FileName = Path.GetFileName(theEntry.Name);

								if (FileName != String.Empty)
								{
									// Checked before any folder or file is created, so an entry
									// that points outside ObjectsFolder aborts the download with
									// an exception.
									CheckTargetPath(ObjectsFolder, ObjectsFolder + @"/" + DirName + @"/" + FileName);
									string TargetPath = ObjectsFolder + @"/" + DirName; 
									if (!Directory.Exists(TargetPath)) 
										Directory.CreateDirectory(TargetPath);
									TargetPath += @"/" + FileName;
									
									// если файл существует то удалим его
									if (Utils.File.Exists(TargetPath))
										System.IO.File.Delete(TargetPath);

									FileStream fs = System.IO.File.Create(TargetPath);
									int size = 2048; byte[] data = new byte[size];
									while (true) 
									{
										size = zis.Read(data, 0, data.Length);
										if (size > 0) fs.Write(data, 0, size); else break;
									}
									fs.Close();
								}
							}
						}
						catch
						{ throw; }
						finally
						{ zis.Close(); }
					}
					finally 
					{ ms.Close(); }
				}
			}
		
		}
		/// <summary>
		/// Same as Object_DownloadMeasurement, but uses request 14 and also reports where the
		/// measurement landed. MeasurementFolder is set from the first file entry whose folder has
		/// exactly three segments with MeasurementsFolder in the middle. It stays "" when no entry
		/// matches or nothing is returned.
		/// </summary>
		public void Object_DownloadMeasurement1(string ObjectID, string MeasurementID, 
											    string ObjectsFolder, 
												out string MeasurementFolder)
		{
			// Set before the lock so the out parameter is assigned on every path that returns
			// normally.
			MeasurementFolder = "";

			lock (this)
			{			
				Encoding			Coder = Encoding.ASCII;
				byte[]				Data;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					14);

				// запрос имени архива
				string name = ObjectID + @"/" + TMeasurementObject.MeasurementsFolder + @"/" + MeasurementID;
				Data = Coder.GetBytes(name);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));
				
				int		DataLength = ItemsDataServerDefines.CheckMessage(
					ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket));

				if (DataLength > 0)
				{
					MemoryStream		ms = new MemoryStream(DataLength);
					try
					{
						Data = new byte[DataLength]; 
						ItemsDataServerDefines.Connection_ReadData(ServerSocket, Data);
						ItemsDataServerDefines.DecryptDataV1(Data, UserPassword);

						ms.Write(Data, 0, Data.Length); 
				
						ms.Position = 0;
						ZipInputStream zis = new ZipInputStream(ms);
						try
						{
							ZipEntry theEntry;
							while ((theEntry = zis.GetNextEntry()) != null) 
							{
								string	DirName = Path.GetDirectoryName(theEntry.Name);
								string	FileName = Path.GetFileName(theEntry.Name);

								if (FileName != String.Empty)
								{
									// Split on both separators because GetDirectoryName may return
									// the name with the platform's separator instead of the one
									// used in the archive.
									string[] parts = DirName.Split('\\', '/');
									// For an entry "A/M/B/f" where M equals
									// TMeasurementObject.MeasurementsFolder, parts is [A, M, B],
									// and MeasurementFolder becomes ObjectsFolder/A/M/B. Later
									// matches do not replace the first one.
									if (parts.Length == 3 && parts[1] == TMeasurementObject.MeasurementsFolder
										&& MeasurementFolder == "")
										MeasurementFolder = ObjectsFolder + @"/" + DirName;
									CheckTargetPath(ObjectsFolder, ObjectsFolder + @"/" + DirName + @"/" + FileName);
								
									
									string TargetPath = ObjectsFolder + @"/" + DirName; 
									if (!Directory.Exists(TargetPath)) 
										Directory.CreateDirectory(TargetPath);
									TargetPath += @"/" + FileName;
									// если файл существует то удалим его
									if (Utils.File.Exists(TargetPath))
										System.IO.File.Delete(TargetPath);

									FileStream fs = System.IO.File.Create(TargetPath);
									int size = 2048; byte[] data = new byte[size];
									while (true) 
									{
										size = zis.Read(data, 0, data.Length);
										if (size > 0) fs.Write(data, 0, size); else break;
									}
									fs.Close();
								}
							}
						}
						catch
						{ throw; }
						finally
						{ zis.Close(); }
					}
					finally 
					{ ms.Close(); }
				}
			}		
		}

		/// <summary>
		/// Sends request 15 with the measurement ID as a plain descriptor, followed by the
		/// diagnosis, expert name and signature. Each string is 1251-encoded, encrypted and
		/// length-prefixed. Only a single reply descriptor is read and passed to CheckMessage;
		/// nothing else is returned.
		/// </summary>
		public void Object_SetMeasurementDiagnosys(string ObjectID, int MeasurementID, 
			string Diagnosys, string ExpertName, string ExpertSignature)
		{
			lock (this)
			{			
				Encoding			Coder = Encoding.GetEncoding(1251);
				byte[]				Data;
				
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, 
					15);

				//MeasurementID
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, MeasurementID);

				//diagnosys
				Data = Coder.GetBytes(Diagnosys);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));

				//expert
				Data = Coder.GetBytes(ExpertName);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));

				//signature
				Data = Coder.GetBytes(ExpertSignature);
				ItemsDataServerDefines.Connection_WriteDescriptor(ServerSocket, Data.Length);
				ItemsDataServerDefines.Connection_WriteData(ServerSocket, 
					ItemsDataServerDefines.EncryptDataV1(Data, UserPassword));
				
				// The value returned by CheckMessage is discarded; only its check of the reply
				// descriptor matters here.
				ItemsDataServerDefines.CheckMessage(
					ItemsDataServerDefines.Connection_ReadDescriptor(ServerSocket));
				

			}
		
		
		}
	}
}
