/*
 * Each test inserts a command into the running program's CommandTable and then polls its database
 * and folder until the expected result appears or a time limit runs out. All tests share one
 * RunningProgram through the "program" collection, so they run one at a time against the same
 * process, database and folder. Status rows, tasks and report files left by one test are still
 * there for the next.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace BrataVex.Tests
{
    /// <summary>
    /// One test a job, each given to the running program through its database.
    /// </summary>
    [Collection("program")]
    public class JobTests
    {
        /// <summary>
        /// Every job that makes reports is expected to make one zip of each of these five types.
        /// </summary>
        private static readonly int[] ReportTypes = { 12, 1, 3, 5, 9 };
        private readonly RunningProgram program;

        public JobTests(RunningProgram program) => this.program = program;

        /// <summary>
        /// Value gives the first column of the first row, or null when there is no row, so a device
        /// without a status row reads as null.
        /// </summary>
        private string Status(string column, string name) =>
            program.Value("select " + column + " from SecurityStatus where Name = @0", name);

        [Fact]
        public void StartSyncsEndpointIDsWithTheService()
        {
            // Stale and empty IDs get the service's; a name the service doesn't know is left alone.
            Assert.Equal("a1f3e2", program.Value("select EndpointID from EquipmentList where Name = 'FrontDesk01'"));
            Assert.Equal("b7c9d4", program.Value("select EndpointID from EquipmentList where Name = 'Lab02'"));
            Assert.Equal("p9", program.Value("select EndpointID from EquipmentList where Name = 'Printer09'"));
        }

        [Fact]
        public void ScanDeviceRunsTheScanAndItsReports()
        {
            program.Command("ScanDevice", "Lab02");
            // While the scan is Pending, its task row must exist, and its name must start with the
            // endpoint ID and a dash.
            Assert.True(RunningProgram.WaitFor(() => Status("ScanStatus", "Lab02") == "Pending"
                && program.Value("select TaskName from SecurityTaskList")?.StartsWith("b7c9d4-") == true, 20));
            Assert.True(RunningProgram.WaitFor(() => Status("ScanStatus", "Lab02") == "Finished", 30));
            Assert.Equal("True", Status("MalwareStatus", "Lab02"));
            // Once the scan has finished, its task row must be gone again.
            Assert.Equal("0", program.Value("select count(*) from SecurityTaskList"));
            foreach (int type in ReportTypes)
                Assert.True(RunningProgram.WaitFor(() => program.Unzipped("Report-b7c9d4-" + type + "-*.zip"), 10), "report type " + type);
        }

        [Fact]
        public void ScanDeviceDropsAnUnknownNameAndKeepsOneStatusRowADevice()
        {
            program.Command("ScanDevice", "Nobody");
            // An empty CommandTable shows that the command was taken; the pause then gives a
            // wrongly made status or task row time to appear before its absence is asserted.
            Assert.True(RunningProgram.WaitFor(() => program.Value("select count(*) from CommandTable") == "0", 10));
            System.Threading.Thread.Sleep(1500);
            Assert.Null(Status("ScanStatus", "Nobody"));
            Assert.Equal("0", program.Value("select count(*) from SecurityTaskList"));

            program.Command("ScanDevice", "FrontDesk01");
            Assert.True(RunningProgram.WaitFor(() => Status("ScanStatus", "FrontDesk01") == "Finished", 30));
            Assert.Equal("False", Status("MalwareStatus", "FrontDesk01"));
            program.Command("ScanDevice", "FrontDesk01");
            Assert.True(RunningProgram.WaitFor(() => Status("ScanStatus", "FrontDesk01") == "Pending", 20));
            // A second scan of the same device must update its one status row, not add another.
            Assert.Equal("1", program.Value("select count(*) from SecurityStatus where Name = 'FrontDesk01'"));
            // Waiting for Finished leaves no scan of this device in progress in the shared
            // program.
            Assert.True(RunningProgram.WaitFor(() => Status("ScanStatus", "FrontDesk01") == "Finished", 30));
        }

        [Fact]
        public void SecurityReportDownloadsAReportOfEachType()
        {
            program.Command("SecurityReport", "");
            foreach (int type in ReportTypes)
                Assert.True(RunningProgram.WaitFor(() => program.Unzipped("General-Report-" + type + "-*.zip"), 60), "report type " + type);
            // The summary covers every endpoint of the service.
            using (var zip = ZipFile.OpenRead(Directory.GetFiles(program.Folder, "General-Report-12-*.zip")[0]))
            using (var csv = new StreamReader(zip.Entries[0].Open()))
            {
                string report = csv.ReadToEnd();
                foreach (string name in new[] { "FrontDesk01", "Lab02", "Server03" })
                    Assert.Contains(name, report);
            }
        }

        [Fact]
        public void CheckSecurityPasses()
        {
            program.Command("CheckSecurity", "");
            Assert.True(RunningProgram.WaitFor(() => program.Value("select FeedbackResult from CommandFeedback where FeedbackName = 'CheckSecurity'") == "PASS", 10));
        }
    }
}
