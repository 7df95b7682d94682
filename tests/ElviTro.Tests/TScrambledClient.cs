using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SocketConnection;

namespace ElviTro.Tests {
    // a manager or site-admin program: the protocol version and 1, then commands with blocks scrambled by the password
    public class TScrambledClient : TLoopbackClient {
        public int ProtocolVersion;

        public TScrambledClient(int Port, string pPassword) : base(Port, false, pPassword) {
            ProtocolVersion = ReadInt();
            // the version comes first, then a 1; any other value aborts the connection
            if (ReadInt() != 1) throw new Exception("no confirmation");
        }

        public void Write(byte[] Data) { Stream.Write(Data, 0, Data.Length); }
        /// <summary>
        /// length prefix, then the bytes unscrambled
        /// </summary>
        public void WritePlain(byte[] Data) { WriteInt(Data.Length); Write(Data); }
        /// <summary>
        /// the caller's array is cloned, so only the copy is handed to EncryptDataV1
        /// </summary>
        public void WriteBlock(byte[] Data) { WritePlain(TConnection.EncryptDataV1((byte[])Data.Clone(), Password)); }
        public void WriteText(string Text, Encoding E) { WriteBlock(E.GetBytes(Text)); }

        public byte[] ReadBlock(int Length) { return TConnection.DecryptDataV1(Read(Length), Password); }

        // a scrambled answer: its length (or an error code) first
        public string ReadText(Encoding E) {
            int Length = ReadInt();
            // a negative length is an error code, so nothing follows it to read
            if (Length < 0) throw new Exception("error " + Length);
            return E.GetString(ReadBlock(Length));
        }
    }
}
