/*
 * Starts one IMAP server for the whole test run and gives tests what they need to drive and
 * inspect it. The constructor writes a passwd file of fifty users into a fresh temporary folder,
 * finds server/start.sh by walking up from the test output folder, and runs it with two free
 * ports. Dispose stops the server by the process id it left behind. Tests draw a distinct user
 * from NewUser, build setting values and a Host around the connector with Values and NewHost, and
 * seed or read mailboxes through MailKit over the plain port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImapConnector.Tests
{
    /// <summary>
    /// Test classes marked [Collection("server")] share one ImapServer instance, and with
    /// parallelization disabled above they run one at a time against it.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ImapServer> { }

    /// <summary>Dovecot started by server/start.sh on a free port for the tests; each test gets a user with empty mailboxes.</summary>
    public class ImapServer : IDisposable
    {
        public const string PASSWORD = "secret";
        private const int USERS = 50;
        private static int _users;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "imapconnector-tests-" + Guid.NewGuid().ToString("N"));
        public int Port { get; } = FreePort();
        public int TlsPort { get; } = FreePort();

        /// <summary>
        /// Port 0 lets the system pick an unused port, and the listener is stopped at once so the
        /// script can bind that number; Port and TlsPort each call this separately.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ImapServer()
        {
            // Every test user is there before the server starts: a line added later is not always read in time.
            Directory.CreateDirectory(_dir);
            // Each line gives userN the plain password PASSWORD, e.g. "user1:{PLAIN}secret::::::".
            File.WriteAllLines(Path.Combine(_dir, "passwd"), Enumerable.Range(1, USERS).Select(n => $"user{n}:{{PLAIN}}{PASSWORD}::::::"));

            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders until one holds server/start.sh, so the script is found
            // however deep the build output lies.
            while (!File.Exists(Path.Combine(root, "server", "start.sh")))
                root = Path.GetDirectoryName(root);
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(root, "server", "start.sh")}\" \"{_dir}\"") { UseShellExecute = false };
            start.Environment["IMAP_PORT"] = Port.ToString();
            start.Environment["IMAP_TLS_PORT"] = TlsPort.ToString();
            // The script has to exit once the server is up, since the constructor waits for it and
            // fails the fixture on any non-zero exit code.
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public string NewUser()
        {
            // The static counter never resets, so all tests of a run together get at most USERS
            // users: the 50th call returns "user50" and the next one fails.
            Assert.True(_users < USERS, "more test users than the passwd file holds");
            return "user" + Interlocked.Increment(ref _users);
        }

        /// <summary>The settings that the host example reads from its file, for this server and user.</summary>
        public Dictionary<string, string> Values(string user, params string[] key_values)
        {
            // Port is the unencrypted port, and a key given in key_values replaces its default
            // here.
            var values = new Dictionary<string, string> { { "Server", "localhost" }, { "Port", Port.ToString() }, { "Username", user }, { "Password", PASSWORD }, { "ImportTypes", "*.pdf;*.txt" } };
            // Each entry is split at its first '=', so "EmailDocumentBaseName=<<A>>-<<B>>" keeps
            // everything after that '=' and "Mailbox=" sets an empty value.
            foreach (var key_value in key_values)
                values[key_value.Substring(0, key_value.IndexOf('='))] = key_value.Substring(key_value.IndexOf('=') + 1);
            return values;
        }

        public Host.Host NewHost(Dictionary<string, string> values)
        {
            return new Host.Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImapConnector.dll"), values);
        }

        private T WithClient<T>(string user, Func<ImapClient, T> action)
        {
            using (var client = new ImapClient())
            {
                // Connects without TLS to the plain port, logs in with the shared password, and
                // disposes the client after action returns its result.
                client.Connect("localhost", Port, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate(user, PASSWORD);
                return action(client);
            }
        }

        /// <summary>
        /// The 0 returned below only gives the lambda a result type for WithClient.
        /// </summary>
        public void Append(string user, string mailbox, params MimeMessage[] messages) => WithClient(user, client =>
        {
            var folder = client.GetFolder(mailbox);
            messages.ToList().ForEach(message => folder.Append(message));
            return 0;
        });

        /// <summary>
        /// Creates the mailbox under INBOX, so "Scans" is later addressed as "INBOX/Scans".
        /// </summary>
        public void CreateMailbox(string user, string path) => WithClient(user, client => client.Inbox.Create(path, true));

        public List<string> Subjects(string user, string mailbox) => WithClient(user, client =>
        {
            var folder = client.GetFolder(mailbox);
            folder.Open(FolderAccess.ReadOnly);
            // Fetch(0, -1, ...) reads every message, so the list has one subject per message, in
            // the mailbox's order.
            return folder.Fetch(0, -1, MessageSummaryItems.Envelope).Select(summary => summary.Envelope.Subject).ToList();
        });

        /// <summary>
        /// Sender, recipient and date are fixed. The body is "Body of " plus the subject, and each
        /// attachment holds "content of " plus its name as UTF-8, which the tests compare with the
        /// saved files.
        /// </summary>
        public static MimeMessage Email(string subject, params string[] attachment_names)
        {
            var body = new BodyBuilder { TextBody = "Body of " + subject };
            foreach (var name in attachment_names)
                body.Attachments.Add(name, System.Text.Encoding.UTF8.GetBytes("content of " + name));
            return new MimeMessage(new[] { new MailboxAddress("Bob Sender", "bob@example.com") }, new[] { new MailboxAddress("Alice", "alice@example.com") }, subject, body.ToMessageBody())
            { Date = new DateTimeOffset(2026, 12, 8, 9, 30, 0, TimeSpan.FromHours(10)) };
        }

        public void Dispose()
        {
            // Reads the server's process id from dovecot.pid in the temporary folder and waits for
            // kill to finish.
            Process.Start("kill", File.ReadAllText(Path.Combine(_dir, "dovecot.pid")).Trim()).WaitForExit();
        }
    }
}
