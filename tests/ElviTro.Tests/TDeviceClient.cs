using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EvroVio;
using MeasurementDevices;
using SocketConnection;

namespace ElviTro.Tests {
    // a measurement device as it talks to the devices server: identification, security descriptor, one command
    public class TDeviceClient : TLoopbackClient {
        public static readonly Encoding Win = Encoding.GetEncoding(1251);
        public int IdentificationCode, AuthenticationCode;

        public TDeviceClient(int Port, bool flSecure, string DeviceID, string Name, string pPassword) : base(Port, flSecure, pPassword) {
            // The server opens with 1 as its confirmation; any other value fails the connection
            // before the ID is sent.
            if (ReadInt() != 1) throw new Exception("no confirmation");
            WriteInt(DeviceID.Length);
            Write(Encoding.ASCII.GetBytes(DeviceID));
            IdentificationCode = ReadInt();
            // A nonzero identification code ends the handshake here: no descriptor is sent and
            // AuthenticationCode stays 0.
            if (IdentificationCode != 0) return;
            byte[] Descriptor = TConnection.EncryptDataV1(Win.GetBytes(Name), Password);
            WriteInt(Descriptor.Length);
            Write(Descriptor);
            AuthenticationCode = ReadInt();
        }

        // a device as the managers server adds it: its folder under DATA/Devices, its site user in the database
        public static string Register(TElviTroHost Host, string Name, string Password, string Zone, TMeasurementDeviceRole Role) {
            string ID = TMeasurementDevice.CreateInstance(TElviTro.DevicesFolder);
            var Device = new TMeasurementDevice(TElviTro.DevicesFolder + "/" + ID);
            Device.Name = Name; Device.Password = Password; Device.Zone = Zone; Device.Role = Role;
            Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.RegisterDevice(ID, Name, Password, Zone, "", "");
            Host.Program.DevicesServer.Devices.UpdateDevices();
            return ID;
        }

        public void Write(byte[] Data) { Stream.Write(Data, 0, Data.Length); }
        /// <summary>
        /// The length sent is that of the plain data. The copy leaves the caller's array as it was,
        /// whatever EncryptDataV1 does with its argument.
        /// </summary>
        public void WriteBlock(byte[] Data) { WriteInt(Data.Length); Write(TConnection.EncryptDataV1((byte[])Data.Clone(), Password)); }
        public void WriteText(string Text) { WriteBlock(Win.GetBytes(Text)); }
        public void WritePlain(byte[] Data) { WriteInt(Data.Length); Write(Data); }

        public byte[] ReadBlock(int Length) { return TConnection.DecryptDataV1(Read(Length), Password); }
        public string ReadText(int Length) { return Win.GetString(ReadBlock(Length)); }

        // the processing stream of an upload: (code, text) pairs until the result file (1) or an error (3)
        public string ReadResult(out string Messages) {
            Messages = "";
            while (true) {
                int Code = ReadInt();
                // A negative code ends the stream with an exception and no text is read.
                if (Code < 0) throw new Exception("error " + Code);
                int Length = ReadInt();
                // Code 1 carries the result file in UTF-8; every other code carries code page 1251
                // text.
                string Text = Code == 1 ? Encoding.UTF8.GetString(ReadBlock(Length)) : ReadText(Length);
                if (Code == 1) return Text;
                Messages += Code + ":" + Text + "\n";
                if (Code == 3) return null;
            }
        }

        public bool IsClosed() {
            // A byte that arrives here is consumed. With the 60 s receive timeout, a connection
            // that stays open but silent also counts as closed.
            try { return Stream.Read(new byte[1], 0, 1) <= 0; } catch (IOException) { return true; }
        }
    }
}
