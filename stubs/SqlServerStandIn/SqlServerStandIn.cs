// Stand-in for SQL Server itself, which cannot run here and whose T-SQL no package executes. It is
// an ADO.NET provider that executes no SQL: it records every command that reaches it, with its
// parameters and whether it ran in a transaction, plus each commit and rollback, and answers what
// the caller queued for it. Used only by the tests and the example, never by the library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>One command as it reached the stand-in, or a commit or rollback.</summary>
    public class ExecutedCommand
    {
        /// <summary>The command text or procedure name; "COMMIT" or "ROLLBACK" for a transaction end.</summary>
        public string Text { get; set; }
        public CommandType CommandType { get; set; }
        /// <summary>Each parameter's name without "@" and the value it had when the command ran.</summary>
        public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();
        /// <summary>Each parameter's DbType, by its name without "@" (any case).</summary>
        public Dictionary<string, DbType> DbTypes { get; } = new Dictionary<string, DbType>(StringComparer.OrdinalIgnoreCase);
        public bool InTransaction { get; set; }

        /// <summary>The value of the named parameter (name without "@").</summary>
        public object this[string name]
        {
            get { return Parameters.First(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value; }
        }

        public bool HasParameter(string name)
        {
            return Parameters.Any(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Text + (Parameters.Count == 0 ? "" : " [" + string.Join(", ", Parameters.Select(p => p.Key + "=" + p.Value)) + "]");
        }
    }

    /// <summary>
    /// The provider factory that DbProviderFactories hands out for the stand-in. Answers are
    /// matched on a fragment of the command text or of a parameter line "@name=value"; the newest
    /// match wins and answers stay until a reset. With nothing queued a reading command gets one
    /// empty table, a scalar is null and a non-query reports 1 row.
    /// </summary>
    public sealed class StandInFactory : DbProviderFactory
    {
        public const string InvariantName = "SqlServerStandIn";
        public static readonly StandInFactory Instance = new StandInFactory();

        private class Answer
        {
            public string Fragment;
            public DataTable[] Tables;
            public bool HasScalar;
            public object Scalar;
            public int? Rows;
            public string Error;
        }

        private static readonly List<Answer> answers = new List<Answer>();

        /// <summary>Every command, commit and rollback received since the last reset, in order.</summary>
        public static List<ExecutedCommand> Executed { get; } = new List<ExecutedCommand>();

        /// <summary>Registers the stand-in and points DB_PROVIDER at it.</summary>
        public static void Register()
        {
            DbProviderFactories.RegisterFactory(InvariantName, Instance);
            Environment.SetEnvironmentVariable("DB_PROVIDER", InvariantName);
        }

        /// <summary>Forgets every answer and every recorded command.</summary>
        public static void Reset()
        {
            answers.Clear();
            Executed.Clear();
        }

        /// <summary>Result tables for a reading command whose text contains the fragment.</summary>
        public static void AnswerTables(string fragment, params DataTable[] tables)
        {
            answers.Add(new Answer { Fragment = fragment, Tables = tables });
        }

        public static void AnswerScalar(string fragment, object value)
        {
            answers.Add(new Answer { Fragment = fragment, HasScalar = true, Scalar = value });
        }

        public static void AnswerRowsAffected(string fragment, int rows)
        {
            answers.Add(new Answer { Fragment = fragment, Rows = rows });
        }

        /// <summary>A command whose text contains the fragment fails with this message.</summary>
        public static void AnswerError(string fragment, string message)
        {
            answers.Add(new Answer { Fragment = fragment, Error = message });
        }

        /// <summary>The recorded commands whose text contains the fragment.</summary>
        public static List<ExecutedCommand> Find(string fragment)
        {
            return Executed.Where(c => c.Text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>A table with the given column names and rows, for answers.</summary>
        public static DataTable Table(string columns, params object[][] rows)
        {
            DataTable dt = new DataTable();
            foreach (string name in columns.Split(','))
            {
                dt.Columns.Add(name.Trim(), rows.Length > 0 && rows[0][dt.Columns.Count] != null && rows[0][dt.Columns.Count] != DBNull.Value ? rows[0][dt.Columns.Count].GetType() : typeof(object));
            }
            foreach (object[] row in rows)
            {
                dt.Rows.Add(row);
            }
            return dt;
        }

        internal static void Record(StandInCommand cmd)
        {
            ExecutedCommand rec = new ExecutedCommand { Text = cmd.CommandText, CommandType = cmd.CommandType, InTransaction = cmd.Transaction != null };
            foreach (DbParameter p in cmd.Parameters)
            {
                rec.Parameters.Add(new KeyValuePair<string, object>(p.ParameterName.TrimStart('@'), p.Value));
                rec.DbTypes[p.ParameterName.TrimStart('@')] = p.DbType;
            }
            Executed.Add(rec);
            Answer error = Match(MatchText(cmd), a => a.Error != null);
            if (error != null)
            {
                throw new StandInException(error.Error);
            }
        }

        /// <summary>
        /// What an answer's fragment is looked for in: the command text, then one line
        /// "@name=value" for each parameter, so an answer can also pick a parameter value.
        /// </summary>
        internal static string MatchText(DbCommand cmd)
        {
            return cmd.CommandText + string.Concat(cmd.Parameters.Cast<DbParameter>().Select(p => "\n@" + p.ParameterName.TrimStart('@') + "=" + p.Value));
        }

        internal static void RecordEnd(string what)
        {
            Executed.Add(new ExecutedCommand { Text = what, CommandType = CommandType.Text, InTransaction = true });
        }

        private static Answer Match(string text, Func<Answer, bool> kind)
        {
            return answers.LastOrDefault(a => kind(a) && text.IndexOf(a.Fragment, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static DataTable[] TablesFor(string text)
        {
            Answer a = Match(text, x => x.Tables != null);
            if (a != null)
            {
                return a.Tables.Select(t => t.Copy()).ToArray();
            }
            DataTable empty = new DataTable();
            empty.Columns.Add("Column1");
            return new[] { empty };
        }

        internal static object ScalarFor(string text)
        {
            Answer a = Match(text, x => x.HasScalar);
            if (a != null)
            {
                return a.Scalar;
            }
            Answer t = Match(text, x => x.Tables != null);
            return t != null && t.Tables.Length > 0 && t.Tables[0].Rows.Count > 0 ? t.Tables[0].Rows[0][0] : null;
        }

        internal static int RowsFor(string text)
        {
            Answer a = Match(text, x => x.Rows.HasValue);
            return a != null ? a.Rows.Value : 1;
        }

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbParameter CreateParameter() { return new StandInParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    /// <summary>The error a command fails with when a test queued one for it.</summary>
    public class StandInException : DbException
    {
        public StandInException(string message) : base(message) { }
    }

    public class StandInConnection : DbConnection
    {
        private ConnectionState state = ConnectionState.Closed;

        public override string ConnectionString { get; set; }
        public override string Database { get { return "StandIn"; } }
        public override string DataSource { get { return "StandIn"; } }
        public override string ServerVersion { get { return "16.0"; } }
        public override ConnectionState State { get { return state; } }
        public override void Open() { state = ConnectionState.Open; }
        public override void Close() { state = ConnectionState.Closed; }
        public override void ChangeDatabase(string databaseName) { }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (state != ConnectionState.Open)
            {
                throw new InvalidOperationException("BeginTransaction requires an open connection.");
            }
            return new StandInTransaction(this, isolationLevel);
        }

        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }
    }

    public class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        private readonly IsolationLevel level;

        public StandInTransaction(StandInConnection connection, IsolationLevel level)
        {
            this.connection = connection;
            this.level = level;
        }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return level; } }
        public override void Commit() { StandInFactory.RecordEnd("COMMIT"); }
        public override void Rollback() { StandInFactory.RecordEnd("ROLLBACK"); }
    }

    public class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection parameters = new StandInParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.None;
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new StandInParameter(); }

        private void Start()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command needs an open connection.");
            }
            StandInFactory.Record(this);
        }

        public override int ExecuteNonQuery()
        {
            Start();
            return StandInFactory.RowsFor(StandInFactory.MatchText(this));
        }

        public override object ExecuteScalar()
        {
            Start();
            return StandInFactory.ScalarFor(StandInFactory.MatchText(this));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Start();
            // Nothing holds the connection, so CommandBehavior.CloseConnection needs no work here.
            return new DataTableReader(StandInFactory.TablesFor(StandInFactory.MatchText(this)));
        }
    }

    public class StandInParameter : DbParameter
    {
        private DataRowVersion sourceVersion = DataRowVersion.Current;

        public override DbType DbType { get; set; } = DbType.AnsiString;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get { return sourceVersion; } set { sourceVersion = value; } }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.AnsiString; }
    }

    public class StandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }

    public class StandInDataAdapter : DbDataAdapter
    {
    }
}
