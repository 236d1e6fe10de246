/*
 * Checks how Find and Find2 turn a condition DataSet into the filter of a query on
 * vKS2_RetailOrder, and that they return the answered rows in a table named KS2_RetailOrder.
 * Conditions builds the input, Where cuts the recorded SQL down to its filter, and the tests
 * compare that clause and the bound parameters exactly. Condition order, spacing and lowercase
 * parameter names therefore all matter.
 */
using System.Data;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class FindOrderTests : StandInTest
    {
        private const string Search = "FROM vKS2_RetailOrder A";

        /// <summary>A condition set: one table, one row, a column per condition.</summary>
        private static DataSet Conditions(params string[] nameValuePairs)
        {
            DataTable dt = new DataTable("Condition");
            // Names sit at even positions and their values at the next odd position; ("Manual_ID",
            // "M-01") gives a Manual_ID column holding M-01 in the single row.
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                dt.Columns.Add(nameValuePairs[i]);
            }
            DataRow row = dt.NewRow();
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                row[nameValuePairs[i]] = nameValuePairs[i + 1];
            }
            dt.Rows.Add(row);
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        private static string Where(ExecutedCommand cmd)
        {
            // Keeps the SQL from " WHERE 1 = 1" to the end, with trailing whitespace removed, so
            // the whole filter is compared as one string.
            return cmd.Text.Substring(cmd.Text.IndexOf(" WHERE 1 = 1")).TrimEnd();
        }

        private static void AnswerOrders()
        {
            StandInFactory.AnswerTables(Search, StandInFactory.Table("RetailOrderID,Manual_ID",
                new object[] { "R1", "M-01" }, new object[] { "R2", "M-011" }));
        }

        [Fact]
        public void Find_SendsTheTwoFiltersAndReturnsTheRowsInTableKS2_RetailOrder()
        {
            AnswerOrders();

            DataSet ds = new KS2_RetailOrder().Find(Conditions("Manual_ID", "M-01", "OperatorStatusID", "0"));

            Assert.Equal("KS2_RetailOrder", ds.Tables[0].TableName);
            Assert.Equal(new object[] { "R1", "R2" }, ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["RetailOrderID"]));
            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            // Manual_ID is matched with LIKE against the value wrapped in %, while
            // OperatorStatusID is compared for equality. Clauses follow the column order, and each
            // parameter is named after its column in lowercase.
            Assert.Equal(" WHERE 1 = 1 AND A.Manual_ID LIKE @manual_id AND A.OperatorStatusID = @operatorstatusid", Where(cmd));
            Assert.Equal(new[] { "manual_id", "operatorstatusid" }, cmd.Parameters.Select(p => p.Key));
            Assert.Equal("%M-01%", cmd["manual_id"]);
            Assert.Equal("0", cmd["operatorstatusid"]);
        }

        [Fact]
        public void Find_WithAnEmptyConditionSetSendsNoFilter()
        {
            AnswerOrders();

            // A DataSet with no tables produces just "WHERE 1 = 1" and no parameters, and the
            // query still returns every answered row.
            DataSet ds = new KS2_RetailOrder().Find(new DataSet());

            Assert.Equal(2, ds.Tables["KS2_RetailOrder"].Rows.Count);
            ExecutedCommand cmd = Assert.Single(StandInFactory.Find(Search));
            Assert.Equal(" WHERE 1 = 1", Where(cmd));
            Assert.Empty(cmd.Parameters);
        }

        [Fact]
        public void Find_OrderStatusMinusOneBecomesInTwoThree()
        {
            new KS2_RetailOrder().Find(Conditions("OrderStatusID", "-1"));

            ExecutedCommand cmd = Assert.Single(StandInFactory.Find(Search));
            // A status of -1 is written as the literal in (2,3), with a double space before it,
            // yet orderstatusid is still bound to "-1".
            Assert.Equal(" WHERE 1 = 1 AND A.OrderStatusID  in (2,3)", Where(cmd));
            Assert.Equal("-1", cmd["orderstatusid"]);
        }

        [Fact]
        public void Find2_FiltersWarehouseAndCustomerOnTheViewsColumns()
        {
            AnswerOrders();

            DataSet ds = new KS2_RetailOrder().Find2(Conditions("Warehouse_No", "W1", "Customer_ID", "C7"));

            Assert.Equal("KS2_RetailOrder", ds.Tables[0].TableName);
            Assert.Equal("M-011", ds.Tables[0].Rows[1]["Manual_ID"]);
            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            // Find2 uses LIKE for both Warehouse_No and Customer_ID, wrapping each value in %.
            Assert.Equal(" WHERE 1 = 1 AND A.Warehouse_No LIKE @warehouse_no AND A.Customer_ID LIKE @customer_id", Where(cmd));
            Assert.Equal(new[] { "warehouse_no", "customer_id" }, cmd.Parameters.Select(p => p.Key));
            Assert.Equal("%W1%", cmd["warehouse_no"]);
            Assert.Equal("%C7%", cmd["customer_id"]);
        }
    }
}
