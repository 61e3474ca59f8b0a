// Stand-in for SimpleAdo.Sqlite (not served by NuGet here): hands on to Microsoft.Data.Sqlite,
// with the connection, command, parameter and reader members that CalveVik.leddb calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SimpleAdo
{
    public enum CommandBehavior { Default }
}

namespace SimpleAdo.Sqlite
{
    [Flags]
    public enum SqliteOpenFlags { ReadOnly = 1, ReadWrite = 2, Create = 4 }

    public class SqliteConnection : IDisposable
    {
        internal readonly Microsoft.Data.Sqlite.SqliteConnection Inner;
        internal readonly bool StoreDateTimeAsTicks;

        // a database file that does not exist yet is created, as the login expects
        public SqliteConnection(string databasePath, bool storeDateTimeAsTicks, SqliteOpenFlags openFlags, bool sharedCache)
        {
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = openFlags.HasFlag(SqliteOpenFlags.ReadOnly) && !openFlags.HasFlag(SqliteOpenFlags.ReadWrite)
                    ? Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly : Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                Cache = sharedCache ? Microsoft.Data.Sqlite.SqliteCacheMode.Shared : Microsoft.Data.Sqlite.SqliteCacheMode.Default,
                Pooling = false
            };
            Inner = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        }

        public void SafeOpen()
        {
            if (Inner.State != System.Data.ConnectionState.Open) Inner.Open();
        }

        public void SafeClose()
        {
            if (Inner.State != System.Data.ConnectionState.Closed) Inner.Close();
        }

        public void Dispose() => Inner.Dispose();
    }

    public class SqliteParameter
    {
        public string ParameterName { get; }
        public object Value { get; }

        public SqliteParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }
    }

    public class SqliteCommand : IDisposable
    {
        readonly SqliteConnection connection;
        readonly string commandText;
        public List<SqliteParameter> Parameters { get; } = new List<SqliteParameter>();

        public SqliteCommand(string commandText, SqliteConnection connection, bool prepare)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        internal Microsoft.Data.Sqlite.SqliteCommand Create()
        {
            var cmd = connection.Inner.CreateCommand();
            cmd.CommandText = commandText;
            foreach (var p in Parameters)
            {
                object value = p.Value ?? DBNull.Value;
                if (value is DateTime && connection.StoreDateTimeAsTicks) value = ((DateTime)value).Ticks;
                cmd.Parameters.AddWithValue(p.ParameterName, value);
            }
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (var cmd = Create()) return cmd.ExecuteNonQuery();
        }

        public void Dispose() { }
    }

    public class SqliteDataReader : IDisposable
    {
        readonly Microsoft.Data.Sqlite.SqliteCommand command;
        readonly Microsoft.Data.Sqlite.SqliteDataReader reader;

        public SqliteDataReader(SqliteCommand command, CommandBehavior behavior)
        {
            this.command = command.Create();
            reader = this.command.ExecuteReader();
        }

        public int FieldCount => reader.FieldCount;

        public string GetColumnName(int i) => reader.GetName(i);

        // the declared type of the column in lower case (text, integer, datetime, bit, ...)
        public string GetColumnDeclaredDataType(int i, bool withSize)
        {
            try
            {
                string type = reader.GetDataTypeName(i).ToLowerInvariant();
                return withSize || type.IndexOf('(') < 0 ? type : type.Substring(0, type.IndexOf('('));
            }
            catch (Exception)
            {
                return "";
            }
        }

        public bool Read() => reader.Read();

        public object this[int i]
        {
            get
            {
                object value = reader.GetValue(i);
                if (value is DBNull) return value;
                string type = GetColumnDeclaredDataType(i, false);
                if (type == "datetime")
                    return value is long ? new DateTime((long)value) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                if (type == "bit") return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return value;
            }
        }

        public void Dispose()
        {
            reader.Dispose();
            command.Dispose();
        }
    }
}
