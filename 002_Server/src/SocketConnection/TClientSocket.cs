/*
 * Implements the client socket over a Socket the caller hands in. Init makes the socket blocking
 * and turns Nagle off. Receive polls in 100 ms slices until data arrives, the deadline passes or
 * the cancel flag is set. Close shuts the socket down and drops the reference.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SocketConnection {
  public class TClientSocket : TAbstractClientSocket {
    private Socket _Socket;

    public TClientSocket(Socket pSocket) {
      _Socket = pSocket;
    }

    public override void Close() {
      if (_Socket != null) {
        try {
          // Shutdown can throw on a socket that is already disconnected; ignoring that lets Close
          // still release the socket.
          _Socket.Shutdown(SocketShutdown.Both);
        } catch (Exception) {
        }
        _Socket.Close();
        _Socket = null;
      }
    }

    public override void Init() {
      _Socket.Blocking = true;
      _Socket.NoDelay = true;
    }

    public override EndPoint RemoteEndPoint {
      get {
        return _Socket.RemoteEndPoint;
      }
    }

    public override int Available {
      get {
        return _Socket.Available;
      }
    }

    public override int Receive(byte[] buffer, int offset, int size, int Timeout) {
      bool flCancel = false;
      return Receive(buffer, offset, size, Timeout, ref flCancel);
    }

    public override int Receive(byte[] buffer, int offset, int size, int Timeout, ref bool flCancel) {
      // Example: with Timeout 5000 the deadline is 5 s ahead. It is checked only after each empty
      // 100 ms poll, so the timeout can fire up to about 100 ms late.
      DateTime BeforeTime = DateTime.UtcNow.AddMilliseconds(Timeout);
      while (!_Socket.Poll(100000, SelectMode.SelectRead)) {
        if (DateTime.UtcNow.Ticks > BeforeTime.Ticks) throw new TimeoutException();
        if (flCancel) throw new CancelException();
      }
      int Size = _Socket.Receive(buffer, offset, size, SocketFlags.None);
      if (Size == 0)
        throw new ConnectionIsClosedException("connection is closed unexpectedly");
      return Size;
    }

    public override int Send(byte[] buffer, int offset, int size) {
      return _Socket.Send(buffer, offset, size, SocketFlags.None);
    }

    public override int Send(byte[] buffer) {
      return _Socket.Send(buffer);
    }
  }
}
