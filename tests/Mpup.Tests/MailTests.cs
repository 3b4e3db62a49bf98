/*
 * Runs the library's SmtpClient and Pop3Client against real mail servers started for the tests.
 * MailServers is one class fixture shared by all MailTests. It starts aiosmtpd and dovecot on free
 * loopback ports in a temp folder and collects the messages the SMTP server prints. On Dispose it
 * stops the processes, removes the certificate and deletes the folder. SMTP tests send mail and
 * pick each message out of that output by subject. POP3 tests drop messages straight into the
 * user's Maildir and read and delete them over the client. The mailbox is shared, so each POP3
 * read expects exactly one message and must leave none behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// Starts Debian's aiosmtpd (SMTP, writing into a maildir) and dovecot (POP3 with STLS, one user with a maildir) on 127.0.0.1.
    /// Dovecot's certificate for 127.0.0.1 is made here and trusted by this user while the tests run.
    /// </summary>
    public sealed class MailServers : IDisposable
    {
        /// <summary>
        /// These must match the passwd-file line written below, which dovecot checks logins
        /// against.
        /// </summary>
        public const string User = "pickup";
        public const string Password = "secret";
        private readonly Process _Smtp;
        private readonly Process _Pop3;
        /// <summary>
        /// Lines the SMTP server prints on stdout. The process's output thread fills the list and
        /// ReceivedMessage reads it, both under a lock on the list.
        /// </summary>
        private readonly List<string> _SmtpOutput = new List<string>();
        /// <summary>
        /// Kept so Dispose can remove the same certificate from the trust store.
        /// </summary>
        private readonly X509Certificate2 _Certificate;

        public MailServers()
        {
            // Configuration, keys, logs and mailboxes all live under this folder, so Dispose can
            // remove everything in one call.
            Folder = Directory.CreateTempSubdirectory("mail-").FullName;
            File.SetUnixFileMode(Folder, (UnixFileMode)0x1ED); // dovecot's own users read their files here
            SmtpPort = FreePort();
            Pop3Port = FreePort();
            // The Debugging handler prints each message as the server received it, its headers first.
            _Smtp = Start("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{SmtpPort} -c aiosmtpd.handlers.Debugging stdout", _SmtpOutput);

            // The mail processes run as nobody, so the mailbox is open to all.
            foreach (string dir in new[] { "mail", $"mail/{User}", Pop3Maildir, Pop3Maildir + "/new", Pop3Maildir + "/cur", Pop3Maildir + "/tmp" })
                File.SetUnixFileMode(Directory.CreateDirectory(Path.Combine(Folder, dir)).FullName, (UnixFileMode)0x1FF);
            File.WriteAllText(Path.Combine(Folder, "passwd"), $"{User}:{{PLAIN}}{Password}::::::\n");
            // The key and self-signed certificate are written as PEM files for dovecot's ssl_cert
            // and ssl_key settings.
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                // A subject alternative name with the loopback IP lets TLS name checks pass when
                // connecting to 127.0.0.1.
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                // Valid from a day before now to a day after, so small clock differences cannot
                // make it not yet valid or expired.
                _Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllText(Path.Combine(Folder, "cert.pem"), _Certificate.ExportCertificatePem());
                File.WriteAllText(Path.Combine(Folder, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            }
            // Adding the certificate to the current user's Root store makes validation accept
            // dovecot's certificate.
            using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                trusted.Open(OpenFlags.ReadWrite);
                trusted.Add(_Certificate);
            }
            // All of dovecot's paths point into the folder. It serves only POP3 on the chosen port
            // with PLAIN logins against the passwd file, and chroot is turned off for the login
            // and anvil services.
            File.WriteAllText(Path.Combine(Folder, "dovecot.conf"), $@"base_dir = {Folder}/run
state_dir = {Folder}/state
log_path = {Folder}/dovecot.log
protocols = pop3
listen = 127.0.0.1
ssl = yes
ssl_cert = <{Folder}/cert.pem
ssl_key = <{Folder}/key.pem
disable_plaintext_auth = no
auth_mechanisms = plain
default_login_user = dovenull
default_internal_user = dovecot
passdb {{
  driver = passwd-file
  args = scheme=PLAIN {Folder}/passwd
}}
userdb {{
  driver = static
  args = uid=65534 gid=65534 home={Folder}/mail/%u
}}
mail_location = maildir:{Folder}/mail/%u/Maildir
service pop3-login {{
  inet_listener pop3 {{
    port = {Pop3Port}
  }}
  chroot =
}}
service anvil {{
  chroot =
}}
");
            // -F keeps dovecot in the foreground, so this Process handle tracks it and Dispose can
            // kill it.
            _Pop3 = Start("/usr/sbin/dovecot", $"-F -c {Folder}/dovecot.conf");
            // Both ports must accept connections before the constructor returns, so no test meets
            // a server that is still starting.
            WaitForPort(SmtpPort);
            WaitForPort(Pop3Port);
        }

        public string Folder { get; }
        public int SmtpPort { get; }
        public int Pop3Port { get; }
        public string Pop3Maildir => Path.Combine(Folder, "mail", User, "Maildir");

        /// <summary>
        /// Binding to port 0 lets the system choose an unused loopback port, which is read and then
        /// released for a server to take.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string program, string arguments, List<string> output = null)
        {
            // Both streams are redirected and read asynchronously so a full pipe cannot stall the
            // server; only stdout lines are kept, and only when a list is given.
            var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null && output != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>The headers and the body of the message with this subject that the SMTP server received.</summary>
        public List<string> ReceivedMessage(string subject, out List<string> body)
        {
            var message = new List<string>();
            // Polls for up to ten seconds until the subject line and an END marker after it have
            // been printed. It then takes the lines between the nearest MESSAGE FOLLOWS marker
            // before the subject and that END marker.
            SpinWait.SpinUntil(() =>
            {
                lock (_SmtpOutput)
                {
                    int subjectLine = _SmtpOutput.IndexOf("Subject: " + subject);
                    int end = subjectLine < 0 ? -1 : _SmtpOutput.IndexOf("------------ END MESSAGE ------------", subjectLine);
                    if (end < 0)
                        return false;
                    // LastIndexOf searches backwards from the subject line, and + 1 skips the
                    // marker itself.
                    int start = _SmtpOutput.LastIndexOf("---------- MESSAGE FOLLOWS ----------", subjectLine) + 1;
                    message = _SmtpOutput.GetRange(start, end - start);
                    return true;
                }
            }, 10000);
            int separator = message.FindIndex(l => l.StartsWith("X-Peer:")); // printed where the headers end
            // If nothing arrived, message stays empty, FindIndex gives -1, and this assertion
            // fails with the collected lines as its text.
            Assert.True(separator > 0 && message[separator + 1] == "", string.Join("\n", message));
            // The blank line after X-Peer is skipped, so the body starts two lines later; the
            // headers are the lines before X-Peer.
            body = message.Skip(separator + 2).ToList();
            return message.GetRange(0, separator);
        }

        private static void WaitForPort(int port)
        {
            // Tries to connect every 100 ms for up to 15 seconds; a refused connection means the
            // server is not listening yet.
            bool open = SpinWait.SpinUntil(() =>
            {
                try { using var probe = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { Thread.Sleep(100); return false; }
            }, 15000);
            if (!open)
                throw new TimeoutException($"No mail server answered on port {port}.");
        }

        public void Dispose()
        {
            foreach (Process server in new[] { _Smtp, _Pop3 })
            {
                // Kill(true) stops the whole process tree, so dovecot's child processes go with
                // it.
                server.Kill(true);
                server.WaitForExit(5000);
                server.Dispose();
            }
            using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                trusted.Open(OpenFlags.ReadWrite);
                trusted.Remove(_Certificate);
            }
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one MailServers for all tests in this class and disposes it after the last
    /// one.
    /// </summary>
    public class MailTests : IClassFixture<MailServers>
    {
        private readonly MailServers _Servers;

        public MailTests(MailServers servers)
        {
            _Servers = servers;
        }

        private const string TextBody = "Fuel: 73%\r\nPressure: 2.1 bar";

        /// <summary>
        /// 3000 bytes of i × 7 cut to a byte, so the report holds many different byte values and
        /// any corruption of the binary attachment shows.
        /// </summary>
        private static byte[] Report()
        {
            return Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        }

        private void Send(OTAProtocolTypes.MailFormatType mailType, string subject, string attachmentName, byte[] attachment, string to = "gateway@mpup.example")
        {
            new SmtpClient("127.0.0.1", _Servers.SmtpPort, "pickup@mpup.example")
                .SendSmtpMail(to, (int)mailType, subject, attachmentName, attachment);
        }

        [Fact]
        public void SmtpClientDeliversBase64AndTextMailsAndThrowsWhenTheServerRefuses()
        {
            byte[] report = Report();

            // All four mails are sent before any is looked up, so ReceivedMessage must find each
            // one by subject in the shared output.
            Send(OTAProtocolTypes.MailFormatType.mftBase64BinaryReport, "Pickup report 17", "report.bin", report);
            Send(OTAProtocolTypes.MailFormatType.mftStandardText, "Fuel level", null, Encoding.ASCII.GetBytes(TextBody));
            Send(OTAProtocolTypes.MailFormatType.mftTextGlobalgram, "Globalgram 3", null, Encoding.ASCII.GetBytes(TextBody));
            Send(OTAProtocolTypes.MailFormatType.mftStandardText, "No attachment", null, null);

            List<string> headers = _Servers.ReceivedMessage("Pickup report 17", out List<string> body);
            Assert.Contains("From: pickup@mpup.example", headers);
            Assert.Contains("To: gateway@mpup.example", headers);
            Assert.Contains("Content-type: application/octet-stream; name=\"report.bin\"", headers);
            Assert.Contains("Content-Transfer-Encoding: base64", headers);
            // The base64 body is spread over lines, so the lines are joined before decoding.
            Assert.Equal(report, Convert.FromBase64String(string.Concat(body)));

            headers = _Servers.ReceivedMessage("Fuel level", out body);
            Assert.Contains("Content-Type: text/plain", headers);
            // Text bodies arrive line by line, so rejoining them with CRLF must give back the
            // original text.
            Assert.Equal(TextBody, string.Join("\r\n", body));
            headers = _Servers.ReceivedMessage("Globalgram 3", out body);
            Assert.Contains("Content-Type: text/plain", headers);
            // The globalgram body is the same text preceded by a 0x02 character.
            Assert.Equal("\x02" + TextBody, string.Join("\r\n", body));
            _Servers.ReceivedMessage("No attachment", out body);
            Assert.Equal("", string.Concat(body));

            // The doubled '@' makes the server refuse the recipient with a 553 reply. SendSmtpMail
            // throws a plain Exception whose message starts with that code, and Assert.Throws
            // requires that exact type.
            var refused = Assert.Throws<Exception>(() => Send(OTAProtocolTypes.MailFormatType.mftStandardText, "Refused", null, Encoding.ASCII.GetBytes(TextBody), "gateway@@mpup.example"));
            Assert.StartsWith("553", refused.Message);
        }

        /// <summary>
        /// Logs in, expects exactly one message, fetches and deletes it, then logs off. The POP3
        /// server removes deleted messages at log-off, so the mailbox is empty for the next read.
        /// </summary>
        private PopMail ReadAndDeleteTheOnlyMail()
        {
            var client = new Pop3Client();
            Assert.True(client.ConnectSocket("127.0.0.1", _Servers.Pop3Port));
            Assert.True(client.Login(MailServers.User, MailServers.Password));
            Assert.Equal(1, client.GetNumberOfNewMessages());
            PopMail mail = client.GetMailNumber(1);
            Assert.True(client.DeleteMsg(1));
            Assert.True(client.LogOff());
            client.DisconnectFromServer();
            return mail;
        }

        [Fact]
        public void Pop3ClientReadsAndDeletesAMultipartMailAndATextMailFromSmtpClient()
        {
            byte[] report = Report();
            // The base64 attachment is wrapped at 76 characters a line, as MIME requires.
            string attachment = string.Join("\r\n", Convert.ToBase64String(report).Chunk(76).Select(c => new string(c)));
            // Dovecot treats a file placed in the Maildir's new folder as a new message, so this
            // mail arrives without going through SMTP.
            File.WriteAllText(Path.Combine(_Servers.Pop3Maildir, "new", "1796900000.mpup1.example"),
                "From: gateway@mpup.example\r\n" +
                "To: pickup@mpup.example\r\n" +
                "Date: Thu, 10 Dec 2026 08:30:00 +0000\r\n" +
                "Subject: New commissioning file\r\n" +
                "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b1_commissioning\"\r\n" +
                "\r\n" +
                "This is a multi-part message in MIME format.\r\n" +
                "--b1_commissioning\r\n" +
                "Content-Type: text/plain; charset=us-ascii\r\n" +
                "Content-Transfer-Encoding: 7bit\r\n" +
                "\r\n" +
                "The commissioning file is attached.\r\n" +
                "--b1_commissioning\r\n" +
                "Content-Type: application/octet-stream; name=\"commissioning.bin\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n" +
                "Content-Disposition: attachment; filename=\"commissioning.bin\"\r\n" +
                "\r\n" +
                attachment + "\r\n" +
                "--b1_commissioning--\r\n");

            PopMail mail = ReadAndDeleteTheOnlyMail();

            Assert.True(mail.GotOk);
            Assert.True(mail.MultiPart);
            Assert.Equal("gateway@mpup.example", mail.SenderMailBox);
            Assert.Equal("New commissioning file", mail.Subject);
            Assert.StartsWith("The commissioning file is attached.", mail.Body);
            // BinaryBody is the decoded base64 part and must match the original bytes.
            Assert.Equal(report, mail.BinaryBody);
            // Dovecot logs each login with its connection details, and ', TLS,' there shows the
            // client logged in over TLS.
            Assert.Contains(", TLS,", File.ReadAllText(Path.Combine(_Servers.Folder, "dovecot.log"))); // the login went over TLS

            // A text mail from SmtpClient, as the SMTP server received it.
            Send(OTAProtocolTypes.MailFormatType.mftStandardText, "Fuel level read back", null, Encoding.ASCII.GetBytes(TextBody));
            List<string> headers = _Servers.ReceivedMessage("Fuel level read back", out List<string> body);
            // The headers, a blank line and the body from the SMTP server's output are written
            // back as a maildir file, so Pop3Client reads the text mail exactly as SmtpClient
            // produced it.
            File.WriteAllText(Path.Combine(_Servers.Pop3Maildir, "new", "1796900001.mpup1.example"), string.Join("\r\n", headers.Append("").Concat(body)) + "\r\n");
            mail = ReadAndDeleteTheOnlyMail();
            Assert.True(mail.GotOk);
            Assert.Equal("Fuel level read back", mail.Subject);
            // Pop3Client joins the body's lines with ', ' and ends with one more, so the two lines
            // give 'Fuel: 73%, Pressure: 2.1 bar, '.
            Assert.Equal("Fuel: 73%, Pressure: 2.1 bar, ", mail.Body);

            // A new session finding no messages shows the deletions were committed at LogOff.
            var again = new Pop3Client();
            Assert.True(again.ConnectSocket("127.0.0.1", _Servers.Pop3Port));
            Assert.True(again.Login(MailServers.User, MailServers.Password));
            Assert.Equal(0, again.GetNumberOfNewMessages());
            again.LogOff();
            again.DisconnectFromServer();
        }

        [Fact]
        public void Pop3LoginWithAWrongPasswordFails()
        {
            var client = new Pop3Client();
            Assert.True(client.ConnectSocket("127.0.0.1", _Servers.Pop3Port));

            // A refused login returns false rather than throwing, and a later count on the
            // unauthenticated session gives 0.
            Assert.False(client.Login(MailServers.User, "wrong"));
            Assert.Equal(0, client.GetNumberOfNewMessages());
            client.DisconnectFromServer();
        }
    }
}
