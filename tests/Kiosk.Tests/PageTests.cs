using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Kiosk.Tests
{
    public class PageTests : KioskTest
    {
        private const string EmailList = "{\"emailList\":[\"a@example.com\",\"b@example.com\"]}";

        private static int MailPort => ((SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port;

        private static Process StartMailServer(string mailFolder)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smtp_server.py");
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + MailPort + " \"" + mailFolder + "\"") { UseShellExecute = false });
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", MailPort)) return server;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            server.Kill();
            throw new TimeoutException("The stand-in mail server did not start.");
        }

        [Fact]
        public void EmailsTheReportThroughTheConfiguredServer()
        {
            string mailFolder = Path.Combine(folder, "mail");
            Process server = StartMailServer(mailFolder);
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                Assert.Equal("", page.emailReport("", "shop@example.com", "pw", "Daily report", "x"));
                Assert.Equal("", page.emailReport(EmailList, "", "pw", "Daily report", "x"));
                Assert.Empty(Directory.GetFiles(mailFolder));

                Assert.Equal("1", page.emailReport(EmailList, "shop@example.com", "pw", "Daily report", "<b>Total $12.00</b>"));

                string message = File.ReadAllText(Directory.GetFiles(mailFolder).Single());
                Assert.Contains("X-Envelope-To: a@example.com, b@example.com", message);
                Assert.Contains("Subject: Daily report", message);
                Assert.Contains("text/html", message);
                Assert.Contains("<b>Total $12.00</b>", message);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void EmailReturnsTheErrorWhenNoServerListens()
        {
            string answer = page.emailReport(EmailList, "shop@example.com", "pw", "Daily report", "x");

            Assert.NotEqual("1", answer);
            Assert.NotEqual("", answer);
        }

        [Fact]
        public void SavesAndReadsFilesInTheWorkingFolderOnly()
        {
            page.saveFile("notes.txt", "x");
            page.saveFile("../outside.txt", "x");
            page.saveRegisterId("R7");

            Assert.Equal("x", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            Assert.Equal("x", page.readFile("notes.txt"));
            Assert.Equal("", page.readFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.runner.json")));
            Assert.False(File.Exists(Path.Combine(folder, "..", "outside.txt")));
            Assert.Equal("R7", File.ReadAllText(Path.Combine(folder, "globalstorage", "registerId.txt")));
        }

        [Fact]
        public void ChecksTheCardKey()
        {
            Assert.True(page.checkCCKey(page.getCCKey()));
            Assert.False(page.checkCCKey("other"));
        }
    }
}
