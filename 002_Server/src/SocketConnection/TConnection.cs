/*
 * Offers static helpers that move data over a TSocketConnection, which pairs an abstract client
 * socket with a cancel flag. Reads and writes go in blocks of up to 102400 bytes. Reads pass a
 * millisecond timeout and the cancel flag by reference down to the socket's Receive, so a cancel
 * is seen while a read waits. Descriptors are 4-byte integers in BitConverter byte order. The V1
 * routines add or subtract password bytes cyclically, either over data or over a security
 * descriptor that is then compared with a name.
 */
using System;
using System.Threading;
using System.Text;

namespace SocketConnection {
  public class TSocketConnection {
    public TAbstractClientSocket socket = null;
    /// <summary>
    /// Passed by reference into Receive and checked before writes, so setting it from another
    /// thread stops a waiting operation.
    /// </summary>
    public bool flCancel = false;

    public TSocketConnection(TAbstractClientSocket psocket) {
      socket = psocket;
      flCancel = false;
    }
  }

  public class TConnection {
    /// <summary>
    /// A descriptor that decodes to this text is accepted whatever name is expected.
    /// </summary>
    private const string TestSecurityDescriptor_AnyName = "ANYNAME";

    /// <summary>
    /// Polls Available 40 times per second with 25 ms sleeps, so 3 seconds means up to 120 polls.
    /// It returns the byte count it saw, and throws on a socket error, a cancel or a timeout.
    /// </summary>
    private static int Connection_WaitForData(TSocketConnection Connection, int Seconds) {
      for (int I=0; I<Seconds; I++) {
        for (int C=0; C<40; C++) {
          try {
            int Data = Connection.socket.Available;
            if (Data > 0) return Data;
          } catch (System.Net.Sockets.SocketException exSocket) {
            throw new System.Exception("Connection_WaitForData: connection is failed, SocketException: (" + exSocket.ErrorCode.ToString() + ") " + exSocket.Message);
          }

          Thread.Sleep(25);
          if (Connection.flCancel)
            throw new System.IO.IOException("Connection_WaitForData: process is cancelled");
        }
      }

      throw new System.Exception("Connection_WaitForData: timeout is expired in " + Seconds.ToString() + " seconds");
    }

    public static bool Connection_DataIsArrived(TSocketConnection Connection) {
      bool Res;
      try {
        // Only the count of buffered bytes is checked, and nothing is consumed.
        Res = Connection.socket.Available > 0;
      } catch (System.Net.Sockets.SocketException exSocket) {
        throw new System.IO.IOException("Connection_DataIsArrived: connection is failed, SocketException: (" + exSocket.ErrorCode.ToString() + ") " + exSocket.Message);
      }

      return Res;
    }


    public static void Connection_ReadData(TSocketConnection Connection, byte[] Data, int DataSize,
      int WaitingInterval) {
      // A zero-length read returns at once, without looking at the cancel flag.
      if (DataSize == 0) return;

      int RC;
      try {
        int BlockSize = 102400;
        int SummarySize = 0;

        while (SummarySize < DataSize) {
          int ReadSize = DataSize - SummarySize;
          // Splits the read into blocks; for example, 250000 bytes are read as 102400, 102400 and
          // 45200, each landing at the running offset in Data.
          if (ReadSize > BlockSize)
            ReadSize = BlockSize;

          // WaitingInterval is in seconds and is converted to milliseconds here, and it applies to
          // each block rather than to the whole read.
          RC = Connection.socket.Receive(Data, SummarySize, ReadSize, WaitingInterval * 1000, ref Connection.flCancel);
          if (RC <= 0)
            throw new System.IO.IOException("Connection_ReadData: connection is closed unexpectedly, ReadSize = " + ReadSize.ToString() +
            ", Size = " + RC.ToString() + ", SummarySize = " + SummarySize.ToString());
          SummarySize += RC;
        }
      } catch (System.Net.Sockets.SocketException exSocket) {
        throw new System.IO.IOException("Connection_ReadData: connection is failed, SocketException: (" + exSocket.ErrorCode.ToString() + ") " + exSocket.Message);
      }

      // Checked again after all data arrived, so a cancel set during the last block still fails
      // the call even though Data is filled.
      if (Connection.flCancel)
        throw new System.Exception("Connection_ReadData: process is cancelled");
    }

