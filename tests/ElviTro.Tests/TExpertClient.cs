using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EvroVio;
using MeasurementExperts;
using SocketConnection;

namespace ElviTro.Tests {
    // an expert program on the experts server: log-in, then the server's commands and the expert's answers
    public class TExpertClient : TLoopbackClient {
        public int LoginCode, SessionCode, ItemsDataPort;
        public string DatabaseInfo;

        public TExpertClient(int Port, string ExpertID, string Name, string pPassword) : base(Port, false, pPassword) {
            // The greeting is read but not checked, unlike the device's.
            ReadInt();
            WriteInt(ExpertID.Length); Write(Encoding.ASCII.GetBytes(ExpertID));
            byte[] Descriptor = TConnection.EncryptDataV1(TDeviceClient.Win.GetBytes(Name), Password);
            WriteInt(Descriptor.Length); Write(Descriptor);
            LoginCode = ReadInt();
            // Only 1 accepts the log-in; otherwise SessionCode stays 0.
            if (LoginCode != 1) return;
            // 3 asks for the session. On 1 the server follows with the database info (length, then
            // encrypted UTF-8) and the items data port.
            WriteInt(3);
            SessionCode = ReadInt();
            if (SessionCode != 1) return;
            DatabaseInfo = Encoding.UTF8.GetString(TConnection.DecryptDataV1(Read(ReadInt()), Password));
            ItemsDataPort = ReadInt();
        }

        // an expert as a manager adds one: its folder under DATA/Experts, its site user in the database
        public static string Register(TElviTroHost Host, string Name, string Password, string Zone) {
            string ID = TMeasurementExpert.CreateInstance(TElviTro.ExpertsFolder);
            var Expert = new TMeasurementExpert(TElviTro.ExpertsFolder + "/" + ID);
            Expert.Name = Name; Expert.Password = Password; Expert.Zone = Zone;
            Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.RegisterExpert(ID, Name, Password, Zone, "", "");
            Host.Program.DevicesServer.ExpertsServer.ExpertsDispatcher.UpdateExperts();
            return ID;
        }

        public void Write(byte[] Data) { Stream.Write(Data, 0, Data.Length); }

        public string ReadText(Encoding E) {
            int Length = ReadInt();
            // A length of 0 gives "" with nothing read.
            return Length > 0 ? E.GetString(TConnection.DecryptDataV1(Read(Length), Password)) : "";
        }

        // the next command of the server, past its check points (0, 0)
        public int ReadCommand() {
            while (true) {
                int Code = ReadInt();
                if (Code != 0) return Code;
                // The second int of the check point is dropped.
                ReadInt();
            }
        }

        public override void Dispose() {
            // 4 takes leave of the server. It may fail when the server has already closed the
            // connection.
            try { WriteInt(4); } catch (Exception) { }
            Client.Close();
        }
    }
}
