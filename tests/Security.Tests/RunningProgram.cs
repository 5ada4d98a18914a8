/*
 * A collection fixture: xUnit makes one instance for all test classes in the "program" collection.
 * The constructor runs start.sh with a new folder and a free port, then blocks until CAC.db exists
 * and FrontDesk01 has its synced ID. Dispose kills the whole process tree and deletes the folder.
 * Query opens a new SQLite connection for each call, so the tests and the program work on the same
 * file. Value and Command are built on Query, and WaitFor polls a condition until a deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrataVex.Tests
{
    /// <summary>
    /// The program as a user starts it: stubs/start.sh in a new folder on a free port, stopped
    /// with its whole process tree at the end. Commands go in, and results are read, through the
    /// folder's CAC.db.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "security-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        private readonly Process start;

        public RunningProgram()
        {
            start = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(Root, "stubs", "start.sh"), Folder, Port.ToString() })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The child's output is read asynchronously so that a full pipe cannot block it.
            start.BeginOutputReadLine();
            start.BeginErrorReadLine();
            // The start builds the program first; wait until it has synced the endpoint IDs.
            WaitFor(() => File.Exists(Path.Combine(Folder, "CAC.db")) && Value("select EndpointID from EquipmentList where Name = 'FrontDesk01'") == "a1f3e2", 120);
        }

        public void Dispose()
        {
            // Kill(true) ends bash together with every process it started.
            start.Kill(true);
            start.WaitForExit();
            Directory.Delete(Folder, true);
        }

        public List<string[]> Query(string sql, params string[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "CAC.db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // Values bind by position as @0, @1 and so on; for example, Status passes the
                // device name as @0.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
                var rows = new List<string[]>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i).ToString()).ToArray());
                return rows;
            }
        }

        /// <summary>
        /// Gives null when there are no rows and also when the first column is NULL.
        /// </summary>
        public string Value(string sql, params string[] values) => Query(sql, values).FirstOrDefault()?[0];

        public void Command(string command, string parameter) =>
            Query("insert into CommandTable (Command2Run, TheParameter) values (@0, @1)", command, parameter);

        /// <summary>
        /// True once every zip matching the pattern is there, one at least, and its files have been
        /// extracted beside it.
        /// </summary>
        public bool Unzipped(string pattern)
        {
            var zips = Directory.GetFiles(Folder, pattern);
            // Passes only when at least one zip matches and every entry of every match exists in
            // Folder under its FullName.
            return zips.Length > 0 && zips.All(zip =>
            {
                try
                {
                    using (var archive = ZipFile.OpenRead(zip))
                        return archive.Entries.All(entry => File.Exists(Path.Combine(Folder, entry.FullName)));
                }
                catch (InvalidDataException)
                {
                    return false; // still being written
                }
            });
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (done())
                    return true;
                Thread.Sleep(250);
            }
            // One last check after the deadline counts a condition met just in time; with seconds
            // at 0 this is the only check.
            return done();
        }

        public static int FreePort()
        {
            // Port 0 asks the system for a free port, which is released at once so that the
            // program can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the folder that holds stubs/start.sh; passing the
            // file-system root makes dir null, and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Binds the name "program" to the fixture, so that JobTests and RuleTests share one
    /// RunningProgram and never run in parallel with each other.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<RunningProgram> { }
}
