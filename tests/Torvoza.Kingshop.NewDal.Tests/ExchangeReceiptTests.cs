/*
 * Drives KS2_RetailOrder's exchange and return-receipt writers and checks the SQL they send, its
 * parameters, and whether each command ran inside a transaction. The overloads given a Database,
 * connection and transaction from BeginCallerTransaction must run inside that transaction and
 * neither commit nor roll back. The overloads without them open their own connection and, where
 * they use a transaction, end it with COMMIT. AnswerReceipt supplies the receipt's notice and
 * customer, the size-grid width and the customer lookup. That lookup answer and the
 * KS_AutoRandomCheckID setting choose between Check and CheckL bills and between sequential and
 * random IDs.
 */
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using SqlServerStandIn;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class ExchangeReceiptTests : StandInTest
    {
        /// <summary>
        /// Set only by BeginCallerTransaction and passed to the overloads that take the caller's
        /// transaction.
        /// </summary>
        private Database db;
        private DbConnection conn;
        private DbTransaction tran;

        /// <summary>The caller's database, open connection and transaction.</summary>
        private void BeginCallerTransaction()
        {
            db = DatabaseService.NewDatabase();
            conn = db.CreateConnection();
            conn.Open();
            tran = conn.BeginTransaction();
        }

        /// <summary>Receipt PR1 belongs to notice RN1 of customer C01; the size grid has 2 columns.</summary>
        private static void AnswerReceipt(bool self)
        {
            // The receipt read returns one row that ties PR1 to notice RN1 and customer C01.
            StandInFactory.AnswerTables("Select A.RenoticeID", StandInFactory.Table("RenoticeID,Customer_id", new object[] { "RN1", "C01" }));
            // A size-grid width of 2 makes the detail inserts list exactly S1 and S2.
            StandInFactory.AnswerScalar("@TableName=RenoticeDetail", 2);
            // The customer lookup answer: true leads to Check bills with MAX-based IDs, false to
            // CheckL bills.
            StandInFactory.AnswerScalar("FROM Customer WHERE Customer_ID", self);
        }

        private static ExecutedCommand One(string fragment)
        {
            // Fails unless exactly one recorded command contains the fragment, so it also catches
            // a statement sent twice.
            return Assert.Single(StandInFactory.Find(fragment));
        }

        [Fact]
        public void CreateRetailExchangeBill_CopiesTheNoticeIntoANewOrderInOneTransaction()
        {
            // With the highest existing ID answered as O0000000041, the new order gets
            // O0000000042: the number is incremented and keeps its eleven-character width.
            StandInFactory.AnswerScalar("MAX([RetailOrderID])", "O0000000041");

            // A null operator is sent as "System", as the header assertion below shows.
            bool ok = new KS2_RetailOrder().CreateRetailExchangeBill("O0000000007", null, "RN1");

            Assert.True(ok);
            // The ID lookup runs before the transaction starts; only the header and goods batch
            // run inside it.
            Assert.False(One("MAX([RetailOrderID])").InTransaction);
            var header = One("FROM KS2_RetailOrder A INNER JOIN KS2_RetailExchange B");
            Assert.Equal("System", header["Operator"]);
            Assert.Equal("O0000000007", header["RetailOrderID"]);
            Assert.Equal("RN1", header["RenoticeID"]);
            // The new order is paid for the goods it gets: this notice's lines with a new barcode and a quantity.
            Assert.Contains("where k0.RetailOrderID = A.RetailOrderID AND k0.RenoticeID = @RenoticeID AND Len(RTrim(Isnull(k0.NewBarCode,''))) > 0 AND k0.ChangeQty > 0)", header.Text);
            var batch = One("INSERT INTO [KS2_RetailOrderGoods]");
            // The batch copies the header and goods under the new ID and writes that ID back as
            // NewRetailOrderID.
            Assert.Contains(" SELECT 'O0000000042',[RetailOrderDate]", batch.Text);
            Assert.Contains("SELECT NEWID(),'O0000000042',[BarCode]", batch.Text);
            Assert.Contains("SET NewRetailOrderID = 'O0000000042'", batch.Text);
            Assert.Equal("RN1", batch["RenoticeID"]);
            Assert.True(header.InTransaction && batch.InTransaction);
            // COMMIT as the last recorded command shows that this method opens and ends its own
            // transaction.
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void UpdateRenoticeApply_OnItsOwnConnection_SendsTheNoticeOrderAndOperator()
        {
            new KS2_RetailOrder().UpdateRenoticeApply("O1", "Lily", "RN1");

            var cmd = One("Update KS2_RenoticeApply set [Status] = 1");
            Assert.Equal("Lily", cmd["Operator"]);
            Assert.Equal("RN1", cmd["RenoticeID"]);
            Assert.Equal("O1", cmd["RetailOrderID"]);
            // The own-connection form sends one plain statement with no transaction and no COMMIT.
            Assert.False(cmd.InTransaction);
            Assert.Single(StandInFactory.Executed);
        }

        [Fact]
        public void UpdateRenoticeApply_OnTheCallersTransaction_RunsInsideItAndLeavesItOpen()
        {
            BeginCallerTransaction();

            new KS2_RetailOrder().UpdateRenoticeApply("O1", "", "RN1", db, conn, tran);

            var cmd = One("Update KS2_RenoticeApply");
            Assert.True(cmd.InTransaction);
            // An empty operator is also replaced by "System".
            Assert.Equal("System", cmd["Operator"]);
            Assert.Equal("O1", cmd["RetailOrderID"]);
            Assert.Single(StandInFactory.Executed);
        }

        [Fact]
        public void UpdateRetailOrderExchangeStatus_OnItsOwnConnection_CommitsItsOwnTransaction()
        {
            new KS2_RetailOrder().UpdateRetailOrderExchangeStatus("O1", "Lily", "RN1");

            var cmd = One("update KS2_RetailOrder set ExchangeStatus = 0, [IsLock] = 0");
            // The status update also selects NewRetailOrderID from KS2_RetailExchange inside the
            // same statement.
            Assert.Contains("Select NewRetailOrderID from KS2_RetailExchange", cmd.Text);
            Assert.Equal("O1", cmd["RetailOrderID"]);
            Assert.Equal("RN1", cmd["RenoticeID"]);
            Assert.True(cmd.InTransaction);
            // The exact sequence is the update followed by COMMIT, with nothing before, between or
            // after.
            Assert.Equal(new[] { cmd.Text, "COMMIT" }, StandInFactory.Executed.Select(c => c.Text));
        }

        [Fact]
        public void UpdateRetailOrderExchangeStatus_OnTheCallersTransaction_DoesNotCommit()
        {
            BeginCallerTransaction();

            new KS2_RetailOrder().UpdateRetailOrderExchangeStatus(db, conn, tran, "O1", "Lily", "RN1");

            // On the caller's transaction only the update is recorded; the commit is left to the
            // caller.
            var cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("update KS2_RetailOrder set ExchangeStatus = 0", cmd.Text);
            Assert.Equal("O1", cmd["RetailOrderID"]);
            Assert.Equal("RN1", cmd["RenoticeID"]);
            Assert.True(cmd.InTransaction);
        }

        [Fact]
        public void AutoBuildCheckAndDealereturn_WithoutANotice_StopsAfterReadingTheReceipt()
        {
            BeginCallerTransaction();

            // Nothing answers the receipt read here, so no notice is found and the method sends no
            // further command.
            new KS2_RetailOrder().AutoBuildCheckAndDealereturn(db, conn, tran, "PR1", "Lily");

            var read = Assert.Single(StandInFactory.Executed);
            Assert.Contains("From PuReceipt A", read.Text);
            Assert.Equal("PR1", read["PureceiptID"]);
            Assert.True(read.InTransaction);
        }

        [Fact]
        public void AutoBuildCheckAndDealereturn_ForASelfRunCustomer_WritesCheckBillsAndTheDealerReturn()
        {
            BeginCallerTransaction();
            AnswerReceipt(true);
            // These answers seed the next IDs: KC010000000007 becomes KC010000000008 and
            // NC010000000002 becomes NC010000000003.
            StandInFactory.AnswerScalar("MAX([CheckID])", "KC010000000007");
            StandInFactory.AnswerScalar("MAX([DealeReturnID])", "NC010000000002");

            new KS2_RetailOrder().AutoBuildCheckAndDealereturn(db, conn, tran, "PR1", "Lily");

            // The MAX lookup is limited by a LIKE pattern of the prefix followed by ten digit
            // classes, so only IDs with a ten-digit numeric tail count.
            Assert.Equal("KC01[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]", One("MAX([CheckID]) FROM [Check]")["Pattern"]);
            var check = One("INSERT INTO [Check] ");
            Assert.Equal("KC010000000008", check["CheckID"]);
            Assert.Equal("RN1", check["RenoticeID"]);
            Assert.Equal("Lily", check["UserNo"]);
            Assert.Contains("INNER JOIN KS2_RetailOrder C", check.Text);
            Assert.Equal("RN1", One("from KS2_RenoticeApply a")["RenoticeID"]);
            Assert.Equal("KC010000000008", One("INSERT INTO CheckGoods ")["CheckID"]);
            var detail = One("INSERT INTO CheckDetail ");
            Assert.Contains("(CheckGoodsID,ColorId,Long,S1,S2)", detail.Text);
            // The check detail negates each size with -ISNULL, while the dealer-return detail
            // below copies the sizes unchanged.
            Assert.Contains("D.ColorID,D.Long,-ISNULL(S1, 0) AS 'S1',-ISNULL(S2, 0) AS 'S2'", detail.Text);
            Assert.Equal("KC010000000008", One("INSERT INTO CheckPay")["CheckID"]);
            Assert.Equal("NC010000000003", One("INSERT INTO [Dealereturn]")["DealereturnID"]);
            Assert.Contains("D.ColorID,D.Long,S1 AS 'S1',S2 AS 'S2'", One("INSERT INTO DealereturnDetail").Text);
            // The receipt is linked to the new dealer return through DealereturnID.
            var receipt = One(",A.DealereturnID=@DealereturnID");
            Assert.Equal("PR1", receipt["PureceiptID"]);
            Assert.Equal("NC010000000003", receipt["DealereturnID"]);
            Assert.Empty(StandInFactory.Find("CheckL"));
            Assert.All(StandInFactory.Find("INSERT INTO"), c => Assert.True(c.InTransaction));
            // Neither COMMIT nor ROLLBACK is sent, so ending the transaction stays with the
            // caller.
            Assert.DoesNotContain(StandInFactory.Executed, c => c.Text == "COMMIT" || c.Text == "ROLLBACK");
        }

        [Fact]
        public void AutoBuildCheckAndDealereturn_ForAnotherCustomerWithRandomIDs_WritesCheckLBills()
        {
            BeginCallerTransaction();
            AnswerReceipt(false);
            // Even with its trailing space, this setting value turns random IDs on: the IDs become
            // L or N followed by nine hex digits, and no MAX lookup runs.
            StandInFactory.AnswerScalar("@Name=KS_AutoRandomCheckID", "1 ");

            new KS2_RetailOrder().AutoBuildCheckAndDealereturn(db, conn, tran, "PR1", "Lily");

            string checkId = (string)One("INSERT INTO [CheckL] ")["CheckID"];
            Assert.Matches("^L[0-9A-F]{9}$", checkId);
            Assert.Equal(checkId, One("INSERT INTO CheckLGoods ")["CheckID"]);
            Assert.Equal(checkId, One("INSERT INTO CheckLDetail ")["CheckID"]);
            Assert.Contains("FROM [CheckLGoods] A", One("INSERT INTO CheckPay").Text);
            Assert.Matches("^N[0-9A-F]{9}$", (string)One("INSERT INTO [Dealereturn]")["DealereturnID"]);
            Assert.Empty(StandInFactory.Find("MAX("));
            Assert.Empty(StandInFactory.Find("INSERT INTO [Check] "));
        }

        [Fact]
        public void AutoBuildCheckAndDealereturn_ForAWarehouseBatch_TakesTheBatchPriceTable()
        {
            BeginCallerTransaction();
            AnswerReceipt(true);

            // The trailing true takes the order ID from VipPoOrderID, reads prices from an average
            // over the batch, and skips KS2_RenoticeApply.
            new KS2_RetailOrder().AutoBuildCheckAndDealereturn(db, conn, tran, "PR1", "Lily", true);

            var check = One("INSERT INTO [Check] ");
            Assert.Contains("A.VipPoOrderID RetailOrderID", check.Text);
            Assert.DoesNotContain("KS2_RetailOrder", check.Text);
            Assert.Equal("RN1", One("SELECT A.Goods_No, AVG(A.UnitPrice) UnitPrice")["RenoticeID"]);
            Assert.Empty(StandInFactory.Find("KS2_RenoticeApply"));
            var dealereturn = One("INSERT INTO [Dealereturn]");
            // In this mode Manual_ID is written as an empty literal instead of coming from
            // KS2_RetailOrder.
            Assert.Contains("'' Manual_ID", dealereturn.Text);
            Assert.DoesNotContain("KS2_RetailOrder", dealereturn.Text);
        }

        [Fact]
        public void AutoBuildDealereturn_WritesOnlyTheDealerReturnAndLinksTheReceipt()
        {
            BeginCallerTransaction();
            AnswerReceipt(true);

            new KS2_RetailOrder().AutoBuildDealereturn(db, conn, tran, "PR1", "Lily", false);

            // No MAX answer is registered, so the numbering starts at NC010000000001.
            Assert.Equal("NC01[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]", One("MAX([DealeReturnID]) FROM [DealeReturn]")["Pattern"]);
            var header = One("INSERT INTO [Dealereturn]");
            Assert.Equal("NC010000000001", header["DealereturnID"]);
            Assert.Equal("RN1", header["RenoticeID"]);
            Assert.Equal("Lily", header["UserNo"]);
            Assert.Contains("A.RetailOrderID Manual_ID", header.Text);
            Assert.Equal("NC010000000001", One("INSERT INTO DealereturnGoods")["DealereturnID"]);
            Assert.Contains("(DealereturnGoodsID,ColorID,Long,S1,S2)", One("INSERT INTO DealereturnDetail").Text);
            Assert.Equal("NC010000000001", One(",A.DealereturnID=@DealereturnID")["DealereturnID"]);
            // No recorded command mentions Check and none looks up the customer, so only the
            // dealer return is built.
            Assert.Empty(StandInFactory.Find("Check"));
            Assert.Empty(StandInFactory.Find("FROM Customer WHERE"));
            Assert.All(StandInFactory.Find("INSERT INTO"), c => Assert.True(c.InTransaction));
        }

        [Fact]
        public void GetnegativeSizeField_NegatesEachSizeWithItsPrefix()
        {
            // With 2 sizes, prefix "A." and an empty third argument, each column becomes
            // -ISNULL(A.Sn, 0) AS 'Sn', joined by commas with no trailing comma.
            Assert.Equal("-ISNULL(A.S1, 0) AS 'S1',-ISNULL(A.S2, 0) AS 'S2'", KS2_RetailOrder.GetnegativeSizeField(2, "A.", ""));
        }
    }
}
