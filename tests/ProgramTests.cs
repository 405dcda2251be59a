/*
 * Runs the built Exch2013 and MailboxInfo programs as child processes against a JSON file of
 * servers and mailboxes, then checks the files they leave under a temporary root. Each test gets
 * its own root, which Run hands to the program as windir and SystemDrive so every output lands
 * inside it, and Dispose deletes it afterwards. Entry, Mailbox and Data build anonymous objects
 * that are serialized into that JSON file. At gives local times cut to the second, and RecordName
 * predicts the file name Exch2013 gives each entry's record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace ExchangeAudit.Tests
{
    /// <summary>
    /// Starts each built program as the README does, against the Exchange stand-in with data of
    /// the test's own, and reads the files it writes.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// GUID of EX01, the server the programs take as this one; MailboxInfo names its .log file
        /// after it.
        /// </summary>
        private const string ThisServerGuid = "5d0c8a5e-2f4b-4b8e-9a51-0c6e1f2a3b01";
        /// <summary>
        /// Mailboxes with LocalGuid sit on EX01 and are expected in the output, while RemoteGuid
        /// mailboxes sit on EX02 and are expected to be left out.
        /// </summary>
        private const string LocalGuid = "a1b2c3d4-0001-4e5f-8a9b-0c1d2e3f4a01";
        private const string RemoteGuid = "a1b2c3d4-0003-4e5f-8a9b-0c1d2e3f4a03";

        /// <summary>
        /// A field initializer, so each test instance gets a fresh directory; xUnit builds one
        /// instance per test case.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("exchange-audit-").FullName;

        // The name that both scripts compare with each server's Fqdn
        private static readonly string HostName = Dns.GetHostEntry("").HostName;

        /// <summary>
        /// Passed to the program as windir, so everything written under the Windows folder goes
        /// here.
        /// </summary>
        private string Windir => Path.Combine(root, "Windows");

        /// <summary>
        /// Exch2013 writes one record file per reported entry into this folder.
        /// </summary>
        private string LogFolder => Path.Combine(Windir, "LA_Exch_NON_OWN_AG", "NonownerLogs");

        // Exch2013 builds the marker path with backslashes, which .NET takes literally here
        private string Marker => Windir + @"\LA_Exch_NON_OWN_AG\NonownerLogs\Col.dat";

        /// <summary>
        /// MailboxInfo's output folder, beneath the SystemDrive that Run sets.
        /// </summary>
        private string MailboxFolder => Path.Combine(root, "C", "SysazoExchangeAudit", "Mailbox");

        public void Dispose()
        {
            // Recursive, so it also removes every file and folder the programs created.
            Directory.Delete(root, true);
        }

        [Fact]
        public void FirstRunWritesEachSucceededEntryOfThisServersMailboxes()
        {
            // One day back and thirty days back. With no marker the run is a first run, and the
            // thirty-day entry must still be written.
            DateTime bound = At(1.0);
            DateTime old = At(30.0);
            // The thousand EX02 mailboxes come first, so the local mailbox is the 1001st and
            // appears only if the program asks for every mailbox. The failed SoftDelete, the
            // MailboxLogin and the EX02 entry must produce no file.
            Run("Exch2013", Data([.. ThousandOnTheOtherServer(),
                Mailbox(LocalGuid, "EX01", null, null, null,
                    Entry(bound, "MessageBind", ("ClientMachineName", "WS-7")),
                    Entry(old, "FolderBind"),
                    Entry(At(2.0), "SoftDelete", ("OperationResult", "Failed")),
                    Entry(At(3.0), "MailboxLogin")),
                Mailbox(RemoteGuid, "EX02", null, null, null, Entry(At(4.0), "Create"))]));

            // Both file times have the same number of digits, so string order puts the older entry
            // first.
            Assert.Equal(new[] { RecordName(old, LocalGuid), RecordName(bound, LocalGuid) },
                Directory.GetFiles(LogFolder).Select(Path.GetFileName).Order());
            // The bound entry sets ClientMachineName, and the Client IP Address line shows WS-7
            // instead of ClientIPAddress. The record ends with no trailing line break.
            Assert.Equal("Action Performed by : Carl Dahl\r\nAction Performed on : Anna Berg\r\nAction : MessageBind"
                + "\r\nSubject : Plan\r\nIn Folder : \\Inbox\r\nLogon Type : Delegate\r\nTool used : OUTLOOK.EXE"
                + "\r\nClient Tool Information : Client=MSExchangeRPC\r\nVersion : 16.0\r\nExternal Access : False"
                + "\r\nExchange Server Name : " + HostName + "\r\nClient IP Address : WS-7\r\nTime of action : " + bound,
                File.ReadAllText(Path.Combine(LogFolder, RecordName(bound, LocalGuid))));
            // Without ClientMachineName the line falls back to the ClientIPAddress value.
            Assert.Contains("\r\nClient IP Address : 192.168.10.21\r\n", File.ReadAllText(Path.Combine(LogFolder, RecordName(old, LocalGuid))));
            // A successful first run leaves the marker, so the next run counts as a later run.
            Assert.True(File.Exists(Marker));
        }

        [Fact]
        public void FirstRunThatFailsWritesNoMarker()
        {
            // Without the Exchange snap-in the script stops at its first cmdlet
            Run("Exch2013", Data(), 1, ("PSModulePath", root));

            // With no marker, the next run is again treated as a first run.
            Assert.False(File.Exists(Marker));
        }

        // Saudi Arabia's regional format writes dates day first and in the Hijri calendar, so a
        // date that goes through text in it reads back wrong on any day
        [Theory]
        [InlineData("en_US.UTF-8")]
        [InlineData("ar_SA.UTF-8")]
        public void LaterRunTakesOnlyEntriesFromTheStartOfTheDayTwoDaysBack(string culture)
        {
            // The cutoff is midnight two days back, which is always between 48 and 72 hours ago.
            // At 10:00 it is 58 hours back: 36 hours (1.5 days) is kept and 72 hours (3 days) is
            // dropped.
            DateTime recent = At(1.0);
            DateTime recorded = At(1.5);
            DateTime old = At(3.0);
            Directory.CreateDirectory(LogFolder);
            // An existing marker makes this a later run.
            File.WriteAllText(Marker, "");
            // The file for the 1.5-day entry already exists; the check below expects its text to
            // stay unchanged.
            File.WriteAllText(Path.Combine(LogFolder, RecordName(recorded, LocalGuid)), "earlier record");

            // LC_ALL sets the child process's locale and so the culture .NET uses there.
            Run("Exch2013", Data(Mailbox(LocalGuid, "EX01", null, null, null,
                Entry(recent, "Update"), Entry(recorded, "Update"), Entry(old, "Update"))), 0, ("LC_ALL", culture));

            Assert.Equal(new[] { RecordName(recorded, LocalGuid), RecordName(recent, LocalGuid) },
                Directory.GetFiles(LogFolder).Select(Path.GetFileName).Order());
            Assert.Equal("earlier record", File.ReadAllText(Path.Combine(LogFolder, RecordName(recorded, LocalGuid))));
        }

        [Fact]
        public void MailboxInfoWritesThisServerAndItsMailboxes()
        {
            Directory.CreateDirectory(MailboxFolder);
            // The expected file list below leaves this file out, so MailboxInfo must remove it.
            File.WriteAllText(Path.Combine(MailboxFolder, "stale.mif"), "");

            Run("MailboxInfo", Data([.. ThousandOnTheOtherServer(),
                Mailbox(LocalGuid, "EX01", new[] { "Update", "Move" }, null, new[] { "HardDelete" }),
                Mailbox(RemoteGuid, "EX02", new[] { "Update" }, null, null)]));

            // Ordinal order puts '5' before 'M' before 'a', giving .log, Mailboxes.dat, then the
            // one .mif named after the local mailbox.
            Assert.Equal(new[] { ThisServerGuid + ".log", "Mailboxes.dat", LocalGuid + ".mif" },
                Directory.GetFiles(MailboxFolder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            // The FQDN is this machine's host name, because EX01 has no Fqdn in the data.
            Assert.Equal("Server Name : EX01\r\nServer GUID : " + ThisServerGuid + "\r\nServer FQDN : " + HostName,
                File.ReadAllText(Path.Combine(MailboxFolder, ThisServerGuid + ".log")));
            // Each mailbox starts with the marker line. Every audit item is followed by " ; ", the
            // last one too. A null list leaves nothing after the colon, and the block ends with a
            // line break.
            Assert.Equal("<SYSAZO_NEW_RECORD>\r\nMailbox Name : Anna Berg\r\nIdentity : example.com/Users/" + LocalGuid
                + "\r\nMailbox GUID : " + LocalGuid + "\r\nServer Name : EX01\r\nAuditAdmin : Update ; Move ; "
                + "\r\nAuditDelegate : \r\nAuditOwner : HardDelete ; \r\n",
                File.ReadAllText(Path.Combine(MailboxFolder, "Mailboxes.dat")));
        }

        [Fact]
        public void MailboxInfoWithNoMailboxOnThisServerWritesAnEmptyListInItsFolder()
        {
            // The test does not create the folder, so the program must create it even when no
            // mailbox is local.
            Run("MailboxInfo", Data(Mailbox(RemoteGuid, "EX02", new[] { "Update" }, null, null)));

            Assert.Equal(new[] { ThisServerGuid + ".log", "Mailboxes.dat" },
                Directory.GetFiles(MailboxFolder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            // The list file is still written, but empty, and no .mif appears.
            Assert.Equal("", File.ReadAllText(Path.Combine(MailboxFolder, "Mailboxes.dat")));
        }

        // Each row: operation, ItemSubject, SourceItemSubjectsList, SourceFolderPathNamesList, and
        // the lines between "Action Performed on" and "Logon Type" that tell its branch apart.
        private static readonly (string, string?, string?, string, string)[] Layouts =
        {
            ("Create", "S", null, "", "Action : Create|Subject : S|In Folder : \\Inbox"),
            ("SendAs", "S", null, "", "Action : SendAs|Subject of e-mail : S"),
            ("SendOnBehalf", "S", null, "", "Action : SendOnBehalf|Subject of e-mail : S"),
            ("Update", "S", null, "", "Action : Update|Subject : S|In Folder : \\Inbox"),
            ("Copy", null, "S", "", "Action : Copy|From Folder : \\Inbox|Subject(s) Copied : S|In Folder : \\Dest"),
            ("Copy", "", null, "F", "Action : Copy|From Folder : \\Inbox|Folder(s) Copied : F|In Folder : \\Dest"),
            ("Copy", "S", null, "F", "Action : Copy|From Folder : \\Inbox|Subject(s) Copied : S|Folder(s) Copied : F|In Folder : \\Dest"),
            ("HardDelete", null, "S", "", "Action : HardDelete|Subject(s) Deleted: S"),
            ("HardDelete", "", null, "F", "Action : HardDelete|Folder(s) Deleted : F|From Folder : \\Inbox"),
            ("HardDelete", "S", null, "F", "Action : HardDelete|Subject(s) Deleted : S|Folder(s) Deleted : F|From Folder : \\Inbox"),
            ("SoftDelete", "S", null, "", "Action : SoftDelete|Subject(s) Deleted : S|From Folder : \\Inbox"),
            ("SoftDelete", "", null, "F", "Action : SoftDelete|From Folder : \\Inbox|Folder(s) Deleted : F"),
            ("SoftDelete", null, "S", "F", "Action : SoftDelete|From Folder : \\Inbox|Subject(s) Deleted : S|Folder(s) Deleted : F"),
            ("Move", null, "S", "", "Action : Move|Subject(s) Moved : S|From Folder : \\Inbox|To folder : \\Dest"),
            ("Move", "", null, "F", "Action : Move|From Folder : \\Inbox|Folder(s) Moved : F|To folder : \\Dest"),
            ("Move", "S", null, "F", "Action : Move|From Folder : \\Inbox|Subject(s) Moved : S|Folder(s) Moved : F|To folder : \\Dest"),
            ("MoveToDeletedItems", "S", null, "", "Action : MoveToDeletedItems|Subject(s) Moved : S|From Folder : \\Inbox"),
            ("MoveToDeletedItems", "", null, "F", "Action : MoveToDeletedItems|From Folder : \\Inbox|Folder(s) Moved : F"),
            ("MoveToDeletedItems", "S", null, "F", "Action : MoveToDeletedItems|From Folder : \\Inbox|Subject(s) Moved : S|Folder(s) Deleted : F"),
        };

        [Fact]
        public void EachOperationAndVariantHasItsOwnLayout()
        {
            // One entry a row, a minute apart, so that each has a record file of its own
            DateTime[] times = Layouts.Select((_, i) => At(1.0).AddMinutes(-i)).ToArray();
            // A tuple value of null becomes JSON null and "" stays an empty string, so the rows
            // can tell the two apart.
            Run("Exch2013", Data(Mailbox(LocalGuid, "EX01", null, null, null,
                Layouts.Select((row, i) => Entry(times[i], row.Item1, ("ItemSubject", row.Item2),
                    ("SourceItemSubjectsList", row.Item3), ("SourceFolderPathNamesList", row.Item4))).ToArray())));

            for (int i = 0; i < Layouts.Length; i++)
            {
                // Each entry is found again through the file name built from its own time.
                string[] lines = File.ReadAllText(Path.Combine(LogFolder, RecordName(times[i], LocalGuid))).Split("\r\n");
                // Skip(2) drops the "Action Performed by" and "Action Performed on" lines, and
                // TakeWhile stops before "Logon Type".
                string branch = string.Join("|", lines.Skip(2).TakeWhile(line => !line.StartsWith("Logon Type")));
                // The row index on both sides shows which row failed.
                Assert.Equal(i + " " + Layouts[i].Item5, i + " " + branch);
            }
        }

        // A local time some days back, to the second, as the JSON data holds it
        private static DateTime At(double daysBack)
        {
            DateTime time = DateTime.Now.AddDays(-daysBack);
            // 12:00:05.734 becomes 12:00:05. The "s" format in Entry drops fractions, so the time
            // the program reads back equals this one and the file times match.
            return time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));
        }

        private static string RecordName(DateTime lastAccessed, string exchangeGuid)
        {
            // ToFileTime turns the local time into UTC 100-nanosecond ticks since 1601. That
            // number, the literal separator, the GUID and ".txt" form the name.
            return lastAccessed.ToFileTime() + "(_IXDELOR_SEP_)" + exchangeGuid + ".txt";
        }

        private static Dictionary<string, object?> Entry(DateTime lastAccessed, string operation, params (string, object?)[] overrides)
        {
            // Defaults describe a succeeded entry; ClientMachineName is absent unless an override
            // adds it.
            var entry = new Dictionary<string, object?>
            {
                ["LastAccessed"] = lastAccessed.ToString("s"), ["Operation"] = operation, ["OperationResult"] = "Succeeded",
                ["ClientIPAddress"] = "192.168.10.21", ["ItemSubject"] = "Plan", ["SourceFolderPathNamesList"] = "",
                ["FolderPathName"] = "\\Inbox", ["DestFolderPathName"] = "\\Dest", ["LogonUserDisplayName"] = "Carl Dahl",
                ["MailboxResolvedOwnerName"] = "Anna Berg", ["LogonType"] = "Delegate", ["ClientProcessName"] = "OUTLOOK.EXE",
                ["ClientInfoString"] = "Client=MSExchangeRPC", ["ClientVersion"] = "16.0", ["ExternalAccess"] = "False",
            };
            foreach ((string name, object? value) in overrides)
            {
                // The indexer adds or replaces, and a null value stays as a key that serializes to
                // JSON null.
                entry[name] = value;
            }
            return entry;
        }

        private static object Mailbox(string exchangeGuid, string serverName, string[]? auditAdmin, string[]? auditDelegate,
            string[]? auditOwner, params object[] auditLog)
        {
            // JsonSerializer keeps these property names as JSON keys, and null audit arrays become
            // JSON null.
            return new
            {
                Name = "Anna Berg", Identity = "example.com/Users/" + exchangeGuid, ExchangeGuid = exchangeGuid,
                ServerName = serverName, AuditAdmin = auditAdmin, AuditDelegate = auditDelegate, AuditOwner = auditOwner,
                AuditLog = auditLog,
            };
        }

        // Get-Mailbox returns the first 1000 mailboxes unless told otherwise, so these put the
        // mailboxes after them past that default
        private static IEnumerable<object> ThousandOnTheOtherServer()
        {
            // The same object repeated 1000 times serializes as 1000 identical EX02 mailboxes.
            return Enumerable.Repeat(Mailbox(RemoteGuid, "EX02", null, null, null), 1000);
        }

        // This server has no Fqdn in the data, so the stand-in reports this machine's name for it
        private static object Data(params object[] mailboxes)
        {
            // Only EX02 carries an Fqdn.
            return new
            {
                Servers = new object[]
                {
                    new { Name = "EX01", Guid = ThisServerGuid },
                    new { Name = "EX02", Fqdn = "ex02.example.com", Guid = "8b7e6d5c-4a39-4281-b7f6-e5d4c3b2a102" },
                },
                Mailboxes = mailboxes,
            };
        }

        // Starts the program built beside this test project, in the same configuration
        private void Run(string program, object data, int exitCode = 0, params (string Name, string Value)[] environment)
        {
            // BaseDirectory ends with a separator, and trimming it gives the framework folder as
            // Name instead of an empty string.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Four levels up from tests/bin/<configuration>/<framework> is the repository folder.
            string repository = output.Parent!.Parent!.Parent!.Parent!.FullName;
            string dataFile = Path.Combine(root, "exchange.json");
            // Written fresh on each run, so a test's earlier data never remains.
            File.WriteAllText(dataFile, JsonSerializer.Serialize(data));
            // Only the two roots are created; the programs must create the folders beneath them.
            Directory.CreateDirectory(Windir);
            Directory.CreateDirectory(Path.Combine(root, "C"));

            // DOTNET_HOST_PATH names the dotnet host running the tests; without it, dotnet is
            // looked up on PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            // Uses the same configuration and framework folder names as the test's own output.
            start.ArgumentList.Add(Path.Combine(repository, program, "bin", output.Parent.Name, output.Name, program + ".dll"));
            // Lets module imports find what the repository's stubs folder holds.
            start.Environment["PSModulePath"] = Path.Combine(repository, "stubs");
            start.Environment["EXCHANGE_DATA"] = dataFile;
            // Redirects both roots so no output escapes the temporary root.
            start.Environment["windir"] = Windir;
            start.Environment["SystemDrive"] = Path.Combine(root, "C");
            foreach ((string name, string value) in environment)
            {
                // Applied last, so a test's values replace the defaults above.
                start.Environment[name] = value;
            }
            using Process process = Process.Start(start)!;
            // Waits at most two minutes (120000 ms) before the test fails.
            Assert.True(process.WaitForExit(120000));
            Assert.Equal(exitCode, process.ExitCode);
        }
    }
}
