/*
 * Tests the placeholder replacers, the enum name converters, connection option equality and a live
 * IMAP session against the shared ImapServer fixture from the "server" collection. LoadEmail
 * builds a message through the fixture and loads it into a Chilkat.Email, which the placeholder
 * tests pass to EmailPlaceholderReplacer.Replace along with a uid, an attachment name and an
 * attachment index. The session test sends Console output to a StringWriter so it can read the
 * session's log, and puts the old writer back in finally.
 */
using System;
using System.Globalization;
using System.IO;
using ImapConnector.Host;
using ImapConnector.Imap;
using ImapConnector.Types;
using Xunit;

namespace ImapConnector.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    [Collection("server")]
    public class RulesTests
    {
        /// <summary>
        /// Shared server fixture injected by xUnit, giving the plain Port, the TlsPort, fresh users
        /// from NewUser and the shared PASSWORD.
        /// </summary>
        private readonly ImapServer _server;

        public RulesTests(ImapServer server)
        {
            _server = server;
        }

        /// <summary>
        /// The message goes through a temporary .eml file because Chilkat loads it by path; the
        /// Assert fails the test at once if LoadEml returns false.
        /// </summary>
        private static Chilkat.Email LoadEmail(string subject, params string[] attachment_names)
        {
            var path = Path.GetTempFileName();
            ImapServer.Email(subject, attachment_names).WriteTo(path);
            var email = new Chilkat.Email();
            Assert.True(email.LoadEml(path));
            return email;
        }

        [Fact]
        public void Placeholder_replacer_fills_each_email_and_attachment_placeholder()
        {
            var email = LoadEmail("Quarterly report", "scan.pdf", "notes.txt");
            // 09:30 at +10:00 is 23:30 UTC on the previous day, which gives the UtcDate
            // "20261207_233000"; the expected LocalDate is worked out in the machine's zone so the
            // test passes in any zone.
            var local = new DateTimeOffset(2026, 12, 8, 9, 30, 0, TimeSpan.FromHours(10)).LocalDateTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

            // Placeholder names match regardless of case, as <<email:uid>> shows, and the uid is
            // simply the string passed in ("42").
            Assert.Equal("Quarterly report|bob@example.com|Bob Sender|alice@example.com|Alice|42|20261207_233000|" + local,
                EmailPlaceholderReplacer.Replace("<<Email:Subject>>|<<Email:FromAddress>>|<<Email:FromName>>|<<Email:ToAddress>>|<<Email:ToName>>|<<email:uid>>|<<Email:UtcDate>>|<<Email:LocalDate>>", email, "42", "", 0));
            // "notes.txt" splits into base "notes" and extension ".txt"; index 1 is zero-based, so
            // Number is 2, and Count is the message's two attachments.
            Assert.Equal("notes.txt|notes|.txt|1|2|2",
                EmailPlaceholderReplacer.Replace("<<Attachment:Name>>|<<Attachment:Base>>|<<Attachment:Ext>>|<<Attachment:Index>>|<<Attachment:Number>>|<<Attachment:Count>>", email, "42", "notes.txt", 1));
            // With an empty attachment name, Base and Ext are both empty, so only the separator
            // remains.
            Assert.Equal("|", EmailPlaceholderReplacer.Replace("<<Attachment:Base>>|<<Attachment:Ext>>", email, "42", "", 0));
        }

        [Fact]
        public void Placeholder_replacer_refuses_an_unsupported_placeholder()
        {
            var email = LoadEmail("Report");

            // An unknown argument throws a plain Exception whose message ends with that argument's
            // name.
            Assert.Equal("Email placeholder argument not supported: Cc", Assert.Throws<Exception>(() => EmailPlaceholderReplacer.Replace("<<Email:Cc>>", email, "1", "", 0)).Message);
            Assert.Equal("Attachment placeholder argument not supported: Size", Assert.Throws<Exception>(() => EmailPlaceholderReplacer.Replace("<<Attachment:Size>>", email, "1", "a.pdf", 0)).Message);
        }

        [Fact]
        public void Mailbox_placeholders_take_the_mailbox_its_path_and_relative_path()
        {
            // With "/" turned into the "\" separator, MAILBOX gives "Inbox", MailboxPath gives the
            // whole path and the relative path drops "Inbox"; placeholder case does not matter.
            Assert.Equal(@"Inbox|Inbox\Clients\Acme|Clients\Acme",
                ImapUtil.ReplaceMailboxPlaceholders(new Context(), "<<MAILBOX>>|<<MailboxPath>>|<<MAILBOXRELATIVEPATH>>", "Inbox/Clients/Acme", @"\"));
        }

        [Fact]
        public void Converters_map_every_name_both_ways_and_refuse_an_unknown_one()
        {
            Assert.Equal(new[] { "None", "Explicit SSL/TLS", "Implicit SSL/TLS" }, SecurityTypesConverter.GetNames());
            // Every enum value must survive ToName followed by FromName.
            foreach (SecurityTypes type in Enum.GetValues(typeof(SecurityTypes)))
                Assert.Equal(type, SecurityTypesConverter.FromName(SecurityTypesConverter.ToName(type)));
            Assert.Equal(new[] { "Import Types Only", "All" }, DownloadAttachmentTypesConverter.GetNames());
            foreach (DownloadAttachmentTypes type in Enum.GetValues(typeof(DownloadAttachmentTypes)))
                Assert.Equal(type, DownloadAttachmentTypesConverter.FromName(DownloadAttachmentTypesConverter.ToName(type)));

            Assert.Equal("Invalid security type name - SSL", Assert.Throws<Exception>(() => SecurityTypesConverter.FromName("SSL")).Message);
            // FromName is case-sensitive, so "all" is refused even though "All" is a valid name.
            Assert.Equal("Invalid download attachment type name - all", Assert.Throws<Exception>(() => DownloadAttachmentTypesConverter.FromName("all")).Message);
        }

        /// <summary>
        /// Defaults give one base option set; each comparison changes one field.
        /// </summary>
        private static EmailConnectionOptions Options(string server = "Mail.Example.com", int port = 143, string username = "Alice", string password = "Secret", SecurityTypes security = SecurityTypes.NoSecurity)
        {
            return new EmailConnectionOptions { Server = server, Port = port, Username = username, Password = password, SecurityType = security };
        }

        [Fact]
        public void Connection_options_are_equal_ignoring_the_case_of_server_and_username_only()
        {
            // Case differences in server and username are ignored, while password, port and
            // security type must match exactly.
            Assert.True(Options().Equals(Options(server: "mail.example.com", username: "alice")));
            Assert.False(Options().Equals(Options(password: "secret")));
            Assert.False(Options().Equals(Options(port: 993)));
            Assert.False(Options().Equals(Options(security: SecurityTypes.ImplicitSSLTLS)));
        }

        [Fact]
        public void Imap_session_connects_with_each_security_type_reuses_its_connection_and_reports_a_wrong_password()
        {
            var options = Options("localhost", _server.Port, _server.NewUser(), ImapServer.PASSWORD);
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                using (var session = new ImapSession(new Context()))
                {
                    Assert.True(session.Connect(options, out var error), error);
                    // A second Connect with equal options keeps the open connection and logs that
                    // it did so.
                    Assert.True(session.Connect(options, out error));
                    Assert.Contains("Reusing existing IMAP connection", log.ToString());

                    // A changed password counts as different options, so a fresh login is tried
                    // and fails with this error text.
                    Assert.False(session.Connect(Options("localhost", _server.Port, options.Username, "wrong"), out error));
                    Assert.Equal("Authentication failed.", error);

                    // Explicit TLS upgrades on the plain port, while implicit TLS needs the
                    // fixture's separate TlsPort.
                    Assert.True(session.Connect(Options("localhost", _server.Port, options.Username, ImapServer.PASSWORD, SecurityTypes.ExplicitSSLTLS), out error), error);
                    Assert.True(session.Connect(Options("localhost", _server.TlsPort, options.Username, ImapServer.PASSWORD, SecurityTypes.ImplicitSSLTLS), out error), error);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
