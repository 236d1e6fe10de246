using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// Builds the application's Database and helps with SQL Server temp tables.
    /// </summary>
    public static class DatabaseService
    {
        private static readonly Dictionary<Type, string> SqlTypes = new Dictionary<Type, string>
        {
            { typeof(int), "INT" }, { typeof(short), "SMALLINT" }, { typeof(long), "BIGINT" }, { typeof(byte), "TINYINT" },
            { typeof(decimal), "DECIMAL(19,4)" }, { typeof(double), "FLOAT" }, { typeof(float), "REAL" }, { typeof(bool), "BIT" },
            { typeof(DateTime), "DATETIME" }, { typeof(Guid), "UNIQUEIDENTIFIER" }, { typeof(byte[]), "VARBINARY(MAX)" }
        };

        static DatabaseService()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
        }

        /// <summary>
        /// The application's database: the provider named by the setting DB_PROVIDER (default
        /// System.Data.SqlClient) and the connection string DB_CONNECTION_STRING. Nothing connects
        /// until a command runs.
        /// </summary>
        public static Database NewDatabase()
        {
            string provider = Environment.GetEnvironmentVariable("DB_PROVIDER");
            if (string.IsNullOrEmpty(provider))
            {
                provider = "System.Data.SqlClient";
            }
            return new Database(Environment.GetEnvironmentVariable("DB_CONNECTION_STRING"), DbProviderFactories.GetFactory(provider));
        }

        /// <summary>
        /// A fresh global temp-table name ("##" and a GUID without hyphens); no table is created.
        /// The name is a plain identifier, so it may be used with or without brackets.
        /// </summary>
        public static string NewTempTableName()
        {
            return "##" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Creates a new temp table with the columns of the DataTable and inserts its rows, on the
        /// given connection, which is opened when closed and left open. Returns the table's name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable table)
        {
            return DataTableToSqlTmpTable(db, conn, null, table);
        }

        /// <summary>
        /// As DataTableToSqlTmpTable(db, conn, table), inside the transaction when one is given.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable table)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            string tableName = NewTempTableName();
            List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
            string columnList = string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"));
            Execute(db, conn, trans, "CREATE TABLE [" + tableName + "] (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "] " + SqlType(c) + " NULL")) + ")", null);
            string insert = "INSERT INTO [" + tableName + "] (" + columnList + ") VALUES (" + string.Join(", ", columns.Select(c => "@p" + c.Ordinal)) + ")";
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    Execute(db, conn, trans, insert, cmd => columns.ForEach(c => db.AddInParameter(cmd, "p" + c.Ordinal, DbTypeOf(c.DataType), row[c])));
                }
            }
            return tableName;
        }

        /// <summary>
        /// Creates an index named indexName on the columns (comma-separated) of a table, on the
        /// caller's connection and, when given, its transaction; isClustered makes it clustered.
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, string tableName, string columnNames, string indexName, bool isClustered)
        {
            Execute(db, conn, trans, IndexSql(tableName, columnNames, indexName, isClustered), null);
        }

        /// <summary>The CREATE INDEX statement that CreateIndex runs.</summary>
        internal static string IndexSql(string tableName, string columnNames, string indexName, bool isClustered)
        {
            string columns = string.Join(", ", columnNames.Split(',').Select(c => "[" + c.Trim() + "]"));
            return "CREATE " + (isClustered ? "CLUSTERED" : "NONCLUSTERED") + " INDEX [" + indexName + "] ON [" + tableName + "] (" + columns + ")";
        }

        /// <summary>
        /// Creates the empty table newTableName with the columns of sourceTableName, less those in
        /// the comma-separated excludedColumns (compared trimmed and without case), on the
        /// connection inside the transaction.
        /// </summary>
        public static void CopyTableStructure(DbConnection conn, DbTransaction trans, string sourceTableName, string newTableName, string excludedColumns)
        {
            HashSet<string> excluded = new HashSet<string>(excludedColumns.Split(',').Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
            List<string> columns = new List<string>();
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@TableName) ORDER BY column_id";
                DbParameter param = cmd.CreateParameter();
                param.ParameterName = "@TableName";
                param.DbType = DbType.AnsiString;
                param.Value = sourceTableName;
                cmd.Parameters.Add(param);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = Convert.ToString(reader[0]);
                        if (!excluded.Contains(name))
                        {
                            columns.Add("[" + name + "]");
                        }
                    }
                }
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT TOP 0 " + string.Join(", ", columns) + " INTO [" + newTableName + "] FROM [" + sourceTableName + "]";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a one-value query with AnsiString parameters (names and values alternate in
        /// nameValues) on the given connection and transaction, or on a connection of its own
        /// when none is given; a failure is logged with the SQL and raised again.
        /// </summary>
        internal static object Scalar(Database db, DbConnection conn, DbTransaction trans, string source, string sql, params string[] nameValues)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    db.AddInParameter(cmd, nameValues[i], DbType.AnsiString, nameValues[i + 1]);
                }
                cmd.Connection = conn;
                cmd.Transaction = trans;
                try
                {
                    return db.ExecuteScalar(cmd);
                }
                catch (Exception ex)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog(source, ex, sql);
                    throw;
                }
            }
        }

        private static void Execute(Database db, DbConnection conn, DbTransaction trans, string sql, Action<DbCommand> addParameters)
        {
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                addParameters?.Invoke(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        private static string SqlType(DataColumn column)
        {
            string sqlType;
            if (SqlTypes.TryGetValue(column.DataType, out sqlType))
            {
                return sqlType;
            }
            return column.MaxLength > 0 && column.MaxLength <= 4000 ? "NVARCHAR(" + column.MaxLength + ")" : "NVARCHAR(4000)";
        }

        private static DbType DbTypeOf(Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return DbType.String;
            }
            return (DbType)Enum.Parse(typeof(DbType), Type.GetTypeCode(type) == TypeCode.Object ? (type == typeof(Guid) ? "Guid" : "Binary") : Type.GetTypeCode(type).ToString());
        }
    }
}
