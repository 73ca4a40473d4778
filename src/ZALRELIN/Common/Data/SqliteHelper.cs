/*
 * Runs parameterized SQL against one database file. Every Execute method builds its command
 * through CreateCommand, and all of them share the single connection field. Results come back as a
 * DataTable, a row count or a single value. After Dispose has cleared that field, no Execute
 * method may be called.
 */
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// One connection to a SQLite database file, opened by the first command (so the file is made
    /// then, and a broken file fails then); disposing closes it.
    /// </summary>
    public class SqliteHelper : IDisposable
    {
        private SqliteConnection connection;

        public SqliteHelper(string path, string password)
            : this(path, password, false)
        {
        }

        public SqliteHelper(string path, string password, bool readOnly)
        {
            // Only a writable database needs its folder to exist, so a read-only open leaves the
            // file system untouched. GetFullPath comes first because GetDirectoryName of a bare
            // name such as "drivers.db" is an empty string, which CreateDirectory rejects; the
            // full path yields the working folder instead.
            if (!readOnly)
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = path;
            builder.ReadOnly = readOnly;
            // A null or empty password leaves the Password key out of the connection string
            // entirely.
            if (!string.IsNullOrEmpty(password))
                builder.Password = password;
            connection = new SqliteConnection(builder.ConnectionString);
        }

        private SqliteCommand CreateCommand(string commandText, SqliteParameter[] parameters)
        {
            // The connection is opened once and then reused, so every later command runs on the
            // same open connection.
            if (connection.State != ConnectionState.Open)
                connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = commandText;
            // With no parameters passed, the params array is empty and nothing is added.
            command.Parameters.AddRange(parameters);
            return command;
        }

        public DataTable ExecuteDataTable(string commandText, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = CreateCommand(commandText, parameters))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
            {
                DataTable table = new DataTable();
                // The connection is already open here, so Fill leaves it open for the next
                // command.
                adapter.Fill(table);
                return table;
            }
        }

        public int ExecuteNonQuery(string commandText, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = CreateCommand(commandText, parameters))
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(string commandText, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = CreateCommand(commandText, parameters))
                return command.ExecuteScalar();
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