    public static void Connection_ReadData(TSocketConnection Connection, byte[] Data, int DataSize) {
      // The default wait is 3*60*60 = 10800 seconds, three hours for each block.
      Connection_ReadData(Connection, Data, DataSize, 3*60*60);
    }

    public static void Connection_ReadData(TSocketConnection Connection, byte[] Data) {
      Connection_ReadData(Connection, Data, Data.Length);
    }

    public static void Connection_WriteData(TSocketConnection Connection, byte[] Data, int DataLength) {
      if (DataLength == 0) return;

      if (Connection.flCancel)
        throw new System.IO.IOException("Connection_WriteData: process is cancelled");

      try {
        int BlockSize = 102400;
        
        // A payload of up to one block goes in a single Send, whose returned count must match
        // exactly.
        if (DataLength <= BlockSize) {
          int RetSize = Connection.socket.Send(Data, 0, DataLength);
          if (RetSize != DataLength)
            throw new System.IO.IOException("Connection_WriteData: connection was closed during write operation, RetSize = " + RetSize.ToString());
        } else {
          int RC;
          int SummarySize = 0;

          // Larger payloads go as whole blocks while at least one block remains, then the rest;
          // 250000 bytes go as 102400, 102400 and 45200.
          while (DataLength >= BlockSize) {
            RC = Connection.socket.Send(Data, SummarySize, BlockSize);
            if (RC <= 0)
              throw new System.IO.IOException("Connection_WriteData: connection was closed during write operation, RC = " + RC.ToString());
            SummarySize += RC;
            DataLength -= RC;
          }

          if (DataLength > 0) {
            RC = Connection.socket.Send(Data, SummarySize, DataLength);
            if (RC <= 0)
              throw new System.IO.IOException("Connection_WriteData: connection was closed during write operation, RC = " + RC.ToString());
          }
        }
      } catch (System.Net.Sockets.SocketException exSocket) {
        throw new System.IO.IOException("Connection_WriteData: connection is failed, SocketException: (" + exSocket.ErrorCode.ToString() + ") " + exSocket.Message);
      }
    }

    public static void Connection_WriteData(TSocketConnection Connection, byte[] Data) {
      Connection_WriteData(Connection, Data, Data.Length);
    }

    public static int Connection_ReadDescriptor(TSocketConnection Connection) {
      byte[] Data = new byte[4];
      Connection_ReadData(Connection, Data);

      // BitConverter uses the machine's byte order, matching Connection_WriteDescriptor on the
      // same platform.
      return BitConverter.ToInt32(Data, 0);
    }
    
    public static int Connection_ReadDescriptor(TSocketConnection Connection, int WaitingInterval) {
      byte[] Data = new byte[4];
      Connection_ReadData(Connection, Data, Data.Length, WaitingInterval);

      return BitConverter.ToInt32(Data, 0);
    }

    public static void Connection_WriteDescriptor(TSocketConnection Connection, int Descriptor) {
      byte[] Data = BitConverter.GetBytes(Descriptor);
      Connection_WriteData(Connection, Data);
    }

