/*
 * Sends SMS through one of two interchangeable senders behind an abstract SendMessage. TSMSSender
 * drives a GSM modem on a serial port with AT commands in text mode. It opens the port on first
 * use and keeps it open until Destroy. TSMSGateSender reads the gateway address and credentials
 * from an INI file once, then sends each message as one HTTP GET. Both report failure by throwing.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Threading;
using EvroVio;

namespace ExpertsServer
{
    public abstract class TAbstractSMSSender
    {
        public abstract void SendMessage(string PhoneNumber, string Message);

        public virtual void Destroy()
        {
        }
    }

    /// <summary>
    /// SMS через GSM-модем на последовательном порту (AT-команды, текстовый режим)
    /// </summary>
    public class TSMSSender : TAbstractSMSSender
    {
        private SerialPort Port;

        public TSMSSender(string PortName)
        {
            // The modem link runs at 9600 baud, 8 data bits, no parity and one stop bit; the
            // 10-second timeouts cover blocking writes, while Command polls with ReadExisting
            // under its own 30-second limit.
            Port = new SerialPort(PortName, 9600, Parity.None, 8, StopBits.One);
            Port.NewLine = "\r";
            Port.ReadTimeout = 10000;
            Port.WriteTimeout = 10000;
        }

        /// <summary>
        /// Sends the text, then accumulates whatever the modem returns every 50 ms until Expected
        /// appears in it. It throws on an "ERROR" reply or after 30 seconds, so a caller gets
        /// either the full reply or an exception.
        /// </summary>
        private string Command(string Text, string Expected)
        {
            Port.Write(Text);
            string Answer = "";
            DateTime Deadline = DateTime.Now.AddSeconds(30);
            while (!Answer.Contains(Expected))
            {
                if (Answer.Contains("ERROR")) throw new Exception("modem error: " + Answer.Trim());
                if (DateTime.Now > Deadline) throw new TimeoutException("modem does not answer: " + Answer.Trim());
                Answer += Port.ReadExisting();
                Thread.Sleep(50);
            }
            return Answer;
        }

        public override void SendMessage(string PhoneNumber, string Message)
        {
            // The lock keeps two senders on different threads from interleaving their command
            // sequences on the one port.
            lock (this)
            {
                if (!Port.IsOpen) Port.Open();
                Command("AT\r", "OK");
                // AT+CMGF=1 switches the modem to text mode, so the message can be sent as plain
                // characters.
                Command("AT+CMGF=1\r", "OK");
                // The modem answers the recipient command with a ">" prompt, and only then is the
                // message text accepted.
                Command("AT+CMGS=\"" + PhoneNumber + "\"\r", ">");
                // Ctrl-Z (0x1A) ends the message body, and the modem replies OK once it has sent
                // it.
                Command(Message + "\x1A", "OK");
            }
        }

        public override void Destroy()
        {
            lock (this)
            {
                if (Port.IsOpen) Port.Close();
            }
        }
    }

    /// <summary>
    /// SMS через шлюз по HTTP (CFG/SMSGate.ini: ServerAddress, UserName, UserPassword)
    /// </summary>
    public class TSMSGateSender : TAbstractSMSSender
    {
        private string ServerAddress, UserName, UserPassword;

        /// <summary>
        /// Settings are read once at construction from the Request section, so changes to the file
        /// need a new sender.
        /// </summary>
        public TSMSGateSender()
        {
            Utils.IniFile cfg = new Utils.IniFile(TElviTro.RootFolder + "/../CFG/SMSGate.ini");
            ServerAddress = cfg.IniReadValue("Request", "ServerAddress");
            UserName = cfg.IniReadValue("Request", "UserName");
            UserPassword = cfg.IniReadValue("Request", "UserPassword");
        }

        public override void SendMessage(string PhoneNumber, string Message)
        {
            using (var httpClient = new HttpClient())
            {
                // Every parameter is URL-escaped, so spaces or "&" in the message do not break the
                // query; .Result blocks until the gateway answers.
                string Answer = httpClient.GetStringAsync(ServerAddress + "/send?login=" + Uri.EscapeDataString(UserName) + "&psw=" + Uri.EscapeDataString(UserPassword) +
                    "&phones=" + Uri.EscapeDataString(PhoneNumber) + "&mes=" + Uri.EscapeDataString(Message)).Result;
                // The gateway signals failure in the response body, so an answer starting with
                // "ERROR" is turned into an exception.
                if (Answer.StartsWith("ERROR")) throw new Exception("SMS gate error: " + Answer);
            }
        }
    }
}
