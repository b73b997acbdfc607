/*
 * Drives Mail against a netDumbster SMTP server on loopback. Each test's instance starts its own
 * server and snapshots Mail's static From, host, port and SSL values; Dispose stops the server and
 * restores those values. Tests that need another config file run Mail in a child AppDomain reading
 * a temp file, with that domain's statics aimed at the server, so only what the file omits comes
 * from the statics. Parallel runs are off because every test uses one port and the same statics.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MailTool.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using netDumbster.smtp;
    using Xunit;

    /// <summary>
    /// Sends through Mail's public calls to a real SMTP server on loopback. App.config points
    /// system.net/mailSettings at that server. Mail's settings are process-wide statics, so the
    /// tests run one at a time and put back what they change.
    /// </summary>
    public class MailTests : IDisposable
    {
        /// <summary>
        /// Shared by the per-test server and the smtp elements written for child domains; Port + 1
        /// serves as a static port the config overrides.
        /// </summary>
        private const int Port = 25250;
        /// <summary>
        /// The From address expected from App.config; tests look for it in the From header to tell
        /// config values from static ones.
        /// </summary>
        private const string ConfigFrom = "config@mail.example";

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with its own server and an
        /// empty inbox.
        /// </summary>
        private readonly SimpleSmtpServer oServer = SimpleSmtpServer.Start(Port);
        /// <summary>
        /// Snapshot of the statics as they are when this instance is built, put back in Dispose.
        /// </summary>
        private readonly MailAddress oFrom = Mail.From;
        private readonly string oHost = Mail.SMTP_Host;
        private readonly int oPort = Mail.SMTP_Port;
        private readonly bool oEnableSsl = Mail.SMTP_EnableSsl;

        public void Dispose()
        {
            // Stopped here so the next test's instance can start a server on the same port.
            oServer.Dispose();
            Mail.From = oFrom;
            Mail.SMTP_Host = oHost;
            Mail.SMTP_Port = oPort;
            Mail.SMTP_EnableSsl = oEnableSsl;
        }

        private static bool InHeaders(SmtpMessage pMessage, string pText)
        {
            // True when any header value contains the text; used to show a Bcc address appears in
            // no header.
            return pMessage.Headers.AllKeys.Any(o => pMessage.Headers[o].Contains(pText));
        }

        /// <summary>
        /// Sends one mail in a new AppDomain that reads the given appSettings value and smtp
        /// element instead of App.config, with Mail's statics pointed at the server, and returns
        /// what SendMail returned.
        /// </summary>
        private static string SendInDomain(string pIsSendMail, string pSmtp)
        {
            string oPath = Path.GetTempFileName();
            // Config holding only isSendMail and the given mailSettings content, so whatever smtp
            // leaves out falls back to Mail's statics.
            File.WriteAllText(oPath, "<configuration><appSettings><add key=\"isSendMail\" value=\"" + pIsSendMail
                + "\" /></appSettings><system.net><mailSettings>" + pSmtp + "</mailSettings></system.net></configuration>");
            AppDomainSetup oSetup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = oPath };
            // The child domain has its own copy of Mail's statics and reads this file, leaving
            // this domain's statics and config untouched.
            AppDomain oDomain = AppDomain.CreateDomain("config", null, oSetup);
            try
            {
                // The callback returns void, so SendWithStatics passes SendMail's result back
                // through domain data.
                oDomain.DoCallBack(SendWithStatics);
                return (string)oDomain.GetData("result");
            }
            finally
            {
                // Unload and delete sit in finally so they run even when the callback throws.
                AppDomain.Unload(oDomain);
                File.Delete(oPath);
            }
        }

        private static void SendWithStatics()
        {
            // Runs inside the child domain, so it sets that domain's statics; host and port aim at
            // the test server for configs that give no network element.
            Mail.From = new MailAddress("static@mail.example");
            Mail.SMTP_Host = "localhost";
            Mail.SMTP_Port = Port;
            string oBody = "body";
            AppDomain.CurrentDomain.SetData("result", Mail.SendMail(new[] { "to@mail.example" }, "Subject", ref oBody));
        }

        [Fact]
        public void SendMail_ToCcBcc_DeliversOneHtmlMessage()
        {
            // Non-ASCII text in subject and body checks that both arrive unchanged.
            string oBody = "<p>你好 <b>World</b></p>";
            string oResult = Mail.SendMail(Mail.GetMailAddressList(new[] { "To One <to@mail.example>" }), "主旨 Subject", ref oBody,
                Mail.GetMailAddressList(new[] { "cc@mail.example" }), Mail.GetMailAddressList(new[] { "bcc@mail.example" }));

            Assert.Equal("", oResult);
            SmtpMessage oMessage = Assert.Single(oServer.ReceivedEmail);
            Assert.Contains("to@mail.example", oMessage.Headers["To"]);
            Assert.Contains("cc@mail.example", oMessage.Headers["Cc"]);
            Assert.Contains("bcc@mail.example", oMessage.BccAddresses.Select(o => o.Address));
            // The Bcc address must be on the envelope yet in no header.
            Assert.False(InHeaders(oMessage, "bcc@mail.example"));
            Assert.Contains(ConfigFrom, oMessage.Headers["From"]);
            Assert.Equal("主旨 Subject", oMessage.Subject);
            Assert.Contains("text/html", oMessage.Data);
            Assert.Equal("<p>你好 <b>World</b></p>", oMessage.MessageParts[0].BodyData);
        }

        [Fact]
        public void SendMail_Variables_ReplacedInMailAndCallersBody()
        {
            string oBody = "Hi $Name$, see $Link$";
            Dictionary<string, string> oVariable = new Dictionary<string, string> { { "Name", "Ann" }, { "Link", "<a href=\"x.htm\">x</a>" } };
            Assert.Equal("", Mail.SendMail(Mail.GetMailAddressList(new[] { "to@mail.example" }), "Subject", ref oBody, oVariable));

            // The body is passed by ref and the substituted text is written back, so the caller
            // sees Ann and the link in place of $Name$ and $Link$.
            Assert.Equal("Hi Ann, see <a href=\"x.htm\">x</a>", oBody);
            Assert.Equal(oBody, Assert.Single(oServer.ReceivedEmail).MessageParts[0].BodyData);
        }

        [Fact]
        public void SendMail_AddressStrings_SendsAndMalformedThrows()
        {
            string oBody = "body";
            Assert.Equal("", Mail.SendMail(new[] { "a@mail.example", "b@mail.example" }, "Subject", ref oBody));

            Assert.Equal(new[] { "a@mail.example", "b@mail.example" }, Assert.Single(oServer.ReceivedEmail).ToAddresses.Select(o => o.Address));
            // A malformed address throws rather than coming back as error text.
            Assert.Throws<FormatException>(() => Mail.SendMail(new[] { "not an address" }, "Subject", ref oBody));
        }

        [Fact]
        public void SendMailOnlyToBcc_EveryAddressReceivesWithNoHeaderNamingThem()
        {
            string oBody = "Hi $Name$";
            Assert.Equal("", Mail.SendMailOnlyToBcc(new[] { "a@mail.example", "b@mail.example" }, "Subject", ref oBody));
            Assert.Equal("", Mail.SendMailOnlyToBccDynamic(new[] { "c@mail.example" }, "Subject", ref oBody, new Dictionary<string, string> { { "Name", "Ann" } }));
            // With no recipients both calls return null and send nothing, which the count of 2
            // below confirms.
            Assert.Null(Mail.SendMailOnlyToBcc(new string[0], "Subject", ref oBody));
            Assert.Null(Mail.SendMailOnlyToBccDynamic(new string[0], "Subject", ref oBody, null));

            Assert.Equal(2, oServer.ReceivedEmailCount);
            // Ordering by Bcc count puts the message to c first and the one to a and b second.
            SmtpMessage[] oMessage = oServer.ReceivedEmail.OrderBy(o => o.BccAddresses.Length).ToArray();
            Assert.Equal(new[] { "c@mail.example" }, oMessage[0].BccAddresses.Select(o => o.Address));
            // Only the dynamic call got variables; the first call left oBody as "Hi $Name$", so
            // only this message says Ann.
            Assert.Equal("Hi Ann", oMessage[0].MessageParts[0].BodyData);
            Assert.Equal(new[] { "a@mail.example", "b@mail.example" }, oMessage[1].BccAddresses.Select(o => o.Address));
            // Neither message carries a To or Cc header.
            Assert.All(oMessage, o => Assert.Null(o.Headers["To"] ?? o.Headers["Cc"]));
            Assert.All(oMessage, o => Assert.False(o.BccAddresses.Any(p => InHeaders(o, p.Address))));
        }

        [Fact]
        public void GetMailAddressList_NullWhenEmptyElseParsedInOrder()
        {
            Assert.Null(Mail.GetMailAddressList(null));
            Assert.Null(Mail.GetMailAddressList(new string[0]));
            Assert.Equal(new[] { "b@mail.example", "a@mail.example" }, Mail.GetMailAddressList(new[] { "B <b@mail.example>", "a@mail.example" }).Select(o => o.Address));
        }

        [Fact]
        public void IsSendMail_OtherThanOne_ReturnsMessageAndContactsNoServer()
        {
            // With isSendMail other than 1 SendMail returns a fixed message and never contacts the
            // server, even though this smtp element points at it.
            Assert.Equal("組態檔的寄信功能尚未啟用！", SendInDomain("true", "<smtp from=\"" + ConfigFrom + "\"><network host=\"localhost\" port=\"" + Port + "\" /></smtp>"));
            Assert.Equal(0, oServer.ReceivedEmailCount);
        }

        [Fact]
        public void Settings_ConfigWinsAndStaticsApplyWhereItLeavesThemOut()
        {
            // Statics point at a host and port where no server listens; the mail still arrives
            // because App.config's settings win, and From comes from the config too.
            Mail.From = new MailAddress("static@mail.example");
            Mail.SMTP_Host = "nowhere.invalid";
            Mail.SMTP_Port = Port + 1;
            string oBody = "body";
            Assert.Equal("", Mail.SendMail(new[] { "to@mail.example" }, "Subject", ref oBody));
            Assert.Contains(ConfigFrom, Assert.Single(oServer.ReceivedEmail).Headers["From"]);

            oServer.ClearReceivedEmail();
            // An empty smtp element leaves host, port and From to the child domain's statics,
            // which SendWithStatics aims at the server.
            Assert.Equal("", SendInDomain("1", "<smtp />"));
            Assert.Contains("static@mail.example", Assert.Single(oServer.ReceivedEmail).Headers["From"]);

            // enableSsl from the config file wins over the static false, so this server, which
            // offers no TLS, gets nothing.
            oServer.ClearReceivedEmail();
            Assert.NotEqual("", SendInDomain("1", "<smtp><network host=\"localhost\" port=\"" + Port + "\" enableSsl=\"true\" /></smtp>"));
            Assert.Equal(0, oServer.ReceivedEmailCount);
        }

        [Fact]
        public void Failures_ComeBackAsTheExceptionChain()
        {
            string oBody = "body";
            // The server offers no TLS, so forcing SSL makes the send fail and return text instead
            // of throwing.
            Mail.SMTP_EnableSsl = true;
            Assert.NotEqual("", Mail.SendMail(new[] { "to@mail.example" }, "Subject", ref oBody));
            Assert.Equal(0, oServer.ReceivedEmailCount);

            Mail.SMTP_EnableSsl = false;
            // With the server stopped, the connection itself fails.
            oServer.Stop();
            string[] oLine = Mail.SendMail(new[] { "to@mail.example" }, "Subject", ref oBody).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The result starts with a line break, so the first piece is empty; each later line
            // holds one message of the exception chain, at least two of them.
            Assert.Equal("", oLine[0]);
            // The joined lines show up as the failure message if the check fails.
            Assert.True(oLine.Length >= 3 && oLine.Skip(1).All(o => o != ""), string.Join("|", oLine));
        }
    }
}
