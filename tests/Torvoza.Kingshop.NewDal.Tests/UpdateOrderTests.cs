/*
 * Checks how KS2_RetailOrder writes changes to existing orders, through the commands
 * StandInFactory records. The receiver and address updates must stage the caller's rows in a ##
 * temp table with parameterized inserts, then run one joined UPDATE outside any transaction.
 * UpdateFieldByID is checked for the bracketed field name and for the DbType chosen from the
 * value's type. DynamicUpdateRetailOrderByRetailOrderId is followed from reading the old row,
 * through the update and the change log staged in a temp table, to the commit. Its refusals are
 * checked too, along with its two ways of handling a failed update, chosen by
 * GlobalStaticVariable.LogIdentity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using SqlServerStandIn;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class UpdateOrderTests : StandInTest
    {
        private static DataSet OneTable(DataTable table)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// A single order row R1, used either as the answer to the old-row query or as the old row
        /// passed in directly.
        /// </summary>
        private static DataTable Order(string remark, string buyerNick)
        {
            return StandInFactory.Table("RetailOrderID,Remark,BuyerNick", new object[] { "R1", remark, buyerNick });
        }

        /// <summary>
        /// The caller's rows went to a new temp table with parameterized INSERTs, and then one
        /// UPDATE joined to that table ran, nothing in a transaction; returns the UPDATE.
        /// </summary>
        private static ExecutedCommand AssertRowsReachTempTableThenOneUpdate(DataTable rows)
        {
            // The expected sequence is exactly CREATE, one INSERT per row, then the UPDATE, so 2 +
            // the row count in all; for two rows that is 4 commands.
            List<ExecutedCommand> all = StandInFactory.Executed;
            Assert.Equal(2 + rows.Rows.Count, all.Count);
            Assert.StartsWith("CREATE TABLE [##", all[0].Text);
            // The temp table name is read as the 34 characters after "CREATE TABLE [", beginning
            // with ##.
            string tmp = all[0].Text.Substring("CREATE TABLE [".Length, 34);
            for (int i = 0; i < rows.Rows.Count; i++)
            {
                ExecutedCommand insert = all[1 + i];
                Assert.StartsWith("INSERT INTO [" + tmp + "]", insert.Text);
                // Each insert's parameter values must equal its row's values in column order.
                Assert.Equal(rows.Rows[i].ItemArray, insert.Parameters.Select(p => p.Value).ToArray());
            }
            ExecutedCommand update = all.Last();
            Assert.StartsWith("UPDATE A SET A.ReceiverState = B.ReceiverState", update.Text);
            Assert.Contains("FROM [KS2_RetailOrder] A", update.Text);
            Assert.Contains("INNER JOIN [" + tmp + "] B ON A.RetailOrderID = B.RetailOrderID", update.Text);
            // The UPDATE has no parameters because its values come from the joined temp table.
            Assert.Empty(update.Parameters);
            Assert.All(all, c => Assert.False(c.InTransaction));
            return update;
        }

        [Fact]
        public void UpdateOrderReceiverInfo_PutsTheRowsInATempTableAndUpdatesNameAddressPhonesFromIt()
        {
            DataTable rows = StandInFactory.Table("RetailOrderID,ReceiverState,ReceiverName,ReceiverMobile",
                new object[] { "R1", "Zhejiang", "Li", "13800000001" },
                new object[] { "R2", "Jiangsu", "Wang", "13800000002" });

            new KS2_RetailOrder().UpdateOrderReceiverInfo(OneTable(rows), "U01");

            ExecutedCommand update = AssertRowsReachTempTableThenOneUpdate(rows);
            Assert.Contains("A.ReceiverName = B.ReceiverName", update.Text);
            Assert.Contains("A.ReceiverMobileStringIndex = B.ReceiverMobileStringIndex", update.Text);
        }

        [Fact]
        public void UpdateOrderAddress_PutsTheRowsInATempTableAndUpdatesOnlyTheAddressFromIt()
        {
            DataTable rows = StandInFactory.Table("RetailOrderID,ReceiverState,ReceiverCity,ReceiverAddress",
                new object[] { "R1", "Zhejiang", "Hangzhou", "1 West Lake Rd" });

            new KS2_RetailOrder().UpdateOrderAddress(OneTable(rows), "U01");

            ExecutedCommand update = AssertRowsReachTempTableThenOneUpdate(rows);
            Assert.Contains("A.ReceiverAddressStringIndex = B.ReceiverAddressStringIndex", update.Text);
            // The address update must not touch the receiver name.
            Assert.DoesNotContain("ReceiverName", update.Text);
        }

        [Fact]
        public void UpdateFieldByID_BracketsTheFieldAndSendsABoolAsBoolean()
        {
            new KS2_RetailOrder().UpdateFieldByID("R1", "IsLock", true);

            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("UPDATE KS2_RetailOrder SET [IsLock] = @Value", cmd.Text);
            Assert.Contains("WHERE RetailOrderID = @RetailOrderID", cmd.Text);
            // A bool value is sent as DbType.Boolean, while the order ID goes as AnsiString.
            Assert.Equal(true, cmd["Value"]);
            Assert.Equal(DbType.Boolean, cmd.DbTypes["Value"]);
            Assert.Equal("R1", cmd["RetailOrderID"]);
            Assert.Equal(DbType.AnsiString, cmd.DbTypes["RetailOrderID"]);
        }

        [Fact]
        public void UpdateFieldByID_SendsAStringAsAnsiString()
        {
            new KS2_RetailOrder().UpdateFieldByID("R1", "Remark", "call first");

            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("SET [Remark] = @Value", cmd.Text);
            Assert.Equal("call first", cmd["Value"]);
            // A string value goes as AnsiString, the same as the order ID.
            Assert.Equal(DbType.AnsiString, cmd.DbTypes["Value"]);
        }

        [Fact]
        public void DynamicUpdate_UpdatesEveryPropertyAndLogsOnlyTheChangedOnesInOneTransaction()
        {
            // The old row's BuyerNick "nick" matches the JSON, so only Remark should be logged.
            StandInFactory.AnswerTables("SELECT Top 1 * FROM KS2_RetailOrder", Order("old remark", "nick"));

            new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"RetailOrderId\":\"R1\",\"Remark\":\"new remark\",\"BuyerNick\":\"nick\"}", "U01");

            List<ExecutedCommand> all = StandInFactory.Executed;
            Assert.Equal("R1", all[0]["RetailOrderID"]);
            ExecutedCommand update = all[1];
            // Every JSON property except the ID is set, changed or not, as @p0, @p1 in JSON order,
            // and the ID is bound to @RetailOrderId.
            Assert.Equal("Update KS2_RetailOrder Set [Remark]=@p0,[BuyerNick]=@p1 Where RetailOrderId=@RetailOrderId", update.Text);
            // RetailOrderId comes first among the parameter values, followed by p0 and p1.
            Assert.Equal(new object[] { "R1", "new remark", "nick" }, update.Parameters.Select(p => p.Value).ToArray());
            Assert.StartsWith("CREATE TABLE [##", all[2].Text);
            // Log rows are staged in a temp table of NVARCHAR(4000) columns and then copied into
            // KS2_RetailOrderLog by one INSERT … SELECT.
            Assert.Contains("[RetailOrderID] NVARCHAR(4000) NULL, [ItemName] NVARCHAR(4000) NULL, [OldValue] NVARCHAR(4000) NULL, [NewValue] NVARCHAR(4000) NULL, [Operator]", all[2].Text);
            string tmp = all[2].Text.Substring("CREATE TABLE [".Length, 34);
            // Only one log row is staged: Remark changing from "old remark" to "new remark", by
            // U01.
            Assert.Equal(new object[] { "R1", "Remark", "old remark", "new remark", "U01" }, all[3].Parameters.Select(p => p.Value).ToArray());
            Assert.StartsWith("INSERT INTO [KS2_RetailOrderLog]([AutoID],[RetailOrderID],[ItemName],[OldValue],[NewValue],[Operator])", all[4].Text);
            Assert.Contains("FROM [" + tmp + "]", all[4].Text);
            Assert.Equal("COMMIT", all[5].Text);
            Assert.Equal(6, all.Count);
            // The old row is read before the transaction starts; the update, the log and the
            // COMMIT run inside it.
            Assert.False(all[0].InTransaction);
            Assert.All(all.Skip(1), c => Assert.True(c.InTransaction));
        }

        [Fact]
        public void DynamicUpdate_WithTheGivenRowAndNothingChanged_UpdatesAndCommitsWithoutALog()
        {
            DataRow old = Order("same", "nick").Rows[0];

            // With both the ID and the old row given, no select runs. Remark is unchanged, so no
            // log table is created and only the update and the COMMIT remain.
            new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"Remark\":\"same\"}", "U01", "R1", old);

            List<ExecutedCommand> all = StandInFactory.Executed;
            Assert.Equal(2, all.Count);
            Assert.Equal("Update KS2_RetailOrder Set [Remark]=@p0 Where RetailOrderId=@RetailOrderId", all[0].Text);
            Assert.Equal("R1", all[0]["RetailOrderID"]);
            Assert.True(all[0].InTransaction);
            Assert.Equal("COMMIT", all[1].Text);
        }

        [Fact]
        public void DynamicUpdate_RefusesAJsonWithoutIdWhenNoIdIsGiven()
        {
            // With no ID in the JSON and none passed as an argument, the method throws before any
            // command runs.
            var ex = Assert.Throws<Exception>(() => new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"Remark\":\"x\"}", "U01"));

            Assert.Equal("RetailOrderId 不能为空", ex.Message);
            Assert.Empty(StandInFactory.Executed);
        }

        [Fact]
        public void DynamicUpdate_RefusesAnOrderThatIsNotFound()
        {
            // An empty answer to the old-row query means the order is not found, and only that
            // select runs.
            StandInFactory.AnswerTables("SELECT Top 1 * FROM KS2_RetailOrder", StandInFactory.Table("RetailOrderID,Remark"));

            var ex = Assert.Throws<Exception>(() => new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"Remark\":\"x\"}", "U01", "R9"));

            Assert.Equal("RetailOrderId不对,未查询到相关信息", ex.Message);
            ExecutedCommand select = Assert.Single(StandInFactory.Executed);
            Assert.Equal("R9", select["RetailOrderID"]);
        }

        [Fact]
        public void DynamicUpdate_OnTheUserSideAFailingUpdateBecomesASqlMsgExceptionWithTheSql()
        {
            long before = LogLength();
            StandInFactory.AnswerError("Update KS2_RetailOrder Set", "Invalid column name 'Remark'.");
            // LogIdentity is a static setting, so it is saved here and restored in finally to
            // leave the original value for later tests.
            LogIdentityEnums identity = GlobalStaticVariable.LogIdentity;
            GlobalStaticVariable.LogIdentity = LogIdentityEnums.UserSide;
            try
            {
                // On the user side the failure is wrapped in a SqlMsgException that carries the
                // failing SQL and the original exception. No log entry naming the method is added,
                // and nothing is committed or logged to KS2_RetailOrderLog.
                var ex = Assert.Throws<SqlMsgException>(() => new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"Remark\":\"x\"}", "U01", "R1", Order("y", "n").Rows[0]));

                Assert.Equal("Update KS2_RetailOrder Set [Remark]=@p0 Where RetailOrderId=@RetailOrderId", ex.Sql);
                Assert.IsType<StandInException>(ex.InnerException);
                Assert.Equal("Invalid column name 'Remark'.", ex.Message);
                Assert.DoesNotContain("DynamicUpdateRetailOrderByRetailOrderId", LogSince(before));
                Assert.Empty(StandInFactory.Find("COMMIT"));
                Assert.Empty(StandInFactory.Find("KS2_RetailOrderLog"));
            }
            finally
            {
                GlobalStaticVariable.LogIdentity = identity;
            }
        }

        [Fact]
        public void DynamicUpdate_OnTheServerSideAFailingUpdateIsLoggedWithItsSqlAndRethrown()
        {
            // With LogIdentity left as it is, the original exception is rethrown after a log entry
            // that names the class and method, the error text and the SQL.
            long before = LogLength();
            StandInFactory.AnswerError("Update KS2_RetailOrder Set", "Invalid column name 'Remark'.");

            var ex = Assert.Throws<StandInException>(() => new KS2_RetailOrder().DynamicUpdateRetailOrderByRetailOrderId("{\"Remark\":\"x\"}", "U01", "R1", Order("y", "n").Rows[0]));

            Assert.Equal("Invalid column name 'Remark'.", ex.Message);
            string added = LogSince(before);
            Assert.Contains("KS2_RetailOrder(DynamicUpdateRetailOrderByRetailOrderId)", added);
            Assert.Contains("Invalid column name 'Remark'.", added);
            Assert.Contains("Update KS2_RetailOrder Set [Remark]=@p0 Where RetailOrderId=@RetailOrderId", added);
            Assert.Empty(StandInFactory.Find("COMMIT"));
        }
    }
}
