// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data.Database, whose package no registry here
// serves. Written from the library's callers: it holds only the members they use and hands every
// call on to ADO.NET through the DbProviderFactory it is built with.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// A database reached through one connection string and one ADO.NET provider. A command whose
    /// connection the caller already set and opened runs there, in the command's transaction;
    /// otherwise the database opens a connection of its own and closes it afterwards.
    /// </summary>
    public class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        public Database(string connectionString, DbProviderFactory factory)
        {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        /// <summary>A new, unopened connection to this database.</summary>
        public virtual DbConnection CreateConnection()
        {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }

        public virtual DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(query, CommandType.Text);
        }

        public virtual DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(storedProcedureName, CommandType.StoredProcedure);
        }

        /// <summary>
        /// Adds an input parameter; "@" is put before a name that lacks it and null is sent as
        /// DBNull.
        /// </summary>
        public virtual void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter param = CreateParameter(command, name, dbType);
            param.Value = value ?? DBNull.Value;
        }

        /// <summary>Adds an input parameter that a data adapter fills from a DataTable column.</summary>
        public virtual void AddInParameter(DbCommand command, string name, DbType dbType, string sourceColumn, DataRowVersion sourceVersion)
        {
            DbParameter param = CreateParameter(command, name, dbType);
            param.SourceColumn = sourceColumn;
            param.SourceVersion = sourceVersion;
        }

        /// <summary>Fills a new DataSet from the command; its first result is Tables[0].</summary>
        public virtual DataSet ExecuteDataSet(DbCommand command)
        {
            return Run(command, delegate
            {
                DataSet ds = new DataSet();
                using (DbDataAdapter adapter = factory.CreateDataAdapter())
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(ds);
                }
                return ds;
            });
        }

        public virtual DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            Enlist(command, transaction);
            return ExecuteDataSet(command);
        }

        public virtual int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, command.ExecuteNonQuery);
        }

        public virtual object ExecuteScalar(DbCommand command)
        {
            return Run(command, command.ExecuteScalar);
        }

        /// <summary>
        /// A reader over the command's result. When the database opened the connection itself, the
        /// connection closes with the reader.
        /// </summary>
        public virtual IDataReader ExecuteReader(DbCommand command)
        {
            if (IsOpen(command.Connection))
            {
                return command.ExecuteReader();
            }
            DbConnection conn = CreateConnection();
            conn.Open();
            command.Connection = conn;
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Writes the added, modified and deleted rows of dataSet.Tables[tableName] with the given
        /// commands (any of them may be null) inside the transaction; returns the rows affected.
        /// </summary>
        public int UpdateDataSet(DataSet dataSet, string tableName, DbCommand insertCommand, DbCommand updateCommand, DbCommand deleteCommand, DbTransaction transaction)
        {
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                adapter.InsertCommand = Enlist(insertCommand, transaction);
                adapter.UpdateCommand = Enlist(updateCommand, transaction);
                adapter.DeleteCommand = Enlist(deleteCommand, transaction);
                return adapter.Update(dataSet, tableName);
            }
        }

        private DbCommand CreateCommand(string text, CommandType type)
        {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandText = text;
            cmd.CommandType = type;
            return cmd;
        }

        private static DbParameter CreateParameter(DbCommand command, string name, DbType dbType)
        {
            DbParameter param = command.CreateParameter();
            param.ParameterName = name.StartsWith("@") ? name : "@" + name;
            param.DbType = dbType;
            param.Direction = ParameterDirection.Input;
            command.Parameters.Add(param);
            return param;
        }

        private static DbCommand Enlist(DbCommand command, DbTransaction transaction)
        {
            if (command != null && transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            return command;
        }

        private static bool IsOpen(DbConnection conn)
        {
            return conn != null && conn.State == ConnectionState.Open;
        }

        /// <summary>Runs the work on the command's open connection, or on one of its own.</summary>
        private T Run<T>(DbCommand command, Func<T> work)
        {
            if (IsOpen(command.Connection))
            {
                return work();
            }
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                try
                {
                    return work();
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
