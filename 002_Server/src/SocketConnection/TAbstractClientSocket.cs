/*
 * Declares the operations a client connection offers, with three exception types. TClientSocket's
 * Receive throws them for an expired timeout, a raised cancel flag and a peer that closed the
 * connection.
 */
using System;
using System.Net;

namespace SocketConnection {
  public abstract class TAbstractClientSocket {
    public class TimeoutException : Exception {
      public TimeoutException() : base("socket operation timeout is expired") {
      }
    }

    public class CancelException : Exception {
      public CancelException() : base("socket operation is cancelled") {
      }
    }

    public class ConnectionIsClosedException : Exception {
      public ConnectionIsClosedException(string Message) : base(Message) {
      }
    }

    public abstract void Close();
    public abstract void Init();
    public abstract EndPoint RemoteEndPoint { get; }
    public abstract int Available { get; }
    public abstract int Receive(byte[] buffer, int offset, int size, int Timeout);
    /// <summary>
    /// flCancel is passed by reference so the caller can set it while the call is still waiting. In
    /// TClientSocket, Timeout is in milliseconds.
    /// </summary>
    public abstract int Receive(byte[] buffer, int offset, int size, int Timeout, ref bool flCancel);
    public abstract int Send(byte[] buffer, int offset, int size);
    public abstract int Send(byte[] buffer);
  }
}
