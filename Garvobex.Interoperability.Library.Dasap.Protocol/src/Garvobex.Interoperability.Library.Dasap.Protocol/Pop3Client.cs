/*
 * Implements a minimal line-based POP3 client over TcpClient. ConnectSocket opens the connection,
 * and Login reads the greeting, upgrades to TLS with STLS and authenticates. After that, the STAT,
 * RETR, DELE and QUIT commands share the netStream and readStream fields. DeleteMsg, LogOff and
 * GetNumberOfNewMessages require the socketConnected and popLoggedIn flags, while GetMailNumber
 * does not check them. Failures are logged and reported as false, zero or a partly filled PopMail
 * rather than thrown.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;


namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Filled by GetMailNumber. BinaryBody is set only when a Base64 body decodes. SenderMailBox
    /// and RecievedDate stay null when their headers are absent; the other strings start empty.
    /// </summary>
    public class PopMail
    {
        public string RecievedDate;
        public byte[] BinaryBody;
        public string SenderMailBox;
        public string Encoding;
        public string Subject;
        public string Body;
        public bool GotOk;
        public string MultipartBody;
        public bool MultiPart;
        public string MultiPartEncoding;
    }

    public class Pop3Client
    {
        private String CRLF = "\r\n";
        /// <summary>
        /// Login, DeleteMsg and LogOff append each reply line they read; ConnectSocket and
        /// DisconnectFromServer clear it.
        /// </summary>
        private String serverResonse = "";

        private TcpClient server;
        private string serverHost;
        private Stream netStream;
        private StreamReader readStream;
        private String data;
        private Byte[] szData;

        /// <summary>
        /// Set by ConnectSocket and cleared by DisconnectFromServer; popLoggedIn is set only by
        /// Login.
        /// </summary>
        private bool socketConnected;
        private bool popLoggedIn;


        /// <summary>
        /// Reads the RETR reply line by line until the lone "." line. Content-Type decides the
        /// mode: a non-multipart type makes the next blank line start the body, and a multipart
        /// type makes each line starting "--" open a part. Part 1 body lines go to Body and later
        /// parts go to MultipartBody. A mail with no Content-Type header never sets readBody, so
        /// its body is skipped and GotOk stays false.
        /// </summary>
        public PopMail GetMailNumber(int Number)
        {
            bool readBody = false;
            bool isMultiPart = false;
            bool readMultiPartBody = false;
            int multiPartCount = 0;

            PopMail mail = new PopMail();
            mail.Encoding = "";
            mail.Subject = "";
            mail.Body = "";
            mail.GotOk = false;

            mail.MultipartBody = "";
            mail.MultiPartEncoding = "";
            mail.MultiPart = false;

            try
            {
                data = "RETR " + Number.ToString() + CRLF;
                szData = System.Text.Encoding.ASCII.GetBytes(data.ToCharArray());
                netStream.Write(szData, 0, szData.Length);

                String serverdata;

                serverdata = readStream.ReadLine();
                // A reply starting with "-" returns the empty mail with GotOk false; an empty or
                // null line throws here and is caught below with the same result.
                if (serverdata[0] != '-')
                {
                    while (!(serverdata == "."))
                    {
                        // A blank line after Content-Type or after a part's headers switches from
                        // headers to body.
                        if ((readMultiPartBody) && (serverdata == ""))
                        {
                            readMultiPartBody = false;
                            readBody = true;
                        }
                        else
                        {
                            if ((isMultiPart) && (serverdata.ToUpper().IndexOf("--") == 0))
                            {
                                readMultiPartBody = true;
                                multiPartCount++;
                                mail.MultiPart = true;
                            }

                            else
                            {
                                if ((!readMultiPartBody) && (readBody) && (multiPartCount <= 1))
                                {
                                    mail.Body += serverdata;
                                    // Non-Base64 lines get ", " appended, so "Hello" and "World"
                                    // become "Hello, World, "; Base64 lines are joined directly so
                                    // FromBase64String sees one continuous string.
                                    if (mail.Encoding.ToUpper().IndexOf("BASE64") <= -1)
                                        mail.Body += ", ";
                                }
                                else

                                    if ((!readMultiPartBody) && (readBody) && (multiPartCount >= 2))
                                    {
                                        mail.MultipartBody += serverdata;
                                        if (mail.MultiPartEncoding.ToUpper().IndexOf("BASE64") <= -1)
                                            mail.MultipartBody += ", ";
                                    }
                                    else
                                        if (serverdata.ToUpper().IndexOf("SUBJECT:") > -1)
                                        {
                                            // Drops the nine characters of "Subject: "; Math.Min
                                            // keeps lines shorter than nine characters from
                                            // throwing.
                                            mail.Subject = serverdata.Substring(Math.Min(9, serverdata.Length));
                                        }

                                        else
                                            if (serverdata.ToUpper().IndexOf("CONTENT-TYPE:") > -1)
                                            {

                                                if (serverdata.Substring(14).ToUpper().IndexOf("MULTIPART") > -1)
                                                {
                                                    isMultiPart = true;
                                                    readMultiPartBody = false;
                                                }
                                                else
                                                    readMultiPartBody = true;

                                            }
                                            else
                                                if (serverdata.ToUpper().IndexOf("CONTENT-TRANSFER-ENCODING:") > -1)
                                                {

                                                    // The offsets 14, 27 and 6 skip "Content-Type: ",
                                                    // "Content-Transfer-Encoding: ", "From: " and "Date:
                                                    // " when the header sits at the start of the line.
                                                    if (multiPartCount >= 2)
                                                        mail.MultiPartEncoding = serverdata.Substring(27);
                                                    else
                                                        mail.Encoding = serverdata.Substring(27);
                                                }
                                                else
                                                    if (serverdata.ToUpper().StartsWith("FROM:"))
                                                    {
                                                        mail.SenderMailBox = serverdata.Substring(6);
                                                    }
                                                    else

                                                        if (serverdata.ToUpper().StartsWith("DATE:"))
                                                        {
                                                            mail.RecievedDate = serverdata.Substring(6);
                                                        }
                            }
                        }

                        serverdata = readStream.ReadLine();
                    }

                    if (readBody)
                    {
                        if (mail.Encoding.ToUpper().IndexOf("BASE64") > -1)
                        {
                            try
                            {
                                mail.BinaryBody = System.Convert.FromBase64String(mail.Body);
                                mail.GotOk = true;
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.WriteError(ex.Message);
                            }

                        }
                        else
                            mail.GotOk = true;
                    }
                    // A Base64 second part overwrites BinaryBody from the first part, and GotOk
                    // can already be true from the first part even if this decode fails.
                    if (readBody && (multiPartCount >= 2) && (mail.MultiPartEncoding.ToUpper().IndexOf("BASE64") > -1))
                    {
                        try
                        {
                            mail.BinaryBody = System.Convert.FromBase64String(mail.MultipartBody);
                            mail.GotOk = true;
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex.Message);
                        }
                    }
                }
            }
            catch (System.InvalidOperationException ex)
            {
                ApplicationLog.WriteError(ex.Message);
            }
            catch (System.Exception ex)
            {
                ApplicationLog.WriteError(ex.Message);
            }

            return mail;
		}



		/// <summary>
		/// Wraps netStream, the TLS stream after Login, in a new reader. Returns true when "+OK"
		/// appears anywhere in the reply, and false when not connected and logged in.
		/// </summary>
		public bool DeleteMsg( int id ) {
			bool DeleteMsg = false;
			if ( socketConnected && popLoggedIn ) {
				try {
					readStream = new StreamReader(netStream);
					data = "DELE " + id.ToString() + CRLF;
					szData = System.Text.Encoding.ASCII.GetBytes( data.ToCharArray() );
					netStream.Write( szData, 0, szData.Length );
					string result;
					serverResonse += result = readStream.ReadLine();
					DeleteMsg = ( result.IndexOf("+OK") > -1 );
				}
				catch (Exception ex){
                    ApplicationLog.WriteError(ex.Message);
				}
			}
			return DeleteMsg;
		}



		/// <summary>
		/// Opens only the TCP connection, with 25-second send and receive timeouts; streams are
		/// created later by Login. On failure the server field is null and the method returns
		/// false.
		/// </summary>
		public bool ConnectSocket( string host, int serverPort ) {
			try {
				server = new TcpClient( host, serverPort );
				serverHost = host;
			}
            catch(Exception ex)
            {
                server = null;
                ApplicationLog.WriteError(ex.Message);
            }

            if ( server != null ) {
				server.SendTimeout = 25000;
				server.ReceiveTimeout = 25000;
			}	
			serverResonse = "";
			socketConnected = server != null;
			return socketConnected;
		}



		/// <summary>
		/// If no connection exists, the close throws and is logged; the fields and flag are still
		/// cleared afterwards.
		/// </summary>
		public void DisconnectFromServer() {
			try {
				server.Client.Close();
				server.Close();
			}
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex.Message);
            }

			netStream = null;
			readStream = null;
			server = null;
			serverResonse = "";
			socketConnected = false;
		}



		/// <summary>
		/// Only the PASS reply decides success; the USER reply is recorded but not checked.
		/// serverHost from ConnectSocket is the name the TLS certificate is checked against. A
		/// reply without "+OK" to STLS throws, is caught below, and leaves popLoggedIn unchanged.
		/// </summary>
		public bool Login( String UserName, String Password ) {
			bool loginOk = false;
			try {
                netStream = server.GetStream();
                readStream = new StreamReader(server.GetStream());
                serverResonse += readStream.ReadLine();

                // User name and password go only over TLS (STLS, RFC 2595), checked against the host name as usual.
                data = "STLS" + CRLF;
                szData = System.Text.Encoding.ASCII.GetBytes(data.ToCharArray());
                netStream.Write(szData, 0, szData.Length);
                string tlsResult;
                serverResonse += tlsResult = readStream.ReadLine();
                if (tlsResult.IndexOf("+OK") < 0)
                    throw new IOException("The server offers no TLS: " + tlsResult);
                SslStream tlsStream = new SslStream(server.GetStream());
                tlsStream.AuthenticateAsClient(serverHost);
                // From here on, every command and reply goes through the TLS stream.
                netStream = tlsStream;
                readStream = new StreamReader(tlsStream);

                data = "USER " + UserName + CRLF;
                szData = System.Text.Encoding.ASCII.GetBytes(data.ToCharArray());
                netStream.Write(szData, 0, szData.Length);
                serverResonse += readStream.ReadLine();

                data = "PASS " + Password + CRLF;
                szData = System.Text.Encoding.ASCII.GetBytes(data.ToCharArray());
                netStream.Write(szData, 0, szData.Length);

                string result;
                serverResonse += result = readStream.ReadLine();

                loginOk = ( result.IndexOf("+OK") > -1 );
                if (!loginOk)
                {
                    ApplicationLog.WriteTrace(DateTime.UtcNow.ToString() + ", " + result); // Dump on error
                }

                // A failed PASS reply sets popLoggedIn to false, so the other commands refuse to
                // run.
                popLoggedIn = loginOk;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex.Message);
            }

			return loginOk;
		}



		/// <summary>
		/// Sends QUIT and checks for "+OK", but leaves the socket open and popLoggedIn as it was;
		/// DisconnectFromServer closes the connection.
		/// </summary>
		public bool LogOff() {
			bool LogOff = false;
			if ( socketConnected && popLoggedIn ) {
				try {
					readStream = new StreamReader(netStream);
					data = "QUIT" + CRLF;
					szData = System.Text.Encoding.ASCII.GetBytes( data.ToCharArray() );
					netStream.Write( szData, 0, szData.Length );
					string result;
					serverResonse += result = readStream.ReadLine();
					LogOff = ( result.IndexOf("+OK") > -1 );
				}
				catch (Exception ex){
                    ApplicationLog.WriteError(ex.Message);
				}
			}
			return LogOff;
		}



		public int GetNumberOfNewMessages() {
			int numberOfMsgs = 0;
			if ( socketConnected && popLoggedIn ) {
				try {
					readStream = new StreamReader(netStream);
					data = "STAT" + CRLF;
					szData = System.Text.Encoding.ASCII.GetBytes( data.ToCharArray() );
					netStream.Write( szData, 0, szData.Length );
					// A reply such as "+OK 3 1200" splits into "+OK", "3" and "1200", giving 3. A
					// reply without "+OK" gives 0, and a missing or non-numeric count throws, is
					// caught, and also gives 0.
					string[] resultArr = readStream.ReadLine().Split(' ');
                    if (resultArr[0].IndexOf("+OK") > -1)
                    {
                        numberOfMsgs = int.Parse(resultArr[1]);
                    }
				}
				catch (InvalidOperationException ex){
                    ApplicationLog.WriteError(ex.Message);
				}
				catch (Exception ex){
                    ApplicationLog.WriteError(ex.Message);
				}
			}
			return numberOfMsgs;
		}

	}
}
