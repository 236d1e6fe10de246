using System;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// A failed statement, raised on the user side with the SQL text that failed.
    /// </summary>
    public class SqlMsgException : Exception
    {
        public SqlMsgException(Exception inner, string sql) : base(inner.Message, inner)
        {
            Sql = sql;
        }

        /// <summary>The SQL text of the failed statement.</summary>
        public string Sql { get; private set; }
    }
}
