// Stand-in for SQL Server's client (System.Data.SqlClient): no SQL Server runs here, so these
// classes hold only the members Database.cs calls and hand the work on to SQLite. The database
// named by the connection string's Initial Catalog is the SQLite file <name>.db in the working folder.
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlConnection(string connectionString)
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // ReadWrite, not ReadWriteCreate: a database that does not exist is an error, as on a server.
            Inner = new SqliteConnection("Data Source=" + settings["Initial Catalog"] + ".db;Mode=ReadWrite");
        }

        public void Open()
        {
            Inner.Open();
            // WAL lets a connection write while another one's reader is still open.
            using (var pragma = Inner.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL";
                pragma.ExecuteNonQuery();
            }
        }

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();
    }

    public class SqlCommand
    {
        private readonly SqliteCommand inner;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            inner = connection.Inner.CreateCommand();
            inner.CommandText = cmdText;
        }

        public SqliteParameterCollection Parameters => inner.Parameters;

        public SqlDataReader ExecuteReader() => new SqlDataReader(inner.ExecuteReader());

        public int ExecuteNonQuery()
        {
            try
            {
                return inner.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlDataReader(SqliteDataReader reader) => inner = reader;

        public bool HasRows => inner.HasRows;

        public bool Read() => inner.Read();

        public string GetString(int i) => inner.GetString(i);

        public int GetInt32(int i) => inner.GetInt32(i);

        public bool IsDBNull(int i) => inner.IsDBNull(i);

        public void Close() => inner.Close();
    }

    public class SqlException : DbException
    {
        public SqlException(string message, Exception inner) : base(message, inner) { }
    }
}
