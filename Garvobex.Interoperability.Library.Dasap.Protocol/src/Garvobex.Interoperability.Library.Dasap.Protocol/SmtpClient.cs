using System;
using System.Net.Sockets;
using System.Text;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    ///<summary>
    ///Implements a simple SMTP client for sending emails with or without attachments.
    ///Yout must state the SMTP server IP number, a port number (usually 25),
    ///a Sender email adress, an receiver email, a subject and optionally an attachment.
    ///<para> 
    ///		Messages with attachments:
    ///		.exe, .xls, .doc, .zip, .jpg, .bmp must be sent using the Base64 mail format.ASCII text files like .txt, .inf, .sql, .html, .htm must be sent using text mail format
    ///</para>
    ///</summary>

    public class SmtpClient : System.Net.Sockets.TcpClient
    {
        /// <summary>
        /// Active is set by TcpClient once Connect succeeds.
        /// </summary>
        private bool isConnected()
        {
            return Active;
        }

        //make some private data fields for needed values
        private string smtpServerIP = "";
        private Int32 smtpPort = 25;
        private string errMsg = "";
        private string serverResponse = "";
        private string identity = "SOME_IDENTITY";
        private string mailFrom = "";

        ///<summary>
        ///Creates an Smtp client that connects to given smtp server address with given port.
        /// </summary>
        /// <param name="SMTPServerIP">
        /// SMTP Server IP Adress, example "203.0.113.21"
        /// we can use a DNS name if it is resolved at DNS Server
        /// </param>
        /// <param name="SMTPServerPort">
        /// Smtp server port number - usually 25.
        /// </param>
        /// <param name="SenderAdress">
        ///E-mail address like: sender@mail.example. 
        ///This EXACT e-mail address will be displayed in "from" field in users e-mail program
        /// </param>
        public SmtpClient(string SMTPServerIP, Int32 SMTPServerPort,
                          string SenderAdress)
        {
            this.smtpServerIP = SMTPServerIP;
            this.smtpPort = SMTPServerPort;
            this.mailFrom = StripLineBreaks(SenderAdress);
        }

        /// <summary>
        /// ServerResponse for all smtp data excanged between SMTP server and this client, last entry is the response of server for the last sent email,
        /// when issusing QUIT command.
        /// </summary>
        public string ServerResponse
        {
            get { return this.serverResponse; }
        }

        /// <summary>
        /// Removes carriage returns and line feeds so a value can't add SMTP commands or headers.
        /// </summary>
        private static string StripLineBreaks(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Sends SMTP commands to socket.
        /// </summary>
        /// <param name="Command">string</param>
        private void SendCommandToServer(string Command)
        {
            // ASCII encoding sends any non-ASCII character, for example in an address, as '?'.
            NetworkStream nsSend = GetStream();
            Byte[] arrDataBuffer = new Byte[1024]; //length must be at least 1
            arrDataBuffer = new ASCIIEncoding().GetBytes(Command);
            nsSend.Write(arrDataBuffer, 0, arrDataBuffer.Length);
        }

        /// <summary>
        /// Reads server responses for all commands.
        /// </summary>
        /// <returns>Server command (not all)</returns>
        private string GetServerResponse()
        {
            string serverResponse = "";
            NetworkStream nsReceive = GetStream();
            Byte[] arrDataBuffer = new Byte[1024];
            // One Read of at most 1024 bytes: a longer or split reply is only partly returned, the
            // rest left for the next read. A closed connection returns an empty string.
            int intCount = nsReceive.Read(arrDataBuffer, 0, arrDataBuffer.Length);
            if (intCount == 0)
                return serverResponse;

            serverResponse = new ASCIIEncoding().GetString(arrDataBuffer, 0, intCount);
            return serverResponse;
        }

        /// <summary>
        /// Check the smtp commands if they contain the smtp codes 220,250....
        /// which are standard and reponded by Smtp-Exchange server after execution of commands.
        /// </summary>
        /// <param name="s">string command</param>
        /// <param name="SMTPCode">string smtp Code</param>
        /// <returns>Bool true if smtp code included</returns>
        private bool DoesStringContainSMTPCode(string s, string SMTPCode)
        {
            // Only the first 10 characters are searched, so "250 OK" matches "250"; an empty reply
            // never matches.
            if (s.IndexOf(SMTPCode, 0, Math.Min(10, s.Length)) == -1)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Sends the mail.
        /// The flow of commands for text mail:
        ///used protocol is SMTP from DEC mail specification RFC 821 & 822:
        ///send to:helo ,check response if connection established
        ///send mail from: check response,
        ///send rcpt to:check response,
        ///send:data,check response,
        ///send actual mail message as smtp-protocol data over several packets,
        ///send "." to finalize the data transfer,check response,
        ///send quit command and get back responses of smtp server of all sent commands.
        ///return;
        /// </summary>
        ///
        public void SendSmtpMail(string toEmail,
                                 Int32 mailType,
                                 string subjectStr,
                                 string attachmentName,
                                 Byte[] attachmentBytes)
        {
            #region body
            Int32 mail_Type;
            Byte[] attachment;

            attachment = new Byte[256];
            // errMsg collects every failure; all of them end up in one plain Exception thrown at
            // the end, so a SocketException's type is not kept.
            errMsg = "";

            toEmail = StripLineBreaks(toEmail);
            subjectStr = StripLineBreaks(subjectStr);
            attachmentName = StripLineBreaks(attachmentName);

            #region SendEmail1

            #region TryBlock
            try
            {

                // Connect throws if the server can't be reached; the exception is caught below and
                // rethrown through errMsg.
                Connect(this.smtpServerIP, this.smtpPort);

                if (!isConnected())
                {
                    errMsg = "Connetion Failed...";
                    throw new Exception(errMsg);
                }
                // The server greets first; a reply without 220 near the start aborts before HELO.
                string result = GetServerResponse();
                if (DoesStringContainSMTPCode(result, "220"))
                    this.serverResponse += result;
                else
                {
                    errMsg = "connection failed" + result;
                    throw new Exception(errMsg);
                }

                // Fixed order: HELO, MAIL FROM, RCPT TO, DATA, message, QUIT. Each one gets
                // exactly one response read.
                string[] msg = new string[6];
                string[] valid_smtp_responses = new string[] { "220", "250", "251", "354", "221" };

                string tmp = "";

                tmp = "HELO " + this.identity;
                tmp += "\r\n";
                msg[0] = tmp; //HELO 

                tmp = ""; // empty tmp
                tmp = "MAIL FROM: " + this.mailFrom;
                tmp += "\r\n";
                msg[1] = tmp;//MAIL FROM

                tmp = ""; // empty tmp
                tmp = "RCPT TO: " + toEmail;
                tmp += "\r\n";
                msg[2] = tmp;

                tmp = ""; // empty tmp
                tmp = "DATA" + "\r\n";
                msg[3] = tmp;



                tmp = "";//mail         
                tmp = "From: " + this.mailFrom;
                tmp += "\r\n";
                tmp += "To: ";
                tmp += toEmail;
                tmp += "\r\n";
                tmp += "MIME-Version: 1.0";
                tmp += "\r\n";


                // mftDefault is sent as a Base64 binary message.
                if (mailType != (Int32)OTAProtocolTypes.MailFormatType.mftDefault)
                    mail_Type = mailType;
                else
                    mail_Type = (Int32)OTAProtocolTypes.MailFormatType.mftBase64BinaryMessage;
                // A null attachment gives an empty body instead of an exception.
                attachment = attachmentBytes ?? new Byte[0];
                switch (mail_Type)
                {
                    case (Int32)OTAProtocolTypes.MailFormatType.mftBase64BinaryReport:
                    case (Int32)OTAProtocolTypes.MailFormatType.mftBase64TextMessage:
                    case (Int32)OTAProtocolTypes.MailFormatType.mftBase64BinaryMessage:
                        tmp += "Subject: ";
                        tmp += subjectStr;
                        tmp += "\r\n";
                        if (attachmentName != null && attachmentName.Length > 0)
                        {
                            tmp += String.Format("Content-type: application/octet-stream; name=\"{0}\"\r\n", attachmentName);
                        }
                        else
                        {
                            tmp += "Content-type: application/octet-stream" + "\r\n";
                        }
                        tmp += "Content-Transfer-Encoding: base64" + "\r\n\r\n";
                        // InsertLineBreaks wraps the Base64 text at 76 characters with CRLF,
                        // keeping lines short for SMTP; Base64 has no '.', so no dot-stuffing is
                        // needed here.
                        tmp = tmp + Convert.ToBase64String(attachment, Base64FormattingOptions.InsertLineBreaks);
                        break;
                    case (Int32)OTAProtocolTypes.MailFormatType.mftStandardText:
                    case (Int32)OTAProtocolTypes.MailFormatType.mftTextGlobalgram:
                    default:
                        tmp += "Subject: ";
                        if (mail_Type == (Int32)OTAProtocolTypes.MailFormatType.mftTextGlobalgram)
                            tmp += subjectStr;
                        else
                            tmp += subjectStr;
                        tmp += "\r\n";
                        tmp += "Content-Type: text/plain" + "\r\n";
                        tmp += "Content-Transfer-Encoding: 7bit" + "\r\n\r\n";
                        // ASCII decoding turns every byte above 0x7F into '?'.
                        string attachmentString = new ASCIIEncoding().GetString(attachment, 0,
                                                                         attachment.Length);
                        if (mail_Type == (Int32)OTAProtocolTypes.MailFormatType.mftTextGlobalgram)
                        {
                            tmp += "\x02";
                        }
                        tmp += attachmentString;
                        // Because the headers come first, the body's first line also follows a \n
                        // and is stuffed too.
                        tmp = tmp.Replace("\n.", "\n.."); // a line that begins with a period gets one more (dot-stuffing)
                        break;
                }
                // Added after dot-stuffing so this terminating period is not doubled; CRLF.CRLF
                // ends the DATA section.
                tmp += "\r\n.\r\n";
                msg[4] = tmp;//mail
                tmp = "";
                tmp += "QUIT\r\n";
                msg[5] = tmp;//quit

                for (Int32 i = 0; i < msg.Length; i++)
                {
                    SendCommandToServer(msg[i]);
                    result = GetServerResponse();
                    // The same five codes are accepted after every command; a reply with none of
                    // them aborts, adding the reply and the command sent to errMsg.
                    for (Int32 j = 0; j < valid_smtp_responses.Length; j++)
                    {
                        if (DoesStringContainSMTPCode(result, valid_smtp_responses[j]))
                        {
                            // serverResponse is never cleared, so it grows with each mail sent on
                            // this instance.
                            this.serverResponse += (result);
                            this.serverResponse += "<br>";
                            break;
                        }
                        else if (j == valid_smtp_responses.Length - 1)
                        {
                            errMsg += result;
                            errMsg += msg[i];
                            throw new Exception(errMsg);
                        }
                    }
                } // for 
            }

            #endregion
            catch (SocketException se)
            {
                errMsg += "" + se.Message + " " + se.StackTrace;
            }
            catch (Exception ex)
            {

                this.errMsg += "" + ex.Message + " " + ex.StackTrace;
            }

            // Any collected error, including those from the catches above, is rethrown here.
            if (errMsg != "")
            {

                throw new Exception(errMsg);
            }



            #endregion

            #endregion // END OF FUNCTION SENDMAIL
        }
    }
}
