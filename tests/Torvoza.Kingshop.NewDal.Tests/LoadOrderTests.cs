/*
 * Checks how KS2_RetailOrder reads orders. Each test registers canned answers for commands whose
 * text contains a fragment, calls one read method, then inspects the returned DataSet and the
 * commands recorded in StandInFactory.Executed. The Loads array pairs each result table name with
 * a fragment of its query, and AnswerLoads, AssertLoaded and Top0 all index it the same way. A tag
 * row shows that a table was filled from its own query, and TOP 0 marks a query sent only for its
 * columns. Several tests follow temp table names from a SELECT ... INTO through
 * p_GetColDataFromSize into the renotice-data query.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using SqlServerStandIn;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class LoadOrderTests : StandInTest
    {
        /// <summary>
        /// The order number every load test passes in. AssertLoaded checks that each recorded
        /// command declaring a RetailOrderID parameter carried exactly this value.
        /// </summary>
        private const string Id = "O0000000007";

        // The eleven tables of a full order load, in order, each with a fragment of its query.
        private static readonly string[][] Loads =
        {
            new[] { "KS2_RetailOrder", "FROM vKS2_RetailOrder A" },
            new[] { "KS2_RetailOrderGoods", "FROM KS2_RetailOrderGoods A LEFT JOIN" },
            new[] { "KS2_RetailOrderCustomer", "FROM KS2_RetailOrderCustomer A" },
            new[] { "KS2_RetailOrderLog", "FROM KS2_RetailOrderLog A" },
            new[] { "KS2_RetailOrderQuantityLog", "FROM KS2_RetailOrderQuantityLog A" },
            new[] { "KS2_RetailOrderRemarkLog", "FROM KS2_RetailOrderRemarkLog A" },
            new[] { "KS2_RetailOrderPromotion", "FROM KS2_RetailOrderPromotion A" },
            new[] { "KS2_RetailOrderHistoryData", "A.RetailOrderDate, B.Goods_No" },
            new[] { "KS2_RetailOrderRelationBill", "FROM vKS2_RetailOrderRelationBill" },
            new[] { "KS2_RetailOrderRenoticeData", "ORDER BY Esti_Date, RenoticeID" },
            new[] { "CustomerVip", "FROM CustomerVIP A" },
        };

        /// <summary>Answers every load query with one row whose Tag is the table it should fill,
        /// and the size-column count with 2.</summary>
        private static void AnswerLoads()
        {
            // Each fragment gets a one-row answer tagged with its own table name. If
            // KS2_RetailOrder stored a result under another name, AssertLoaded's tag comparison
            // fails.
            foreach (string[] load in Loads)
            {
                StandInFactory.AnswerTables(load[1], StandInFactory.Table("Tag", new object[] { load[0] }));
            }
            // The GetRenoticeTable tests show what this count decides: an answer of 3 makes the
            // renotice select list C.S1,C.S2,C.S3, and 2 lists only C.S1,C.S2.
            StandInFactory.AnswerScalar("LIKE 'S[1-9]'", 2);
        }

        /// <summary>
        /// Registers the buyer row the order lookup reads. The same three values must reappear as
        /// parameters of the history query in the full-load test.
        /// </summary>
        private static void AnswerBuyer(object buyerNo, object index, object openId)
        {
            StandInFactory.AnswerTables("SELECT BuyerNo, BuyerNoStringIndex,BuyerOpenId",
                StandInFactory.Table("BuyerNo,BuyerNoStringIndex,BuyerOpenId", new object[] { buyerNo, index, openId }));
        }

        /// <summary>
        /// Passing from as 0 expects all eleven tables in Loads order; 7 expects only the last four
        /// (history, relation bill, renotice data, CustomerVip). The check fails if a table is
        /// missing, extra, out of order, filled from another query, or if any query received a
        /// different order number.
        /// </summary>
        private static void AssertLoaded(DataSet ds, int from)
        {
            string[] names = Loads.Skip(from).Select(l => l[0]).ToArray();
            Assert.Equal(names, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.All(ds.Tables.Cast<DataTable>(), t => Assert.Equal(t.TableName, t.Rows[0]["Tag"]));
            // Only commands that declare a RetailOrderID parameter are checked, so parameterless
            // queries pass this step untouched.
            Assert.All(StandInFactory.Executed.Where(c => c.HasParameter("RetailOrderID")), c => Assert.Equal(Id, c["RetailOrderID"]));
        }

        /// <summary>
        /// Assert.Single fails on zero or several matches, so every caller also proves the query
        /// was sent exactly once.
        /// </summary>
        private static ExecutedCommand One(string fragment)
        {
            return Assert.Single(StandInFactory.Find(fragment));
        }

        /// <summary>The temp table a SELECT ... INTO [name] creates.</summary>
        private static string Into(ExecutedCommand cmd)
        {
            // Adding 6 steps past the six characters of "INTO [". The text must contain that
            // marker and a later ']'. For example, "... INTO [##ab] FROM ..." yields "##ab".
            int start = cmd.Text.IndexOf("INTO [", StringComparison.Ordinal) + 6;
            return cmd.Text.Substring(start, cmd.Text.IndexOf(']', start) - start);
        }

        /// <summary>Which of the eleven load queries were sent with TOP 0.</summary>
        private static bool[] Top0()
        {
            // Entry i is true when the i-th Loads query contains TOP 0. For example,
            // SelectByIDOptimize expects false, false, then nine trues: real header and goods,
            // columns only for the rest.
            return Loads.Select(l => One(l[1]).Text.Contains("TOP 0")).ToArray();
        }

        /// <summary>
        /// Requires the DataSet to hold exactly one table, with the expected name, before returning
        /// the single command that matches the fragment.
        /// </summary>
        private static ExecutedCommand OneRead(string fragment, DataSet ds, string tableName)
        {
            Assert.Equal(tableName, Assert.Single(ds.Tables.Cast<DataTable>()).TableName);
            return One(fragment);
        }

        [Fact]
        public void SelectByID_LoadsTheElevenTablesAndReadsTheExpectedDeliveriesFromTheSizeRowsTable()
        {
            AnswerLoads();
            AnswerBuyer("buyer1", "idx1", "open1");

            DataSet ds = new KS2_RetailOrder().SelectByID(Id);

            AssertLoaded(ds, 0);
            // Loads[7] is the history query. When the buyer has identifiers it must be a real
            // query that receives all three buyer values.
            ExecutedCommand history = One(Loads[7][1]);
            Assert.DoesNotContain("TOP 0", history.Text);
            Assert.Equal(new object[] { "buyer1", "idx1", "open1" }, new[] { history["BuyerNo"], history["BuyerNoStringIndex"], history["BuyerOpenId"] });
            // Follows the temp-table chain. Order ids go INTO a temp table, the renotice select
            // reads it and writes its own INTO table, p_GetColDataFromSize takes that as RowTable,
            // and the renotice-data query (Loads[9]) reads the procedure's ColTable.
            string ids = Into(One(" AS RetailOrderID INTO ["));
            ExecutedCommand renotice = One("FROM Renotice A");
            Assert.Contains("FROM [" + ids + "]", renotice.Text);
            ExecutedCommand proc = One("p_GetColDataFromSize");
            Assert.Equal(Into(renotice), proc["RowTable"]);
            Assert.Contains("FROM [" + proc["ColTable"] + "]", One(Loads[9][1]).Text);
        }

        [Fact]
        public void SelectByID_FromOrderProcess_LoadsOnlyTheLastFourTables()
        {
            AnswerLoads();
            AnswerBuyer("buyer1", "idx1", "open1");

            // The true argument takes the order-process path. With from set to 7, only the last
            // four tables come back, and the first seven queries must never be sent.
            DataSet ds = new KS2_RetailOrder().SelectByID(Id, true);

            AssertLoaded(ds, 7);
            // Find returning empty for each of the first seven fragments shows they were not
            // merely answered with nothing but never executed.
            Assert.All(Loads.Take(7), l => Assert.Empty(StandInFactory.Find(l[1])));
        }

        [Fact]
        public void SelectByID_HistoryIsTop0WhenTheOrderHasNoBuyerIdentifiers()
        {
            AnswerLoads();
            // An empty string, DBNull and a single space all count as "no identifiers". The
            // history query is still sent, but only for its columns.
            AnswerBuyer("", DBNull.Value, " ");

            new KS2_RetailOrder().SelectByID(Id);

            Assert.Contains("TOP 0", One(Loads[7][1]).Text);
        }

        [Fact]
        public void SelectByIDOptimize_LoadsHeaderAndGoodsAndOnlyTheColumnsOfTheRest()
        {
            AnswerLoads();

            ResultDataSet result = new KS2_RetailOrder().SelectByIDOptimize(Id);

            AssertLoaded(result.Result, 0);
            // Range(0, 11) builds the expected mask: indices 0 and 1 (header and goods) are full
            // queries, and the other nine are TOP 0.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i >= 2), Top0());
            // Even the empty renotice copy goes through p_GetColDataFromSize. Its RowTable is the
            // INTO table of the TOP 0 renotice select.
            Assert.Equal(Into(One("SELECT TOP 0 A.RetailOrderID,A.RenoticeID")), One("p_GetColDataFromSize")["RowTable"]);
            Assert.Contains("FROM [" + One("p_GetColDataFromSize")["ColTable"] + "]", One(Loads[9][1]).Text);
        }

        [Fact]
        public void SelectDetailOther_LoadsTheRestAndOnlyTheColumnsOfHeaderAndGoods()
        {
            AnswerLoads();
            AnswerBuyer("buyer1", "idx1", "open1");

            ResultDataSet result = new KS2_RetailOrder().SelectDetailOther(Id);

            AssertLoaded(result.Result, 0);
            // This is the reverse of the optimized load: only header and goods are TOP 0, and the
            // other nine return rows.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i < 2), Top0());
            // The buyer's open id from the lookup reaches the history query as a parameter.
            Assert.Equal("open1", One(Loads[7][1])["BuyerOpenId"]);
            // On this path the received-quantity update runs exactly once.
            Assert.Single(StandInFactory.Find("UPDATE A SET ReceivedQuantity"));
            Assert.Contains("FROM [" + One("p_GetColDataFromSize")["ColTable"] + "]", One(Loads[9][1]).Text);
        }

        [Fact]
        public void SelectDetailByID_ReturnsTheGoodsLines()
        {
            // The goods query joins goods names and colours onto the order lines. The answered
            // Goods_Name must come back unchanged in the result.
            StandInFactory.AnswerTables("SELECT A.*, B.Goods_Name, C.Color", StandInFactory.Table("Goods_No,Goods_Name", new object[] { "G1", "Shirt" }));

            DataSet ds = new KS2_RetailOrder().SelectDetailByID(Id);

            Assert.Equal(Id, OneRead("FROM KS2_RetailOrderGoods A", ds, "KS2_RetailOrderGoods")["RetailOrderID"]);
            Assert.Equal("Shirt", ds.Tables[0].Rows[0]["Goods_Name"]);
        }

        [Fact]
        public void SelectDeliveryByID_ReturnsTheReceiverOfTheOrder()
        {
            // The fragment A.OAID singles out the delivery query among recorded commands.
            StandInFactory.AnswerTables("A.OAID", StandInFactory.Table("RetailOrderID,ReceiverName", new object[] { Id, "Li" }));

            DataSet ds = new KS2_RetailOrder().SelectDeliveryByID(Id);

            Assert.Equal(Id, OneRead("A.OAID", ds, "KS2_RetailOrder")["RetailOrderID"]);
            Assert.Equal("Li", ds.Tables[0].Rows[0]["ReceiverName"]);
        }

        [Fact]
        public void OtherSelectDeliveryByID_SendsTheOrderAndTheEOrder()
        {
            StandInFactory.AnswerTables("MergeRetailOrderID=@RetailOrderID", StandInFactory.Table("RetailOrderID,ActivityID", new object[] { Id, "A9" }));

            DataSet ds = new KS2_RetailOrder().OtherSelectDeliveryByID(Id, "E55");

            ExecutedCommand cmd = OneRead("MergeRetailOrderID=@RetailOrderID", ds, "KS2_RetailOrder");
            // The EOrderID argument travels as its own parameter beside the order number.
            Assert.Equal(new object[] { Id, "E55" }, new[] { cmd["RetailOrderID"], cmd["EOrderID"] });
            Assert.Equal("A9", ds.Tables[0].Rows[0]["ActivityID"]);
        }

        [Fact]
        public void GetRenoticeTable_FillsReceivedQuantitiesThenReturnsTheSizeRowsTable()
        {
            // Three size columns are answered, so the select must list S1 through S3.
            StandInFactory.AnswerScalar("LIKE 'S[1-9]'", 3);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                // GetRenoticeTable works on a connection the caller has already opened. The using
                // block disposes it after the assertions.
                conn.Open();

                string result = new KS2_RetailOrder().GetRenoticeTable(db, conn, "##ids");

                ExecutedCommand select = One("FROM Renotice A");
                Assert.Contains("C.Long, C.S1,C.S2,C.S3", select.Text);
                // The id table name passed in is read inside brackets.
                Assert.Contains("FROM [##ids] WHERE", select.Text);
                ExecutedCommand update = One("UPDATE A SET ReceivedQuantity");
                // The update joins the row table created by the select, aliased A.
                Assert.Contains(" FROM " + Into(select) + " A", update.Text);
                ExecutedCommand proc = One("p_GetColDataFromSize");
                // p_GetColDataFromSize runs as a stored procedure, not as command text.
                Assert.Equal(CommandType.StoredProcedure, proc.CommandType);
                Assert.Equal(Into(select), proc["RowTable"]);
                // The returned name is the procedure's column table, so callers read the pivoted
                // sizes from it.
                Assert.Equal(result, proc["ColTable"]);
                // The name is ## plus 32 lowercase hex digits, which makes it a global temp table
                // name.
                Assert.Matches("^##[0-9a-f]{32}$", result);
                // ReceivedQuantity must be filled in the row table before the procedure turns rows
                // into columns; otherwise the column table would lack those quantities.
                Assert.True(StandInFactory.Executed.IndexOf(update) < StandInFactory.Executed.IndexOf(proc));
            }
        }

        [Fact]
        public void GetRenoticeTableOptimize_ReturnsTheSizeRowsTableOfAnEmptyCopy()
        {
            StandInFactory.AnswerScalar("LIKE 'S[1-9]'", 2);
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                string result = new KS2_RetailOrder().GetRenoticeTableOptimize(db, conn, "##ids");

                ExecutedCommand select = One("FROM Renotice A");
                // The optimized variant copies only the columns (TOP 0) yet still lists the size
                // columns from the answered count.
                Assert.Contains("SELECT TOP 0 A.RetailOrderID", select.Text);
                Assert.Contains("C.Long, C.S1,C.S2", select.Text);
                Assert.Contains("FROM [##ids] WHERE", select.Text);
                ExecutedCommand proc = One("p_GetColDataFromSize");
                Assert.Equal(Into(select), proc["RowTable"]);
                Assert.Equal(result, proc["ColTable"]);
                // The column table is a new name distinct from the row table.
                Assert.NotEqual(Into(select), result);
            }
        }

        [Fact]
        public void GetBuyerNoByRetailOrderID_ReturnsBuyerNoAndFillsTheRefValuesInEachOverload()
        {
            AnswerBuyer("buyer1", "idx1", "open1");
            KS2_RetailOrder order = new KS2_RetailOrder();
            // Separate ref targets let one test drive all three overloads and compare what each
            // fills.
            string index = "", openId = "", index2 = "";

            Assert.Equal("buyer1", order.GetBuyerNoByRetailOrderID(Id, ref index, ref openId));
            Assert.Equal("buyer1", order.GetBuyerNoByRetailOrderID(Id, ref index2));
            Assert.Equal("buyer1", order.GetBuyerNoByRetailOrderID(Id));

            Assert.Equal(new[] { "idx1", "open1", "idx1" }, new[] { index, openId, index2 });
            // Each overload sends its own lookup, so three commands carry this order number.
            Assert.Equal(3, StandInFactory.Find("WHERE RetailOrderID = @RetailOrderID").Count(c => Id.Equals(c["RetailOrderID"])));
        }

        [Fact]
        public void GetBuyerNoByRetailOrderID_IsNullAndKeepsTheRefValuesWhenTheOrderIsNotFound()
        {
            // Columns with no rows: the order is not found.
            StandInFactory.AnswerTables("SELECT BuyerNo", StandInFactory.Table("BuyerNo,BuyerNoStringIndex,BuyerOpenId"));
            string index = "in", openId = "open";

            Assert.Null(new KS2_RetailOrder().GetBuyerNoByRetailOrderID(Id, ref index, ref openId));

            // When nothing is found, the ref values keep their previous contents instead of being
            // cleared or set to null.
            Assert.Equal(new[] { "in", "open" }, new[] { index, openId });
        }

        [Fact]
        public void GetRetailOrderByRetailOrderId_ReturnsTheOrderRow()
        {
            StandInFactory.AnswerTables("SELECT Top 1 * FROM KS2_RetailOrder", StandInFactory.Table("RetailOrderID,EOrderID", new object[] { Id, "E1" }));

            DataRow row = new KS2_RetailOrder().GetRetailOrderByRetailOrderId(Id);

            Assert.Equal("E1", row["EOrderID"]);
            Assert.Equal(Id, One("SELECT Top 1 * FROM KS2_RetailOrder")["RetailOrderID"]);
        }

        [Fact]
        public void GetRetailOrderByRetailOrderId_IsNullWhenTheOrderIsNotFound()
        {
            // An answer with a column but no rows must give null, not an exception.
            StandInFactory.AnswerTables("SELECT Top 1 * FROM KS2_RetailOrder", StandInFactory.Table("RetailOrderID"));

            Assert.Null(new KS2_RetailOrder().GetRetailOrderByRetailOrderId(Id));
        }

        [Fact]
        public void GetRetailOrderByCheckid_ReturnsTheOrdersOfTheStockCheck()
        {
            StandInFactory.AnswerTables("vn_CheckGoods", StandInFactory.Table("RetailOrderID", new object[] { "O1" }, new object[] { "O2" }));

            DataTable dt = new KS2_RetailOrder().GetRetailOrderByCheckid("C7");

            Assert.Equal(new object[] { "O1", "O2" }, dt.Rows.Cast<DataRow>().Select(r => r["RetailOrderID"]));
            // The check id is passed as the Checkid parameter of the vn_CheckGoods query.
            Assert.Equal("C7", One("vn_CheckGoods")["Checkid"]);
        }

        [Fact]
        public void GetOrderNotGoodsInfo_ReturnsTheOrdersWithoutGoods()
        {
            StandInFactory.AnswerTables("KG.RetailOrderID IS NULL", StandInFactory.Table("RetailOrderID,Customer_Na", new object[] { "O3", "Shop" }));

            DataSet ds = new KS2_RetailOrder().GetOrderNotGoodsInfo();

            // This query takes no parameters, since it lists every order lacking goods.
            Assert.Empty(OneRead("KG.RetailOrderID IS NULL", ds, "KS2_RetailOrder").Parameters);
            Assert.Equal("Shop", ds.Tables[0].Rows[0]["Customer_Na"]);
        }

        [Fact]
        public void SelectByBuyerNo_ReturnsTheBuyersAddresses()
        {
            // The fragment selects the address query keyed by the buyer number.
            StandInFactory.AnswerTables("WHERE A.BuyerNo = @BuyerNo", StandInFactory.Table("Selected,ReceiverName", new object[] { false, "Li" }));

            DataSet ds = new KS2_RetailOrder().SelectByBuyerNo("buyer1");

            Assert.Equal("buyer1", OneRead("WHERE A.BuyerNo = @BuyerNo", ds, "KS2_RetailOrder")["BuyerNo"]);
            Assert.Equal("Li", ds.Tables[0].Rows[0]["ReceiverName"]);
        }

        [Fact]
        public void GetPrintRetailOrderInfo_ReadsTheOrdersListedInAnIndexedTempTable()
        {
            DataSet input = new DataSet();
            // The input DataSet's first table lists the order numbers to print.
            input.Tables.Add(StandInFactory.Table("RetailOrderID", new object[] { "O1" }, new object[] { "O2" }));
            StandInFactory.AnswerTables("WITH(NOLOCK)", StandInFactory.Table("RetailOrderID,PlatformID", new object[] { "O1", 3 }, new object[] { "O2", 5 }));

            DataSet ds = new KS2_RetailOrder().GetPrintRetailOrderInfo(input);

            Assert.Equal(new object[] { 3, 5 }, ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["PlatformID"]));
            // Splitting on both brackets puts the text between the first [ and ] at index 1, which
            // is the temp table name.
            string tmp = One("CREATE TABLE [").Text.Split('[', ']')[1];
            Assert.Matches("^##[0-9a-f]{32}$", tmp);
            var inserts = StandInFactory.Find("INSERT INTO [" + tmp + "]");
            // Each id is inserted by its own command as its only parameter, in input order, and
            // never appears in the command text.
            Assert.Equal(new object[] { "O1", "O2" }, inserts.Select(c => Assert.Single(c.Parameters).Value));
            Assert.All(inserts, c => Assert.DoesNotContain("O1", c.Text));
            // The clustered index name is IX_ followed by the temp table name, keyed on
            // RetailOrderID.
            Assert.Equal("CREATE CLUSTERED INDEX [IX_" + tmp + "] ON [" + tmp + "] ([RetailOrderID])", One("CREATE CLUSTERED INDEX").Text);
            // The final read joins the orders to the indexed temp table under the alias CA.
            Assert.Contains("FROM [" + tmp + "] CA WHERE CA.RetailOrderID = A.RetailOrderID", OneRead("WITH(NOLOCK)", ds, "KS2_RetailOrder").Text);
        }
    }
}
