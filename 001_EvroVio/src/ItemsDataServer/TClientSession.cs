/*
 * Runs one client connection of the items data server on its own background thread, answering
 * numbered request messages until the client quits, stays silent too long or the session is
 * stopped from outside. DoProcess does the handshake first: it sends the protocol version, reads
 * the client identifier and an optional security descriptor, and checks them against the
 * credentials the provider holds. It then reads message codes in a loop and dispatches on them;
 * each branch reads its own arguments and writes its reply through TConnection. Text travels as a
 * length descriptor followed by bytes encrypted with the client's password, through the Write/Read
 * helpers at the end of the class, while numbers, flags and timestamps are written raw. Replies
 * draw on the provider, the experts dispatcher, the database adapter and the ESN server, and the
 * branches that read folders hold a named lock on the object's path while they do.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml; 
using System.Net.Sockets;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

using EvroVio;
using SocketConnection;
using MeasurementExperts;
using MeasurementObjects;
using ExpertsServer;
using DevicesServer;
using TMeasurementExpertStatus = ItemsDataServer.ItemsDataServerDefines.TMeasurementExpertStatus;


namespace ItemsDataServer
{
/// <summary>
/// Serves a single client connection of the items data server.
/// </summary>
public class TClientSession
{
  /// <summary>
  /// Checked at the top of each loop pass. Once it is set from outside, the loop leaves after the
  /// current message, the server sends descriptor 5, and an exception raised during that stop is
  /// not logged.
  /// </summary>
  public bool flTerminated = false;

  public const int CheckpointInterval = 600;

  /// <summary>
  /// Entry point to the provider, configuration, experts server and devices server that every
  /// branch queries.
  /// </summary>
  TItemsDataServer Server;
  /// <summary>
  /// Socket wrapper shared by all helpers. Its flCancel field is passed by reference into the long
  /// ESN server and dispatcher calls.
  /// </summary>
  SocketConnection.TSocketConnection Connection;
  /// <summary>
  /// Thread that runs DoProcess. It is started from the constructor and is not joined anywhere in
  /// this class.
  /// </summary>
  Thread Processing;

  public TClientSession(TItemsDataServer pServer, SocketConnection.TSocketConnection pConnection)
  {
    // Both fields are assigned before the thread starts, because DoProcess reads Server and
    // Connection as soon as it runs.
    Server = pServer;
    Connection = pConnection;

    ThreadStart ThreadStarter = new ThreadStart(DoProcess);
    Processing = new Thread(ThreadStarter);
    // A background thread does not keep the process alive, so open sessions do not block the
    // application from exiting.
    Processing.IsBackground = true;
    // Serving starts at once: the handshake may already be running before the constructor returns
    // to its caller.
    Processing.Start();
  }


  private void DoProcess()
  {
    // Set default culture info to use "." separaor in digits
    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");

    // Declared outside both try blocks so the error log at the end can name the client. It stays
    // empty if the failure happens before the identifier line has been read.
    string ExpertGUID = "";

    // The outer try turns connection-level exceptions into a silent end of the session and logs
    // all others. The inner try/finally closes the socket before either handler runs, on every
    // exit path.
    try
    {
    try
    {
      // Socket initialization
      Connection.socket.Init();

      IPEndPoint RemoteIPEndPoint = (IPEndPoint)Connection.socket.RemoteEndPoint;

      // Writing protocol version line to the client
      TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);

      // Reading client identifier line
      int TextLineLength = TConnection.Connection_ReadDescriptor(Connection, 30);
      // The length of the identifier line comes from a descriptor read with a timeout argument of
      // 30. Exactly that many bytes are then read and decoded as ASCII into ExpertGUID, which keys
      // every later lookup in this session.
      Byte[] ClientProtocolVersionTextLineData = new Byte[TextLineLength];
      TConnection.Connection_ReadData(Connection, ClientProtocolVersionTextLineData, ClientProtocolVersionTextLineData.Length, 30);

      Encoding enc2 = Encoding.ASCII;
      ExpertGUID = enc2.GetString(ClientProtocolVersionTextLineData, 0, ClientProtocolVersionTextLineData.Length);

      // Reading authorization descriptor
      int AuthDescriptorLengthV1 = TConnection.Connection_ReadDescriptor(Connection);
      // Stays null when the client sends a length of zero or less. TestSecurityDescriptorV1 then
      // receives null instead of a byte array.
      Byte[] SecurityDescriptorV1 = null;
      if (AuthDescriptorLengthV1 > 0)
      {    
        SecurityDescriptorV1 = new Byte[AuthDescriptorLengthV1];
        TConnection.Connection_ReadData(Connection, SecurityDescriptorV1);
      }
      

      // Get client name and password
      string ExpertName;
      string Password;
      // The returned object is used only as a found or not-found flag. The name and password feed
      // the authentication test, and Password then becomes the key for all encrypted traffic in
      // this session.
      object ExpertConnection = Server.Provider.Item_GetCredentials(ExpertGUID, out ExpertName, out Password);
      if (ExpertConnection == null)
      {
        // -3 tells the client that its identifier is unknown. The exception that follows closes
        // the socket, and the outer handler logs the message.
        TConnection.Connection_WriteDescriptor(Connection, -3);
        throw new Exception("!!! Item is not found");
      }

      // Checking authentication
      if (!TConnection.TestSecurityDescriptorV1(SecurityDescriptorV1, ExpertName, Password))
      {
        // -4 reports a failed name or password check. Again the throw ends the session and is
        // logged.
        TConnection.Connection_WriteDescriptor(Connection, -4);
        throw new Exception("!!! Client name or password error");
      }
      
      // 1 confirms the authentication to the client.
      TConnection.Connection_WriteDescriptor(Connection, 1);      

      // The first message after authentication must be 3, which opens the request loop. Any other
      // code gets -2 and ends the session.
      int MessageCode = TConnection.Connection_ReadDescriptor(Connection);
      if (MessageCode == 3)
      {
        // Acknowledges the session start. From here on every reply follows the request it answers,
        // in the same order.
        TConnection.Connection_WriteDescriptor(Connection, 1);
        while (!flTerminated)
        {
          // Message reading with Timeout Exception control
          bool flComplete = false;
          // A timeout while waiting for the next message code is a normal end of the session. It
          // breaks out of the loop instead of reaching the outer handler, so a server-side 5 is
          // not sent and nothing is logged.
          try
          {
            // The second argument is the timeout handed to the descriptor read: 60000 here,
            // against 30 for the identifier line during the handshake.
            MessageCode = TConnection.Connection_ReadDescriptor(Connection, 60000);
            flComplete = true;
          }
          catch (TAbstractClientSocket.TimeoutException)
          {
            break;
          }      

          if (flComplete)
          {
            // Validation runs before the quit check, so even code 4 passes through CheckMessage.
            // Which codes it rejects is decided there.
            ItemsDataServerDefines.CheckMessage(MessageCode);
            // Client closes the session
            if (MessageCode == 4)
              break;

            // Each case reads its arguments in a fixed order and writes its replies in a fixed
            // order. The client parses positionally, so adding, dropping or reordering any read or
            // write breaks that message for existing clients.
            switch (MessageCode)
            {
            // Code 0 does nothing and sends no reply. The loop sleeps and then waits for the next
            // code.
            case 0:
              break;

            // Returns the connected item's own name, zone, description and phone as four encrypted
            // texts, or -5 when the provider has no record for the session identifier.
            case 55:
              {
                string ItemName, ItemZone, ItemTextDescription, ItemPhoneNumber;
                if (Server.Provider.Item_GetInfo(ExpertGUID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber))
                {
                  // Code page 1251 is used for descriptive text throughout the class, and ASCII
                  // for identifiers.
                  Encoding enc = Encoding.GetEncoding(1251);
                  WriteEncryptedText(enc, ItemName, Password);
                  WriteEncryptedText(enc, ItemZone, Password);
                  WriteEncryptedText(enc, ItemTextDescription, Password);
                  WriteEncryptedText(enc, ItemPhoneNumber, Password);
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, -5);
              }
              break;

            // Bulk item lookup. It reads the GUID list, acknowledges with 1, then for each GUID
            // sends four texts or -5. A -5 in place of a text length marks a missing item, because
            // a real text length is never negative.
            case 7:
              {
                List<string> ItemGUIDs = ReadItemGUIDs(Password);
                TConnection.Connection_WriteDescriptor(Connection, 1);
                foreach (string ItemGUID in ItemGUIDs)
                {
                  string ItemName, ItemZone, ItemTextDescription, ItemPhoneNumber;
                  if (Server.Provider.Item_GetInfo(ItemGUID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber))
                  {
                    Encoding enc = Encoding.GetEncoding(1251);
                    // With a reachable database, the name is rebuilt from the three site name
                    // parts joined by spaces, and the phone comes from the site record. Parts "A",
                    // "B", "C" give "A B C"; an empty middle part gives "A  C".
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string SiteRegion, SiteFam, SiteName, SitePName, SitePhone;
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo1(ItemGUID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out SitePhone);
                        ItemName = SiteFam + " " + SiteName + " " + SitePName;
                        ItemPhoneNumber = SitePhone;
                      }
                      catch (Exception ex)
                      {
                        // On a lookup failure the name becomes "?, " followed by the error text,
                        // so the record still carries its four fields and the loop continues with
                        // the next GUID.
                        ItemName = "?, " + ex.Message;
                      }
                    }
                    WriteEncryptedText(enc, ItemName, Password);
                    WriteEncryptedText(enc, ItemZone, Password);
                    WriteEncryptedText(enc, ItemTextDescription, Password);
                    WriteEncryptedText(enc, ItemPhoneNumber, Password);
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -5);
                }
              }
              break;

            // Same layout as 7, but the provider's item type follows the four texts as a raw
            // descriptor, and the database does not override the name.
            case 16:
              {
                List<string> ItemGUIDs = ReadItemGUIDs(Password);
                TConnection.Connection_WriteDescriptor(Connection, 1);
                foreach (string ItemGUID in ItemGUIDs)
                {
                  string ItemName, ItemZone, ItemTextDescription, ItemPhoneNumber;
                  int ItemType;
                  // Item_GetInfo1 differs from Item_GetInfo by also returning the item type.
                  if (Server.Provider.Item_GetInfo1(ItemGUID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber, out ItemType))
                  {
                    Encoding enc = Encoding.GetEncoding(1251);
                    WriteEncryptedText(enc, ItemName, Password);
                    WriteEncryptedText(enc, ItemZone, Password);
                    WriteEncryptedText(enc, ItemTextDescription, Password);
                    WriteEncryptedText(enc, ItemPhoneNumber, Password);
                    TConnection.Connection_WriteDescriptor(Connection, ItemType);
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -5);
                }
              }
              break;

            // Like 7, but the database lookup also yields an extra text, which is sent as a fifth
            // field. That field keeps its empty starting value when the database is not connected.
            case 23:
              {
                List<string> ItemGUIDs = ReadItemGUIDs(Password);
                TConnection.Connection_WriteDescriptor(Connection, 1);
                foreach (string ItemGUID in ItemGUIDs)
                {
                  string ItemName, ItemZone, ItemTextDescription, ItemPhoneNumber;
                  // Initialised before the lookup so that a fifth field always exists to write,
                  // whether or not the database branch runs.
                  string ItemExtra = "";
                  if (Server.Provider.Item_GetInfo(ItemGUID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber))
                  {
                    Encoding enc = Encoding.GetEncoding(1251);
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string SiteRegion, SiteFam, SiteName, SitePName;
                        // This overload returns the extra text in place of the phone, so the
                        // provider's phone number is kept as the fourth field here.
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ItemGUID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ItemExtra);
                        ItemName = SiteFam + " " + SiteName + " " + SitePName;
                      }
                      catch (Exception ex)
                      {
                        ItemName = "?, " + ex.Message;
                      }
                    }
                    WriteEncryptedText(enc, ItemName, Password);
                    WriteEncryptedText(enc, ItemZone, Password);
                    WriteEncryptedText(enc, ItemTextDescription, Password);
                    WriteEncryptedText(enc, ItemPhoneNumber, Password);
                    WriteEncryptedText(enc, ItemExtra, Password);
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -5);
                }
              }
              break;

            // Combines 16 and 23: the item type follows the four texts, and one more text is taken
            // from the extra XML held in the database.
            case 40:
              {
                List<string> ItemGUIDs = ReadItemGUIDs(Password);
                TConnection.Connection_WriteDescriptor(Connection, 1);
                foreach (string ItemGUID in ItemGUIDs)
                {
                  string ItemName, ItemZone, ItemTextDescription, ItemPhoneNumber;
                  int ItemType;
                  if (Server.Provider.Item_GetInfo1(ItemGUID, out ItemName, out ItemZone, out ItemTextDescription, out ItemPhoneNumber, out ItemType))
                  {
                    string ItemExtra = "";
                    Encoding enc = Encoding.GetEncoding(1251);
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string SiteRegion, SiteFam, SiteName, SitePName;
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ItemGUID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ItemExtra);
                        ItemName = SiteFam + " " + SiteName + " " + SitePName;
                      }
                      catch (Exception ex)
                      {
                        ItemName = "?, " + ex.Message;
                      }
                    }
                    // Skype name from the extra data
                    string ItemSkype = "";
                    // The extra text is parsed as XML only when it is non-empty. The first
                    // matching element anywhere under the root supplies the value; the XmlNodeList
                    // indexer yields null when there is none, leaving an empty string. Malformed
                    // XML makes LoadXml throw, which ends the session.
                    if (!ItemExtra.Equals(""))
                    {
                      XmlDocument ExtraDoc = new XmlDocument();
                      ExtraDoc.LoadXml(ItemExtra);
                      XmlNode SkypeNode = ExtraDoc.DocumentElement.GetElementsByTagName("Skype")[0];
                      if (SkypeNode != null)
                        ItemSkype = SkypeNode.InnerText;
                    }
                    WriteEncryptedText(enc, ItemName, Password);
                    WriteEncryptedText(enc, ItemZone, Password);
                    WriteEncryptedText(enc, ItemTextDescription, Password);
                    WriteEncryptedText(enc, ItemPhoneNumber, Password);
                    // The type descriptor sits between the phone and the last text. In 23 the
                    // extra text is the fifth field and no type is sent.
                    TConnection.Connection_WriteDescriptor(Connection, ItemType);
                    WriteEncryptedText(enc, ItemSkype, Password);
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -5);
                }
              }
              break;

            // Expert status list, limited to experts that share mutual domain access with the
            // caller.
            case 8:
              {
                // The caller's domains come from the provider entry for this session's identifier.
                // They are not passed through GetAccessDomains, so the "All" access type has no
                // effect on this list.
                TDomains ExpertDomains = new TDomains(Server.Provider.GetItemDomains(ExpertGUID));
                List<TDispatchExpertItem> DispatchExpertsCollection = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

                // Builds snapshot of the collection               
                TExpertStatusItem[] ExpertsCollectionSnapshot = new TExpertStatusItem[DispatchExpertsCollection.Count];
                // Each expert object is locked while its fields are copied, so each record is
                // consistent in itself. Different experts are still read at different moments.
                for (int i = 0; i < DispatchExpertsCollection.Count; i++)
                  lock (DispatchExpertsCollection[i])
                    if (DispatchExpertsCollection[i].ExpertDomains_CheckMutualAccess(ExpertDomains))
                    {
                      ExpertsCollectionSnapshot[i].ExpertID = DispatchExpertsCollection[i].ExpertID;
                      ExpertsCollectionSnapshot[i].Status = DispatchExpertsCollection[i].Status;
                      ExpertsCollectionSnapshot[i].ProcessQueue = DispatchExpertsCollection[i].ProcessQueue.Count;
                      ExpertsCollectionSnapshot[i].ProcessQueueItemsToStart = DispatchExpertsCollection[i].ProcessQueue_NotStartedCount();
                      ExpertsCollectionSnapshot[i].ProcessedCount = DispatchExpertsCollection[i].ProcessedCount;
                    }

                // The count must equal the number of records that follow, so it uses the same
                // null-or-empty test as the sending loop below.
                int ExpertsCount = 0;
                foreach (TExpertStatusItem Expert in ExpertsCollectionSnapshot)
                  if (!string.IsNullOrEmpty(Expert.ExpertID))
                    ExpertsCount++;

                // Sending experts count
                TConnection.Connection_WriteDescriptor(Connection, ExpertsCount);

                // Sending experts collection snapshot
                foreach (TExpertStatusItem Expert in ExpertsCollectionSnapshot)
                {
                  if (string.IsNullOrEmpty(Expert.ExpertID))
                    continue;
                  // The expert ID is sent as ASCII here, unlike the 1251 text used by the richer
                  // variants.
                  WriteEncryptedText(Encoding.ASCII, Expert.ExpertID, Password);
                  // Status goes out as its integer enum value in a plain descriptor.
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.Status);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessedCount);
                }
              }
              break;

            // Like 8, but adding names, role, work mode, timestamps, extra text and each expert's
            // full queue. Every queue entry is enriched with sender and patient details.
            case 20:
              {
                TDomains ExpertDomains = new TDomains(Server.Provider.GetItemDomains(ExpertGUID));
                List<TDispatchExpertItem> DispatchExpertsCollection = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

                // Builds snapshot of the collection               
                TExpertStatusItem1[] ExpertsCollectionSnapshot = new TExpertStatusItem1[DispatchExpertsCollection.Count];
                for (int i = 0; i < DispatchExpertsCollection.Count; i++)
                  lock (DispatchExpertsCollection[i])
                    if (DispatchExpertsCollection[i].ExpertDomains_CheckMutualAccess(ExpertDomains))
                    {
                      ExpertsCollectionSnapshot[i].ExpertID = DispatchExpertsCollection[i].ExpertID;
                      ExpertsCollectionSnapshot[i].ExpertName = DispatchExpertsCollection[i].ExpertName;
                      ExpertsCollectionSnapshot[i].ExpertRole = DispatchExpertsCollection[i].ExpertRole;
                      // The address field is filled with an empty string and is not sent by this
                      // case.
                      ExpertsCollectionSnapshot[i].ExpertAddress = "";
                      ExpertsCollectionSnapshot[i].ExpertExtra = "";
                      // The database, provider and ESN server lookups for this expert and its
                      // queue all run while that expert's lock is held.
                      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                      {
                        try
                        {
                          string SiteRegion, SiteFam, SiteName, SitePName;
                          Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ExpertsCollectionSnapshot[i].ExpertID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ExpertsCollectionSnapshot[i].ExpertExtra);
                          ExpertsCollectionSnapshot[i].ExpertName = SiteFam + " " + SiteName + " " + SitePName;
                        }
                        catch (Exception ex)
                        {                       
                          ExpertsCollectionSnapshot[i].ExpertName = "?, " + ex.Message;
                        }
                      }
                      // The queue list is taken once, so the count, the array size and the item
                      // loop all see the same entries.
                      List<TExpertMeasurementProcess> ExpertProcessQueue = DispatchExpertsCollection[i].ProcessQueue.List();
                      ExpertsCollectionSnapshot[i].Status = DispatchExpertsCollection[i].Status;
                      ExpertsCollectionSnapshot[i].WorkMode = (int)DispatchExpertsCollection[i].WorkMode;
                      ExpertsCollectionSnapshot[i].OnlineStatusTimestamp = DispatchExpertsCollection[i].OnlineStatusTimestamp;
                      ExpertsCollectionSnapshot[i].OfflineStatusTimestamp = DispatchExpertsCollection[i].OfflineStatusTimestamp;
                      ExpertsCollectionSnapshot[i].ProcessQueue = ExpertProcessQueue.Count;
                      ExpertsCollectionSnapshot[i].ProcessQueueItemsToStart = DispatchExpertsCollection[i].ProcessQueue_NotStartedCount();
                      ExpertsCollectionSnapshot[i].ProcessedCount = DispatchExpertsCollection[i].ProcessedCount;
                      ExpertsCollectionSnapshot[i].QueueItems = new TExpertQueueItem[ExpertProcessQueue.Count];
                      for (int j = 0; j < ExpertsCollectionSnapshot[i].QueueItems.Length; j++)
                      {
                        TExpertQueueItem Item = new TExpertQueueItem();
                        Item.ID = ExpertProcessQueue[j].ID;
                        // Queue timestamps travel as OLE automation date doubles: whole days plus
                        // the fraction of a day, so 0.5 more is twelve hours later.
                        Item.TimeStamp = ExpertProcessQueue[j].TimeStamp.ToOADate();
                        Item.SenderID = ExpertProcessQueue[j].SenderID;
                        string SenderTextDescription;
                        // The provider fills the sender's name, zone and phone. The description
                        // goes into a local that is not sent.
                        Server.Provider.Item_GetInfo(Item.SenderID, out Item.SenderName, out Item.SenderZone, out SenderTextDescription, out Item.SenderPhoneNumber);
                        Item.SenderExtra = "";
                        if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                        {
                          try
                          {
                            string SenderRegion, SenderFam, SenderName, SenderPName;
                            Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(Item.SenderID, out SenderRegion, out SenderFam, out SenderName, out SenderPName, out Item.SenderExtra);
                            Item.SenderName = SenderFam + " " + SenderName + " " + SenderPName;
                          }
                          catch (Exception)
                          {
                            // Unlike the expert lookups above, a failure here replaces the sender
                            // name with a bare "?" and drops the error text.
                            Item.SenderName = "?";
                          }
                        }
                        Item.ObjectID = ExpertProcessQueue[j].ObjectID;
                        string ObjectFam, ObjectName, ObjectPName;
                        // The patient name parts come from the ESN server by measurement ID and
                        // are joined with spaces. The connection's cancel flag is shared with the
                        // call by reference.
                        Server.DevicesServer.ESNServer.GetPatientInfo(ExpertProcessQueue[j].MeasurementID, out ObjectFam, out ObjectName, out ObjectPName, ref Connection.flCancel);
                        Item.ObjectName = ObjectFam + " " + ObjectName + " " + ObjectPName;
                        Item.MeasurementID = ExpertProcessQueue[j].MeasurementID;
                        Item.ProcessType = (int)ExpertProcessQueue[j].ProcessType;
                        Item.Priority = (int)ExpertProcessQueue[j].Priority;
                        Item.flStarted = ExpertProcessQueue[j].flStarted;
                        Item.flProcessing = ExpertProcessQueue[j].flProcessing;
                        Item.flFinished = ExpertProcessQueue[j].flFinished;
                        Item.ProcessResultCode = (int)ExpertProcessQueue[j].ProcessResult.Code;
                        ExpertsCollectionSnapshot[i].QueueItems[j] = Item;
                      }
                    }

                int ExpertsCount = 0;
                foreach (TExpertStatusItem1 Expert in ExpertsCollectionSnapshot)
                  if (!string.IsNullOrEmpty(Expert.ExpertID))
                    ExpertsCount++;

                // Sending experts count
                TConnection.Connection_WriteDescriptor(Connection, ExpertsCount);

                // Sending experts collection snapshot
                Encoding enc = Encoding.GetEncoding(1251);
                foreach (TExpertStatusItem1 Expert in ExpertsCollectionSnapshot)
                {
                  if (string.IsNullOrEmpty(Expert.ExpertID))
                    continue;
                  WriteEncryptedText(enc, Expert.ExpertID, Password);
                  WriteEncryptedText(enc, Expert.ExpertName, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.ExpertRole);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.Status);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.WorkMode);
                  // Doubles and booleans go out as raw BitConverter bytes without encryption: 8
                  // bytes per double and 1 byte per bool, in the machine's byte order.
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OnlineStatusTimestamp));
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OfflineStatusTimestamp));
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessedCount);
                  WriteEncryptedText(enc, Expert.ExpertExtra, Password);

                  // No item count is written before the items. The client takes it from the
                  // ProcessQueue descriptor sent earlier, which equals QueueItems.Length here
                  // because both come from the same list.
                  foreach (TExpertQueueItem Item in Expert.QueueItems)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, Item.ID);
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.TimeStamp));
                    WriteEncryptedText(enc, Item.SenderID, Password);
                    WriteEncryptedText(enc, Item.SenderName, Password);
                    WriteEncryptedText(enc, Item.SenderZone, Password);
                    WriteEncryptedText(enc, Item.SenderPhoneNumber, Password);
                    WriteEncryptedText(enc, Item.SenderExtra, Password);
                    TConnection.Connection_WriteDescriptor(Connection, Item.ObjectID);
                    WriteEncryptedText(enc, Item.ObjectName, Password);
                    TConnection.Connection_WriteDescriptor(Connection, Item.MeasurementID);
                    TConnection.Connection_WriteDescriptor(Connection, Item.ProcessType);
                    TConnection.Connection_WriteDescriptor(Connection, Item.Priority);
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flStarted));
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flProcessing));
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flFinished));
                    TConnection.Connection_WriteDescriptor(Connection, Item.ProcessResultCode);
                  }
                }
              }
              break;

            // Like 20 without the queue items. The access check uses
            // ExpertDomains.CheckMutualAccess with false and runs before the lock rather than
            // inside it.
            case 24:
              {
                TDomains ExpertDomains = new TDomains(Server.Provider.GetItemDomains(ExpertGUID));
                List<TDispatchExpertItem> DispatchExpertsCollection = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

                // Builds snapshot of the collection               
                TExpertStatusItem1[] ExpertsCollectionSnapshot = new TExpertStatusItem1[DispatchExpertsCollection.Count];
                for (int i = 0; i < DispatchExpertsCollection.Count; i++)
                {
                  // Skipped experts leave a default entry, which the count and send loops then
                  // drop.
                  if (!DispatchExpertsCollection[i].ExpertDomains.CheckMutualAccess(ExpertDomains, false))
                    continue;
                  lock (DispatchExpertsCollection[i])
                  {
                    ExpertsCollectionSnapshot[i].ExpertID = DispatchExpertsCollection[i].ExpertID;
                    ExpertsCollectionSnapshot[i].ExpertName = DispatchExpertsCollection[i].ExpertName;
                    ExpertsCollectionSnapshot[i].ExpertRole = DispatchExpertsCollection[i].ExpertRole;
                    ExpertsCollectionSnapshot[i].ExpertExtra = "";
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string SiteRegion, SiteFam, SiteName, SitePName;
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ExpertsCollectionSnapshot[i].ExpertID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ExpertsCollectionSnapshot[i].ExpertExtra);
                        ExpertsCollectionSnapshot[i].ExpertName = SiteFam + " " + SiteName + " " + SitePName;
                      }
                      catch (Exception ex)
                      {
                        ExpertsCollectionSnapshot[i].ExpertName = "?, " + ex.Message;
                      }
                    }
                    ExpertsCollectionSnapshot[i].Status = DispatchExpertsCollection[i].Status;
                    ExpertsCollectionSnapshot[i].WorkMode = (int)DispatchExpertsCollection[i].WorkMode;
                    ExpertsCollectionSnapshot[i].OnlineStatusTimestamp = DispatchExpertsCollection[i].OnlineStatusTimestamp;
                    ExpertsCollectionSnapshot[i].OfflineStatusTimestamp = DispatchExpertsCollection[i].OfflineStatusTimestamp;
                    ExpertsCollectionSnapshot[i].ProcessQueue = DispatchExpertsCollection[i].ProcessQueue.Count;
                    ExpertsCollectionSnapshot[i].ProcessQueueItemsToStart = DispatchExpertsCollection[i].ProcessQueue_NotStartedCount();
                    ExpertsCollectionSnapshot[i].ProcessedCount = DispatchExpertsCollection[i].ProcessedCount;
                  }
                }

                int ExpertsCount = 0;
                foreach (TExpertStatusItem1 Expert in ExpertsCollectionSnapshot)
                  if (!string.IsNullOrEmpty(Expert.ExpertID))
                    ExpertsCount++;

                // Sending experts count
                TConnection.Connection_WriteDescriptor(Connection, ExpertsCount);

                // Sending experts collection snapshot
                Encoding enc = Encoding.GetEncoding(1251);
                foreach (TExpertStatusItem1 Expert in ExpertsCollectionSnapshot)
                {
                  if (string.IsNullOrEmpty(Expert.ExpertID))
                    continue;
                  WriteEncryptedText(enc, Expert.ExpertID, Password);
                  WriteEncryptedText(enc, Expert.ExpertName, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.ExpertRole);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.Status);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.WorkMode);
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OnlineStatusTimestamp));
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OfflineStatusTimestamp));
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessedCount);
                  WriteEncryptedText(enc, Expert.ExpertExtra, Password);
                }
              }
              break;

            // The richest expert list. Queue items carry a measurement type and a cancelled flag,
            // and each expert's queue is extended with dispatched but unprocessed measurements
            // reported by the ESN server.
            case 35:
              {
                TDomains ExpertDomains = new TDomains(Server.Provider.GetItemDomains(ExpertGUID));
                List<TDispatchExpertItem> DispatchExpertsCollection = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

                // Builds snapshot of the collection               
                TExpertStatusItem2[] ExpertsCollectionSnapshot = new TExpertStatusItem2[DispatchExpertsCollection.Count];
                for (int i = 0; i < DispatchExpertsCollection.Count; i++)
                {
                  // The variable is assigned only inside the lock after the access check passes.
                  // The continue inside the lock leaves the iteration before the variable is read
                  // below.
                  List<TExpertMeasurementProcess> ExpertProcessQueue;
                  lock (DispatchExpertsCollection[i])
                  {
                    if (!DispatchExpertsCollection[i].ExpertDomains_CheckMutualAccess(ExpertDomains))
                      continue;
                    ExpertsCollectionSnapshot[i].ExpertID = DispatchExpertsCollection[i].ExpertID;
                    ExpertsCollectionSnapshot[i].ExpertName = DispatchExpertsCollection[i].ExpertName;
                    ExpertsCollectionSnapshot[i].ExpertRole = DispatchExpertsCollection[i].ExpertRole;
                    // The phone is fetched by a method call on the expert and the description is
                    // read as a member. Both also feed BuildExtraInfo when the database is
                    // unavailable.
                    ExpertsCollectionSnapshot[i].ExpertPhoneNumber = DispatchExpertsCollection[i].ExpertPhoneNumber();
                    ExpertsCollectionSnapshot[i].ExpertTextDescription = DispatchExpertsCollection[i].ExpertTextDescription;
                    ExpertsCollectionSnapshot[i].ExpertAddress = "";
                    ExpertsCollectionSnapshot[i].ExpertExtra = "";
                    // With a database, the name and extra text come from the site user record.
                    // Without one, the extra text is built locally as XML from the phone and
                    // description, so the client still receives an extra document.
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string SiteRegion, SiteFam, SiteName, SitePName;
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ExpertsCollectionSnapshot[i].ExpertID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ExpertsCollectionSnapshot[i].ExpertExtra);
                        ExpertsCollectionSnapshot[i].ExpertName = SiteFam + " " + SiteName + " " + SitePName;
                      }
                      catch (Exception ex)
                      {
                        ExpertsCollectionSnapshot[i].ExpertName = "?, " + ex.Message;
                      }
                    }
                    else
                      ExpertsCollectionSnapshot[i].ExpertExtra = BuildExtraInfo(ExpertsCollectionSnapshot[i].ExpertPhoneNumber, ExpertsCollectionSnapshot[i].ExpertTextDescription);

                    // Clone gives a private list. Appending dispatched items below therefore
                    // leaves the dispatcher's queue alone, and the work done after the lock no
                    // longer touches it.
                    ExpertProcessQueue = DispatchExpertsCollection[i].ProcessQueue.Clone();
                    ExpertsCollectionSnapshot[i].Status = DispatchExpertsCollection[i].Status;
                    ExpertsCollectionSnapshot[i].WorkMode = (int)DispatchExpertsCollection[i].WorkMode;
                    ExpertsCollectionSnapshot[i].OnlineStatusTimestamp = DispatchExpertsCollection[i].OnlineStatusTimestamp;
                    ExpertsCollectionSnapshot[i].OfflineStatusTimestamp = DispatchExpertsCollection[i].OfflineStatusTimestamp;
                    ExpertsCollectionSnapshot[i].ProcessQueueItemsToStart = DispatchExpertsCollection[i].ProcessQueue_NotStartedCount();
                    ExpertsCollectionSnapshot[i].ProcessedCount = DispatchExpertsCollection[i].ProcessedCount;
                  }

                  // Adding dispatched unprocessed items
                  ExpertProcessQueue.AddRange(MeasurementState_Dispatched_Queue(DispatchExpertsCollection[i].ExpertID));
                  // ProcessQueue is set after the dispatched items are appended, so the count sent
                  // equals the number of queue records that follow. ProcessQueueItemsToStart still
                  // counts the dispatcher queue only.
                  ExpertsCollectionSnapshot[i].ProcessQueue = ExpertProcessQueue.Count;
                  ExpertsCollectionSnapshot[i].QueueItems = new TExpertQueueItem1[ExpertProcessQueue.Count];
                  for (int j = 0; j < ExpertsCollectionSnapshot[i].QueueItems.Length; j++)
                  {
                    TExpertQueueItem1 Item = new TExpertQueueItem1();
                    Item.ID = ExpertProcessQueue[j].ID;
                    Item.TimeStamp = ExpertProcessQueue[j].TimeStamp.ToOADate();
                    Item.SenderID = ExpertProcessQueue[j].SenderID;
                    // Dispatched entries have a null SenderID and carry their own name and zone
                    // from the XML. These are copied first so they survive when no provider lookup
                    // follows.
                    if (ExpertProcessQueue[j].SenderName != null) Item.SenderName = ExpertProcessQueue[j].SenderName;
                    if (ExpertProcessQueue[j].SenderZone != null) Item.SenderZone = ExpertProcessQueue[j].SenderZone;
                    // Only entries with a sender ID are looked up. For them the provider
                    // overwrites the name and zone copied above, and the extra text comes from the
                    // database or BuildExtraInfo.
                    if (Item.SenderID != null)
                    {
                      string SenderTextDescription;
                      Server.Provider.Item_GetInfo(Item.SenderID, out Item.SenderName, out Item.SenderZone, out SenderTextDescription, out Item.SenderPhoneNumber);
                      Item.SenderExtra = "";
                      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                      {
                        try
                        {
                          string SenderRegion, SenderFam, SenderName, SenderPName;
                          Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(Item.SenderID, out SenderRegion, out SenderFam, out SenderName, out SenderPName, out Item.SenderExtra);
                          Item.SenderName = SenderFam + " " + SenderName + " " + SenderPName;
                        }
                        catch (Exception)
                        {
                          Item.SenderName = "?";
                        }
                      }
                      else
                        Item.SenderExtra = BuildExtraInfo(Item.SenderPhoneNumber, SenderTextDescription);
                    }
                    Item.ObjectID = ExpertProcessQueue[j].ObjectID;
                    string ObjectFam, ObjectName, ObjectPName;
                    // Called for every entry, dispatched ones included, with the measurement ID
                    // parsed from the ESN server's XML.
                    Server.DevicesServer.ESNServer.GetPatientInfo(ExpertProcessQueue[j].MeasurementID, out ObjectFam, out ObjectName, out ObjectPName, ref Connection.flCancel);
                    Item.ObjectName = ObjectFam + " " + ObjectName + " " + ObjectPName;
                    Item.MeasurementType = (int)ExpertProcessQueue[j].MeasurementType;
                    Item.MeasurementID = ExpertProcessQueue[j].MeasurementID;
                    Item.ProcessType = (int)ExpertProcessQueue[j].ProcessType;
                    Item.Priority = (int)ExpertProcessQueue[j].Priority;
                    Item.flStarted = ExpertProcessQueue[j].flStarted;
                    Item.flProcessing = ExpertProcessQueue[j].flProcessing;
                    Item.flFinished = ExpertProcessQueue[j].flFinished;
                    Item.flCancelled = ExpertProcessQueue[j].flCancelled;
                    Item.ProcessResultCode = (int)ExpertProcessQueue[j].ProcessResult.Code;
                    ExpertsCollectionSnapshot[i].QueueItems[j] = Item;
                  }
                }

                int ExpertsCount = 0;
                foreach (TExpertStatusItem2 Expert in ExpertsCollectionSnapshot)
                  if (!string.IsNullOrEmpty(Expert.ExpertID))
                    ExpertsCount++;

                // Sending experts count
                TConnection.Connection_WriteDescriptor(Connection, ExpertsCount);

                // Sending experts collection snapshot
                Encoding enc = Encoding.GetEncoding(1251);
                foreach (TExpertStatusItem2 Expert in ExpertsCollectionSnapshot)
                {
                  if (string.IsNullOrEmpty(Expert.ExpertID))
                    continue;
                  WriteEncryptedText(enc, Expert.ExpertID, Password);
                  WriteEncryptedText(enc, Expert.ExpertName, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.ExpertRole);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.Status);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.WorkMode);
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OnlineStatusTimestamp));
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OfflineStatusTimestamp));
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessedCount);
                  WriteEncryptedText(enc, Expert.ExpertExtra, Password);

                  foreach (TExpertQueueItem1 Item in Expert.QueueItems)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, Item.ID);
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.TimeStamp));
                    // The nullable writer is used for the sender fields because dispatched entries
                    // leave some of them null. Null is sent as a bare zero length.
                    WriteEncryptedNullableText(enc, Item.SenderID, Password);
                    WriteEncryptedNullableText(enc, Item.SenderName, Password);
                    WriteEncryptedNullableText(enc, Item.SenderZone, Password);
                    WriteEncryptedNullableText(enc, Item.SenderPhoneNumber, Password);
                    WriteEncryptedNullableText(enc, Item.SenderExtra, Password);
                    TConnection.Connection_WriteDescriptor(Connection, Item.ObjectID);
                    WriteEncryptedText(enc, Item.ObjectName, Password);
                    TConnection.Connection_WriteDescriptor(Connection, Item.MeasurementType);
                    TConnection.Connection_WriteDescriptor(Connection, Item.MeasurementID);
                    TConnection.Connection_WriteDescriptor(Connection, Item.ProcessType);
                    TConnection.Connection_WriteDescriptor(Connection, Item.Priority);
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flStarted));
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flProcessing));
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flFinished));
                    TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.flCancelled));
                    TConnection.Connection_WriteDescriptor(Connection, Item.ProcessResultCode);
                  }
                }
              }
              break;

            // Like 24 plus the standby flag, which is sent as descriptor 1 or 0 right after the
            // status.
            case 37:
              {
                TDomains ExpertDomains = new TDomains(Server.Provider.GetItemDomains(ExpertGUID));
                List<TDispatchExpertItem> DispatchExpertsCollection = Server.ExpertsServer.ExpertsDispatcher.Experts.List();

                // Builds snapshot of the collection               
                TExpertStatusItem3[] ExpertsCollectionSnapshot = new TExpertStatusItem3[DispatchExpertsCollection.Count];
                for (int i = 0; i < DispatchExpertsCollection.Count; i++)
                {
                  lock (DispatchExpertsCollection[i])
                    if (DispatchExpertsCollection[i].ExpertDomains.CheckMutualAccess(ExpertDomains, false))
                    {
                      ExpertsCollectionSnapshot[i].ExpertID = DispatchExpertsCollection[i].ExpertID;
                      ExpertsCollectionSnapshot[i].ExpertName = DispatchExpertsCollection[i].ExpertName;
                      ExpertsCollectionSnapshot[i].ExpertRole = DispatchExpertsCollection[i].ExpertRole;
                      ExpertsCollectionSnapshot[i].ExpertAddress = "";
                      ExpertsCollectionSnapshot[i].ExpertExtra = "";
                      // QueueItems is cleared and never filled; this case sends no queue entries.
                      ExpertsCollectionSnapshot[i].QueueItems = null;
                      if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                      {
                        try
                        {
                          string SiteRegion, SiteFam, SiteName, SitePName;
                          Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(ExpertsCollectionSnapshot[i].ExpertID, out SiteRegion, out SiteFam, out SiteName, out SitePName, out ExpertsCollectionSnapshot[i].ExpertExtra);
                          ExpertsCollectionSnapshot[i].ExpertName = SiteFam + " " + SiteName + " " + SitePName;
                        }
                        catch (Exception ex)
                        {
                          ExpertsCollectionSnapshot[i].ExpertName = "?, " + ex.Message;
                        }
                      }
                      ExpertsCollectionSnapshot[i].Status = DispatchExpertsCollection[i].Status;
                      ExpertsCollectionSnapshot[i].flStandby = DispatchExpertsCollection[i].flStandby;
                      ExpertsCollectionSnapshot[i].WorkMode = (int)DispatchExpertsCollection[i].WorkMode;
                      ExpertsCollectionSnapshot[i].OnlineStatusTimestamp = DispatchExpertsCollection[i].OnlineStatusTimestamp;
                      ExpertsCollectionSnapshot[i].OfflineStatusTimestamp = DispatchExpertsCollection[i].OfflineStatusTimestamp;
                      ExpertsCollectionSnapshot[i].ProcessQueue = DispatchExpertsCollection[i].ProcessQueue.Count;
                      ExpertsCollectionSnapshot[i].ProcessQueueItemsToStart = DispatchExpertsCollection[i].ProcessQueue_NotStartedCount();
                      ExpertsCollectionSnapshot[i].ProcessedCount = DispatchExpertsCollection[i].ProcessedCount;
                    }
                }

                int ExpertsCount = 0;
                foreach (TExpertStatusItem3 Expert in ExpertsCollectionSnapshot)
                  if (!string.IsNullOrEmpty(Expert.ExpertID))
                    ExpertsCount++;

                // Sending experts count
                TConnection.Connection_WriteDescriptor(Connection, ExpertsCount);

                // Sending experts collection snapshot
                Encoding enc = Encoding.GetEncoding(1251);
                foreach (TExpertStatusItem3 Expert in ExpertsCollectionSnapshot)
                {
                  if (string.IsNullOrEmpty(Expert.ExpertID))
                    continue;
                  WriteEncryptedText(enc, Expert.ExpertID, Password);
                  WriteEncryptedText(enc, Expert.ExpertName, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.ExpertRole);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Expert.Status);
                  // The bool is turned into 1 or 0 so it travels as a descriptor, unlike the raw
                  // one-byte booleans in the queue records.
                  int Val = 0;
                  if (Expert.flStandby)
                    Val = 1;
                  TConnection.Connection_WriteDescriptor(Connection, Val);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.WorkMode);
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OnlineStatusTimestamp));
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Expert.OfflineStatusTimestamp));
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Expert.ProcessedCount);
                  WriteEncryptedText(enc, Expert.ExpertExtra, Password);
                }
              }
              break;

            // Status of one expert chosen by ID. The reply is 1 followed by the record, or -5 when
            // the dispatcher has no such expert.
            case 9:
              {
                // The ID is read as optional text, so a length of zero or less yields an empty ID,
                // which is then passed to the dispatcher lookup.
                string RequestedExpertID = ReadDecryptedOptionalText(Encoding.ASCII, Password);
                TDispatchExpertItem ExpertItem = Server.ExpertsServer.ExpertsDispatcher.Experts_GetItem(RequestedExpertID);
                if (ExpertItem != null)
                {
                  TExpertStatusItem Info = new TExpertStatusItem();
                  lock (ExpertItem)
                  {
                    Info.ExpertID = ExpertItem.ExpertID;
                    Info.Status = ExpertItem.Status;
                    // The address is the remote IP of the expert's own live session, and an empty
                    // string when the expert has none.
                    if (ExpertItem.Session != null)
                    {
                      IPEndPoint IPpoint = (IPEndPoint)ExpertItem.Session.Connection.socket.RemoteEndPoint;
                      Info.ExpertAddress = IPpoint.Address.ToString();
                    }
                    else
                      Info.ExpertAddress = "";

                    Info.ProcessQueue = ExpertItem.ProcessQueue.Count;
                    Info.ProcessQueueItemsToStart = ExpertItem.ProcessQueue_NotStartedCount();
                    Info.ProcessedCount = ExpertItem.ProcessedCount;
                  }

                  // Send answer to the client 
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  WriteEncryptedText(Encoding.ASCII, Info.ExpertID, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Info.Status);
                  WriteEncryptedText(Encoding.ASCII, Info.ExpertAddress, Password);
                  TConnection.Connection_WriteDescriptor(Connection, Info.ProcessQueue);
                  TConnection.Connection_WriteDescriptor(Connection, Info.ProcessQueueItemsToStart);
                  TConnection.Connection_WriteDescriptor(Connection, Info.ProcessedCount);
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, -5);
              }
              break;

            // The dispatching queue held by the experts dispatcher: a count first, then one record
            // per item with device and patient details.
            case 53:
              {
                ArrayList ExpertDispatchingCollection = Server.ExpertsServer.ExpertsDispatcher.ExpertDispatching.Items_Get();
                TConnection.Connection_WriteDescriptor(Connection, ExpertDispatchingCollection.Count);
                foreach (Object ob in ExpertDispatchingCollection)
                {
                  // ArrayList items are cast; an element of any other type would throw
                  // InvalidCastException and end the session.
                  TExpertDispatchingItem Item = (TExpertDispatchingItem)ob;

                  string DeviceName, DeviceZone, DeviceTextDescription, DevicePhoneNumber;
                  // MeasurementDevice must be non-null here; case 54 is the variant that handles
                  // items without a device.
                  Server.Provider.Item_GetInfo(Item.MeasurementDevice.DeviceID, out DeviceName, out DeviceZone, out DeviceTextDescription, out DevicePhoneNumber);
                  string DeviceExtra = "";
                  if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                  {
                    try
                    {
                      string DeviceRegion, DeviceFam, DeviceSiteName, DevicePName;
                      Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(Item.MeasurementDevice.DeviceID, out DeviceRegion, out DeviceFam, out DeviceSiteName, out DevicePName, out DeviceExtra);
                      DeviceName = DeviceFam + " " + DeviceSiteName + " " + DevicePName;
                    }
                    catch (Exception)
                    {
                      // A database failure sets the name to "?" and keeps the provider's extra
                      // value unset, so DeviceExtra stays empty.
                      DeviceName = "?";
                    }
                  }
                  else
                    DeviceExtra = BuildExtraInfo(DevicePhoneNumber, DeviceTextDescription);

                  string ObjectFam, ObjectName, ObjectPName;
                  Server.DevicesServer.ESNServer.GetPatientInfo(Item.MeasurementID, out ObjectFam, out ObjectName, out ObjectPName, ref Connection.flCancel);
                  string ObjectFIO = ObjectFam + " " + ObjectName + " " + ObjectPName;

                  Encoding enc = Encoding.GetEncoding(1251);
                  // Policy and option go out as raw descriptors ahead of the encrypted texts.
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.DispatchExpertPolicy);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.DispatchOption);
                  WriteEncryptedText(enc, Item.MeasurementDevice.DeviceID, Password);
                  WriteEncryptedText(enc, DeviceName, Password);
                  WriteEncryptedText(enc, DeviceZone, Password);
                  WriteEncryptedText(enc, DevicePhoneNumber, Password);
                  WriteEncryptedText(enc, DeviceExtra, Password);
                  TConnection.Connection_WriteDescriptor(Connection, Item.ObjectID);
                  WriteEncryptedText(enc, ObjectFIO, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.MeasurementType);
                  TConnection.Connection_WriteDescriptor(Connection, Item.MeasurementID);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.ProcessType);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.Priority);
                }
              }
              break;

            // Extends 53 with measurements from the ESN server's dispatching list. Those items
            // have no device object, so their name and zone come from the XML and the other device
            // fields stay null.
            case 54:
              {
                ArrayList ExpertDispatchingCollection = Server.ExpertsServer.ExpertsDispatcher.ExpertDispatching.Items_Get();
                // The added items share the list, so the count written next covers both sources.
                ExpertDispatchingCollection.AddRange(MeasurementState_Dospatching_Queue());
                TConnection.Connection_WriteDescriptor(Connection, ExpertDispatchingCollection.Count);
                foreach (Object ob in ExpertDispatchingCollection)
                {
                  TExpertDispatchingItem Item = (TExpertDispatchingItem)ob;

                  string DeviceName = null;
                  string DeviceZone = null;
                  string DeviceTextDescription = null;
                  string DevicePhoneNumber = null;
                  string DeviceExtra = null;
                  if (Item.MeasurementDevice != null)
                  {
                    Server.Provider.Item_GetInfo(Item.MeasurementDevice.DeviceID, out DeviceName, out DeviceZone, out DeviceTextDescription, out DevicePhoneNumber);
                    if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                    {
                      try
                      {
                        string DeviceRegion, DeviceFam, DeviceSiteName, DevicePName;
                        Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(Item.MeasurementDevice.DeviceID, out DeviceRegion, out DeviceFam, out DeviceSiteName, out DevicePName, out DeviceExtra);
                        DeviceName = DeviceFam + " " + DeviceSiteName + " " + DevicePName;
                      }
                      catch (Exception)
                      {
                        DeviceName = "?";
                      }
                    }
                    else
                      DeviceExtra = BuildExtraInfo(DevicePhoneNumber, DeviceTextDescription);
                  }
                  else
                  {
                    DeviceName = Item.MeasurementDeviceName;
                    DeviceZone = Item.MeasurementDeviceZone;
                  }

                  string ObjectFam, ObjectName, ObjectPName;
                  Server.DevicesServer.ESNServer.GetPatientInfo(Item.MeasurementID, out ObjectFam, out ObjectName, out ObjectPName, ref Connection.flCancel);
                  string ObjectFIO = ObjectFam + " " + ObjectName + " " + ObjectPName;

                  Encoding enc = Encoding.GetEncoding(1251);
                  // Each record starts with the item's time as an 8-byte OLE date double, a field
                  // that 53 does not send.
                  TConnection.Connection_WriteData(Connection, BitConverter.GetBytes(Item.TimeStamp.ToOADate()));

                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.DispatchExpertPolicy);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.DispatchOption);

                  // Without a device, a bare zero length stands in for the device ID, the same
                  // form WriteEncryptedNullableText uses for null.
                  if (Item.MeasurementDevice != null)
                    WriteEncryptedText(enc, Item.MeasurementDevice.DeviceID, Password);
                  else
                    TConnection.Connection_WriteDescriptor(Connection, 0);   // Write NULL string length

                  WriteEncryptedNullableText(enc, DeviceName, Password);
                  WriteEncryptedNullableText(enc, DeviceZone, Password);
                  WriteEncryptedNullableText(enc, DevicePhoneNumber, Password);
                  WriteEncryptedNullableText(enc, DeviceExtra, Password);

                  TConnection.Connection_WriteDescriptor(Connection, Item.ObjectID);
                  WriteEncryptedText(enc, ObjectFIO, Password);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.MeasurementType);
                  TConnection.Connection_WriteDescriptor(Connection, Item.MeasurementID);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.ProcessType);
                  TConnection.Connection_WriteDescriptor(Connection, (int)Item.Priority);
                }
              }
              break;

            // Patient ID search by description text. The reply is the UTF-8 result as a length
            // plus encrypted bytes, 0 when nothing matched, or -1 followed by the end of the
            // session when the search throws.
            case 10:
              {
                string Description = ReadDecryptedText(Encoding.GetEncoding(1251), Password);

                string IDsStr;
                try
                {
                  GetObjectsByDescription(Description, out IDsStr);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }

                // A null or empty result sends only a zero length with no data block.
                if (IDsStr != null && IDsStr != "")
                {
                  // The request is decoded with 1251, but the reply is UTF-8. The length sent is
                  // the byte count, not the character count.
                  Byte[] ResultBytes = System.Text.Encoding.UTF8.GetBytes(IDsStr);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length
                }

                // This is the only case that logs each request.
                TLog.Instance.WriteInfo("ItemsDataServer.Session", "[" + ExpertGUID + "].mesGetObjectsList");
              }
              break;

            // Zips every file of one object folder and sends it encrypted. The reply is -1 when
            // the folder does not exist, 0 when it holds no files, and otherwise the zip length
            // followed by the data.
            case 11:
              {
                string ObjectID = ReadDecryptedText(Encoding.ASCII, Password);
                // The client's text is joined to the objects folder as given, forming the folder
                // path and the lock name.
                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectID;
                MemoryStream result = new MemoryStream();
                try
                {
                  // The zip writer wraps the memory stream. Its finally closes it before the outer
                  // finally closes the stream itself.
                  ZipOutputStream OutStream = new ZipOutputStream(result);
                  try
                  {
                    int FilesCount = -1;
                    // The named lock on the object path is held across the folder update and the
                    // file reads, so other code taking the same name waits while the archive is
                    // built.
                    TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                    try
                    {
                      // The folder update runs before the existence check, so the check sees the
                      // updated folder.
                      Server.DevicesServer.ESNServer.UpdatePatientFolder(ObjectLocation, true, false, ref Connection.flCancel);
                      if (TMeasurementObject.IsInstanceExists(ObjectLocation))
                      {
                        try
                        {
                          // FilesCount moves from -1 to 0 only when the object exists.
                          // WriteZipResult turns a remaining -1 into the not-found reply.
                          FilesCount = 0;
                          Crc32 crc = new Crc32();
                          // Compression level 7, as in cases 13 and 47; case 14 uses 1.
                          OutStream.SetLevel(7);
                          foreach (string Fname in Directory.GetFiles(ObjectLocation))
                          {
                            // Entries are named object ID, slash, file name, so the archive
                            // unpacks into a folder named after the object.
                            AddFileToZip(OutStream, crc, Fname, ObjectID + "/" + Path.GetFileName(Fname), false);
                            FilesCount++;
                          }
                          // End the stream to ensure correct format
                          OutStream.Finish();
                        }
                        catch
                        {
                          // -1 is sent before rethrowing so the client gets an answer; the rethrow
                          // then ends the session.
                          TConnection.Connection_WriteDescriptor(Connection, -1);
                          throw;
                        }
                      }
                    }
                    finally
                    {
                      // The lock is released before the reply is written, so the network write
                      // does not hold the object lock.
                      ObjectLockID.Unlock();
                    }

                    // Write result to the client
                    WriteZipResult(result, FilesCount, Password);
                  }
                  finally
                  {
                    OutStream.Close();
                  }
                }
                finally
                {
                  result.Close();
                }
              }
              break;

            // Measurement list for one object, filtered by the caller's access domains. The reply
            // is ASCII text as a length plus encrypted bytes, 0 when empty, or -1 on failure.
            case 12:
              {
                Encoding enc = Encoding.ASCII;
                string ObjectID = ReadDecryptedText(enc, Password);
                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectID;

                string ListString;
                TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                try
                {
                  try
                  {
                    // The domain filter is empty when the caller's AccessType property is "All",
                    // and otherwise the caller's domains.
                    string ItemDomains = GetAccessDomains(ExpertGUID);
                    // A non-numeric object ID makes Convert.ToInt32 throw. That is caught below
                    // and answered with -1.
                    ListString = Server.DevicesServer.ESNServer.GetObjectMeasurementsList1(Convert.ToInt32(ObjectID), ItemDomains, ref Connection.flCancel);
                  }
                  catch
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                    // The break leaves the switch from inside the catch. The finally still
                    // unlocks, and the session goes on with the next message.
                    break;
                  }
                }
                finally
                {
                  ObjectLockID.Unlock();
                }

                if (ListString != null && ListString != "")
                {
                  Byte[] ResultBytes = enc.GetBytes(ListString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length
                }
              }
              break;

            // Like 12, with a measurement type descriptor read after the object ID and in that
            // order.
            case 46:
              {
                Encoding enc = Encoding.ASCII;
                string ObjectID = ReadDecryptedText(enc, Password);
                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectID;

                // Read before the lock is taken, so the whole request is consumed before any work
                // starts.
                int MeasurementType = TConnection.Connection_ReadDescriptor(Connection);

                string ListString;
                TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                try
                {
                  try
                  {
                    string ItemDomains = GetAccessDomains(ExpertGUID);
                    ListString = Server.DevicesServer.ESNServer.GetObjectMeasurementsList2(Convert.ToInt32(ObjectID), MeasurementType, ItemDomains, ref Connection.flCancel);
                  }
                  catch
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                    break;
                  }
                }
                finally
                {
                  ObjectLockID.Unlock();
                }

                if (ListString != null && ListString != "")
                {
                  Byte[] ResultBytes = enc.GetBytes(ListString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length
                }
              }
              break;

            // Measurement list for an XML query. The caller's domains are appended as a
            // UserDomains element before the document goes to the ESN server, and the reply is
            // UTF-8. Unlike 12, exceptions here get no -1 and end the session.
            case 49:
              {
                string RequestData = ReadDecryptedText(Encoding.GetEncoding(1251), Password);
                string ItemDomains = GetAccessDomains(ExpertGUID);

                XmlDocument Request = new XmlDocument();
                Request.LoadXml(RequestData);
                XmlNode RootNode = Request.DocumentElement;
                XmlNode DomainsNode = Request.CreateElement("UserDomains");
                DomainsNode.InnerText = ItemDomains;
                RootNode.AppendChild(DomainsNode);
                // The edited document is serialised back to text, so the ESN server receives the
                // request with the added element.
                RequestData = Request.OuterXml;

                string ResultString = Server.DevicesServer.ESNServer.GetObjectMeasurementsList3(RequestData, ref Connection.flCancel);
                if (ResultString != null && ResultString != "")
                {
                  Byte[] ResultBytes = System.Text.Encoding.UTF8.GetBytes(ResultString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length
                }
              }
              break;

            // Measurement list for a query string, filtered by domains. The reply is 1251 text, 0
            // when empty, or -1 on failure, after which the session continues.
            case 48:
              {
                Encoding enc = Encoding.GetEncoding(1251);
                string QueryStruct = ReadDecryptedText(enc, Password);
                string ListString;
                try
                {
                  string ItemDomains = GetAccessDomains(ExpertGUID);
                  ListString = Server.DevicesServer.ESNServer.GetMeasurementsList(QueryStruct, ItemDomains, ref Connection.flCancel);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  break;
                }
                if (ListString != null && ListString != "")
                {
                  Byte[] ResultBytes = enc.GetBytes(ListString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length 
                }
              }
              break;

            // Zips the files of one measurement folder. The UID's first part names the object and
            // its third part the measurement.
            case 13:
              {
                // Measurement UID: <object>/<folder>/<measurement>
                string MeasurementUID = ReadDecryptedText(Encoding.ASCII, Password);
                string MeasurementLocation = TElviTro.ObjectsFolder + "/" + MeasurementUID;
                // The split must yield at least three parts. "12/m/345" gives object 12 and
                // measurement 345; the middle part appears only inside the joined paths.
                string[] Words = MeasurementUID.Split('/');
                string ObjectIDStr = Words[0];
                string MeasurementIDStr = Words[2];
                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectIDStr;

                MemoryStream result = new MemoryStream();
                try
                {
                  ZipOutputStream OutStream = new ZipOutputStream(result);
                  try
                  {
                    int FilesCount = -1;
                    // The lock is taken on the object folder rather than the measurement folder,
                    // so this case waits for the object-level cases that use the same name.
                    TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                    try
                    {
                      // The measurement folder is updated by ID before its existence is checked.
                      Server.DevicesServer.ESNServer.UpdateObjectMeasurementFolder(ObjectLocation, MeasurementIDStr, ref Connection.flCancel);
                      if (TObjectMeasurement.IsInstanceExists(MeasurementLocation))
                      {
                        try
                        {
                          FilesCount = 0;
                          Crc32 crc = new Crc32();
                          OutStream.SetLevel(7);
                          foreach (string Fname in Directory.GetFiles(MeasurementLocation))
                          {
                            // Entries keep the full UID as their path prefix.
                            AddFileToZip(OutStream, crc, Fname, MeasurementUID + "/" + Path.GetFileName(Fname), false);
                            FilesCount++;
                          }
                          // End the stream to ensure correct format
                          OutStream.Finish();
                        }
                        catch (Exception)
                        {
                          TConnection.Connection_WriteDescriptor(Connection, -1);
                          throw;
                        }
                      }
                    }
                    finally
                    {
                      ObjectLockID.Unlock();
                    }

                    // Write result to the client
                    WriteZipResult(result, FilesCount, Password);
                  }
                  finally
                  {
                    OutStream.Close();
                  }
                }
                finally
                {
                  result.Close();
                }
              }
              break;

            // Sends the object's base files plus one measurement's files, with the measurement
            // found through its time ID. A marker log file exists for as long as the read runs.
            case 14:
              {
                DateTime UtcNow = DateTime.Now.ToUniversalTime();
                // The log name carries the UTC time as unpadded fields joined by underscores, so
                // 9:05:07 ends in "_9_5_7".
                string ReadingsLogFileName = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../LOG/ItemsDataServer.mesGetObjectMeasurement1__" +
                  UtcNow.Year.ToString() + "_" + UtcNow.Month.ToString() + "_" + UtcNow.Day.ToString() + "_" +
                  UtcNow.Hour.ToString() + "_" + UtcNow.Minute.ToString() + "_" + UtcNow.Second.ToString() + ".log";
                // The outer finally deletes the marker file on every exit, including the early
                // break for an unknown time ID.
                try
                {
                  // Measurement UID: <object>/<folder>/<measurement>
                  string MeasurementUID = ReadDecryptedText(Encoding.ASCII, Password);
                  string[] Words = MeasurementUID.Split('/');
                  string ObjectIDStr = Words[0];
                  string MeasurementIDStr = Words[2];

                  string TimeItemsString;
                  // Converts the measurement part into the folder name used under the measurements
                  // folder. An empty result means the ID is unknown.
                  Server.DevicesServer.ESNServer.ConvertMeasurementUIDToTimeID(MeasurementIDStr, out TimeItemsString, ref Connection.flCancel);

                  // An object part of "0" is replaced with the object that the ESN server reports
                  // for the measurement ID.
                  if (ObjectIDStr.Equals("0"))
                  {
                    int MeasurementID = Convert.ToInt32(MeasurementIDStr);
                    Int32 ObjectIndex;
                    Server.DevicesServer.ESNServer.GetMeasurementObject(MeasurementID, out ObjectIndex, ref Connection.flCancel);
                    ObjectIDStr = Convert.ToString(ObjectIndex);
                  }

                  if (TimeItemsString == "")
                  {
                    // Wrong time ID
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                    break;
                  }
                  // Get time location directory
                  string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectIDStr;
                  string TimeIDLocation = ObjectLocation + "/" + TMeasurementObject.MeasurementsFolder + "/" + TimeItemsString;
                  // The same path relative to the objects folder, used only for zip entry names.
                  string TimeIDLocation1 = ObjectIDStr + "/" + TMeasurementObject.MeasurementsFolder + "/" + TimeItemsString;

                  // Logging of measurement reading start
                  try
                  {
                    // Writing the marker is best effort: any failure is swallowed, so it never
                    // stops the download.
                    StreamWriter SRReadingsLogFile = new StreamWriter(ReadingsLogFileName);
                    try
                    {
                      SRReadingsLogFile.WriteLine(TimeIDLocation);
                    }
                    finally
                    {
                      SRReadingsLogFile.Close();
                    }
                  }
                  catch (Exception)
                  {
                  }

                  MemoryStream result = new MemoryStream();
                  try
                  {
                    ZipOutputStream OutStream = new ZipOutputStream(result);
                    try
                    {
                      int FilesCount = -1;
                      TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                      try
                      {
                        // The folder update runs under the lock with both flags true, where case
                        // 11 passes false as the last flag.
                        Server.DevicesServer.ESNServer.UpdatePatientFolder(ObjectLocation, true, true, ref Connection.flCancel);
                        if (TObjectMeasurement.IsInstanceExists(TimeIDLocation))
                        {
                          try
                          {
                            FilesCount = 0;
                            Crc32 crc = new Crc32();
                            // Fastest compression level, lower than the 7 used by the other zip
                            // cases.
                            OutStream.SetLevel(1);

                            // Writing base files
                            foreach (string Fname in Directory.GetFiles(ObjectLocation))
                              AddFileToZip(OutStream, crc, Fname, ObjectIDStr + "/" + Path.GetFileName(Fname), false);

                            // Writing measurement files
                            foreach (string Fname in Directory.GetFiles(TimeIDLocation))
                            {
                              // Base files are added but not counted, and measurement files are
                              // stamped with the current time. FilesCount therefore reflects only
                              // the measurement folder; if that folder is empty, a zip is built
                              // but a length of 0 is sent.
                              AddFileToZip(OutStream, crc, Fname, TimeIDLocation1 + "/" + Path.GetFileName(Fname), true);
                              FilesCount++;
                            }
                            // End the stream to ensure correct format
                            OutStream.Finish();
                          }
                          catch (Exception)
                          {
                            TConnection.Connection_WriteDescriptor(Connection, -1);
                            throw;
                          }
                        }
                      }
                      finally
                      {
                        ObjectLockID.Unlock();
                      }

                      // Write result to the client
                      if (FilesCount >= 0)
                      {
                        // Inline form of WriteZipResult that uses a buffer from TMemoryAllocator
                        // and passes DataLength explicitly to the write.
                        TConnection.Connection_WriteDescriptor(Connection, FilesCount > 0 ? (int)result.Length : 0);
                        if (FilesCount > 0)
                        {
                          int DataLength = (int)result.Length;
                          Byte[] Data = TMemoryAllocator.Allocate(DataLength);
                          try
                          {
                            result.Position = 0;
                            result.Read(Data, 0, DataLength);
                            TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Data, Password), DataLength);
                          }
                          finally
                          {
                            // The buffer goes back to the allocator in the finally, even when the
                            // write throws.
                            TMemoryAllocator.Deallocate(ref Data);
                          }
                        }
                      }
                      else
                      {
                        // -1 when the time folder does not exist. Unlike 47, the session
                        // continues.
                        TConnection.Connection_WriteDescriptor(Connection, -1);
                      }
                    }
                    finally
                    {
                      OutStream.Close();
                    }
                  }
                  finally
                  {
                    result.Close();
                  }
                }
                finally
                {
                  File.Delete(ReadingsLogFileName);
                }
              }
              break;

            // Incremental measurement download. The client describes the files it already has, and
            // only files it lacks or that are reported new get zipped, each from the client's
            // stored offset.
            case 47:
              {
                // Measurement UID: <object>/<folder>/<measurement>
                Encoding enc = Encoding.ASCII;
                string MeasurementUID = ReadDecryptedText(enc, Password);
                string[] Words = MeasurementUID.Split('/');
                string ObjectIDStr = Words[0];
                string MeasurementIDStr = Words[2];

                string TimeItemsString;
                Server.DevicesServer.ESNServer.ConvertMeasurementUIDToTimeID(MeasurementIDStr, out TimeItemsString, ref Connection.flCancel);

                if (ObjectIDStr.Equals("0"))
                {
                  int MeasurementID = Convert.ToInt32(MeasurementIDStr);
                  Int32 ObjectIndex;
                  Server.DevicesServer.ESNServer.GetMeasurementObject(MeasurementID, out ObjectIndex, ref Connection.flCancel);
                  ObjectIDStr = Convert.ToString(ObjectIndex);
                }

                // Read client content
                TFolderExistingContent ClientContent = null;
                // The optional content data is read before the time-ID check, so the request is
                // fully consumed even when the reply is -1. Reading it after the break would leave
                // its bytes in the stream to be taken as the next message code.
                byte[] ClientContentData = ReadDecryptedOptionalData(Password);
                if (ClientContentData != null)
                  ClientContent = new TFolderExistingContent(enc.GetString(ClientContentData, 0, ClientContentData.Length));

                if (TimeItemsString == "")
                {
                  // Wrong time ID
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  // The break skips the zip after the -1 reply, and the session continues.
                  break;
                }

                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectIDStr;
                string TimeIDLocation = ObjectLocation + "/" + TMeasurementObject.MeasurementsFolder + "/" + TimeItemsString;
                string TimeIDLocation1 = ObjectIDStr + "/" + TMeasurementObject.MeasurementsFolder + "/" + TimeItemsString;

                MemoryStream result = new MemoryStream();
                try
                {
                  ZipOutputStream OutStream = new ZipOutputStream(result);
                  try
                  {
                    int FilesCount = -1;
                    TNamedLock ObjectLockID = TNamedLock.Lock(ObjectLocation);
                    try
                    {
                      // No folder update runs before this existence check, unlike cases 13 and 14.
                      if (TObjectMeasurement.IsInstanceExists(TimeIDLocation))
                      {
                        try
                        {
                          FilesCount = 0;
                          Crc32 crc = new Crc32();
                          TObjectMeasurement Measurement = new TObjectMeasurement(TimeIDLocation);
                          try
                          {
                            OutStream.SetLevel(7);
                          }
                          finally
                          {
                            Measurement.Dispose();
                          }

                          foreach (string Fname in Directory.GetFiles(TimeIDLocation))
                          {
                            // Checking of the file modification date
                            DateTime LastFileUpdateTime = File.GetLastWriteTime(Fname);
                            TFolderContentItem Item = null;
                            if (ClientContent != null)
                              Item = ClientContent.GetItem(Path.GetFileName(Fname));
                            // A file is sent when there is no client description, when the
                            // description lacks the file, or when IsNew returns true for the
                            // file's last write time.
                            if (ClientContent == null || Item == null || Item.IsNew(LastFileUpdateTime))
                            { 
                              // Sending file
                              FileStream fs = File.OpenRead(Fname);
                              try
                              {
                                // A known file is sent from its stored offset, so the entry holds
                                // only the tail. A 10000-byte file with offset 8000 yields a
                                // 2000-byte entry.
                                if (Item != null)
                                  fs.Position = (long)Item.Offset;
                                else
                                  fs.Position = 0;
                                int size = (int)(fs.Length - fs.Position);
                                byte[] buf = TMemoryAllocator.Allocate(size);
                                try
                                {
                                  ZipEntry Entry = new ZipEntry(TimeIDLocation1 + "/" + Path.GetFileName(Fname));

                                  fs.Read(buf, 0, size);

                                  // Size and CRC are set on the entry before PutNextEntry, as
                                  // AddFileToZip does, over exactly the bytes being sent.
                                  Entry.Size = size;
                                  crc.Reset();
                                  crc.Update(new ArraySegment<byte>(buf, 0, size));
                                  Entry.Crc = crc.Value;

                                  OutStream.PutNextEntry(Entry);

                                  OutStream.Write(buf, 0, size);
                                }
                                finally
                                {
                                  TMemoryAllocator.Deallocate(ref buf);
                                }
                              }
                              finally
                              {
                                fs.Close();
                              }

                              // Only files actually sent are counted. If the client already has
                              // everything, FilesCount stays 0 and the reply is a zero length.
                              FilesCount++;
                            }
                          }

                          // End the stream to ensure correct format
                          OutStream.Finish();
                        }
                        catch (Exception)
                        {
                          TConnection.Connection_WriteDescriptor(Connection, -1);
                          throw;
                        }
                      }
                    }
                    finally
                    {
                      ObjectLockID.Unlock();
                    }

                    // Write result to the client
                    if (FilesCount >= 0)
                    {
                      TConnection.Connection_WriteDescriptor(Connection, FilesCount > 0 ? (int)result.Length : 0);
                      if (FilesCount > 0)
                      {
                        // The zip is copied out of the memory stream from position 0 before
                        // encryption and sending.
                        Byte[] Data = new byte[result.Length];
                        result.Position = 0;
                        result.Read(Data, 0, Data.Length);
                        TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Data, Password));
                      }
                    }
                    else
                    {
                      // Measurement is not found
                      TConnection.Connection_WriteDescriptor(Connection, -1);
                      // Unlike 13, a missing measurement ends the session after the -1 reply.
                      throw new Exception("mesGetObjectMeasurement2: object with ID " + MeasurementUID + " is not found");
                    }
                  }
                  finally
                  {
                    OutStream.Close();
                  }
                }
                finally
                {
                  result.Close();
                }
              }
              break;

            // Stores a standard report for a measurement. The request is an ID descriptor,
            // optional report bytes decoded as 1251 text, then an optional type and style. The
            // reply is 1 or -1, and the session continues either way.
            case 15:
              {
                // Getting request data
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                Encoding enc = Encoding.GetEncoding(1251);
                byte[] ReportDataBytes = ReadDecryptedOptionalData(Password);
                string ReportText = "";
                if (ReportDataBytes != null)
                  ReportText = enc.GetString(ReportDataBytes, 0, ReportDataBytes.Length);
                string ReportType = ReadDecryptedOptionalText(enc, Password);
                string ReportStyle = ReadDecryptedOptionalText(enc, Password);
                try
                {
                  // The session identifier is passed along with the report and its type and style.
                  Server.DevicesServer.ESNServer.SetMeasurementDiagnosys1(MeasurementID, ReportText, ReportType, ReportStyle, ExpertGUID, ref Connection.flCancel);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  // Do notify plugins about the standard measurement result
                  TPlugin Plugin = TPlugin.Instance;
                  // Plugins are notified only after the reply has been sent. Their errors are
                  // logged and not reported, since the client already has its answer.
                  if (Plugin != null)
                  {
                    try
                    {
                      // The plugin receives the raw decrypted bytes, which may be null when the
                      // client sent no report.
                      Plugin.DoOnStandardMeasurementExpertResult(MeasurementID, ReportDataBytes);
                    }
                    catch (Exception ex)
                    {
                      TLog.Instance.WriteInfo("Plugin.DoOnStandardMeasurementExpertResult()", "Plugin '" + Plugin.GetTypeID() + "' error: " + ex.Message);
                    }
                  }
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Holter report: raw bytes plus an optional text and an optional result object UID.
            // Success is three 1 descriptors, and failure a single -1.
            case 32:
              {
                // Getting request data
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                Encoding enc = Encoding.GetEncoding(1251);
                byte[] ReportDataBytes = ReadDecryptedOptionalData(Password);
                string HolterReportText = ReadDecryptedOptionalText(enc, Password);
                string ResultObjectUID = ReadDecryptedOptionalText(enc, Password);
                try
                {
                  Server.DevicesServer.ESNServer.SetMeasurementHolterDiagnosys(MeasurementID, ReportDataBytes, HolterReportText, ResultObjectUID, ref Connection.flCancel);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  // Do notify plugins about the holter measurement result
                  TPlugin Plugin = TPlugin.Instance;
                  if (Plugin != null)
                  {
                    try
                    {
                      Plugin.DoOnHolterMeasurementExpertResult(MeasurementID, ReportDataBytes);
                    }
                    catch (Exception ex)
                    {
                      TLog.Instance.WriteInfo("Plugin.DoOnHolterMeasurementExpertResult()", "Plugin '" + Plugin.GetTypeID() + "' error: " + ex.Message);
                    }
                  }
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Runs one processing type on a measurement under the object lock. The reply is 1, the
            // result length, and the encrypted result bytes when that length is non-zero; -1 on
            // failure.
            case 17:
              {
                // Getting request data
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                int ProcessType = TConnection.Connection_ReadDescriptor(Connection);

                Int32 ObjectIndex;
                // The object index comes from the ESN server before locking. A failure here lies
                // outside the inner try and ends the session.
                Server.DevicesServer.ESNServer.GetMeasurementObject(MeasurementID, out ObjectIndex, ref Connection.flCancel);
                string ObjectLocation = TElviTro.ObjectsFolder + "/" + ObjectIndex.ToString();

                TNamedLock LockID = TNamedLock.Lock(ObjectLocation);
                try
                {
                  try
                  {
                    // Do processing
                    byte[] NewProcessResults = (byte[])Server.DevicesServer.ESNServer.ProcessMeasurementSpecifically(MeasurementID, ProcessType, ref Connection.flCancel);
                    TConnection.Connection_WriteDescriptor(Connection, 1);
                    int ProcessResultPayloadLength = 0;
                    if (NewProcessResults != null)
                      ProcessResultPayloadLength = NewProcessResults.Length;
                    TConnection.Connection_WriteDescriptor(Connection, ProcessResultPayloadLength);
                    if (ProcessResultPayloadLength > 0)
                      TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(NewProcessResults, Password));
                  }
                  catch (Exception)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                  }
                }
                finally
                {
                  LockID.Unlock();
                }
              }
              break;

            // Expert orders for a device from the database. The reply is a count, then for each
            // order its ID text, the encrypted OrderCast bytes with their length, the description
            // text and the order ID; -6 without a database.
            case 18:
              {
                // Getting request data
                string DeviceID = ReadDecryptedOptionalText(Encoding.ASCII, Password);
                if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
                {
                  TDeviceExpertOrder[] ExpertOrders;
                  Server.ExpertsServer.DatabaseAdapter.GetDeviceExpertOrders(DeviceID, out ExpertOrders);
                  TConnection.Connection_WriteDescriptor(Connection, ExpertOrders.Length);
                  for (int i = 0; i < ExpertOrders.Length; i++)
                  {
                    WriteEncryptedText(Encoding.ASCII, ExpertOrders[i].ExpertID, Password);

                    byte[] tmp = BitConverter.GetBytes(ExpertOrders[i].OrderCast);
                    // The return value is ignored and tmp itself is written next, so the call is
                    // relied on to change tmp's bytes.
                    TConnection.EncryptDataV1(tmp, Password);
                    TConnection.Connection_WriteDescriptor(Connection, tmp.Length);
                    TConnection.Connection_WriteData(Connection, tmp);

                    WriteEncryptedText(Encoding.ASCII, ExpertOrders[i].Description, Password);

                    TConnection.Connection_WriteDescriptor(Connection, ExpertOrders[i].OrderID);
                  }
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, -6);
              }
              break;

            // Device site info. The XML request carries Number, Password and GUID. The reply is
            // XML bytes, -6 without a database, 0 when there is no data, or -1 followed by the end
            // of the session on an exception.
            case 19:
              {
                string RequestData = ReadDecryptedText(Encoding.GetEncoding(1251), Password);

                byte[] InfoStrResult;
                try
                {
                  if (!RequestDeviceSiteInfo(RequestData, out InfoStrResult))
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -6);
                    // Break after -6 leaves the switch without reaching the result writes below.
                    break;
                  }
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
                if (InfoStrResult != null)
                {
                  TConnection.Connection_WriteDescriptor(Connection, InfoStrResult.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(InfoStrResult, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // NULL string length
                }
              }
              break;

            // One day's log of an expert. The request is the ID text, then 8 raw bytes holding an
            // OLE date double.
            case 21:
              {
                string LogExpertID = ReadDecryptedText(Encoding.ASCII, Password);
                Byte[] DayBytes = new byte[8];
                TConnection.Connection_ReadData(Connection, DayBytes);

                try
                {
                  double OADate = BitConverter.ToDouble(DayBytes, 0);

                  // Locks the experts folder, then the expert's own folder, and releases them in
                  // reverse order. A throw anywhere inside gives -1, and the session continues.
                  TNamedLock LockID = TNamedLock.Lock(TElviTro.ExpertsFolder);
                  try
                  {
                    string ItemLocation = TElviTro.ExpertsFolder + "/" + LogExpertID;
                    TNamedLock ItemID = TNamedLock.Lock(ItemLocation);
                    try
                    {
                      TDispatchExpertItem ExpertItem = Server.ExpertsServer.ExpertsDispatcher.Experts_GetItem(LogExpertID);
                      if (ExpertItem == null)
                        throw new Exception("expert item: " + LogExpertID + " is not found");

                      Byte[] Data;
                      // -7 means the log has no data for that day.
                      if (ExpertItem.Log.GetSpecifiedDayLogData(OADate, out Data))
                      {
                        TConnection.EncryptDataV1(Data, Password);
                        TConnection.Connection_WriteDescriptor(Connection, Data.Length);
                        TConnection.Connection_WriteData(Connection, Data);
                      }
                      else
                        TConnection.Connection_WriteDescriptor(Connection, -7);
                    }
                    finally
                    {
                      ItemID.Unlock();
                    }
                  }
                  finally
                  {
                    LockID.Unlock();
                  }
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Adds an expert statistic. The reply is 1 on success, or -1 followed by the end of
            // the session on failure.
            case 22:
              {
                string Statistic = ReadDecryptedText(Encoding.GetEncoding(1251), Password);
                try
                {
                  Server.DevicesServer.ESNServer.AddExpertStatistic(Statistic, ref Connection.flCancel);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
              }
              break;

            // Site item search through the database; -6 when it is not connected.
            case 25:
              {
                string RequestData = ReadDecryptedText(Encoding.GetEncoding(1251), Password);
                byte[] SearchResult;
                try
                {
                  if (!SearchSiteItem(RequestData, out SearchResult))
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -6);
                    break;
                  }
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
                if (SearchResult != null)
                {
                  TConnection.Connection_WriteDescriptor(Connection, SearchResult.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(SearchResult, Password));
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, 0);
              }
              break;

            // Changes an item's domains, but only within the caller's own access domains.
            case 26:
              {
                string ItemGUID = ReadDecryptedText(Encoding.ASCII, Password);
                string ItemDomains = ReadDecryptedOptionalText(Encoding.GetEncoding(1251), Password);
                try
                {
                  // the item and its new domains must lie within the client's own access domains
                  TDomains AccessDomains = new TDomains(GetAccessDomains(ExpertGUID));
                  // All three must succeed: the item's current domains within the caller's, the
                  // new domains within the caller's, and the update itself. Because of
                  // short-circuiting, SetItemDomains runs only after both checks pass. An "All"
                  // caller has an empty domain string here.
                  if (AccessDomains.CheckAccess(new TDomains(Server.Provider.GetItemDomains(ItemGUID)), false) && AccessDomains.CheckAccess(new TDomains(ItemDomains), false) && SetItemDomains(ItemGUID, ItemDomains))
                    TConnection.Connection_WriteDescriptor(Connection, 1);
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
              }
              break;

            // Returns an item's domains as 1251 text. A provider failure answers -1 and ends the
            // session.
            case 28:
              {
                string ItemGUID = ReadDecryptedText(Encoding.ASCII, Password);
                try
                {
                  string ItemDomains = Server.Provider.GetItemDomains(ItemGUID);
                  byte[] ResultBytes = Encoding.GetEncoding(1251).GetBytes(ItemDomains);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
              }
              break;

            // Transaction infos for a site user. The helper throws when the database is down, and
            // that is answered with -1.
            case 27:
              {
                string UserGUID = ReadDecryptedText(Encoding.ASCII, Password);
                try
                {
                  byte[] TransactionInfos;
                  GetSiteUserTransactionInfos(UserGUID, out TransactionInfos);
                  TConnection.Connection_WriteDescriptor(Connection, TransactionInfos.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(TransactionInfos, Password));
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Billing flags. The reply is 1 on success, or -1 when the database is not connected
            // or the call throws.
            case 29:
              {
                string SiteUserGUID = ReadDecryptedText(Encoding.ASCII, Password);
                int BillingFlags = TConnection.Connection_ReadDescriptor(Connection);
                try
                {
                  if (SetSiteUserBillingFlags(SiteUserGUID, BillingFlags))
                    TConnection.Connection_WriteDescriptor(Connection, 1);
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // -8 when the database returns no data for the user, and -1 when it is not connected
            // or the call fails.
            case 30:
              {
                string UserGUID = ReadDecryptedText(Encoding.ASCII, Password);
                try
                {
                  byte[] UserInfo;
                  if (GetSiteUserInfo(UserGUID, out UserInfo))
                  {
                    TConnection.Connection_WriteDescriptor(Connection, UserInfo.Length);
                    TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(UserInfo, Password));
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -8);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Reads a count, then for each measurement reads an ID and answers at once with the
            // diagnosis text or -1. With a count of 2 the order is: read ID, write, read ID,
            // write.
            case 31:
              {
                int MeasurementsCount = TConnection.Connection_ReadDescriptor(Connection);
                for (int i = 0; i < MeasurementsCount; i++)
                {
                  int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                  try
                  {
                    string Diagnosys;
                    Server.DevicesServer.ESNServer.GetMeasurementDiagnosys(MeasurementID, out Diagnosys, ref Connection.flCancel);
                    WriteEncryptedText(Encoding.GetEncoding(1251), Diagnosys, Password);
                  }
                  catch (Exception)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                  }
                }
              }
              break;

            // Patient full name for a measurement, sent as a single text with no status
            // descriptor.
            case 33:
              {
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                string ObjectFam, ObjectName, ObjectPName;
                Server.DevicesServer.ESNServer.GetPatientInfo(MeasurementID, out ObjectFam, out ObjectName, out ObjectPName, ref Connection.flCancel);
                string ObjectFIO = ObjectFam + " " + ObjectName + " " + ObjectPName;
                WriteEncryptedText(Encoding.GetEncoding(1251), ObjectFIO, Password);
              }
              break;

            // Processing status of a measurement: 1, the encrypted timestamp bytes with no length
            // descriptor, a status descriptor, then three texts. -5 when the dispatcher has no
            // status for it.
            case 34:
              {
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                TMeasurementProcessStatusInfo StatusInfo;
                if (Server.ExpertsServer.ExpertsDispatcher.GetMeasurementProcessStatusInfo(MeasurementID, out StatusInfo))
                {
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  byte[] tmp = BitConverter.GetBytes(StatusInfo.Timestamp.ToOADate());
                  TConnection.EncryptDataV1(tmp, Password);
                  TConnection.Connection_WriteData(Connection, tmp);
                  TConnection.Connection_WriteDescriptor(Connection, (int)StatusInfo.Status);
                  foreach (string Text in new string[] { StatusInfo.ExpertID, StatusInfo.ExpertName, StatusInfo.ExpertZone })
                  {
                    tmp = Encoding.GetEncoding(1251).GetBytes(Text);
                    TConnection.EncryptDataV1(tmp, Password);
                    TConnection.Connection_WriteDescriptor(Connection, tmp.Length);
                    // An empty text sends only its zero length.
                    if (tmp.Length != 0)
                      TConnection.Connection_WriteData(Connection, tmp);
                  }
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, -5);
              }
              break;

            // Cancels processing of a measurement on behalf of this session. The reply is 1 if
            // cancelled and -1 otherwise; an exception also ends the session.
            case 50:
              {
                int MeasurementID = TConnection.Connection_ReadDescriptor(Connection);
                try
                {
                  bool flProcessing;
                  bool flCancelled = Server.ExpertsServer.ExpertsDispatcher.CancelMeasurementProcessing(ExpertGUID, MeasurementID, out flProcessing, ref Connection.flCancel);
                  TConnection.Connection_WriteDescriptor(Connection, flCancelled ? 1 : -1);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
              }
              break;

            case 36:
              {
                // Any non-zero value turns standby on.
                int StandbyValue = TConnection.Connection_ReadDescriptor(Connection);
                try
                {
                  SetExpertStandbyStatus(ExpertGUID, StandbyValue != 0);
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            case 38:
              {
                try
                {
                  bool flStandby = GetExpertStandbyStatus(ExpertGUID);
                  int Val = 0;
                  if (flStandby)
                    Val = 1;
                  // 1 precedes the flag, so a failure reply of -1 can be told apart from the
                  // standby value.
                  TConnection.Connection_WriteDescriptor(Connection, 1);
                  TConnection.Connection_WriteDescriptor(Connection, Val);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Redirect request: caller ID, process ID, then target expert. When a process is
            // redirected, that measurement's processes are cancelled through the dispatcher with
            // the target passed along, and the reply is the returned process's ID. Otherwise the
            // original ID is echoed, so the client compares the two.
            case 39:
              {
                try
                {
                  // Reading caller from which this request came
                  string CallerID = ReadDecryptedText(Encoding.ASCII, Password);
                  // Reading process
                  int ProcessID = TConnection.Connection_ReadDescriptor(Connection);
                  // Reading target expert
                  string TargetExpertID = ReadDecryptedText(Encoding.ASCII, Password);

                  TExpertMeasurementProcess Process = Server.ExpertsServer.ExpertsDispatcher.RedirectProcess(CallerID, ProcessID, TargetExpertID, ref Connection.flCancel);
                  if (Process != null)
                  {
                    // Process redirected - write answer to client
                    bool flDone;
                    Server.ExpertsServer.ExpertsDispatcher.CancelMeasurementProcessesOfExperts(Process.MeasurementID, TargetExpertID, out flDone);
                    TConnection.Connection_WriteDescriptor(Connection, Process.GetID());
                  }
                  else
                  {
                    // Process was not found to redirect
                    TConnection.Connection_WriteDescriptor(Connection, ProcessID);
                  }
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Sends a text message to a phone number through the dispatcher's notifier. The reply
            // is 1, -9 when the notifier is null, or -1 on failure.
            case 41:
              {
                try
                {
                  // Reading destination phone number
                  string Destination = ReadDecryptedText(Encoding.ASCII, Password);
                  // Reading text message
                  string Message = ReadDecryptedText(Encoding.GetEncoding(1251), Password);

                  if (Server.ExpertsServer.ExpertsDispatcher.SMSNotifier != null)
                  {
                    Server.ExpertsServer.ExpertsDispatcher.SMSNotifier.SendNotification("", Destination, Message);
                    TConnection.Connection_WriteDescriptor(Connection, 1);
                  }
                  else
                    TConnection.Connection_WriteDescriptor(Connection, -9);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Same as 21, but for a device log, using the devices folder and the device list.
            case 42:
              {
                string LogDeviceID = ReadDecryptedText(Encoding.ASCII, Password);
                Byte[] DayBytes = new byte[8];
                TConnection.Connection_ReadData(Connection, DayBytes);

                try
                {
                  double OADate = BitConverter.ToDouble(DayBytes, 0);

                  TNamedLock LockID = TNamedLock.Lock(TElviTro.DevicesFolder);
                  try
                  {
                    string ItemLocation = TElviTro.DevicesFolder + "/" + LogDeviceID;
                    TNamedLock ItemID = TNamedLock.Lock(ItemLocation);
                    try
                    {
                      TDeviceItem DeviceItem = Server.DevicesServer.Devices.Devices_GetItem(LogDeviceID);
                      if (DeviceItem == null)
                        throw new Exception("device item: " + LogDeviceID + " is not found");

                      Byte[] Data;
                      if (DeviceItem.Log.GetSpecifiedDayLogData(OADate, out Data))
                      {
                        TConnection.EncryptDataV1(Data, Password);
                        TConnection.Connection_WriteDescriptor(Connection, Data.Length);
                        TConnection.Connection_WriteData(Connection, Data);
                      }
                      else
                        TConnection.Connection_WriteDescriptor(Connection, -7);
                    }
                    finally
                    {
                      ItemID.Unlock();
                    }
                  }
                  finally
                  {
                    LockID.Unlock();
                  }
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Device list snapshot taken without locks. Every field is sent as 1251 text.
            case 43:
              { 
                List<TDeviceItem> DevicesCollection = Server.DevicesServer.Devices.Devices.List();
                TDeviceListItem[] DevicesCollectionSnapshot = new TDeviceListItem[DevicesCollection.Count];
                for (int i = 0; i < DevicesCollection.Count; i++)
                {
                  DevicesCollectionSnapshot[i].DeviceID = DevicesCollection[i].DeviceID;
                  DevicesCollectionSnapshot[i].DeviceName = DevicesCollection[i].DeviceName;
                  DevicesCollectionSnapshot[i].DeviceZone = DevicesCollection[i].DeviceZone;
                  DevicesCollectionSnapshot[i].DevicePhoneNumber = DevicesCollection[i].DevicePhoneNumber;
                  DevicesCollectionSnapshot[i].DeviceTextDescription = DevicesCollection[i].DeviceTextDescription;
                }

                TConnection.Connection_WriteDescriptor(Connection, DevicesCollectionSnapshot.Length);
                for (int i = 0; i < DevicesCollectionSnapshot.Length; i++)
                {
                  Encoding enc = Encoding.GetEncoding(1251);
                  WriteEncryptedText(enc, DevicesCollectionSnapshot[i].DeviceID, Password);
                  WriteEncryptedText(enc, DevicesCollectionSnapshot[i].DeviceName, Password);
                  WriteEncryptedText(enc, DevicesCollectionSnapshot[i].DeviceZone, Password);
                  WriteEncryptedText(enc, DevicesCollectionSnapshot[i].DevicePhoneNumber, Password);
                  WriteEncryptedText(enc, DevicesCollectionSnapshot[i].DeviceTextDescription, Password);
                }
              }
              break;

            // Database statistics from a start date text. A null result sends 0, and an exception
            // sends -1 and ends the session.
            case 44:
              {
                Encoding enc = Encoding.GetEncoding(1251);
                string StartDateTime = ReadDecryptedText(enc, Password);
                string ResultString;
                try
                {
                  ResultString = Server.DevicesServer.ESNServer.GetMeasurementDatabaseStatistics(StartDateTime, ref Connection.flCancel);
                }
                catch
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
                if (ResultString != null)
                {
                  Byte[] ResultBytes = enc.GetBytes(ResultString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                {
                  TConnection.Connection_WriteDescriptor(Connection, 0); // 0 - empty string length 
                }
              }
              break;

            // Program package chosen by an enum value read as a raw descriptor. Each known value
            // maps to a fixed zip under the programs folder; an unknown value leaves the name null
            // and gets -1. WriteFileData sends the file unencrypted.
            case 45:
              {
                // Package request
                ItemsDataServerDefines.TProgramPackage FileType = (ItemsDataServerDefines.TProgramPackage)TConnection.Connection_ReadDescriptor(Connection);
                // Find package
                string CommonAppDir = TElviTro.ProgramsFolder;
                string vFilename = null;
                switch (FileType)
                {
                  case ItemsDataServerDefines.TProgramPackage.Miocard12:
                    vFilename = CommonAppDir + "/Mitavik12.zip";
                    break;
                  case ItemsDataServerDefines.TProgramPackage.Miocard12_2:
                    vFilename = CommonAppDir + "/M12_2.zip";
                    break;
                  case ItemsDataServerDefines.TProgramPackage.Holter:
                    vFilename = CommonAppDir + "/Holter.zip";
                    break;
                  case ItemsDataServerDefines.TProgramPackage.MiocardAD:  
                    vFilename = CommonAppDir + "/MitavikAD.zip";
                    break;
                  case ItemsDataServerDefines.TProgramPackage.CardioAndroidRegistrator:
                    vFilename = CommonAppDir + "/CardioAndroidRegistrator.zip";
                    break;
                  case ItemsDataServerDefines.TProgramPackage.MiocardConsultant:
                    vFilename = CommonAppDir + "/Consultant.zip";
                    break;
                }
                // Doing result
                if (vFilename == null)
                {
                  // Can't find file
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
                else
                {
                  try
                  {
                    WriteFileData(vFilename);
                  }
                  catch (Exception)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                  }            
                }
              }
              break;

            // Any file under the programs folder, named by the client. The reply is -10 when it
            // does not exist, or -1 when reading it fails.
            case 51:
              { 
                string FileName = ReadDecryptedText(Encoding.GetEncoding(1251), Password);
                string vFilename = TElviTro.ProgramsFolder + "/" + FileName;
                if (!File.Exists(vFilename))
                {
                  TConnection.Connection_WriteDescriptor(Connection, -10);
                }
                else
                {
                  try
                  {
                    WriteFileData(vFilename);
                  }
                  catch (Exception)
                  {
                    TConnection.Connection_WriteDescriptor(Connection, -1);
                  }            
                }
              }
              break;

            // Generic XML request. CallerID and Domains elements are appended, the local request
            // processor gets the document first, and the ESN server handles it when the processor
            // returns null. The reply is 1251 text, 0 when empty, or -1 followed by the end of the
            // session on an exception.
            case 52:
              {
                Encoding enc = Encoding.GetEncoding(1251);
                string RequestData = ReadDecryptedText(enc, Password);
                // Uses the raw provider domains, not GetAccessDomains, so the "All" access type
                // does not blank them here.
                string ItemDomains = Server.Provider.GetItemDomains(ExpertGUID);

                XmlDocument Request = new XmlDocument();
                Request.LoadXml(RequestData);
                XmlNode RootNode = Request.DocumentElement;
                XmlNode CallerNode = Request.CreateElement("CallerID");
                CallerNode.InnerText = ExpertGUID;
                RootNode.AppendChild(CallerNode);
                XmlNode DomainsNode = Request.CreateElement("Domains");
                DomainsNode.InnerText = ItemDomains;
                RootNode.AppendChild(DomainsNode);

                string ResultString;
                try
                {
                  XmlDocument Response = TItemsDataServerRequestProcessor.ProcessRequest(Request);
                  if (Response != null)
                    ResultString = Response.OuterXml;
                  else
                    ResultString = Server.DevicesServer.ESNServer.ProcessRequest(Request.OuterXml, ref Connection.flCancel);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                  throw;
                }
                if (ResultString != null && ResultString != "")
                {
                  Byte[] ResultBytes = enc.GetBytes(ResultString);
                  TConnection.Connection_WriteDescriptor(Connection, ResultBytes.Length);
                  TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(ResultBytes, Password));
                }
                else
                  TConnection.Connection_WriteDescriptor(Connection, 0);
              }
              break;

            // Sends the Info.json file from the configuration folder. GetDirectoryName on a base
            // directory ending in a separator gives that directory itself, so a base of
            // "/app/bin/" yields "/app/bin/../CFG/Info.json".
            case 56:
              {
                string InfoFileName = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/../CFG/Info.json";
                try
                {
                  WriteFileData(InfoFileName);
                }
                catch (Exception)
                {
                  TConnection.Connection_WriteDescriptor(Connection, -1);
                }
              }
              break;

            // Unknown code: -2, then the session ends. Codes that pass CheckMessage but have no
            // case arrive here.
            default:
              TConnection.Connection_WriteDescriptor(Connection, -2);
              throw new Exception("!!! Client sent unknown message during the session, MessageCode: " + MessageCode.ToString());
            }
          }
          // A 100 ms pause follows every handled message, so one session handles at most about ten
          // messages per second.
          Thread.Sleep(100);
        }

        // 5 tells the client that the server ended the session. A break caused by a timeout or by
        // code 4 sends nothing.
        if (flTerminated)
          TConnection.Connection_WriteDescriptor(Connection, 5);
      }
      else
      {
        // -2 for a wrong first message after authentication; the session ends.
        TConnection.Connection_WriteDescriptor(Connection, -2);
        throw new Exception("! Client sent unknown message after autorization, MessageCode: " + MessageCode.ToString());
      }
    }
    finally
    {
      // Remove client session from the server and destroy itself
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
    catch (Exception ex)
    {
      // Errors are logged only when the session was not stopped from outside. The connection-level
      // exception types above end the session without any log.
      if (!flTerminated)
        TLog.Instance.WriteError("ItemsDataServer.Session", "session [" + ExpertGUID + "] error: " + ex.Message, ex);
    }
  }

  /// <summary>
  /// Writes a text as a length descriptor followed by the bytes. The length is the encoded byte
  /// count, so with the single-byte code page 1251, "abc" sends 3. A null text makes GetBytes
  /// throw, which is why nullable fields use the writer below.
  /// </summary>
  private void WriteEncryptedText(Encoding enc, string Text, string Password)
  {
    byte[] tmp = enc.GetBytes(Text);
    // The return value is not used, and tmp itself is written next.
    TConnection.EncryptDataV1(tmp, Password);
    TConnection.Connection_WriteDescriptor(Connection, tmp.Length);
    TConnection.Connection_WriteData(Connection, tmp);
  }

  /// <summary>
  /// Null becomes a zero length with no data block, the same length an empty string would send.
  /// </summary>
  private void WriteEncryptedNullableText(Encoding enc, string Text, string Password)
  {
    if (Text != null)
      WriteEncryptedText(enc, Text, Password);
    else
      TConnection.Connection_WriteDescriptor(Connection, 0);   // Write NULL string length
  }

  /// <summary>
  /// Reads a mandatory text: a length, then exactly that many bytes, decrypted before decoding. A
  /// zero length gives an empty string.
  /// </summary>
  private string ReadDecryptedText(Encoding enc, string Password)
  {
    int DataLength = TConnection.Connection_ReadDescriptor(Connection);
    byte[] Data = new byte[DataLength];
    TConnection.Connection_ReadData(Connection, Data);
    TConnection.DecryptDataV1(Data, Password);
    return enc.GetString(Data, 0, Data.Length);
  }

  /// <summary>
  /// Returns null for a length of zero or less, so callers can tell absent data from present data.
  /// </summary>
  private byte[] ReadDecryptedOptionalData(string Password)
  {
    int DataLength = TConnection.Connection_ReadDescriptor(Connection);
    if (DataLength <= 0)
      return null;
    byte[] Data = new byte[DataLength];
    TConnection.Connection_ReadData(Connection, Data);
    TConnection.DecryptDataV1(Data, Password);
    return Data;
  }

  /// <summary>
  /// Absent data becomes an empty string, so callers cannot tell it apart from an empty text.
  /// </summary>
  private string ReadDecryptedOptionalText(Encoding enc, string Password)
  {
    byte[] Data = ReadDecryptedOptionalData(Password);
    if (Data == null)
      return "";
    return enc.GetString(Data, 0, Data.Length);
  }

  // Reads identifiers until an empty one is received
  private List<string> ReadItemGUIDs(string Password)
  {
    List<string> ItemGUIDs = new List<string>();
    while (true)
    {
      // Each ID is a length followed by encrypted ASCII bytes. Lengths 36, 36, 0 give two IDs and
      // end the list.
      int ItemGUIDLength = TConnection.Connection_ReadDescriptor(Connection);
      if (ItemGUIDLength == 0)
        break;
      byte[] ItemGUIDBytes = new byte[ItemGUIDLength];
      TConnection.Connection_ReadData(Connection, ItemGUIDBytes);
      TConnection.DecryptDataV1(ItemGUIDBytes, Password);
      ItemGUIDs.Add(Encoding.ASCII.GetString(ItemGUIDBytes, 0, ItemGUIDBytes.Length));
    }
    return ItemGUIDs;
  }

  /// <summary>
  /// The "All" access type yields an empty domain string, and anything else the item's domains.
  /// Callers pass the result to ESN server queries as the domain filter.
  /// </summary>
  private string GetAccessDomains(string GUID)
  {
    string AccessTypeStr = GetItemProperty(GUID, "AccessType");
    if (AccessTypeStr != null && AccessTypeStr.Equals("All"))
      return "";
    return Server.Provider.GetItemDomains(GUID);
  }

  /// <summary>
  /// Sends a whole file unencrypted as a length plus its bytes, with read sharing. An open failure
  /// throws before anything is written, so callers can still answer -1 cleanly.
  /// </summary>
  private void WriteFileData(string FileName)
  {
    FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
    try
    {
      Byte[] FileData = new byte[fs.Length];
      fs.Read(FileData, 0, FileData.Length);
      TConnection.Connection_WriteDescriptor(Connection, FileData.Length);
      TConnection.Connection_WriteData(Connection, FileData);
    }
    finally
    {
      fs.Close();
    }
  }

  /// <summary>
  /// Reads the whole file into a buffer from TMemoryAllocator, sets size and CRC on the entry
  /// before PutNextEntry, then writes the bytes. The shared Crc32 is reset for each file, so values
  /// do not carry over between entries.
  /// </summary>
  private static void AddFileToZip(ZipOutputStream OutStream, Crc32 crc, string FileName, string EntryName, bool flSetCurrentTime)
  {
    FileStream fs = File.OpenRead(FileName);
    try
    {
      int size = (int)fs.Length;
      byte[] buf = TMemoryAllocator.Allocate(size);
      try
      {
        ZipEntry Entry = new ZipEntry(EntryName);

        fs.Read(buf, 0, size);

        // Optionally stamps the entry with the current local time in place of the ZipEntry
        // default.
        if (flSetCurrentTime)
          Entry.DateTime = DateTime.Now;
        Entry.Size = size;
        crc.Reset();
        crc.Update(new ArraySegment<byte>(buf, 0, size));
        Entry.Crc = crc.Value;

        OutStream.PutNextEntry(Entry);

        OutStream.Write(buf, 0, size);
      }
      finally
      {
        TMemoryAllocator.Deallocate(ref buf);
      }
    }
    finally
    {
      fs.Close();
    }
  }

  /// <summary>
  /// Encodes the three folder outcomes: -1 for missing, 0 for present but without counted files,
  /// and otherwise the zip length followed by the encrypted zip.
  /// </summary>
  private void WriteZipResult(MemoryStream result, int FilesCount, string Password)
  {
    if (FilesCount >= 0)
    {
      TConnection.Connection_WriteDescriptor(Connection, FilesCount > 0 ? (int)result.Length : 0);
      if (FilesCount > 0)
      {
        Byte[] Data = new byte[result.Length];
        result.Position = 0;
        result.Read(Data, 0, Data.Length);
        TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Data, Password));
      }
    }
    else
    {
      TConnection.Connection_WriteDescriptor(Connection, -1);
    }
  }

  /// <summary>
  /// Writes one element holding a single text value.
  /// </summary>
  private static void WriteTextElement(XmlTextWriter XWriter, string Name, string Value)
  {
    XWriter.WriteStartElement(Name);
    XWriter.WriteString(Value);
    XWriter.WriteEndElement();
  }

  // Builds the XML extra data structure with client connection information
  private static string BuildExtraInfo(string PhoneNumber, string TextDescription)
  {
    // The XML is written as 1251 bytes and decoded back with the same code page. The returned
    // string therefore starts with a declaration naming that encoding.
    MemoryStream ms = new MemoryStream();
    try
    {
      XmlTextWriter XWriter = new XmlTextWriter(ms, Encoding.GetEncoding(1251));
      try
      {
        XWriter.WriteStartDocument();
        XWriter.WriteStartElement("ROOT");

        WriteTextElement(XWriter, "Version", "1");

        XWriter.WriteStartElement("ConnectionInfo");
        // Only Phone carries a value; the other connection fields are written as empty elements.
        WriteTextElement(XWriter, "Address", "");
        WriteTextElement(XWriter, "Phone", PhoneNumber);
        WriteTextElement(XWriter, "HomePhone", "");
        WriteTextElement(XWriter, "CellularPhone", "");
        WriteTextElement(XWriter, "Skype", "");
        WriteTextElement(XWriter, "City", "");
        XWriter.WriteEndElement();

        XWriter.WriteStartElement("TextDescription");
        // Both branches write text content, so the element always has content, empty or not.
        if (!TextDescription.Equals(""))
          XWriter.WriteString(TextDescription);
        else
          XWriter.WriteString("");
        XWriter.WriteEndElement();

        XWriter.WriteEndElement();
        XWriter.WriteEndDocument();
        XWriter.Flush();

        Byte[] tmp = ms.ToArray();
        return Encoding.GetEncoding(1251).GetString(tmp, 0, tmp.Length);
      }
      finally
      {
        XWriter.Close();
      }
    }
    finally
    {
      ms.Close();
    }
  }

/// <summary>
/// Returns the ESN server's patient ID list for a description, sharing the connection's cancel
/// flag.
/// </summary>
public void GetObjectsByDescription(string Description, out string Result)
{
  Result = Server.DevicesServer.ESNServer.GetPatientIDsList(Description, ref Connection.flCancel);
}

/// <summary>
/// Asks the ESN server for the measurements list with a version 2 request, and turns each returned
/// item into a dispatching entry that has no device object.
/// </summary>
private List<TExpertDispatchingItem> MeasurementState_Dospatching_Queue()
{
  List<TExpertDispatchingItem> ExpertDispatchingCollection = new List<TExpertDispatchingItem>();

  // Try to get measurements dispatching queueitems from DevicesServer
  XmlDocument Request = new XmlDocument();
  Request.PreserveWhitespace = true;

  Request.AppendChild(Request.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
  XmlNode RequestData = Request.CreateElement("", "ROOT", "");

  XmlNode Node1 = Request.CreateElement("Version");
  Node1.InnerText = "2";
  RequestData.AppendChild(Node1);

  XmlNode Node2 = Request.CreateElement("Type");
  Node2.InnerText = "Measurements.List";
  RequestData.AppendChild(Node2);

  Request.AppendChild(RequestData);

  XmlDocument Response = new XmlDocument();
  // The response must parse as XML with a document element. A missing Items node gives an empty
  // list.
  Response.LoadXml(Server.DevicesServer.ESNServer.ProcessRequest(Request.OuterXml, ref Connection.flCancel));
  
  RequestData = Response.DocumentElement;
  XmlNode ItemsNode = RequestData.SelectSingleNode("Items");
  if (ItemsNode != null)
  {
    int ChildsCount = ItemsNode.ChildNodes.Count;
    for ( int i = 0; i < ChildsCount; i++ )
    {
      XmlNode Item = ItemsNode.ChildNodes[i];
      TExpertDispatchingItem MReq = new TExpertDispatchingItem();
      // Every item must carry the StateTimestamp, Source, Domains, Pacient_ID, HolterType and ID
      // children, or the lookup throws. The timestamp parses under the thread's en-US culture, so
      // "45000.5" reads with a decimal point.
      MReq.TimeStamp = DateTime.FromOADate(Convert.ToDouble(Item.SelectSingleNode("StateTimestamp").InnerText));
      MReq.MeasurementDevice = null;
      MReq.MeasurementDeviceName = Item.SelectSingleNode("Source").InnerText;
      MReq.MeasurementDeviceZone = Item.SelectSingleNode("Domains").InnerText;
      MReq.ObjectID = int.Parse(Item.SelectSingleNode("Pacient_ID").InnerText);
      // HolterType is cast straight to the measurement type enum without a range check.
      MReq.MeasurementType = (TMeasurementType)int.Parse(Item.SelectSingleNode("HolterType").InnerText);
      MReq.MeasurementID = int.Parse(Item.SelectSingleNode("ID").InnerText);
      ExpertDispatchingCollection.Add(MReq);
    }
  }

  return ExpertDispatchingCollection;
} 

/// <summary>
/// Version 1 request naming the expert as caller. Each returned item becomes a queue entry with no
/// sender ID, and the measurement ID doubles as the entry ID.
/// </summary>
private List<TExpertMeasurementProcess> MeasurementState_Dispatched_Queue(string ExpertID)
{
  List<TExpertMeasurementProcess> ExpertProcessQueue = new List<TExpertMeasurementProcess>();

  // Try to get measurements dispatching queueitems from DevicesServer
  XmlDocument Request = new XmlDocument();
  Request.PreserveWhitespace = true;

  Request.AppendChild(Request.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
  XmlNode RequestData = Request.CreateElement("", "ROOT", "");

  XmlNode Node1 = Request.CreateElement("Version");
  Node1.InnerText = "1";
  RequestData.AppendChild(Node1);

  XmlNode Node2 = Request.CreateElement("Type");
  Node2.InnerText = "Measurements.List";
  RequestData.AppendChild(Node2);

  XmlNode Node3 = Request.CreateElement("CALLERID");
  Node3.InnerText = ExpertID;
  RequestData.AppendChild(Node3);

  Request.AppendChild(RequestData);

  XmlDocument Response = new XmlDocument();
  Response.LoadXml(Server.DevicesServer.ESNServer.ProcessRequest(Request.OuterXml, ref Connection.flCancel));

  RequestData = Response.DocumentElement;
  XmlNode ItemsNode = RequestData.SelectSingleNode("Items");
  if (ItemsNode != null)
  {
    int ChildsCount = ItemsNode.ChildNodes.Count;
    for (int i = 0; i < ChildsCount; i++)
    {
      XmlNode Item = ItemsNode.ChildNodes[i];
      TExpertMeasurementProcess MReq = new TExpertMeasurementProcess();
      MReq.TimeStamp = DateTime.FromOADate(Convert.ToDouble(Item.SelectSingleNode("StateTimestamp").InnerText));
      MReq.SenderID = null;
      MReq.SenderName = Item.SelectSingleNode("Source").InnerText;
      MReq.SenderZone = Item.SelectSingleNode("Domains").InnerText;
      MReq.ObjectID = int.Parse(Item.SelectSingleNode("Pacient_ID").InnerText);
      MReq.MeasurementType = (TMeasurementType)int.Parse(Item.SelectSingleNode("HolterType").InnerText);
      MReq.MeasurementID = int.Parse(Item.SelectSingleNode("ID").InnerText);
      MReq.ID = MReq.MeasurementID;
      // The result starts as NotProcessed, and the state below sets at most one flag.
      MReq.ProcessResult = default(TMeasurementProcessResult);
      MReq.ProcessResult.Code = TMeasurementProcessResultCode.NotProcessed;
      int MeasurementState = int.Parse(Item.SelectSingleNode("State").InnerText);
      // State 3 marks the entry started, 4 processing, and 5 finished and succeeded; any other
      // state leaves all flags false. State 4 gives flProcessing true with the code still
      // NotProcessed.
      switch (MeasurementState)
      {
        case 3:
          MReq.flStarted = true;
          break;
        case 4:
          MReq.flProcessing = true;
          break;
        case 5:
          MReq.ProcessResult.Code = TMeasurementProcessResultCode.Succeeded;
          MReq.flFinished = true;
          break;
      }
      ExpertProcessQueue.Add(MReq);
    }
  }

  return ExpertProcessQueue;
} 

/// <summary>
/// Gets information about the device
/// </summary>
/// <param name="RequestData">Request data.</param>
/// <param name="ResultData">Answer.</param>
/// <returns>False if the database is not connected.</returns>
public bool RequestDeviceSiteInfo(string RequestData, out Byte[] ResultData)
{
    // ResultData stays null on the false path.
    ResultData = null;
    XmlDocument Request = new XmlDocument();
    Request.LoadXml(RequestData);
    // Device PIN
    string dPIN = Request.DocumentElement.SelectSingleNode("Number").InnerText;
    // Device Password
    string pDevicePassword = Request.DocumentElement.SelectSingleNode("Password").InnerText;
    // Device GUID
    string pGuid = Request.DocumentElement.SelectSingleNode("GUID").InnerText;
    // These defaults hold only until the database call, which assigns every out value.
    int SiteUsersID = 0;
    int GuidStatus = 1;
    int pActivity = 0;
    string pFam = "";
    string pName = "";
    string pPName = "";
    string SULogin = "";
    string SUPassword = "";
    // Parsing happens before this check, so a malformed request throws even when the database is
    // down.
    if (!Server.ExpertsServer.DatabaseAdapter.IsConnected())
        return false;

    Server.ExpertsServer.DatabaseAdapter.GetExpertSiteInfo(pGuid, dPIN, pDevicePassword,
        out SiteUsersID,
        out GuidStatus,
        out pActivity,
        out pFam,
        out pName,
        out pPName,
        out SULogin,
        out SUPassword);

    // Pack result data
    MemoryStream ms = new MemoryStream();
    try
    {
        // The reply XML lists the database values in a fixed element order, with the numbers
        // formatted under the thread's en-US culture.
        XmlTextWriter XWriter = new XmlTextWriter(ms, Encoding.GetEncoding(1251));
        try
        {
            XWriter.WriteStartDocument();
            XWriter.WriteStartElement("ROOT");

            XWriter.WriteStartElement("site_users_id");
            XWriter.WriteString(SiteUsersID.ToString());
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("guid_status");
            XWriter.WriteString(GuidStatus.ToString());
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("active");
            XWriter.WriteString(pActivity.ToString());
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("SULogin");
            XWriter.WriteString(SULogin);
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("SUPassword");
            XWriter.WriteString(SUPassword);
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("Fam");
            XWriter.WriteString(pFam);
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("Name");
            XWriter.WriteString(pName);
            XWriter.WriteEndElement();

            XWriter.WriteStartElement("PName");
            XWriter.WriteString(pPName);
            XWriter.WriteEndElement();

            XWriter.WriteEndElement();
            XWriter.WriteEndDocument();
            XWriter.Flush();                

            // Taken after Flush, so the array holds the complete document.
            ResultData = ms.ToArray();
        }
        finally
        {
            XWriter.Close();				
        }
    }
    finally
    {
        ms.Close();				
    }
    return true;
}

/// <summary>
/// Searches for a site item
/// </summary>
/// <param name="RequestData">Request data.</param>
/// <param name="ResultData">Answer.</param>
/// <returns>False if the database is not connected.</returns>
public bool SearchSiteItem(string RequestData, out Byte[] ResultData)
{
    ResultData = null;
    // Without a database it returns false and leaves the data null.
    if (!Server.ExpertsServer.DatabaseAdapter.IsConnected())
        return false;
    Server.ExpertsServer.DatabaseAdapter.SearchSiteItem(RequestData, out ResultData);
    return true;
}

public bool SetItemDomains(string ItemGUID, string pDomains)
{
  // The provider is updated first. The database copy changes only when it is connected, and a
  // disconnected database still returns true.
  if (!Server.Provider.SetItemDomains(ItemGUID, pDomains))
    return false;
  if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
    Server.ExpertsServer.DatabaseAdapter.SetUserDomains(ItemGUID, pDomains);
  return true;
}

public string GetItemProperty(string GUID, string PropertyName)
{
  return Server.Provider.GetItemProperty(GUID, PropertyName);
}

private void GetSiteUserTransactionInfos(string UserGUID, out Byte[] Result)
{
  // Throws instead of returning false; message 27 turns that into -1.
  if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
  {
    Server.ExpertsServer.DatabaseAdapter.GetSiteUserTransactionInfos(UserGUID, out Result);
  }
  else
    throw new Exception("database is not connected");
}

public bool SetSiteUserBillingFlags(string SiteUserGUID, int BillingFlags)
{
  // Returns false without a database; message 29 answers that with -1.
  if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
  {
    Server.ExpertsServer.DatabaseAdapter.SetSiteUserBillingFlags(SiteUserGUID, BillingFlags);
    return true;
  }
  else
    return false;
}

private bool GetSiteUserInfo(string UserGUID, out Byte[] Result)
{
  // True only when the database returned data. Throws when it is not connected.
  if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
  {
    Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(UserGUID, out Result);
    return Result != null;
  }
  else
    throw new Exception("database is not connected");
}

/// <summary>
/// Sets the expert status to standby ot not
/// </summary>
/// <param name="ExpertGUID">Expert GUID.</param>
/// <param name="flStandby">Status.</param>
private void SetExpertStandbyStatus(string ExpertGUID, bool flStandby)
{
  Server.ExpertsServer.Expert_SetStandbyStatus(ExpertGUID, flStandby);
}

/// <summary>
/// Gets the expert standby status
/// </summary>
/// <param name="ExpertGUID">Expert GUID.</param>
private bool GetExpertStandbyStatus(string ExpertGUID)
{
  return Server.ExpertsServer.Expert_GetStandbyStatus(ExpertGUID);
}

/// <summary>
/// Per-device copy used by message 43, so sending works from values taken once.
/// </summary>
private struct TDeviceListItem
{
  public string DeviceID;
  public string DeviceName;
  public string DeviceZone;
  public string DevicePhoneNumber;
  public string DeviceTextDescription;
}

/// <summary>
/// Queue entry as sent by message 20. TimeStamp holds an OLE date double.
/// </summary>
private struct TExpertQueueItem
{
  public int ID;
  public double TimeStamp;
  public string SenderID;
  public string SenderName;
  public string SenderZone;
  public string SenderPhoneNumber;
  public string SenderExtra;
  public int ObjectID;
  public string ObjectName;
  public int MeasurementID;
  public int ProcessType;
  public int Priority;
  public bool flStarted;
  public bool flProcessing;
  public bool flFinished;
  public int ProcessResultCode;
}

/// <summary>
/// Queue entry for message 35, adding the measurement type and the cancelled flag.
/// </summary>
internal struct TExpertQueueItem1
{
  public int ID;
  public double TimeStamp;
  public string SenderID;
  public string SenderName;
  public string SenderZone;
  public string SenderPhoneNumber;
  public string SenderExtra;
  public int ObjectID;
  public string ObjectName;
  public int MeasurementID;
  public int MeasurementType;
  public int ProcessType;
  public int Priority;
  public bool flStarted;
  public bool flProcessing;
  public bool flFinished;
  public bool flCancelled;
  public int ProcessResultCode;
}

/// <summary>
/// Record for messages 8 and 9; ExpertAddress is filled and sent only by 9.
/// </summary>
private struct TExpertStatusItem
{
  public string ExpertID;
  public TMeasurementExpertStatus Status;
  public string ExpertAddress;
  public int ProcessQueue;
  public int ProcessQueueItemsToStart;
  public int ProcessedCount;
}

/// <summary>
/// Record for messages 20 and 24; QueueItems is filled only by 20.
/// </summary>
private struct TExpertStatusItem1
{
  public string ExpertID;
  public string ExpertName;
  public TMeasurementExpertRole ExpertRole;
  public TMeasurementExpertStatus Status;
  public int WorkMode;
  public double OnlineStatusTimestamp;
  public double OfflineStatusTimestamp;
  public string ExpertAddress;
  public int ProcessQueue;
  public int ProcessQueueItemsToStart;
  public int ProcessedCount;
  public string ExpertExtra;
  public TExpertQueueItem[] QueueItems;
}

/// <summary>
/// Record for message 35, whose queue items use TExpertQueueItem1.
/// </summary>
internal struct TExpertStatusItem2
{
  public string ExpertID;
  public int ExpertState;
  public string ExpertZone;
  public string ExpertName;
  public TMeasurementExpertRole ExpertRole;
  public string ExpertPhoneNumber;
  public string ExpertTextDescription;
  public TMeasurementExpertStatus Status;
  public int WorkMode;
  public double OnlineStatusTimestamp;
  public double OfflineStatusTimestamp;
  public string ExpertAddress;
  public int ProcessQueue;
  public int ProcessQueueItemsToStart;
  public int ProcessedCount;
  public string ExpertExtra;
  public TExpertQueueItem1[] QueueItems;
}

/// <summary>
/// Record for message 37, carrying the standby flag that is sent as 1 or 0.
/// </summary>
private struct TExpertStatusItem3
{
    public string ExpertID;
    public string ExpertName;
    public TMeasurementExpertRole ExpertRole;
    public TMeasurementExpertStatus Status;
    public bool flStandby;
    public int WorkMode;
    public double OnlineStatusTimestamp;
    public double OfflineStatusTimestamp;
    public string ExpertAddress;
    public int ProcessQueue;
    public int ProcessQueueItemsToStart;
    public int ProcessedCount;
    public string ExpertExtra;
    public TExpertQueueItem[] QueueItems;
}

}
}
