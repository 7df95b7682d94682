/*
 * Provides a server-side TLS client socket. Init wraps the TcpClient's stream in an SslStream and
 * authenticates with the given certificate; Receive and Send then work over that stream. Receive
 * fills an internal buffer by chaining asynchronous reads until the requested size is complete.
 * The callback then signals an AutoResetEvent, which the calling thread waits on with a timeout.
 * The pending size is kept between calls, so a Receive that timed out must be repeated with the
 * same size to collect the read still in flight.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SocketConnection {
  public class TClientSecureSocket : TAbstractClientSocket {
    private TcpClient                       _Socket;
    private X509Certificate                 _Certificate;
    private NetworkStream                   _Stream = null;
    private SslStream                       _SSLStream = null;
    private byte[]                          Reading_Buffer = new byte[256];
    /// <summary>
    /// Size of the read in progress; zero means no read is pending.
    /// </summary>
    private int                             Reading_Buffer_Size = 0;
    /// <summary>
    /// Bytes gathered so far, or -1 once the peer closed the stream or a read failed.
    /// </summary>
    private int                             Reading_Buffer_Read = 0;
    private AutoResetEvent                  Reading_evtCompleted = null;

    public TClientSecureSocket(TcpClient pSocket, X509Certificate pCertificate) {
      _Socket = pSocket;
      _Certificate = pCertificate;
    }

    public override void Close() {
		  if (Reading_evtCompleted != null) {
		    Reading_evtCompleted.Close();
		    Reading_evtCompleted = null;
		  }
      if (_SSLStream != null) {
        _SSLStream.Close();
        _SSLStream = null;
      }
      if (_Stream != null) {
        _Stream.Close();
        _Stream = null;
      }
      if (_Socket != null) {
        _Socket.Close();
        _Socket = null;
      }
    }

    public override void Init() {
      _Stream = _Socket.GetStream();
      _SSLStream = new SslStream(_Stream);
      try {
        _SSLStream.AuthenticateAsServer(_Certificate);
      } catch (Exception Exception) {
        // The TLS stream is closed on a failed handshake before the exception is rethrown, while
        // the TcpClient is left for Close.
        _SSLStream.Close();
        throw Exception;
      }

	    // The event exists only after a successful handshake, so Receive must not be called before
	    // Init.
	    Reading_evtCompleted = new AutoResetEvent(false);
    }

    public override EndPoint RemoteEndPoint {
      get {
        return _Socket.Client.RemoteEndPoint;
      }
    }

    public override int Available {
      get {
        // Because this is Int32.MaxValue, pollers such as Connection_WaitForData and
        // Connection_DataIsArrived always see data waiting and go straight on.
        return Int32.MaxValue;
      }
    }

    public void Reading_Begin() {
	    // Asks only for the gap after the bytes already gathered; for a 100-byte request that has
	    // 60 bytes so far, it reads 40 bytes at offset 60.
	    _SSLStream.BeginRead(Reading_Buffer, Reading_Buffer_Read, Reading_Buffer_Size - Reading_Buffer_Read, new AsyncCallback(Reading_End), _SSLStream);
    }

    public void Reading_End(IAsyncResult ar) {
      try {
        // Close clears _SSLStream, so a callback arriving after Close does nothing.
        if (_SSLStream == null) return;
			  int Size = _SSLStream.EndRead(ar); // завершает асинхронное чтение
			  // Zero bytes means the peer ended the stream, and the -1 marker makes the waiting
			  // Receive throw ConnectionIsClosedException.
			  if (Size == 0) {
				  Reading_Buffer_Read = -1;
				  Reading_evtCompleted.Set();

				  return;
			  }

			  Reading_Buffer_Read += Size;
			  // The event is set only when the whole size is gathered; otherwise the next chunk is
			  // requested from inside this callback.
			  if (Reading_Buffer_Read == Reading_Buffer_Size) {
				  Reading_evtCompleted.Set();
			  } else Reading_Begin();
      } catch (Exception) {
        Reading_Buffer_Read = -1;
        // A local copy is taken because Close can null the field while this runs.
        AutoResetEvent evtCompleted = Reading_evtCompleted;
        if (evtCompleted != null) {
          try {
            evtCompleted.Set();
          } catch (Exception) {
          }
        }
      }
    }

    public override int Receive(byte[] buffer, int offset, int size, int Timeout) {
      // A new read starts only when none is pending, and the buffer is enlarged to fit or else
      // reused.
      if (Reading_Buffer_Size == 0) {
		    Reading_Buffer_Size = size;
		    if (Reading_Buffer.Length < Reading_Buffer_Size)
          Reading_Buffer = new byte[Reading_Buffer_Size];
        Reading_Buffer_Read = 0;
        Reading_Begin();
      } else if (size != Reading_Buffer_Size)
	      throw new System.IO.IOException("wrong reading data packet requested");

		  if (Reading_evtCompleted.WaitOne(Timeout, false)) {
		    // Clearing the size before the closure check lets the next call start a fresh read.
		    Reading_Buffer_Size = 0;
		    if (Reading_Buffer_Read < 0)
			    throw new ConnectionIsClosedException("connection is closed unexpectedly");

		    Array.Copy(Reading_Buffer, 0, buffer, offset, size);
				
		    // Always returns the full requested size, so callers never see partial data.
		    return size;
		  } else throw new TimeoutException();
    }

    public override int Receive(byte[] buffer, int offset, int size, int Timeout, ref bool flCancel) {
      if (Reading_Buffer_Size == 0) {
		    Reading_Buffer_Size = size;
		    if (Reading_Buffer.Length < Reading_Buffer_Size)
          Reading_Buffer = new byte[Reading_Buffer_Size];
        Reading_Buffer_Read = 0;
        Reading_Begin();
      } else if (size != Reading_Buffer_Size)
	      throw new System.IO.IOException("wrong reading data packet requested");

      // Waits in 100 ms steps so the cancel flag is looked at between waits, with the deadline
      // kept in UTC so daylight-saving shifts do not move it. Timeout and cancel both leave the
      // read pending.
      DateTime BeforeTime, CurTime;
      CurTime = DateTime.Now;
      CurTime = CurTime.ToUniversalTime();
      BeforeTime = CurTime.AddMilliseconds(Timeout);
      while (!Reading_evtCompleted.WaitOne(100, false)) {
        CurTime = DateTime.Now;
        CurTime = CurTime.ToUniversalTime();
        if (CurTime.Ticks > BeforeTime.Ticks) throw new TimeoutException();
        if (flCancel) throw new CancelException();
      }

	    Reading_Buffer_Size = 0;
	    if (Reading_Buffer_Read < 0)
		    throw new ConnectionIsClosedException("connection is closed unexpectedly");

	    Array.Copy(Reading_Buffer, 0, buffer, offset, size);
				
	    return size;
    }

    public override int Send(byte[] buffer, int offset, int size) {
      // Write returns after the TLS stream has taken every byte, so the full size is reported.
      _SSLStream.Write(buffer, offset, size);
      return size;
    }

    public override int Send(byte[] buffer) {
      _SSLStream.Write(buffer);
      return buffer.Length;
    }
  }
}
