/*
 * Defines the wire protocol between the item data server and its clients: integer message codes,
 * negative error codes and blocking socket helpers. Each message field travels as a 4-byte
 * descriptor, an Int32 in BitConverter's machine byte order, optionally followed by that many data
 * bytes. The read helpers first poll Socket.Available in 25 ms steps until data arrives or the
 * wait runs out. They then receive until the buffer is full and turn any socket failure into a
 * plain Exception. Connection_NegotiateV1 combines these helpers into the login handshake, using
 * SecurityDescriptorV1 to mix the password bytes into the name bytes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace ItemsDataServer {
//=============================================================================
public class ItemsDataServerDefines
{
  public class UnknownProtocolException : Exception
    {
      public UnknownProtocolException(string S) : base(S)
        {
        }
    }
  // defines
  public const int DescriptorSize = 4;

  public const int mesOK = 1;
  public const int mesCancel = 2;

  public const int mesLoginClient = 3;
  public const int mesLogoutClient = 4;
  public const int mesDisconnect = 5;

  public const int mesGetItemCredentials = 6;
  public const int mesGetItemInfo = 7;
   /// <summary>
   /// Codes are not in declaration order, and the suffixed variants take numbers from across the
   /// whole range, so check the full list before adding a code to avoid reusing a number.
   /// </summary>
   public const int mesGetItemInfo1 = 16;
   public const int mesGetItemInfo2 = 23;
   public const int mesGetItemInfo3 = 40;

   public const int mesGetDeviceDayLogData = 42;
   public const int mesGetDeviceList = 43;

  public const int mesGetExpertsStatusList = 8;
   public const int mesGetExpertsStatusList1 = 20;
   public const int mesGetExpertsStatusList2 = 24;
   public const int mesGetExpertsStatusList3 = 35;
   public const int mesGetExpertsStatusList4 = 37;


   public const int mesGetExpertStatus = 9;
   public const int mesGetObjectsList = 10;
   public const int mesGetObject = 11;
   public const int mesGetObjectMeasurementsList = 12;
    public const int mesGetObjectMeasurementsList1 = 46;
    public const int mesGetObjectMeasurementsList3 = 49;

   public const int mesGetObjectMeasurement = 13;
   public const int mesGetObjectMeasurement1 = 14;
   public const int mesGetObjectMeasurement2 = 47;

   public const int mesSetObjectMeasurementDiagnosys = 15;
   public const int mesProcessObjectMeasurementSpecifically = 17;
   public const int mesGetDeviceExpertOrdersList = 18;
   public const int mesRequestExpertSiteInfo = 19;
   public const int mesGetExpertDayLogData = 21;
   public const int mesAddExpertStatistic = 22;
   public const int mesSearchSiteItem = 25;
   public const int mesChangeItemDomains = 26;
   public const int mesGetItemDomains = 28;
   public const int mesGetSiteUserTransactionInfos = 27;
   public const int mesSetSiteUserBillingFlags = 29;
   public const int mesGetSiteUserInfo = 30;
   public const int mesGetMeasurementsDiagnosyses = 31;
   public const int mesSetObjectMeasurementDiagnosys1 = 32;
   public const int mesGetMeasurementInfo = 33;
   public const int mesGetMeasurementProcessStatus = 34;
   public const int mesCancelMeasurementProcess = 50;

   public const int mesSetExpertStandbyStatus = 36;
   public const int mesGetExpertStandbyStatus = 38;
   public const int mesRedirectExpertProcess = 39;

   public const int mesSendSMSNotification = 41;

   public const int mesGetMeasurementDatabaseStatistics = 44;

   public const int mesGetProgramPackage = 45;
   public const int mesGetProgramFile = 51;

   public const int mesGetMeasurementsList = 48;
   public const int mesProcessRequest = 52;

   public const int mesGetExpertDispatchingStatus = 53;
   public const int mesGetExpertDispatchingStatus1 = 54;

   public const int mesGetItemProfile = 55;

   public const int mesGetServerInfo = 56;

    /// <summary>
    /// Explicit values start at 1, so 0 names no package.
    /// </summary>
    public enum TProgramPackage
    {
        Miocard12 = 1,
        Holter = 2,
        MiocardAD = 3,
        CardioAndroidRegistrator = 4,
        MiocardConsultant = 5,
        Miocard12_2 = 6
    };


    /// <summary>
    /// Every error code is negative because CheckMessage uses the sign alone to tell an error reply
    /// from a success code; new error codes must stay below zero.
    /// </summary>
    public const int mesError = -1;
   public const int mesUnknownMessageError = -2;
   public const int mesClientIsNotFoundError = -3;
   public const int mesClientIsNotAutorizedError = -4;
   public const int mesItemIsNotFoundError = -5;
   public const int mesNoDatabaseError = -6;
   public const int mesDayLogIsNotFound = -7;
   public const int mesClientIsNotRegisteredOnBillingServer = -8;
   public const int mesSMSNotificatorIsNotExist = -9;
   public const int mesFileNotFound = -10;

   /// <summary>
   /// Example: -5 throws an exception whose message ends with -5, while 1 is returned unchanged.
   /// </summary>
   public static int CheckMessage(int Message)
   {
     if (Message < 0) throw new Exception("Error message is received from server, errorcode: " + Message.ToString());
     return Message;
   }

   public enum TMeasurementExpertStatus
   {
   	 Offline,
     Online,
     OnlineBusy
   };
   public struct TExpertStatus
   {
    public String ExpertID;
    public TMeasurementExpertStatus Status;
    public String ExpertAddress;
    public int ProcessQueue;
    public int ProcessQueueItemsToStart;
    public int ProcessedCount;
   }

   public struct TItemInfo
   {
    public int ResultCode;
    public String Name;
    public String Zone;
    public String TextDescription;
    public String PhoneNumber;
   }

   // sockets functions

   public static void Connection_Check(Socket Connection)
   {
     // Sends four zero bytes as a probe. On failure only the original message is kept, because the
     // inner exception is replaced by a new plain Exception.
     byte[] bData = new byte[DescriptorSize];

     try {
           Connection.Send(bData);
         }
     catch(Exception E)
         {
           throw new Exception(E.Message);
         }
   }

    /// <summary>
    /// Checks Available every 25 ms, 40 times per outer step, so each unit of Seconds is roughly
    /// one second. For example, Seconds = 30 allows up to 1200 checks, and Seconds of 0 or less
    /// throws at once without checking. A failure when reading Available is reported as a closed
    /// connection.
    /// </summary>
    static void Connection_WaitForData(Socket Connection, int DataSize, int Seconds)
    {
        for (int i = 0; i < Seconds; i++)
        {
            int TickCounter = 0;
            while (TickCounter < 40)
            {
                try
                {
                    if (Connection.Available >= DataSize) return;
                }
                catch (Exception)
                {
                    throw new Exception("Connection_WaitForData: connection is closed unexpectedly"); ;
                }
                Thread.Sleep(25);
                TickCounter++;
            }
        }

      // A timeout here is a plain Exception, not a TimeoutException.
      throw new Exception("Сервер не отвечает");
    }

    /// <summary>
    /// Same polling as Connection_WaitForData, but a timeout returns false; a failing socket still
    /// throws.
    /// </summary>
    public static bool Connection_TryWaitForData(Socket Connection, int DataSize, int Seconds)
    {
        for (int i = 0; i < Seconds; i++)
        {
            int TickCounter = 0;
            while (TickCounter < 40)
            {
                try
                {
                    if (Connection.Available >= DataSize) return true;
                }
                catch (Exception)
                {
                    throw new Exception("Connection_WaitForData: connection is closed unexpectedly"); ;
                }
                Thread.Sleep(25);
                TickCounter++;
            }
        }

        return false;
    }


    /// <summary>
    /// Non-blocking check for at least one unread byte.
    /// </summary>
    public static bool Connection_DataIsArrived(Socket Connection)
    {
        try
        {
            if (Connection.Available > 0) return true;
            else return false;
        }
        catch (Exception)
        {
            throw new Exception("Connection_DataIsArrived: connection is closed unexpectedly"); ;
        }
    }

    public static void Connection_ReadData(Socket Connection, byte[] Data)
    {
        // The default wait for the first byte is 60 seconds.
        Connection_ReadData(Connection, Data, 60);
    }

    public static void Connection_ReadData(Socket Connection, byte[] Data, int WaitingInterval)
    {
        // Waits only for the first byte; after that, Receive blocks with no deadline until the
        // buffer is full, so the interval does not bound the whole read.
        Connection_WaitForData(Connection, 1, WaitingInterval);
        try
        {
            int RC;
            int Count = 0;
            while (Count < Data.Length)
            {
                RC = Connection.Receive(Data, Count, Data.Length - Count, SocketFlags.None);
                // Receive returning 0 means the peer closed the connection. This case and any
                // socket error both end in the same generic exception from the catch below.
                if (RC <= 0) throw new Exception("Connection_ReadData: connection is closed unexpectedly");
                Count += RC;
            }
        }
        catch (Exception)
        {
            throw new Exception("Connection_ReadData: connection is closed unexpectedly");
        }
    }

    public static void Connection_WriteData(Socket Connection, byte[] Data)
    {
        try
        {
            int RC = Connection.Send(Data);
            // A send that transfers fewer bytes than requested is treated as a closed connection.
            if (RC != Data.Length) throw new Exception("Connection_WriteData: connection was closed during write operation");
        }
        catch (Exception)
        {
            throw new Exception("Connection_WriteData: connection was closed during write operation");
        }
    }

    public static int Connection_ReadDescriptor(Socket Connection)
    {
        byte[] bData = new byte[DescriptorSize];

        // The default wait is 30 seconds.
        Connection_ReadData(Connection, bData, 30);

        // Decoded in the machine's byte order, so both ends must use the same endianness.
        return BitConverter.ToInt32(bData, 0);
    }

    public static int Connection_ReadDescriptor(Socket Connection, int WaitingInterval)
    {
        byte[] bData = new byte[DescriptorSize];

        Connection_ReadData(Connection, bData, WaitingInterval);

        return BitConverter.ToInt32(bData, 0);
    }
    
    /// <summary>
    /// WaitingInterval is in milliseconds here, unlike the seconds-based overloads. Each pass
    /// checks flCancel and the deadline, then polls for up to 100 ms; Poll reporting readable while
    /// zero bytes are available means the peer closed. Once four bytes are present, the plain
    /// overload reads them without waiting.
    /// </summary>
    public static int Connection_ReadDescriptor(Socket Connection, int WaitingInterval, ref bool flCancel)
    {
        // WaitingInterval, ms
        DateTime Deadline = DateTime.Now.AddMilliseconds(WaitingInterval);
        while (Connection.Available < DescriptorSize)
        {
            // flCancel is passed by reference and read on every pass, so setting the caller's
            // variable aborts the wait.
            if (flCancel) throw new Exception("Connection_ReadDescriptor: operation is cancelled");
            if (DateTime.Now > Deadline) throw new TimeoutException("Connection_ReadDescriptor: timeout is expired");
            if (Connection.Poll(100000, SelectMode.SelectRead) && Connection.Available == 0)
                throw new Exception("Connection_ReadDescriptor: connection is closed unexpectedly");
        }
        return Connection_ReadDescriptor(Connection);
    }

    public static void Connection_WriteDescriptor(Socket Connection, int Descriptor)
    {
        byte[] bData = BitConverter.GetBytes(Descriptor);

        Connection_WriteData(Connection, bData);
    }

    // V1 authentication and encryption

    public static byte[] SecurityDescriptorV1(String pName, String pPassword)
    {
        byte[] Descriptor = null;

        // An empty name or an empty password yields null, which Connection_NegotiateV1 sends as a
        // zero-length descriptor.
        if (pPassword == "" || pName == "") return Descriptor;

        Encoding E = Encoding.GetEncoding(1251);

        Descriptor = E.GetBytes(pName);
        byte[] Psw = E.GetBytes(pPassword);
        int PswIdx = 0;

        // Adds password bytes onto name bytes position by position, cycling through the password,
        // and byte addition wraps modulo 256. Example: name bytes [10,20,30] with password bytes
        // [1,2] give [11,22,31].
        if (Descriptor.Length >= Psw.Length) {
                                for (int I=0; I < Descriptor.Length; I++)
                                   {
                                    Descriptor[I] += Psw[PswIdx];
                                    PswIdx++;
                                    if (PswIdx >= Psw.Length) PswIdx = 0;
                                   }
                                }
        else {
              // When the password is longer than the name, the name index wraps instead, so
              // several password bytes land on one name byte. Example: name [10,20] with password
              // [1,2,3] gives [14,22].
              for (int I = 0; I < Psw.Length; I++)
              {
                  Descriptor[PswIdx] += Psw[I];
                  PswIdx++;
                  if (PswIdx >= Descriptor.Length) PswIdx = 0;
              }
             }
        return Descriptor;
    }

    /// <summary>
    /// Changes Data in place and returns the same array, so the caller's buffer is altered. Empty
    /// data or an empty password returns Data unchanged.
    /// </summary>
    public static byte[] EncryptDataV1(byte[] Data, String Password)
    {
    	if (Data == null || Data.Length == 0) return Data;
        if (Password == "") return Data;

        Encoding E = Encoding.GetEncoding(1251);

        byte[] Psw = E.GetBytes(Password);
        int PswIdx = 0;

        // Uses the same cycling as SecurityDescriptorV1. Example: a data byte of 250 plus a
        // password byte of 10 wraps to 4.
        if (Data.Length >= Psw.Length) {
                                        for (int I=0; I < Data.Length; I++)
                                           {
                                            Data[I] += Psw[PswIdx];
                                            PswIdx++;
                                            if (PswIdx >= Psw.Length) PswIdx = 0;
                                           }
                                        }
        else {
              for (int I = 0; I < Psw.Length; I++)
              {
                  Data[PswIdx] += Psw[I];
                  PswIdx++;
                  if (PswIdx >= Data.Length) PswIdx = 0;
              }
              }

        return Data;
    }

    /// <summary>
    /// Reverses EncryptDataV1 in place by subtracting the same password bytes in the same order; 4
    /// minus 10 wraps back to 250.
    /// </summary>
    public static byte[] DecryptDataV1(byte[] Data, String Password)
    {
        if (Data == null || Data.Length == 0) return Data;
        if (Password == "") return Data;

        Encoding E = Encoding.GetEncoding(1251);

        byte[] Psw = E.GetBytes(Password);
        int PswIdx = 0;

        if (Data.Length >= Psw.Length)
        {
            for (int I = 0; I < Data.Length; I++)
            {
                Data[I] -= Psw[PswIdx];
                PswIdx++;
                if (PswIdx >= Psw.Length) PswIdx = 0;
            }
        }
        else
        {
            for (int I = 0; I < Psw.Length; I++)
            {
                Data[PswIdx] -= Psw[I];
                PswIdx++;
                if (PswIdx >= Data.Length) PswIdx = 0;
            }
        }
        return Data;
    }
        
    /// <summary>
    /// The handshake order is fixed: the ID length and bytes, then the descriptor length and bytes
    /// (or length 0 when there is no descriptor), then a 30-second wait for a reply descriptor. A
    /// negative reply throws through CheckMessage, and any non-negative reply is accepted.
    /// </summary>
    public static void Connection_NegotiateV1(Socket Connection, String ExpertID, String ExpertName, String ExpertPassword)
      {
      Encoding E = Encoding.GetEncoding(1251);
      byte[] Data;

      // send expert ID
      Data = E.GetBytes(ExpertID);
      Connection_WriteDescriptor(Connection, Data.Length);
      Connection_WriteData(Connection, Data);

      // send security descriptor to server
      Data = SecurityDescriptorV1(ExpertName, ExpertPassword);
      if (Data != null)
         {
          Connection_WriteDescriptor(Connection, Data.Length);
          Connection_WriteData(Connection, Data);
         }
       else Connection_WriteDescriptor(Connection, 0);

      // wait for acknowledge
      CheckMessage(Connection_ReadDescriptor(Connection, 30));
     }

}

}
