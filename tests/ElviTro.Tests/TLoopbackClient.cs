using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace ElviTro.Tests {
    // a client program of one of the servers on loopback (TLS when asked): the connection and the exact reads
    public abstract class TLoopbackClient : IDisposable {
        protected readonly TcpClient Client;
        protected readonly Stream Stream;
        public readonly string Password;

        protected TLoopbackClient(int Port, bool flSecure, string pPassword) {
            Password = pPassword;
            Client = new TcpClient("127.0.0.1", Port);
            // A read that waits more than 60 s throws IOException instead of hanging the test.
            Client.ReceiveTimeout = 60000;
            Stream = Client.GetStream();
            if (flSecure) {
                var Ssl = new SslStream(Stream, false, (s, c, ch, e) => true);
                Ssl.AuthenticateAsClient("localhost");
                Stream = Ssl;
            }
        }

        /// <summary>
        /// Ints go as 4 bytes in the machine's byte order, the same order ReadInt expects.
        /// </summary>
        public void WriteInt(int Value) { Stream.Write(BitConverter.GetBytes(Value), 0, 4); }

        public byte[] Read(int Count) {
            byte[] B = new byte[Count];
            // Stream.Read may return fewer bytes than asked, so it loops until Count is reached; 0
            // means the peer closed.
            for (int Done = 0; Done < Count;) {
                int R = Stream.Read(B, Done, Count - Done);
                if (R <= 0) throw new IOException("connection is closed");
                Done += R;
            }
            return B;
        }

        public int ReadInt() { return BitConverter.ToInt32(Read(4), 0); }

        public virtual void Dispose() {
            Client.Close();
        }
    }
}
