/*
 * Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0, Windows-native): only the members
 * the repository calls. Each .sdf path maps to a MariaDB database (file name plus a hash of the
 * full path); the .sdf file itself is only a marker written by SqlCeEngine.CreateDatabase. Server,
 * user and password come from SQLCE_SERVER, SQLCE_USER and SQLCE_PASSWORD (defaults localhost,
 * sqlce, sqlce). Sessions run in sql_mode MSSQL so the [bracketed] names of the given SQL work;
 * bracketed type names and the checks on information_schema are turned into MariaDB's forms.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return TryGetValue("Data Source", out object v) ? (string)v : null; }
            set { this["Data Source"] = value; }
        }

        public string Password
        {
            get { return TryGetValue("Password", out object v) ? (string)v : null; }
            set { this["Password"] = value; }
        }

        /// <summary>
        /// The MariaDB database that stands for the .sdf file.
        /// </summary>
        internal string DatabaseName
        {
            get
            {
                string path = Path.GetFullPath(DataSource);
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(path));
                    return Path.GetFileNameWithoutExtension(path) + "_" + BitConverter.ToString(hash, 0, 6).Replace("-", "");
                }
            }
        }

        internal string ServerConnectionString(bool withDatabase)
        {
            var b = new MySqlConnectionStringBuilder
            {
                Server = Environment.GetEnvironmentVariable("SQLCE_SERVER") ?? "localhost",
                UserID = Environment.GetEnvironmentVariable("SQLCE_USER") ?? "sqlce",
                Password = Environment.GetEnvironmentVariable("SQLCE_PASSWORD") ?? "sqlce",
                SslMode = MySqlSslMode.None,
                AllowUserVariables = true
            };
            if (withDatabase)
            {
                b.Database = DatabaseName;
            }
            return b.ConnectionString;
        }
    }

    public class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// A new file is a new, empty database: one left over from an earlier file is dropped.
        /// </summary>
        public void CreateDatabase()
        {
            var builder = new SqlCeConnectionStringBuilder(connectionString);
            using (var conn = new MySqlConnection(builder.ServerConnectionString(false)))
            {
                conn.Open();
                string name = builder.DatabaseName;
                new MySqlCommand("DROP DATABASE IF EXISTS `" + name + "`; CREATE DATABASE `" + name + "` CHARACTER SET utf8mb4", conn).ExecuteNonQuery();
            }
            File.WriteAllText(builder.DataSource, builder.DatabaseName);
        }
    }

    public class SqlCeConnection : DbConnection
    {
        internal MySqlConnection Inner = new MySqlConnection();
        private string connectionString;

        public SqlCeConnection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        public SqlCeConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                Inner.ConnectionString = new SqlCeConnectionStringBuilder(value).ServerConnectionString(true);
            }
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return new SqlCeConnectionStringBuilder(connectionString).DataSource; } }
        public override string ServerVersion { get { return "4.0"; } }
        public override ConnectionState State { get { return Inner.State; } }
        protected override DbProviderFactory DbProviderFactory { get { return SqlCeProviderFactory.Instance; } }

        public override void Open()
        {
            if (!File.Exists(DataSource))
            {
                throw new SqlCeException("The database file cannot be found: " + DataSource);
            }
            Inner.Open();
            new MySqlCommand("SET SESSION sql_mode = 'MSSQL'", Inner).ExecuteNonQuery();
        }

        public override void Close()
        {
            Inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public new SqlCeTransaction BeginTransaction()
        {
            return (SqlCeTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        public new SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message)
        {
        }
    }

    public class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;
        internal readonly MySqlTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, MySqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public class SqlCeParameter : DbParameter
    {
        public SqlCeParameter()
        {
        }

        public SqlCeParameter(string name, SqlDbType type)
        {
            ParameterName = name;
        }

        public SqlCeParameter(string name, SqlDbType type, int size)
        {
            ParameterName = name;
            Size = size;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { }
    }

    public class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly Collections.Generic.List<DbParameter> list = new Collections.Generic.List<DbParameter>();

        public SqlCeParameter AddWithValue(string name, object value)
        {
            var p = new SqlCeParameter { ParameterName = name, Value = value };
            list.Add(p);
            return p;
        }

        public override int Count { get { return list.Count; } }
        public override object SyncRoot { get { return list; } }
        public override int Add(object value) { list.Add((DbParameter)value); return list.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { list.Clear(); }
        public override bool Contains(object value) { return list.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((Collections.ICollection)list).CopyTo(array, index); }
        public override Collections.IEnumerator GetEnumerator() { return list.GetEnumerator(); }
        public override int IndexOf(object value) { return list.IndexOf((DbParameter)value); }
        public override int IndexOf(string name) { return list.FindIndex(p => p.ParameterName.TrimStart('@') == name.TrimStart('@')); }
        public override void Insert(int index, object value) { list.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { list.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { list.RemoveAt(index); }
        public override void RemoveAt(string name) { list.RemoveAt(IndexOf(name)); }
        protected override DbParameter GetParameter(int index) { return list[index]; }
        protected override DbParameter GetParameter(string name) { return list[IndexOf(name)]; }
        protected override void SetParameter(int index, DbParameter value) { list[index] = value; }
        protected override void SetParameter(string name, DbParameter value) { list[IndexOf(name)] = value; }
    }

    public class SqlCeCommand : DbCommand
    {
        private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();
        private readonly MySqlCommand inner = new MySqlCommand();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        public new SqlCeParameterCollection Parameters { get { return parameters; } }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SqlCeParameter(); }

        /// <summary>
        /// Turns SQL CE forms that MariaDB lacks into MariaDB's: [type] names, ntext, and the table
        /// check of information_schema, which in a .sdf only sees that file's tables.
        /// </summary>
        private MySqlCommand Prepared()
        {
            string sql = Regex.Replace(CommandText, @"\[(nvarchar|ntext|datetime|bigint|int)\]", m => m.Groups[1].Value == "ntext" ? "longtext" : m.Groups[1].Value);
            sql = Regex.Replace(sql, @"information_schema\.tables WHERE", "information_schema.tables WHERE table_schema = DATABASE() AND", RegexOptions.IgnoreCase);
            inner.CommandText = sql;
            inner.CommandType = CommandType;
            inner.CommandTimeout = CommandTimeout;
            inner.Connection = ((SqlCeConnection)DbConnection).Inner;
            inner.Transaction = ((SqlCeTransaction)DbTransaction)?.Inner;
            inner.Parameters.Clear();
            foreach (DbParameter p in parameters)
            {
                object value = p.Value is Data.SqlTypes.SqlDateTime d ? (d.IsNull ? DBNull.Value : (object)d.Value) : p.Value;
                inner.Parameters.AddWithValue(p.ParameterName, value ?? DBNull.Value);
            }
            return inner;
        }

        public override int ExecuteNonQuery() { return Prepared().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Prepared().ExecuteScalar(); }

        /// <summary>
        /// SQL CE lets a connection read more than one result at a time (lazy loading does), MariaDB
        /// doesn't: the rows are read in full and handed back from memory.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var table = new DataTable();
            using (MySqlDataReader reader = Prepared().ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    table.Columns.Add(table.Columns.Contains(name) ? name + "_" + i : name, reader.GetFieldType(i));
                }
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            if ((behavior & CommandBehavior.CloseConnection) != 0)
            {
                DbConnection.Close();
            }
            return new BufferedReader(table);
        }

        /// <summary>
        /// COUNT gives int in SQL CE and bigint in MariaDB, SUM of bigint gives bigint in SQL CE and
        /// decimal in MariaDB: the typed getters convert.
        /// </summary>
        private class BufferedReader : DbDataReader
        {
            private readonly DataTableReader rows;

            public BufferedReader(DataTable table)
            {
                rows = table.CreateDataReader();
            }

            public override int GetInt32(int ordinal) { return Convert.ToInt32(rows.GetValue(ordinal)); }
            public override long GetInt64(int ordinal) { return Convert.ToInt64(rows.GetValue(ordinal)); }
            public override int Depth { get { return 0; } }
            public override int FieldCount { get { return rows.FieldCount; } }
            public override bool HasRows { get { return rows.HasRows; } }
            public override bool IsClosed { get { return rows.IsClosed; } }
            public override int RecordsAffected { get { return rows.RecordsAffected; } }
            public override object this[int ordinal] { get { return rows[ordinal]; } }
            public override object this[string name] { get { return rows[name]; } }
            public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(rows.GetValue(ordinal)); }
            public override byte GetByte(int ordinal) { return rows.GetByte(ordinal); }
            public override long GetBytes(int ordinal, long offset, byte[] buffer, int at, int length) { return rows.GetBytes(ordinal, offset, buffer, at, length); }
            public override char GetChar(int ordinal) { return rows.GetChar(ordinal); }
            public override long GetChars(int ordinal, long offset, char[] buffer, int at, int length) { return rows.GetChars(ordinal, offset, buffer, at, length); }
            public override string GetDataTypeName(int ordinal) { return rows.GetDataTypeName(ordinal); }
            public override DateTime GetDateTime(int ordinal) { return rows.GetDateTime(ordinal); }
            public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(rows.GetValue(ordinal)); }
            public override double GetDouble(int ordinal) { return Convert.ToDouble(rows.GetValue(ordinal)); }
            public override Collections.IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
            public override Type GetFieldType(int ordinal) { return rows.GetFieldType(ordinal); }
            public override float GetFloat(int ordinal) { return Convert.ToSingle(rows.GetValue(ordinal)); }
            public override Guid GetGuid(int ordinal) { return rows.GetGuid(ordinal); }
            public override short GetInt16(int ordinal) { return Convert.ToInt16(rows.GetValue(ordinal)); }
            public override string GetName(int ordinal) { return rows.GetName(ordinal); }
            public override int GetOrdinal(string name) { return rows.GetOrdinal(name); }
            public override string GetString(int ordinal) { return rows.GetString(ordinal); }
            public override object GetValue(int ordinal) { return rows.GetValue(ordinal); }
            public override int GetValues(object[] values) { return rows.GetValues(values); }
            public override bool IsDBNull(int ordinal) { return rows.IsDBNull(ordinal); }
            public override bool NextResult() { return rows.NextResult(); }
            public override bool Read() { return rows.Read(); }
        }
    }

    public class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() { return new SqlCeConnection(); }
        public override DbCommand CreateCommand() { return new SqlCeCommand(); }
        public override DbParameter CreateParameter() { return new SqlCeParameter(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new SqlCeConnectionStringBuilder(); }
    }
}
