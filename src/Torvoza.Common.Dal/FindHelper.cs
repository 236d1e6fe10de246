using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Builds a search's WHERE conditions and their parameters from a condition DataSet.
    /// The condition DataSet holds one table (any name) whose first row carries the search; further
    /// rows and tables are not read. Each column is a condition, named by AddCondition's
    /// conditionName (not its fieldName; matched without regard to case), e.g. "Manual_ID",
    /// "OrderStatusID" or "RetailOrderDateBegin", and its value, as text or of the column's type,
    /// is what is searched for. A null DataSet, one without a table or row, a missing column, or a
    /// null, DBNull or empty value adds no filter.
    /// </summary>
    public class FindHelper
    {
        private readonly DataRow conditions;
        private readonly StringBuilder sql = new StringBuilder();
        private readonly List<FindParameter> parameters = new List<FindParameter>();

        public FindHelper(DataSet conditions)
        {
            if (conditions != null && conditions.Tables.Count > 0 && conditions.Tables[0].Rows.Count > 0)
            {
                this.conditions = conditions.Tables[0].Rows[0];
            }
        }

        /// <summary>The parameters of the conditions added so far.</summary>
        public List<FindParameter> Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// Adds a LIKE filter on fieldName that finds the value anywhere in the field (the
        /// parameter's value is wrapped in %...%); callers pass "=" where they need an exact match.
        /// </summary>
        public void AddCondition(string conditionName, string fieldName, DbType dbType)
        {
            AddCondition(conditionName, fieldName, dbType, "LIKE");
        }

        /// <summary>
        /// Adds " AND fieldName compareOperator @conditionname" (the name in lower case) and its
        /// parameter when the condition set carries a value for conditionName. With "LIKE" the
        /// value is wrapped in %...%.
        /// </summary>
        public void AddCondition(string conditionName, string fieldName, DbType dbType, string compareOperator)
        {
            if (conditions == null || !conditions.Table.Columns.Contains(conditionName))
            {
                return;
            }
            object value = conditions[conditionName];
            if (value == null || value == DBNull.Value || value.ToString() == "")
            {
                return;
            }
            string name = conditionName.ToLower();
            if (compareOperator.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
            {
                value = "%" + value + "%";
            }
            sql.Append(" AND " + fieldName + " " + compareOperator + " @" + name);
            parameters.Add(new FindParameter { Name = name, DbType = dbType, Value = value });
        }

        /// <summary>The conditions added, each starting with " AND ".</summary>
        public string GetConditionSQL()
        {
            return sql.ToString();
        }
    }

    /// <summary>
    /// One parameter of a FindHelper condition.
    /// </summary>
    public class FindParameter
    {
        public string Name { get; set; }
        public DbType DbType { get; set; }
        public object Value { get; set; }
    }
}