    /// <summary>
    /// Decodes the descriptor by subtracting Windows-1251 password bytes, then accepts it if the
    /// text equals ANYNAME or Name exactly, case included. A null or empty descriptor fails.
    /// </summary>
    public static bool TestSecurityDescriptorV1(byte[] SecurityDescriptor, string Name, string Password) {
      if (SecurityDescriptor == null || SecurityDescriptor.Length == 0) return false;
      else {
        Encoding WinEncoding = Encoding.GetEncoding(1251);
        byte[] pas = WinEncoding.GetBytes(Password);
        int pas_index = 0;
        string str;
        // Works on a copy, so the caller's array keeps its encoded bytes.
        SecurityDescriptor = (byte[])SecurityDescriptor.Clone();
        // Each descriptor byte loses the next password byte, wrapping through the password;
        // descriptor bytes 10, 20, 30 with password bytes 1, 2 give 9, 18, 29.
        if (pas.Length > 0 && SecurityDescriptor.Length >= pas.Length) {
          for (int i = 0; i < SecurityDescriptor.Length; i++) {
            SecurityDescriptor[i] = (byte)(SecurityDescriptor[i]-pas[pas_index]);
            pas_index++; if (pas_index >= pas.Length) pas_index = 0;
          }
        } else {
          // Here the descriptor is shorter, so the password is walked once with the position
          // wrapping through the descriptor. With 2 descriptor bytes and 3 password bytes, the
          // first descriptor byte loses the first and third password bytes.
          for (int i = 0; i < pas.Length; i++) {
            SecurityDescriptor[pas_index] = (byte)(SecurityDescriptor[pas_index]-pas[i]);
            pas_index++; if (pas_index >= SecurityDescriptor.Length) pas_index = 0;
          }
        }

        str = WinEncoding.GetString(SecurityDescriptor, 0, SecurityDescriptor.Length);
        if (str == TestSecurityDescriptor_AnyName) return true;
        else return str == Name;
      }
    }

    /// <summary>
    /// Adds password bytes to Data in place and returns the same array, using the same two walking
    /// patterns as above with DataLength as the wrap point. Bytes past DataLength are untouched,
    /// and byte sums wrap modulo 256, so 250 plus 10 gives 4.
    /// </summary>
    public static byte[] EncryptDataV1(byte[] Data, int DataLength, string Password) {
      // With no password or a zero length, the array is returned as it came.
      if (Password == "" || DataLength == 0) return Data;
      else {
        Encoding WinEncoding = Encoding.GetEncoding(1251);
        byte[] pas = WinEncoding.GetBytes(Password);
        int pas_index = 0;
        if (DataLength >= pas.Length) {
          for (int i = 0; i < DataLength; i++) {
            Data[i] = (byte)(Data[i]+pas[pas_index]);
            pas_index++; if (pas_index >= pas.Length) pas_index = 0;
          }
        } else {
          for (int i = 0; i < pas.Length; i++) {
            Data[pas_index] = (byte)(Data[pas_index]+pas[i]);
            pas_index++; if (pas_index >= DataLength) pas_index = 0;
          }
        }

        return Data;
      }
    }

    public static byte[] EncryptDataV1(byte[] Data, string Password) {
      return EncryptDataV1(Data, Data.Length, Password);
    }

    /// <summary>
    /// Subtracts the same pattern that EncryptDataV1 adds, in place, so the same password and
    /// length restore the original bytes.
    /// </summary>
    public static byte[] DecryptDataV1(byte[] Data, int DataLength, string Password) {
      if (Password == "" || DataLength == 0) return Data;
      {
        Encoding WinEncoding = Encoding.GetEncoding(1251);
        byte[] pas = WinEncoding.GetBytes(Password);
        int pas_index = 0;

        if (DataLength >= pas.Length) {
          for (int i=0; i<DataLength; i++) {
            Data[i] = (byte)(Data[i]-pas[pas_index]);
            pas_index++; if (pas_index >= pas.Length) pas_index = 0;
          }
        } else {
          for (int i = 0; i < pas.Length; i++) {
            Data[pas_index] = (byte)(Data[pas_index]-pas[i]);
            pas_index++; if (pas_index >= DataLength) pas_index = 0;
          }
        }

        return Data;
      }
    }

    public static byte[] DecryptDataV1(byte[] Data, string Password) {
      return DecryptDataV1(Data, Data.Length, Password);
    }
  }
}
