/*
 * Calls Database and SecurityAPI inside the test process instead of sending commands to the
 * running program. The parameter test builds two SQLite databases from src/schema.sql in a
 * temporary folder, makes it the working directory, and reads a config value back to see which
 * database the parameter file selected. The service test points SecurityAPI at a refused key and
 * at a port with nothing listening.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrataVex.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on, called directly.
    /// </summary>
    [Collection("program")]
    public class RuleTests
    {
        private readonly RunningProgram program;

        public RuleTests(RunningProgram program) => this.program = program;

        [Fact]
        public void ParameterFileNeedsADatabaseNameAndItsLastOneWins()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Path.Combine keeps a second argument that isn't rooted, so where a drive-letter path
            // is not rooted this names one file inside the temporary folder.
            string parameters = Path.Combine(folder, "C:\\Users\\SeldaNor\\AppData\\DatabaseParameter.txt");
            string schema = File.ReadAllText(Path.Combine(RunningProgram.Root, "src", "schema.sql"));
            foreach (string name in new[] { "First", "Second" })
            {
                using (var connection = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db")))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    // Each database's API_KEY is set to its own name, so reading the key shows
                    // which database was opened.
                    command.CommandText = schema + "insert into CACconfig values ('API_KEY', @name);";
                    command.Parameters.AddWithValue("@name", name);
                    command.ExecuteNonQuery();
                }
            }
            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                var database = new Database();
                File.WriteAllText(parameters, "Server Name:SQLEXPRESS\nDatabase Name:\n");
                // An empty Database Name makes ReadDBParameters return 1.
                Assert.Equal(1, database.ReadDBParameters());

                File.WriteAllText(parameters, "Database Name:First\nServer Name:SQLEXPRESS\nDatabase Name:Second\n");
                Assert.Equal(0, database.ReadDBParameters());
                // The key "Second" shows that the later of the two Database Name lines was used.
                Assert.Equal("Second", database.ReadGarlariaConfig("API_KEY"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                // Releases pooled SQLite connections, which would otherwise keep the files open
                // while the folder is deleted.
                SqliteConnection.ClearAllPools();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RefusedKeyOrUnreachableServiceGivesNoEndpointsAndNoScan()
        {
            var api = new SecurityAPI();
            foreach (var (url, key) in new[] {
                ("http://127.0.0.1:" + program.Port + "/api/", "wrong-key"),
                ("http://127.0.0.1:" + RunningProgram.FreePort() + "/api/", "sample-key") })
            {
                GlobalVariable.APIUrl = url;
                GlobalVariable.APIKey = key;
                IDictionary<string, string> endpoints = new Dictionary<string, string>();
                api.GetEndPointList(ref endpoints);
                Assert.Empty(endpoints);
                Assert.False(api.DeviceScan("[\"b7c9d4\"]", "b7c9d4-1"));
            }
        }
    }
}
