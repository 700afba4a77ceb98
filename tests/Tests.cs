using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each job runs through its own exe under Mono, as its users run it, on a fresh SP_STORE.
    public class JobTests
    {
        /// <summary>
        /// A new instance per test gives each test an unused folder, which the first SPSite opened
        /// on it seeds from the embedded resources.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "sp_test_" + Guid.NewGuid());

        public JobTests()
        {
            Environment.SetEnvironmentVariable("SP_STORE", store);
        }

        private string Run(string program, params string[] args)
        {
            // The programs are expected in sibling folders of the test output, each folder and exe
            // named after the program.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", program, program + ".exe");
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot block. Standard error, where the trace log goes, is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static SPWeb Web()
        {
            return new SPSite("http://dev.intranet.example/sites/SolutionsCoding/").OpenWeb();
        }

        [Fact]
        public void FeederCreatesTheListOnceAndAddsTwelveThousandContactsARun()
        {
            Run("EvvaLor.SP2013.BestPractices.Feeder");
            SPList list = Web().Lists["Large List of Contacts"];
            Assert.Equal(12000, list.Items.Count);
            foreach (string n in new[] { "0001", "12000" })
            {
                // IDs start at 1, so "0001" parses to the first item and "12000" to the last item
                // of the first run.
                SPListItem item = list.GetItemById(int.Parse(n));
                Assert.Equal(new object[] { "Last Name " + n, "First Name " + n, "contact-" + n + "@email.com", "Company " + n },
                    new[] { item["Title"], item["FirstName"], item["Email"], item["Company"] });
            }

            Run("EvvaLor.SP2013.BestPractices.Feeder");
            Assert.Equal(24000, Web().Lists["Large List of Contacts"].Items.Count);
            Assert.Equal(3, File.ReadAllLines(Path.Combine(store, "sites_SolutionsCoding", "lists.txt")).Length);
        }

        [Fact]
        public void ConsoleCommitsThreeOrdersARunAndRollsBackTheTwoThatFailAtTheList()
        {
            using (var postgres = new NpgsqlConnection("Host=localhost;Database=postgres;Username=orders;Password=orders"))
            {
                postgres.Open();
                // EF6 recreates the dropped database through DbCreateDatabase, so the order counts
                // start at zero; FORCE ends any sessions still connected.
                new NpgsqlCommand("DROP DATABASE IF EXISTS \"OrdersDatabase\" WITH (FORCE)", postgres).ExecuteNonQuery();
            }
            // Two runs update contact 1; a third, with the list renamed away, fails at it twice.
            foreach (int count in new[] { 3, 6, 7 })
            {
                string[] messages = Run("EvvaLor.SP2013.BestPractices.ConsoleApp").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Each stdout line is one failure message. There are none while the list exists
                // and two on the third run, when 7 - 6 = 1 of its three orders commits.
                Assert.Equal(count == 7 ? 2 : 0, messages.Length);
                Assert.All(messages, m => Assert.Contains("does not exist", m));
                using (var orders = new NpgsqlConnection("Host=localhost;Database=OrdersDatabase;Username=orders;Password=orders"))
                {
                    orders.Open();
                    var command = new NpgsqlCommand("SELECT count(*) FROM \"Orders\" WHERE \"CustomerID\" = 'CUSTOMER01'", orders);
                    Assert.Equal((long)count, command.ExecuteScalar());
                }
                if (count == 6)
                {
                    SPList list = Web().Lists["Sample Contacts"];
                    // Two runs leave four " - changed" suffixes on the first contact's title, two
                    // per run.
                    Assert.Equal("Last Name 0001" + string.Concat(Enumerable.Repeat(" - changed", 4)), list.GetItemById(1).Title);
                    list.Title = "Gone";
                    // Renaming saves the index, so a later lookup by the old title throws the
                    // "does not exist" ArgumentException from SPListCollection's indexer.
                    list.Update();
                }
            }
        }

        [Theory]
        [InlineData("Query List Items - CAML", 9)]
        [InlineData("Query List Items - the wrong way!", 12)]
        [InlineData("Query List Item - really bad!", 12)]
        public void QueryingDataShowsTheQueriedContactsAndBothTimes(string button, int count)
        {
            string page = Run("Example", "QueryingDataWebPart", button);
            Assert.Matches("<span>[^<]+</span>&nbsp;=>&nbsp;<span>[^<]+</span>", page);
            Assert.Equal(3, Regex.Matches(page, "type=\"submit\"").Count);
            var rows = Regex.Matches(page, "<td>(\\d+)</td><td>([^<]*)</td>").Cast<Match>();
            // Each row is an ID then a title whose number is padded to four digits, so item 9 is
            // expected as "9 Last Name 0009".
            Assert.Equal(Enumerable.Range(1, count).Select(i => i + " Last Name " + i.ToString("0000")),
                rows.Select(r => r.Groups[1].Value + " " + r.Groups[2].Value));
        }

        [Fact]
        public void AllowUnsafeUpdatesAppendsChangedToTheListTitleOnEachLoad()
        {
            Assert.StartsWith("Status: 200", Run("Example", "AllowUnsafeUpdatesWebPart"));
            Assert.StartsWith("Status: 200", Run("Example", "AllowUnsafeUpdatesWebPart"));
            // Each of the two loads appends "changed" once, and the list is found by its URL
            // because its title no longer matches.
            Assert.Equal("Sample Contactschangedchanged", Web().GetList("/sites/SolutionsCoding/Lists/Sample Contacts").Title);
        }

        [Fact]
        public void DisposingDemoOpensTheDocumentsInEachPatternThenRedirects()
        {
            // The first two output lines are the redirect's status and its Location header.
            Assert.StartsWith("Status: 302\nLocation: /sites/SolutionsCoding/SomeWhereElse.aspx", Run("Example", "DisposingDemoWebPart"));
        }
    }
}
