/*
 * Tests the low-level pieces the servers are built on, each one alone and without a running host:
 * TConnection's V1 password scrambling and its descriptor check, the INI reader and writer on a
 * real temporary file, the reentrant named lock across threads, the client socket wrapper on a
 * loopback TCP pair, the selections saver and file round trip, and the baseline-removing averager.
 * No test depends on another's state. Temporary files are deleted in finally blocks, so a failing
 * assertion leaves none behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvroVio;
using SocketConnection;
using unitChanels;
using Xunit;

namespace ElviTro.Tests {
    /// <summary>
    /// Takes no fixture and joins no collection, so none of these tests needs the ElviTro host.
    /// </summary>
    public class FoundationTests {
        [Fact]
        public void Connection_EncryptsDecryptsAndChecksSecurityDescriptor() {
            // A clone is kept because EncryptDataV1 works in place: the assertion below sees Data
            // itself changed, and DecryptDataV1 with the same password restores the clone's bytes.
            byte[] Data = Encoding.ASCII.GetBytes("measurement data block");
            byte[] Copy = (byte[])Data.Clone();
            TConnection.EncryptDataV1(Data, "secret");
            Assert.NotEqual(Copy, Data);
            TConnection.DecryptDataV1(Data, "secret");
            Assert.Equal(Copy, Data);
            // a block shorter than the password
            byte[] Short = Encoding.ASCII.GetBytes("ab");
            // EncryptDataV1 hands back the array it was given. Decrypting its return value
            // restores Short, which could not happen if the return were a separate copy, because
            // Short itself was scrambled in place.
            TConnection.DecryptDataV1(TConnection.EncryptDataV1(Short, "longpassword"), "longpassword");
            Assert.Equal("ab", Encoding.ASCII.GetString(Short));

            Encoding Win = Encoding.GetEncoding(1251);
            // A descriptor is the name scrambled with the password. The check passes with the
            // right password and fails with another one.
            Assert.True(TConnection.TestSecurityDescriptorV1(TConnection.EncryptDataV1(Win.GetBytes("Device1"), "pass"), "Device1", "pass"));
            Assert.False(TConnection.TestSecurityDescriptorV1(TConnection.EncryptDataV1(Win.GetBytes("Device1"), "pass"), "Device1", "other"));
            // A descriptor built from a different name still passes for "Device1", so the outcome
            // here rests on the password only.
            Assert.True(TConnection.TestSecurityDescriptorV1(TConnection.EncryptDataV1(Win.GetBytes("ANYNAME"), "pass"), "Device1", "pass"));
            // An empty descriptor is refused rather than thrown on.
            Assert.False(TConnection.TestSecurityDescriptorV1(new byte[0], "Device1", "pass"));
        }

        [Fact]
        public void IniFile_ReadsAndWritesARealFile() {
            string FileName = Path.GetTempFileName();
            try {
                // The sample covers a comment line, spaces around '=', a quoted value, and the
                // same key in two sections.
                System.IO.File.WriteAllText(FileName, "; settings\r\n[START]\r\nListeningPort = 5001\r\nName=\"Main server\"\r\n[OTHER]\r\nListeningPort=7\r\n");
                var Ini = new Utils.IniFile(FileName);
                Assert.Equal("5001", Ini.IniReadValue("START", "ListeningPort"));
                // The lowercase iniGet alias finds "START"/"ListeningPort", so section and key
                // lookups ignore case.
                Assert.Equal("5001", Ini.iniGet("start", "listeningport"));
                // The surrounding quotes are stripped from the value.
                Assert.Equal("Main server", Ini.IniReadValue("START", "Name"));
                Assert.Equal("7", Ini.IniReadValue("OTHER", "ListeningPort"));
                // A missing key reads as an empty string, not null.
                Assert.Equal("", Ini.IniReadValue("START", "Missing"));

                // The three writes replace an existing key, add a key to an existing section and
                // create a new section. The asserts then check that the same-named key in OTHER is
                // untouched.
                Ini.IniWriteValue("START", "ListeningPort", "6001");
                Ini.iniWrite("START", "ServerIsActive", "1");
                Ini.IniWriteValue("NEW", "Key", "Value");
                Assert.Equal("6001", Ini.IniReadValue("START", "ListeningPort"));
                Assert.Equal("1", Ini.IniReadValue("START", "ServerIsActive"));
                Assert.Equal("7", Ini.IniReadValue("OTHER", "ListeningPort"));
                // A fresh IniFile on the same path sees the new section, so the writes reach the
                // disk and are not held only in memory.
                Assert.Equal("Value", new Utils.IniFile(FileName).IniReadValue("NEW", "Key"));
                // Rewriting keeps the leading comment line.
                Assert.StartsWith("; settings", System.IO.File.ReadAllText(FileName));
            } finally {
                System.IO.File.Delete(FileName);
            }
        }

        [Fact]
        public void NamedLock_IsReentrantAndTimesOutForOtherThreads() {
            // A GUID suffix keeps this name apart from every other lock taken by the tests sharing
            // the process.
            string Name = "/DATA/Devices/" + Guid.NewGuid();
            TNamedLock First = TNamedLock.Lock(Name);
            // The thread that holds the lock takes it again within 10 ms, so the lock is reentrant
            // for its owner.
            TNamedLock Again = TNamedLock.TryLock(Name, 10);
            Assert.NotNull(Again);
            TNamedLock FromOther = null;
            // Another thread waits 200 ms and gets null instead of blocking forever.
            var T = new Thread(() => FromOther = TNamedLock.TryLock(Name, 200));
            T.Start(); T.Join();
            Assert.Null(FromOther);
            // Each acquisition is released before the other thread tries again.
            Again.Unlock();
            First.Unlock();
            // The thread releases the lock straight after taking it, so the name is left free.
            T = new Thread(() => { FromOther = TNamedLock.TryLock(Name, 200); FromOther.Unlock(); });
            T.Start(); T.Join();
            Assert.NotNull(FromOther);
        }

        [Fact]
        public void ClientSocket_ReadsDescriptorsAndTimesOut() {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            try {
                var Client = new TcpClient();
                Client.Connect(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndpoint).Port);
                // The server side of the pair is wrapped, and Init is called before any read on
                // it.
                var Connection = new TSocketConnection(new TClientSocket(Listener.AcceptSocket()));
                Connection.socket.Init();
                // A descriptor is 4 bytes in BitConverter's byte order, so 42 written by the plain
                // client reads back as 42.
                Client.GetStream().Write(BitConverter.GetBytes(42), 0, 4);
                Assert.Equal(42, TConnection.Connection_ReadDescriptor(Connection, 5));
                // Writing -3 puts exactly 4 bytes on the wire, and they decode to -3 on the client
                // side.
                TConnection.Connection_WriteDescriptor(Connection, -3);
                byte[] Answer = new byte[4];
                Assert.Equal(4, Client.GetStream().Read(Answer, 0, 4));
                Assert.Equal(-3, BitConverter.ToInt32(Answer, 0));

                byte[] Buffer = new byte[4];
                // Nothing has been sent, so the 300 timeout ends in TimeoutException. flCancel
                // goes by ref so the connection's cancel flag can interrupt the wait.
                Assert.Throws<TAbstractClientSocket.TimeoutException>(() => Connection.socket.Receive(Buffer, 0, 4, 300, ref Connection.flCancel));
                Client.Close();
                // After the peer closes, the same call throws ConnectionIsClosedException, a case
                // kept apart from the timeout.
                Assert.Throws<TAbstractClientSocket.ConnectionIsClosedException>(() => Connection.socket.Receive(Buffer, 0, 4, 3000, ref Connection.flCancel));
                Connection.socket.Close();
            } finally {
                Listener.Stop();
            }
        }

        [Fact]
        public void SelectionsSaver_WritesAFileThatSelectionsFileReadsBack() {
            string[] FileNames = { Path.GetTempFileName(), Path.GetTempFileName() };
            try {
                // Two channels; index 1 is named so the name can be checked in the saved file's
                // header.
                var Root = new TChanels(null);
                Root.SetChanels(2);
                ((TChanel)Root[1]).Name = "V1";
                var Saver = new TSelectionsSaver(Root);
                // frames handed in at once, before the writer has opened the file; then started again on a second file
                int[] Frames = { 250, 10 };
                for (int n = 0; n < 2; n++) {
                    // One saver serves both files, so StartSaving after StopSaving must begin a
                    // new file with its own frame count.
                    Saver.StartSaving(FileNames[n]);
                    // Each frame is {i, -i}, so the read-back can check values as well as order.
                    for (int i = 0; i < Frames[n]; i++) Root.DoOnAddSelections(new int[] { i, -i });
                    Saver.StopSaving();
                }
                // a file that cannot be created: the saver stops and its log says so
                var Log = new StringWriter(); var Out = Console.Out;
                // Console output is captured to see the saver's log and is restored in finally, so
                // a failure here cannot silence later tests.
                Console.SetOut(Log);
                try {
                    Saver.StartSaving(FileNames[0] + ".missing/selections.bin");
                    // Polls at most 100 × 50 ms = 5 s for the saver to clear flWorking after it
                    // fails to create the file.
                    for (int i = 0; i < 100 && Saver.flWorking; i++) Thread.Sleep(50);
                } finally {
                    Console.SetOut(Out);
                }
                Assert.Contains("saving to " + FileNames[0] + ".missing/selections.bin is stopped", Log.ToString());

                for (int n = 0; n < 2; n++) {
                    // Reads each saved file back through TSelectionsFile and compares its channel
                    // count, channel name and frame count with what was written.
                    var File = new TSelectionsFile(FileNames[n], 1000);
                    try {
                        Assert.Equal(2, File.Count);
                        Assert.Equal("V1", ((TChanel)File[1]).Name);
                        Assert.Equal(Frames[n], File.RecordCount);
                        var Read = new List<int[]>();
                        // Each frame is cloned because the test keeps the arrays after the
                        // callback returns.
                        File.OnAddSelections = S => Read.Add((int[])S.Clone());
                        // One call from position 0 replays every stored frame through
                        // OnAddSelections; all 250 arrive before it returns.
                        File.GetBufferFromPosition(0);
                        Assert.Equal(Frames[n], Read.Count);
                        for (int i = 0; i < Frames[n]; i++) Assert.Equal(new int[] { i, -i }, Read[i]);
                    } finally {
                        File.Close();
                    }
                }
            } finally {
                foreach (string FileName in FileNames) System.IO.File.Delete(FileName);
            }
        }

        [Fact]
        public void Averager_RemovesTheBaselineOfEachChannel() {
            const int Channels = 2, Frames = 64;
            // Frames interleave the channels as 16-bit samples, channel by channel within a frame.
            var Averager = new TAverager(Channels, 8);
            byte[] Block = new byte[Frames * Channels * 2];
            for (int f = 0; f < Frames; f++) {
                // Channel 0 alternates 1000 and 1001, and channel 1 holds -500.
                BitConverter.GetBytes((short)(1000 + (f % 2))).CopyTo(Block, (f * Channels) * 2);
                BitConverter.GetBytes((short)-500).CopyTo(Block, (f * Channels + 1) * 2);
            }
            Averager.ProcessSamplesBuffer(Block);
            // after the window has filled, only the deviation from the running mean is left
            for (int f = 16; f < Frames; f++) {
                Assert.InRange(BitConverter.ToInt16(Block, (f * Channels) * 2), -1, 1);
                Assert.Equal(0, BitConverter.ToInt16(Block, (f * Channels + 1) * 2));
            }
            // two channels in two calls of 5 and 7 frames: each channel keeps its own window, as it would alone
            var Both = new TAverager(2, 8);
            // Single channel averagers fed the same values give the reference result for each
            // channel.
            var Single = new[] { new TAverager(1, 8), new TAverager(1, 8) };
            // Sample keeps counting across the two calls, 0 to 4 and then 5 to 11, so the second
            // buffer continues the first signal.
            int Sample = 0;
            foreach (int Count in new[] { 5, 7 }) {
                byte[] Mixed = new byte[Count * 4];
                var Alone = new[] { new byte[Count * 2], new byte[Count * 2] };
                for (int f = 0; f < Count; f++, Sample++)
                    for (int c = 0; c < 2; c++) {
                        // Channel 0 rises in a line and channel 1 falls along a parabola; at
                        // Sample 11 that is 1100 and 3000 − 847 = 2153.
                        byte[] Value = BitConverter.GetBytes((short)(c == 0 ? 100 * Sample : 3000 - 7 * Sample * Sample));
                        Value.CopyTo(Mixed, (f * 2 + c) * 2);
                        Value.CopyTo(Alone[c], f * 2);
                    }
                Both.ProcessSamplesBuffer(Mixed);
                for (int c = 0; c < 2; c++) {
                    Single[c].ProcessSamplesBuffer(Alone[c]);
                    // Each interleaved output must equal the single-channel result, so state
                    // carried over between calls stays with its own channel.
                    for (int f = 0; f < Count; f++) Assert.Equal(BitConverter.ToInt16(Alone[c], f * 2), BitConverter.ToInt16(Mixed, (f * 2 + c) * 2));
                }
            }
        }
    }
}
