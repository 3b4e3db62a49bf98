using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// Starts Debian's aiosmtpd (SMTP, writing into a maildir) and dovecot (POP3, one user with a maildir) on 127.0.0.1.
    /// </summary>
    public sealed class MailServers : IDisposable
    {
        public const string User = "pickup";
        public const string Password = "secret";
        private readonly Process _Smtp;
        private readonly Process _Pop3;
        private readonly List<string> _SmtpOutput = new List<string>();

        public MailServers()
        {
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
            File.WriteAllText(Path.Combine(Folder, "dovecot.conf"), $@"base_dir = {Folder}/run
state_dir = {Folder}/state
log_path = {Folder}/dovecot.log
protocols = pop3
listen = 127.0.0.1
ssl = no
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
            _Pop3 = Start("/usr/sbin/dovecot", $"-F -c {Folder}/dovecot.conf");
            WaitForPort(SmtpPort);
            WaitForPort(Pop3Port);
        }

        public string Folder { get; }
        public int SmtpPort { get; }
        public int Pop3Port { get; }
        public string Pop3Maildir => Path.Combine(Folder, "mail", User, "Maildir");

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
            var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null && output != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>The lines of the first message the SMTP server received.</summary>
        public List<string> ReceivedMessage()
        {
            SpinWait.SpinUntil(() => { lock (_SmtpOutput) return _SmtpOutput.Contains("------------ END MESSAGE ------------"); }, 10000);
            lock (_SmtpOutput)
                return _SmtpOutput.SkipWhile(l => l != "---------- MESSAGE FOLLOWS ----------").Skip(1).TakeWhile(l => l != "------------ END MESSAGE ------------").ToList();
        }

        private static void WaitForPort(int port)
        {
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
                server.Kill(true);
                server.WaitForExit(5000);
                server.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }

    public class MailTests : IClassFixture<MailServers>
    {
        private readonly MailServers _Servers;

        public MailTests(MailServers servers)
        {
            _Servers = servers;
        }

        private static byte[] Report()
        {
            return Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
        }

        [Fact]
        public void SmtpClientDeliversAMailWithABase64Attachment()
        {
            byte[] report = Report();

            new SmtpClient("127.0.0.1", _Servers.SmtpPort, "pickup@mpup.example")
                .SendSmtpMail("gateway@mpup.example", (int)OTAProtocolTypes.MailFormatType.mftBase64BinaryReport, "Pickup report 17", "report.bin", report);

            List<string> mail = _Servers.ReceivedMessage();
            int separator = mail.FindIndex(l => l.StartsWith("X-Peer:")); // printed where the headers end
            Assert.True(separator > 0, string.Join("\n", mail));
            List<string> headers = mail.GetRange(0, separator);
            Assert.Contains("From: pickup@mpup.example", headers);
            Assert.Contains("To: gateway@mpup.example", headers);
            Assert.Contains("Subject: Pickup report 17", headers);
            Assert.Contains("Content-type: application/octet-stream; name=\"report.bin\"", headers);
            Assert.Contains("Content-Transfer-Encoding: base64", headers);
            Assert.Equal("", mail[separator + 1]);
            Assert.Equal(report, Convert.FromBase64String(string.Concat(mail.Skip(separator + 2))));
        }

        [Fact]
        public void Pop3ClientCountsReadsAndDeletesAMail()
        {
            byte[] report = Report();
            string attachment = string.Join("\r\n", Convert.ToBase64String(report).Chunk(76).Select(c => new string(c)));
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

            var client = new Pop3Client();
            Assert.True(client.ConnectSocket("127.0.0.1", _Servers.Pop3Port));
            Assert.True(client.Login(MailServers.User, MailServers.Password));
            Assert.Equal(1, client.GetNumberOfNewMessages());
            PopMail mail = client.GetMailNumber(1);
            Assert.True(client.DeleteMsg(1));
            Assert.True(client.LogOff());
            client.DisconnectFromServer();

            Assert.True(mail.GotOk);
            Assert.True(mail.MultiPart);
            Assert.Equal("gateway@mpup.example", mail.SenderMailBox);
            Assert.Equal("New commissioning file", mail.Subject);
            Assert.StartsWith("The commissioning file is attached.", mail.Body);
            Assert.Equal(report, mail.BinaryBody);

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

            Assert.False(client.Login(MailServers.User, "wrong"));
            Assert.Equal(0, client.GetNumberOfNewMessages());
            client.DisconnectFromServer();
        }
    }
}
