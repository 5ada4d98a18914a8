/*
 * Wraps the program's SQL Server reads and writes around a server name and a database name that
 * ReadDBParameters loads from a text file. ReadDBParameters has to run first, because every other
 * method builds its connection string from those two fields. Each method opens its own connection
 * with Windows integrated security, runs one query or statement, and closes it, so no connection
 * is kept between calls. Readers pass results back through return values or ref parameters.
 * Writers catch SqlException from the execute step, print it, and still return 0.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Data;

namespace BrataVex
{
    /// <summary>
    /// Both name fields are null until ReadDBParameters runs, and string concatenation turns null
    /// into empty text, so a connection string built before then has empty Data Source and Initial
    /// Catalog values.
    /// </summary>
    class Database
    {
        /// <summary>
        /// These labels are matched anywhere in a line, but the value is cut at the label's length,
        /// so they must start the line for the value to be right. Example: "Server Name:INST"
        /// yields "INST".
        /// </summary>
        private string SERVERNAMESTRING = "Server Name:";
        private string DATABASENAMESTRING = "Database Name:";

        /// <summary>
        /// Fixed absolute path read by ReadDBParameters; File.ReadLines throws if the file is
        /// missing, and that exception reaches the caller.
        /// </summary>
        private string ParameterPath = "C:\\Users\\SeldaNor\\AppData\\DatabaseParameter.txt";
        private string database_name;
        private string server_name;

        /// <summary>
        /// Scans every line of the parameter file, so when a label appears more than once the last
        /// matching line wins. It returns 1 when no non-empty database name was found and 0
        /// otherwise, and the server name can still be the bare default.
        /// </summary>
        public int ReadDBParameters()
        {

            server_name = "127.0.0.1\\";
            database_name = "";

            // ReadLines reads the file lazily and removes line terminators from each returned
            // line.
            var lines = System.IO.File.ReadLines(ParameterPath);
            foreach (var line in lines)
            {
                if (line.Contains(this.SERVERNAMESTRING))
                {
                    // The value is not trimmed, so "Server Name: INST" keeps its leading space
                    // inside the instance name.
                    server_name = "127.0.0.1\\" + line.Substring(this.SERVERNAMESTRING.Length);
                    char[] charArray = server_name.ToCharArray();
                    // The prefix means server_name is never empty here, so the last index is
                    // always valid, unlike the database branch below, which needs a length check.
                    if (charArray[server_name.Length - 1] == '\n')
                        charArray[(server_name.Length - 1)] = '\0';

                    // The last character is overwritten with NUL rather than removed, so the
                    // string keeps its length.
                    server_name = new string(charArray);
                }

                if (line.Contains(this.DATABASENAMESTRING))
                {
                    // A line that is exactly "Database Name:" gives an empty value, which makes
                    // the method return 1 unless a later line supplies a name.
                    database_name = line.Substring(this.DATABASENAMESTRING.Length);
                    char[] charArray = database_name.ToCharArray();
                    // The length check is required because an empty value would make the last
                    // index -1.
                    if (database_name.Length > 0 && charArray[database_name.Length - 1] == '\n')
                        charArray[(database_name.Length - 1)] = '\0';

                    database_name = new string(charArray);
                }
            }
            // Empty covers both a file with no database line and a database line with nothing
            // after the label.
            if (database_name.Length == 0)
                return 1;

            return 0;
        }

        /// <summary>
        /// Returns the ConfigValue stored for ParamName in CACconfig, or "" when no row matches. A
        /// null ParamName is sent as "", which matches only a row whose ConfigName is empty.
        /// </summary>
        public string ReadGarlariaConfig(string ParamName)
        {
            string readConfig = "";

            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog="+ database_name+";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // The name is passed as a parameter, not spliced into the SQL text, so quotes in
                // ParamName cannot change the query.
                String strSQL = "select ConfigValue from CACconfig where ConfigName = @ConfigName";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@ConfigName", ParamName ?? "");
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                // Each Read overwrites readConfig, so if several rows share the name, the last row
                // in result order wins. GetString throws on a NULL ConfigValue.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        readConfig = rdr.GetString(0);
                    }
                }
                else
                {
                    Console.WriteLine("No data found." + strSQL);
                }
                // The using block would dispose the connection anyway; closing the reader first
                // releases the connection before Close.
                rdr.Close();
                connection.Close();
            }

            return readConfig;
        }

        /// <summary>
        /// Brings EquipmentList.EndpointID in line with the name-to-ID map that GetEndPointList
        /// fills. A stored ID is overwritten only when the row's name is a key in the map and the
        /// mapped ID is non-null and different. Always returns 0.
        /// </summary>
        public int UpdateEndpoint()
        {
            IDictionary<string, string> MachineList = new Dictionary<string, string>();

            SecurityAPI mySecurityAPI = new SecurityAPI();

            // The map is used with the equipment name as key and the endpoint ID as value, which
            // is how the comparison below reads it.
            mySecurityAPI.GetEndPointList(ref MachineList);

            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select Name, EndpointID from EquipmentList";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                string name;
                string id;

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Rows with a NULL Name are skipped because GetString throws on NULL and a
                        // NULL name could not be looked up anyway.
                        if (rdr.IsDBNull(0))
                            continue;

                        name = rdr.GetString(0);

                        if (!rdr.IsDBNull(1))
                        {
                            id = rdr.GetString(1);
                        }
                        else
                        {
                            // A NULL EndpointID is compared as "", so a mapped ID of "" counts as
                            // equal and leaves that row untouched.
                            id = "";
                        }
                        
                        // The default dictionary comparer is case-sensitive, so a name that
                        // differs only in letter case is treated as absent. Example: map
                        // {"PC1":"abc"}, row ("PC1","xyz") updates to "abc", while row
                        // ("PC1","abc") or ("pc1","xyz") does nothing.
                        if (MachineList.ContainsKey(name))
                        {
                            if (MachineList[name] != null && MachineList[name] != id)
                            {
                                // UpdateEquipmentID opens a second, separate connection while this
                                // reader still holds the first, so each changed row costs one more
                                // connection.
                                UpdateEquipmentID(name, MachineList[name]);
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No data found." + strSQL);
                }
                rdr.Close();
                connection.Close();
            }

            //wait for database updating
            System.Threading.Thread.Sleep(1000);

            return 0;
        }


        /// <summary>
        /// Sets EndpointID on every EquipmentList row with the given name, so duplicate names all
        /// get the same ID. Matching no row is not an error. Null arguments are sent as "".
        /// </summary>
        public int UpdateEquipmentID(string DeviceName, string DeviceID)
        {
            string connectionString = null;

            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "update EquipmentList set EndpointID = @EndpointID where Name = @Name";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@EndpointID", DeviceID ?? "");
                cmd.Parameters.AddWithValue("@Name", DeviceName ?? "");
                connection.Open();
                // Only the execute step is guarded; a failure in connection.Open above propagates
                // to the caller instead of being printed.
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("update failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

        /// <summary>
        /// Adds one CommandFeedback row whose FeedbackName is always 'CheckSecurity'. Nothing
        /// deduplicates, so each call adds another row.
        /// </summary>
        public int WriteDiagnosticsResult(string Result)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "insert into CommandFeedback(FeedbackName, FeedbackResult) values('CheckSecurity', @Result)";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@Result", Result ?? "");
                connection.Open();               
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("insert failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

        /// <summary>
        /// Sets DeviceName to TheParameter of the last 'ScanDevice' row read. With no such row
        /// DeviceName keeps the caller's value, so callers should preset it. The command row stays
        /// in the table until ClearCommandTable("ScanDevice") removes it, and a NULL TheParameter
        /// makes GetString throw.
        /// </summary>
        public int CheckCommandTable(ref string DeviceName)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select TheParameter from CommandTable where Command2Run = 'ScanDevice'";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        DeviceName = rdr.GetString(0);
                    }
                }
                rdr.Close();
                connection.Close();
            }


            return 0;
        }

        /// <summary>
        /// Returns true when at least one 'SecurityReport' row exists. Reading does not consume it,
        /// so the result stays true on every call until ClearCommandTable("SecurityReport") deletes
        /// the row, which ReportManagement does as soon as it sees true.
        /// </summary>
        public bool CheckReportCommand()
        {
            string connectionString = null;
            bool reportFlag = false;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select Command2Run from CommandTable where Command2Run = 'SecurityReport'";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    reportFlag = true;
                }
                rdr.Close();
                connection.Close();
            }

            return reportFlag;
        }

        /// <summary>
        /// Same check as CheckReportCommand, but for 'CheckSecurity' rows; it also leaves the rows
        /// in place for ClearCommandTable to remove.
        /// </summary>
        public bool CheckDiagnosticsRequest()
        {
            string connectionString = null;
            bool requestFlag = false;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select Command2Run from CommandTable where Command2Run = 'CheckSecurity'";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    requestFlag = true;
                }
                rdr.Close();
                connection.Close();
            }

            return requestFlag;
        }

        /// <summary>
        /// Deletes every CommandTable row whose Command2Run equals cType, so duplicate pending
        /// commands are cleared together. A null cType becomes "" and matches only empty commands.
        /// </summary>
        public int ClearCommandTable(string cType)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "delete from CommandTable where Command2Run = @Command";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@Command", cType ?? "");
                connection.Open();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("delete failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

        /// <summary>
        /// Copies the EndpointID of the last matching EquipmentList row into sID. When no row
        /// matches, sID keeps its previous value and a message is printed. A NULL EndpointID makes
        /// GetString throw. Always returns 0.
        /// </summary>
        public int FindEndpointIDByName(string sName, ref string sID)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select EndpointID from EquipmentList where Name = @Name";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@Name", sName ?? "");
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        sID = rdr.GetString(0);
                    }
                }
                else
                {
                    Console.WriteLine("No data found." + strSQL);
                }
                rdr.Close();
                connection.Close();
            }


            return 0;
        }

        /// <summary>
        /// Updates one of two columns depending on ScanStatus. When ScanStatus is non-null it is
        /// written to ScanStatus and Infected is ignored. When it is null, Infected.ToString()
        /// ("True" or "False") goes to MalwareStatus. Example: (id, null, true) sets MalwareStatus
        /// to "True". No row is created when none exists for EndpointID.
        /// </summary>
        public int UpdateEndpointStatus(string EndpointID, string ScanStatus, Boolean Infected)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            string strSQL = "";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // The null check selects both the target column here and the value bound to
                // @Status below, so the two stay paired.
                if (ScanStatus != null)
                    strSQL = "update SecurityStatus set ScanStatus = @Status where EndpointID = @EndpointID";
                else
                    strSQL = "update SecurityStatus set MalwareStatus = @Status where EndpointID = @EndpointID";

                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@Status", ScanStatus != null ? ScanStatus : Infected.ToString());
                cmd.Parameters.AddWithValue("@EndpointID", EndpointID ?? "");
                connection.Open();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("update failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

        /// <summary>
        /// Returns 1 if SecurityStatus has at least one row for EndpointID and 0 otherwise, letting
        /// a caller choose between UpdateEndpointStatus and InsertItemStatus.
        /// </summary>
        public int CheckStatusExistence(string EndpointID)
        {
            string connectionString = null;
            int existence = 0;

            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select Name from SecurityStatus where EndpointID = @EndpointID";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@EndpointID", EndpointID ?? "");
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    existence = 1;
                }
                rdr.Close();
                connection.Close();
            }

            return existence;
        }

        /// <summary>
        /// Inserts a new SecurityStatus row without checking for an existing one, so two calls for
        /// the same EndpointID create two rows. MalwareStatus is stored as "True" or "False", the
        /// same text UpdateEndpointStatus writes.
        /// </summary>
        public int InsertItemStatus(string Name, string EndpointID, string ScanStatus, Boolean Infected)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            string strSQL = "";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                strSQL = "insert into SecurityStatus (Name, EndpointID, ScanStatus, MalwareStatus) values(@Name, @EndpointID, @ScanStatus, @MalwareStatus)";

                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@Name", Name ?? "");
                cmd.Parameters.AddWithValue("@EndpointID", EndpointID ?? "");
                cmd.Parameters.AddWithValue("@ScanStatus", ScanStatus ?? "");
                cmd.Parameters.AddWithValue("@MalwareStatus", Infected.ToString());
                connection.Open();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("update failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }


            return 0;
        }

        /// <summary>
        /// Appends a TaskName row to SecurityTaskList. Duplicates are allowed, and
        /// DeleteFromTaskList later removes them all at once.
        /// </summary>
        public int InsertIntoTaskList(string TaskName)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            string strSQL = "";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                strSQL = "insert into SecurityTaskList (TaskName) values(@TaskName)";

                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@TaskName", TaskName ?? "");
                connection.Open();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("inserting failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

        /// <summary>
        /// COUNT(*) always returns exactly one int row, so GetInt32 reads it directly; an empty
        /// table gives 0.
        /// </summary>
        public int ReadTaskListCount()
        {
            string connectionString = null;
            int iCount = 0;

            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select count(*) from SecurityTaskList";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        iCount = rdr.GetInt32(0);
                    }
                }
                else
                {
                    Console.WriteLine("No data found." + strSQL);
                }
                rdr.Close();
                connection.Close();
            }

            return iCount;
        }

        /// <summary>
        /// Fills TaskList from index 0 with TaskName values in result order, storing at most
        /// ListLength entries. Extra rows are read and dropped, and unused slots keep their old
        /// contents. The array must hold at least ListLength items or the store throws. Example:
        /// ListLength 3 with 5 rows stores the first 3. Always returns true.
        /// </summary>
        public Boolean ReadTaskList(string[] TaskList, int ListLength)
        {
            string connectionString = null;
            int count = 0;

            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                String strSQL = "select TaskName from SecurityTaskList";
                SqlCommand cmd = new SqlCommand(strSQL, connection);
                connection.Open();

                // execute sql & load results in reader
                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // The cap keeps the method within the array when rows are added after a
                        // size was taken from ReadTaskListCount.
                        if (count < ListLength)
                        {
                            TaskList[count] = rdr.GetString(0);
                            count++;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No data found." + strSQL);
                }
                rdr.Close();
                connection.Close();
            }
            return true;
        }

        /// <summary>
        /// Removes every SecurityTaskList row with this TaskName, not just one.
        /// </summary>
        public int DeleteFromTaskList(string TaskName)
        {
            string connectionString = null;
            connectionString = "Data Source=" + server_name + ";" +
                                 "Initial Catalog=" + database_name + ";" +
                                 "Integrated Security=SSPI";

            string strSQL = "";
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                strSQL = "delete from  SecurityTaskList where TaskName = @TaskName";

                SqlCommand cmd = new SqlCommand(strSQL, connection);
                cmd.Parameters.AddWithValue("@TaskName", TaskName ?? "");
                connection.Open();
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("deleting failed." + strSQL);
                    Console.WriteLine(e.Message);
                }
                connection.Close();
            }

            return 0;
        }

    }
}
