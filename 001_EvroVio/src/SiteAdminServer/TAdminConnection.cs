/*
 * Serves one administrative client over a socket on its own background thread, answering numbered
 * commands with data from the experts database. After a two-value greeting, DoProcess loops
 * reading a command number. For each known command it reads a length-prefixed encrypted payload
 * through ReadBuffer, decrypts it with the configured site admin password, decodes it as
 * Windows-1251 text and passes it to the matching handler. The handlers parse an XML request, call
 * Server.ExpertsServer.DatabaseAdapter and produce reply bytes, which go back as a length followed
 * by the encrypted bytes. A failure inside a command's inner try gets a -1 reply and a log entry;
 * other errors end the session and close the socket.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Threading;
using System.Data;
using System.Globalization;

using SocketConnection;
using EvroVio;

namespace SiteAdminServer
{
    /// <summary>
    /// One instance per accepted connection; the socket handed to the constructor is closed by this
    /// class when its thread finishes.
    /// </summary>
    public class TAdminConnection
	{
		/// <summary>
		/// Source of the protocol version, the site admin password, the database adapter and the
		/// optional form used to show events.
		/// </summary>
		private TSiteAdminServer Server;
		/// <summary>
		/// Socket wrapper read and written by every command in DoProcess and by ReadBuffer.
		/// </summary>
		private TSocketConnection Connection;
		private Thread           Processing;
		public bool flTerminated = false;

		/// <summary>
		/// Both fields are assigned before Start because DoProcess reads them at once. As a
		/// background thread, an open session does not keep the process alive at exit.
		/// </summary>
		public TAdminConnection(TSiteAdminServer pServer, TSocketConnection pConnection)
		{
            Server = pServer;
			Connection = pConnection;
			Processing = new Thread(new ThreadStart(DoProcess));
			Processing.IsBackground = true;
			Processing.Start();
		}
		
		/// <summary>
		/// Runs the whole session: greeting, command loop and cleanup. The inner finally closes the
		/// socket on every way out. The outer catch logs anything that escaped, such as a dropped
		/// connection while a command number is read, or a failed read inside ReadBuffer.
		/// </summary>
		private void DoProcess()
		{
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
            try
            {
                try
                {
                    Connection.socket.Init();

                    Encoding encoding = Encoding.ASCII;
                    // Kept for log lines and form events, so each message names the admin's
                    // address and port.
                    IPEndPoint RemoteEndPointIP = (IPEndPoint)Connection.socket.RemoteEndPoint;

                    // Greeting: the configured protocol version goes first, then the value 1, both
                    // before any command is read. A client must consume both descriptors before
                    // sending its first command.
                    TConnection.Connection_WriteDescriptor(Connection, Server.Configuration.ProtocolVersion);
                    TConnection.Connection_WriteDescriptor(Connection, 1);

                    // There is no exit condition here: the session leaves only through the return
                    // of command 4 or through an exception.
                    while (true)
                    {
                        // Every request starts with this descriptor. Commands 5 to 14 are each
                        // followed by a length descriptor and that many encrypted payload bytes;
                        // command 4 carries nothing.
                        int cmd = TConnection.Connection_ReadDescriptor(Connection);
                        switch (cmd)
                        {
                            // Команда [EXIT] - выход 
                            case 4: { TLog.Instance.WriteInfo("SiteAdminServer", "[" + RemoteEndPointIP + "] is logged out"); WriteLogEvent(RemoteEndPointIP, "is logged out"); return; }

                            // Команда [GetExpertsList] - получить список документов экспертов (сеанс)
                            case 5:
                                {
                                    // Length in bytes of the encrypted payload, read before the
                                    // payload itself.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    // Reading and decrypting sit outside the inner try. A failure
                                    // here gets no -1 reply; it ends the session through the outer
                                    // handlers.
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        // Code page 1251 (Windows Cyrillic) is used both to decode
                                        // requests and to encode the XML replies built in this
                                        // class.
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string NameContext = enc.GetString(Buffer, 0, Buffer.Length);

                                        // The length sent is Result.Length, the size of the plain
                                        // answer, written before the encrypted bytes. When the
                                        // database is not connected, the reply is a bare -1 and
                                        // nothing is logged.
                                        if (GetExpertsList(NameContext, out byte[] Result)) { TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword)); }
                                        else TConnection.Connection_WriteDescriptor(Connection, -1);
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    // Control returns to the loop for the next command; the
                                    // connection stays open after both a normal reply and a -1.
                                    break;
                                }
                            // Команда [Expert_ChangeService] - изменить характеристики услуги
                            case 6:
                                {
                                    // Same framing as command 5: a length, then an encrypted
                                    // payload that holds an XML request.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // Unlike commands 5 and 13, this handler signals a
                                        // disconnected database by throwing. That case therefore
                                        // reaches the catch below, is logged and is answered with
                                        // -1.
                                        Expert_ChangeService(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }
                            // Команда [Expert_RemoveService] - удалить услугу
                            case 7:
                                {
                                    // The request XML needs only an ID element naming the service
                                    // to delete.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // No data beyond Result/Code 0 comes back on success.
                                        Expert_RemoveService(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }
                            // Команда [GetSiteUserInfo] - получить информацию о пользователе (SiteUser)
                            case 8:
                                {
                                    // The request XML carries the site user's ID as its ID
                                    // element.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // The answer lists the user's login, surname, name and
                                        // patronymic.
                                        GetSiteUserInfo(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }
                            // Команда [GetSiteUserTransactionInfos] - получить информацию о списании средств
                            case 9:
                                {
                                    // The request may carry BeginTime and EndTime as OLE
                                    // Automation date numbers next to the user's ID.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // The answer bytes come straight from the database adapter
                                        // rather than from XML built here.
                                        GetSiteUserTransactionInfos(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }
                            // Команда [AddSiteUserTransaction] - добавить транзакцию
                            case 10:
                                {
                                    // The request carries ID, Summa and Payer_FIO, all three
                                    // required.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // Summa is parsed as a decimal under the en-US culture set
                                        // at the top of DoProcess.
                                        AddSiteUserTransaction(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }

                            // Команда [ChangeTariff] - добавить/изменить тариф
                            case 11:
                                {
                                    // The request carries Tariff_ID and Tariff_Name.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // The reply includes the TariffID returned by the adapter.
                                        ChangeTariff(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }

                            // Команда [RemoveTariff] - удалить тариф
                            case 12:
                                {
                                    // This request names the tariff by an ID element, not by
                                    // Tariff_ID as command 11 does.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // No data beyond Result/Code 0 comes back on success.
                                        RemoveTariff(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }

                            // Команда [GetTariffsList] - получить список тарифов
                            case 13:
                                {
                                    // The payload is decoded as a plain name string, not parsed as
                                    // XML.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string NameContext = enc.GetString(Buffer, 0, Buffer.Length);

                                        // Same pattern as command 5: false from the handler means
                                        // the database is not connected, which gives a bare -1.
                                        if (GetTariffsList(NameContext, out byte[] Result)) { TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword)); }
                                        else TConnection.Connection_WriteDescriptor(Connection, -1);
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }

                            // Команда [Expert_SetTariff] - прикрепить тариф к эксперту
                            case 14:
                                {
                                    // The request needs ExpertID; Tariff_ID may be left out.
                                    int lenBuffer = TConnection.Connection_ReadDescriptor(Connection);
                                    byte[] Buffer = ReadBuffer(lenBuffer); TConnection.DecryptDataV1(Buffer, Server.Configuration.SiteAdminPassword);
                                    try
                                    {
                                        Encoding enc = Encoding.GetEncoding(1251);
                                        string XMLParams = enc.GetString(Buffer, 0, Buffer.Length);
                                        // A missing Tariff_ID reaches the adapter as 0.
                                        Expert_SetTariff(XMLParams, out byte[] Result);

                                        TConnection.Connection_WriteDescriptor(Connection, Result.Length); TConnection.Connection_WriteData(Connection, TConnection.EncryptDataV1(Result, Server.Configuration.SiteAdminPassword));
                                    }
                                    catch (Exception ex) { TConnection.Connection_WriteDescriptor(Connection, -1); TLog.Instance.WriteError("SiteAdminServer", "[" + RemoteEndPointIP + "] error while site admin server operation processing, " + ex.Message, ex); WriteLogEvent(RemoteEndPointIP, "error while site admin server operation processing, " + ex.Message); }
                                    break;
                                }

                            // Unknown command numbers get -2 and the loop goes on; no length or
                            // payload is read for them.
                            default: TConnection.Connection_WriteDescriptor(Connection, (-2)); break;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the loop, including the normal return of command 4.
                    Connection.socket.Close();
                }
            }
            catch (Exception ex)
            {
                // Catches whatever escaped the session, including exceptions from Close itself;
                // the thread then ends without rethrowing.
                TLog.Instance.WriteError("SiteAdminServer", "error: " + ex.Message, ex);
            }
        }
		
		// a request's data in blocks as it arrives: its length alone allocates no more than one block
		private byte[] ReadBuffer(int lenBuffer)
		{
			// Example: lenBuffer 10000 reads blocks of 4096, 4096 and 1808 bytes. lenBuffer 0
			// makes a zero-length block, skips the loop and returns an empty array. A negative
			// length makes the array allocation below throw OverflowException, which ends the
			// session.
			MemoryStream Data = new MemoryStream();
			byte[] Block = new byte[Math.Min(lenBuffer, 4096)];
			while (Data.Length < lenBuffer)
			{
				// The last block is trimmed to what remains: with 10000 requested and 8192 already
				// stored, lenBlock is min(4096, 1808) = 1808.
				int lenBlock = (int)Math.Min(Block.Length, lenBuffer - Data.Length);
				// Progress is counted by Data.Length, and the next line always appends lenBlock
				// bytes. Block must therefore hold exactly lenBlock fresh bytes after this call.
				TConnection.Connection_ReadData(Connection, Block, lenBlock);
				Data.Write(Block, 0, lenBlock);
			}
			return Data.ToArray();
		}

		// the admin's event also reaches the screen that holds the server (none in the console program)
		private void WriteLogEvent(IPEndPoint RemoteEndPointIP, string EventString)
		{
			// Invoke runs the form's WriteLogEvent on the thread that owns the form, with the
			// address and text passed as strings.
			if (Server.Form != null)
				Server.Form.Invoke(new TfmSiteAdminServer.LogEvent(Server.Form.WriteLogEvent), RemoteEndPointIP.ToString(), EventString);
		}

		/// <summary>
		/// Returns false without touching the database when the adapter reports no connection.
		/// Otherwise the adapter fills Result and the method returns true, whatever Result holds.
		/// </summary>
		private bool GetExpertsList(string NameContext, out byte[] Result)
		{
			Result = null;
			
			// Result stays null on the false path, and the caller then never reads it.
			if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
			{
                Server.ExpertsServer.DatabaseAdapter.GetExpertsList(NameContext, out Result); return true;
            }
            else return false;
		}

		/// <summary>
		/// Links a tariff to an expert and answers with the standard success XML: a ROOT element
		/// holding Version 1 and Result/Code 0.
		/// </summary>
		private void Expert_SetTariff(string XMLParams, out byte[] Result)
        {
            Result = null;

            // LoadXml throws on malformed text. The exception reaches DoProcess's catch and
            // becomes a -1 reply.
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            // SelectSingleNode with a bare name looks only at direct children of the root element.
            // If ExpertID is absent it returns null, InnerText throws NullReferenceException, and
            // that also becomes -1.
            int Expert_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ExpertID").InnerText);
            int Tariff_ID = 0;
            // Tariff_ID is optional; when absent it is sent as 0.
            if (Doc.DocumentElement.SelectSingleNode("Tariff_ID") != null) Tariff_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("Tariff_ID").InnerText);

            // The connection check comes after parsing, so a malformed request fails the same way
            // whether or not the database is connected.
            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                Server.ExpertsServer.DatabaseAdapter.Expert_SetTariff(Expert_ID, Tariff_ID);

                // The writer wraps this stream. The nested finally blocks close the writer first
                // and the stream last.
                MemoryStream MemStream = new MemoryStream();
                try
                {
                    // Passing the encoding makes WriteStartDocument emit an XML declaration naming
                    // windows-1251 and encodes the text in that code page.
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        // Flush must come before ToArray; otherwise bytes still buffered in the
                        // writer would be missing from Result.
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        // ToArray is taken while the stream is still open; the finally blocks
                        // close it only afterwards.
                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// ExpertID, ID, FIO, Price, Rate and Type are required, while from_hour, till_hour and
        /// Tariff_ID default to 0. The answer adds the adapter's ServiceID to the standard success
        /// XML.
        /// </summary>
        private void Expert_ChangeService(string XMLParams, out byte[] Result)
		{
            Result = null;

            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int Expert_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ExpertID").InnerText);
            int Service_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);
            string Service_FIO = Doc.DocumentElement.SelectSingleNode("FIO").InnerText;
            // Price and Rate parse as decimals under en-US, so "1500.75" is 1500.75, while
            // "1500,75" is read with the comma as a group separator and gives 150075.
            decimal Service_Price = Convert.ToDecimal(Doc.DocumentElement.SelectSingleNode("Price").InnerText);
            decimal Service_Rate = Convert.ToDecimal(Doc.DocumentElement.SelectSingleNode("Rate").InnerText);
            int Service_Type = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("Type").InnerText);
            int from_hour = 0;
            // from_hour and till_hour are passed to the adapter as given, with no range check
            // here.
            if (Doc.DocumentElement.SelectSingleNode("from_hour") != null) from_hour = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("from_hour").InnerText);
            int till_hour = 0;
            if (Doc.DocumentElement.SelectSingleNode("till_hour") != null) till_hour = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("till_hour").InnerText);
            int Tariff_ID = 0;
            if (Doc.DocumentElement.SelectSingleNode("Tariff_ID") != null) Tariff_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("Tariff_ID").InnerText);


            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // The id the adapter returns, not the ID the client sent, is what goes back as
                // ServiceID.
                int ServiceID = Server.ExpertsServer.DatabaseAdapter.Expert_ChangeService(Expert_ID, Service_ID, Service_FIO, Service_Price, Service_Rate, Service_Type, from_hour, till_hour, Tariff_ID);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        // ServiceID is written as a plain integer string.
                        MemStreamWriter.WriteStartElement("ServiceID");
                        MemStreamWriter.WriteString(ServiceID.ToString());
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Deletes one service named by the root's ID child and answers with the standard success
        /// XML, with no extra data.
        /// </summary>
        private void Expert_RemoveService(string XMLParams, out byte[] Result)
        {
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int Service_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // Runs before any reply is built; if a later step fails and the client gets -1,
                // nothing here reverses this call.
                Server.ExpertsServer.DatabaseAdapter.Expert_RemoveService(Service_ID);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Looks up a site user by the root's ID child and returns login, surname, name and
        /// patronymic as child elements after Result/Code 0.
        /// </summary>
        private void GetSiteUserInfo(string XMLParams, out byte[] Result)
        {
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int SiteUser_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // The four values come back through out parameters and are written in this order.
                Server.ExpertsServer.DatabaseAdapter.GetSiteUserInfo(SiteUser_ID, out string login, out string surname, out string name, out string patronymic);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        // WriteString escapes markup characters, so a login containing '<' or '&'
                        // still yields well-formed XML.
                        MemStreamWriter.WriteStartElement("login");
                        MemStreamWriter.WriteString(login);
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("surname");
                        MemStreamWriter.WriteString(surname);
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("name");
                        MemStreamWriter.WriteString(name);
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("patronymic");
                        MemStreamWriter.WriteString(patronymic);
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();
                        // Flush above has pushed every buffered byte into the stream before it is
                        // copied here.
                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Reads the user ID and an optional time window. The reply bytes are produced entirely by
        /// the adapter, so this method builds no XML of its own.
        /// </summary>
        private void GetSiteUserTransactionInfos(string XMLParams, out byte[] Result)
        {
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int SiteUser_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);
            // A missing BeginTime leaves the window at DateTime.MinValue and a missing EndTime at
            // DateTime.MaxValue, so omitting both passes the widest possible range.
            DateTime BeginTime;
            XmlNode BeginTimeNode = Doc.DocumentElement.SelectSingleNode("BeginTime");
            if (BeginTimeNode != null)
            {
                // Times travel as OLE Automation dates: whole days since that epoch plus a
                // fraction of a day, so 1.5 is noon on the day after the epoch. The number is
                // parsed under en-US, with a dot as the decimal point.
                double BeginTimeDouble = Convert.ToDouble(BeginTimeNode.InnerText);
                BeginTime = DateTime.FromOADate(BeginTimeDouble);
            }
            else BeginTime = DateTime.MinValue;

            DateTime EndTime;
            XmlNode EndTimeNode = Doc.DocumentElement.SelectSingleNode("EndTime");
            if (EndTimeNode != null)
            {
                double EndTimeDouble = Convert.ToDouble(EndTimeNode.InnerText);
                EndTime = DateTime.FromOADate(EndTimeDouble);
            }
            else EndTime = DateTime.MaxValue;

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // Result is assigned only here; when the database is disconnected, the throw below
                // reaches DoProcess's catch instead.
                Server.ExpertsServer.DatabaseAdapter.GetSiteUserTransactionInfos(SiteUser_ID, BeginTime, EndTime, out Result);
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Records a transaction for a site user from ID, Summa and Payer_FIO and answers with the
        /// standard success XML.
        /// </summary>
        private void AddSiteUserTransaction(string XMLParams, out byte[] Result)
        {
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int SiteUser_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);
            // Summa is read as a decimal, so "100.50" gives 100.50 exactly, with no floating-point
            // rounding.
            decimal Summa = Convert.ToDecimal(Doc.DocumentElement.SelectSingleNode("Summa").InnerText);
            string Payer_FIO = Doc.DocumentElement.SelectSingleNode("Payer_FIO").InnerText;

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // The adapter call completes before the reply is built. A later failure still
                // returns -1, even though the transaction has already been passed on.
                Server.ExpertsServer.DatabaseAdapter.AddSiteUserTransaction(SiteUser_ID, Summa, Payer_FIO);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Sends Tariff_ID and Tariff_Name, both required, to the adapter and returns the id it
        /// gives back as TariffID.
        /// </summary>
        private void ChangeTariff(string XMLParams, out byte[] Result)
        {
            Result = null;

            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int Tariff_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("Tariff_ID").InnerText);
            string Tariff_Name = Doc.DocumentElement.SelectSingleNode("Tariff_Name").InnerText;

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // The returned id, not the Tariff_ID received, is what the client gets back.
                int TariffID = Server.ExpertsServer.DatabaseAdapter.ChangeTariff(Tariff_ID, Tariff_Name);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        // TariffID follows Result inside ROOT, just as ServiceID does in
                        // Expert_ChangeService.
                        MemStreamWriter.WriteStartElement("TariffID");
                        MemStreamWriter.WriteString(TariffID.ToString());
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Removes a tariff named by the root's ID child and answers with the standard success XML.
        /// </summary>
        private void RemoveTariff(string XMLParams, out byte[] Result)
        {
            XmlDocument Doc = new XmlDocument(); Doc.LoadXml(XMLParams);
            int Tariff_ID = Convert.ToInt32(Doc.DocumentElement.SelectSingleNode("ID").InnerText);

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected())
            {
                // Runs before the reply is built, so a later failure leaves the removal already
                // requested.
                Server.ExpertsServer.DatabaseAdapter.RemoveTariff(Tariff_ID);

                MemoryStream MemStream = new MemoryStream();
                try
                {
                    XmlTextWriter MemStreamWriter = new XmlTextWriter(MemStream, Encoding.GetEncoding(1251));
                    try
                    {
                        MemStreamWriter.WriteStartDocument();
                        MemStreamWriter.WriteStartElement("ROOT");

                        MemStreamWriter.WriteStartElement("Version");
                        MemStreamWriter.WriteString("1");
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteStartElement("Result");
                        MemStreamWriter.WriteStartElement("Code");
                        MemStreamWriter.WriteString("0");
                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndElement();

                        MemStreamWriter.WriteEndElement();
                        MemStreamWriter.WriteEndDocument(); MemStreamWriter.Flush();

                        Result = MemStream.ToArray();
                    }
                    finally { MemStreamWriter.Close(); }
                }
                finally { MemStream.Close(); }
            }
            else throw new Exception("database is not connected");
        }

        /// <summary>
        /// Like GetExpertsList, this returns false only when the database is not connected.
        /// Otherwise the adapter's bytes pass through unchanged and it returns true.
        /// </summary>
        private bool GetTariffsList(string NameContext, out byte[] Result)
        {
            Result = null;

            if (Server.ExpertsServer.DatabaseAdapter.IsConnected()) { Server.ExpertsServer.DatabaseAdapter.GetTariffsList(NameContext, out Result); return true; }
            else return false;
        }
    }
}
