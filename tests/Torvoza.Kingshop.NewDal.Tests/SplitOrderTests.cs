/*
 * Drives KS2_RetailOrder.SplitRetailOrderWithResult and InsertByEntityForTransaction against
 * StandInFactory, which records every command. Each test queues canned result sets or scalars
 * keyed by a fragment of SQL text, then calls the method. It then checks the recorded commands by
 * text, parameter values and whether they ran inside a transaction. The split tests share one
 * scenario: a request that splits order R001 into three one-unit parts, answered by AnswerOrder.
 * Single answers are changed to steer the method into each refusal, the rollback, the JSON reply
 * or the committed split. The insert tests open their own connection and transaction and check
 * header numbering, goods staging through a temp table, discount pricing and promotion rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json;
using SqlServerStandIn;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// Each test starts from a reset StandInFactory through the StandInTest constructor, so answers
    /// queued in a test only live for that test.
    /// </summary>
    public class SplitOrderTests : StandInTest
    {
        // The columns SplitRetailOrderWithResult reads from result sets 0 (headers) and 1 (goods).
        private const string HeaderColumns = "ID,RetailOrderID,KSCustomer_ID,EOrderID,PostFee,PaymentAmount,Integral_Money,Bouns_Money,Warehouse_No,"
            + "AlipayTradeNo,BusiManID,BuyerAlipayNo,BuyerAlipayNoEncrypt,BuyerAlipayNoStringIndex,BuyerEmail,BuyerEmailEncrypt,BuyerEmailStringIndex,BuyerNo,"
            + "BuyerNoEncrypt,BuyerNoStringIndex,BuyerOpenId,BuyerRemark,CheckCustomer_ID,ConfimTime,Customer_id,DefaultCheckCustomer_ID,DeliveryMode,"
            + "DeliveryToDoor,EExpressType,Entrance,FenXiaoMan,ForbiddingDelivery,FxSellerNick,InvoiceContent,InvoiceTitle,InvoiceTypeID,IsAutoPosted,IsFx,"
            + "IsLock,IsManual,IsPaymentReceived,IsRestore,LastSortingStockID,LogisticsID,Manual_ID,NoteTypeID,OAID,OnlineArea_ID,Operator,OperatorRemark,"
            + "OperatorStatusID,OrderDownCustomer,OrderStatusID,OrderType,OutAppId,OutOrderNo,OutWaybillOrderCode,PackingRequirement,ParentEOrderID,PayTime,"
            + "PaymentTypeID,PlatformID,PrintOperator,PriorityDelivery,QualityCheckFlag,ReceiverAddress,ReceiverAddressEncrypt,ReceiverAddressStringIndex,"
            + "ReceiverCity,ReceiverDistrict,ReceiverMobile,ReceiverMobileEncrypt,ReceiverMobileStringIndex,ReceiverName,ReceiverNameEncrypt,"
            + "ReceiverNameStringIndex,ReceiverPhone,ReceiverPhoneEncrypt,ReceiverPhoneStringIndex,ReceiverState,ReceiverStreet,ReceiverZip,RemoteServiceType,"
            + "RetailOrderDate,SaleTypeID,SecondFenXiaoMan,SellerAlipayNo,SellerFlag,SellerRemark,SellerWarehouseAddress,SendLimitDate,SendTime,TCOrderID,"
            + "ThirdParty_WarehouseCode,VerificationCode,Vip";
        /// <summary>
        /// AnswerOrder fills only the first six goods columns; the rest are present so every column
        /// read exists, holding DBNull.
        /// </summary>
        private const string GoodsColumns = "ID,BarCode,Quantity,DiscountPrice,UnitPrice,EOrderGoodsID,RetailOrderID,ColorID,Discount,Goods_No,IsGiftGoods,"
            + "Long,OrderLabel,PriorityDelivery,ProblemDesc,QualityCheckFlag,RefundAmount,RefundApplyTime,RefundID,RefundReason,RefundStatus,Size,"
            + "SkuPropertiesName,WebBarcodeNum,WebGoodsName,WebGoodsNum";
        /// <summary>
        /// These text fragments pick out the split's main query and the per-barcode price summary;
        /// they are used both to queue answers and to find the recorded commands.
        /// </summary>
        private const string SplitQuery = "SELECT distinct B.ID";
        private const string PriceSummary = "SELECT BarCode,SUM(Quantity)";

        /// <summary>A table of object columns where only the given columns are filled, the rest DBNull.</summary>
        private static DataTable Wide(string columns, string given, params object[][] rows)
        {
            DataTable dt = new DataTable();
            foreach (string c in columns.Split(','))
            {
                // Object-typed columns take decimals, ints and strings alike, so each row holds
                // the given values without conversion.
                dt.Columns.Add(c, typeof(object));
            }
            // Each row's values are matched to these names by position, so every row needs at
            // least as many values as names and extra values are ignored; with no rows the result
            // is an empty table with the full schema.
            string[] names = given.Split(',');
            foreach (object[] values in rows)
            {
                DataRow row = dt.NewRow();
                for (int i = 0; i < names.Length; i++)
                {
                    row[names[i]] = values[i];
                }
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// The caller's split request for order R001: line A1 (B1) once to part 1 and once to part 2,
        /// line A2 (B2) to part 3, all to warehouse W01.
        /// </summary>
        private static DataSet Request(bool withRows = true)
        {
            DataSet ds = new DataSet();
            // Each row moves one unit of a goods line (AutoID) to warehouse W01, so the two A1
            // rows together ask for 2 units. With withRows false the same columns come back with
            // no rows.
            ds.Tables.Add(StandInFactory.Table("ID,EOrderID,RetailOrderID,BarCode,DiscountPrice,AutoID,Quantity,Type,ToStockID",
                withRows ? new[]
                {
                    new object[] { "1", "E100", "R001", "B1", 20m, "A1", 1, "2", "W01" },
                    new object[] { "2", "E100", "R001", "B1", 20m, "A1", 1, "2", "W01" },
                    new object[] { "3", "E100", "R001", "B2", 30m, "A2", 1, "2", "W01" },
                } : new object[0][]));
            return ds;
        }

        /// <summary>
        /// Answers the four result sets for the request above: order R001 of shop SHOP1 (postage
        /// 10.00, paid 80.00, points 10, bonus 1) holding A1 × 2 at 20.00 and A2 × 1 at 30.00.
        /// </summary>
        private static void AnswerOrder(int a1Quantity = 2)
        {
            string headerGiven = "ID,RetailOrderID,KSCustomer_ID,EOrderID,PostFee,PaymentAmount,Integral_Money,Bouns_Money,Warehouse_No";
            // There are three header rows, one per requested part, and each carries the whole
            // order's amounts; the committed test expects those amounts to be divided between the
            // parts.
            DataTable headers = Wide(HeaderColumns, headerGiven,
                new object[] { "1", "R001", "SHOP1", "E100", 10m, 80m, 10m, 1m, "W01" },
                new object[] { "2", "R001", "SHOP1", "E100", 10m, 80m, 10m, 1m, "W01" },
                new object[] { "3", "R001", "SHOP1", "E100", 10m, 80m, 10m, 1m, "W01" });
            // The goods values 20 + 20 + 30 = 70 are the basis the committed test's expected
            // shares are computed from.
            DataTable goods = Wide(GoodsColumns, "ID,BarCode,Quantity,DiscountPrice,UnitPrice,EOrderGoodsID",
                new object[] { "1", "B1", 1, 20m, 20m, "G1" },
                new object[] { "2", "B1", 1, 20m, 20m, "G1" },
                new object[] { "3", "B2", 1, 30m, 30m, "G2" });
            // The four sets answer the split query in order: headers, goods, then two
            // AutoID/Quantity tables. The first of these reports A1 at a1Quantity and A2 at 1; the
            // second repeats the request's per-part lines.
            StandInFactory.AnswerTables(SplitQuery, headers, goods,
                StandInFactory.Table("AutoID,Quantity", new object[] { "A1", a1Quantity }, new object[] { "A2", 1 }),
                StandInFactory.Table("AutoID,Quantity", new object[] { "A1", 1 }, new object[] { "A1", 1 }, new object[] { "A2", 1 }));
        }

        /// <summary>Shop SHOP1 lets one goods line go to several new orders.</summary>
        private static void AllowIdenticalSkuSplit()
        {
            // A scalar of 1 for the SHOP1 parameter turns the IsIdenticalSKUSplit option on; the
            // committed test checks that this option was read for SHOP1.
            StandInFactory.AnswerScalar("@KSCustomer_ID=SHOP1", "1");
        }

        private static void AssertNothingWritten()
        {
            // A refused split must leave no new header, no update of the original order and no
            // commit.
            Assert.Empty(StandInFactory.Find("INSERT INTO [KS2_RetailOrder]"));
            Assert.Empty(StandInFactory.Find("UPDATE KS2_RetailOrder"));
            Assert.Empty(StandInFactory.Find("COMMIT"));
        }

        [Fact]
        public void SplitRetailOrderWithResult_SplitsLocallyIntoThreeOrdersAndCommitsOnce()
        {
            AnswerOrder();
            AllowIdenticalSkuSplit();
            // These answers supply the new order IDs N1 to N3 to the query that lists the orders
            // split from R001 and not yet marked split; the remark log is built from them.
            StandInFactory.AnswerTables("WHERE SplitRetailOrderID=@RetailOrderID AND ISNULL(IsSplit,0)<>1",
                StandInFactory.Table("RetailOrderID", new object[] { "N1" }, new object[] { "N2" }, new object[] { "N3" }));

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(0, result.Code);
            Assert.Equal("拆分成功!", result.Message);
            var headers = StandInFactory.Find("INSERT INTO [KS2_RetailOrder] (");
            Assert.Equal(3, headers.Count);
            // All three headers are written inside the one transaction that the single COMMIT at
            // the end closes.
            Assert.All(headers, h => Assert.True(h.InTransaction));
            Assert.All(headers, h => Assert.Equal("R001", h["SplitRetailOrderID"]));
            Assert.All(headers, h => Assert.Equal("W01", h["InWarehouse_No"]));
            // PostFee 10.00 over three parts gives 3.33 each, and the last part takes the rounding
            // remainder 10 - 6.66 = 3.34.
            Assert.Equal(new object[] { 3.33m, 3.33m, 3.34m }, headers.Select(h => h["PostFee"]));
            // Each PaymentAmount is the part's goods value plus its postage share: 20 + 3.33, 20 +
            // 3.33 and 30 + 3.34, which add back to 80.00.
            Assert.Equal(new object[] { 23.33m, 23.33m, 33.34m }, headers.Select(h => h["PaymentAmount"]));
            // Points of 10.00 are split by goods share. Each A1 part gets 10 × 20/70 = 2.857,
            // rounded to 2.86, and the last part gets 10 - 5.72 = 4.28. Bonus 1.00 works the same
            // way: 0.29, 0.29 and 1 - 0.58 = 0.42.
            Assert.Equal(new object[] { 2.86m, 2.86m, 4.28m }, headers.Select(h => h["Integral_Money"]));
            Assert.Equal(new object[] { 0.29m, 0.29m, 0.42m }, headers.Select(h => h["Bouns_Money"]));
            // Goods lines go into a ## temp table one insert per part line, and only those inserts
            // carry a BarCode parameter.
            Assert.Equal(new object[] { "B1", "B1", "B2" }, StandInFactory.Find("INSERT INTO [##").Where(c => c.HasParameter("BarCode")).Select(c => c["BarCode"]));
            var option = StandInFactory.Find("FROM KS2_Options").Single();
            Assert.Equal("SHOP1", option["KSCustomer_ID"]);
            Assert.Equal("IsIdenticalSKUSplit", option["Key"]);
            var markSplit = StandInFactory.Find("UPDATE KS2_RetailOrder SET IsSplit=1").Single();
            Assert.Equal("R001", markSplit["RetailOrderID"]);
            Assert.True(markSplit.InTransaction);
            // A single remark log row is expected, attached to the last new order N3 and naming
            // the operator.
            var remarks = StandInFactory.Find("INSERT KS2_RetailOrderRemarkLog").Single();
            Assert.Equal("N3", remarks["RetailOrderID2"]);
            Assert.Equal("订单拆分,拆分订单号：\"R001\",同单拆分订单有:N1,,N3", remarks["Remark1"]);
            Assert.Equal("U01", remarks["Operator"]);
            Assert.Equal("U01", StandInFactory.Find("INSERT INTO KS2_JDSafeLog").First()["UserNo"]);
            // There must be exactly one COMMIT and it must be the last command, so nothing runs
            // after the transaction closes.
            Assert.Single(StandInFactory.Find("COMMIT"));
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void SplitRetailOrderWithResult_RefusesWhenTheGoodsChangedSinceTheRequest()
        {
            // The third result set now reports A1 at 3 while the request's A1 lines add up to 2,
            // so the original goods count as changed.
            AnswerOrder(a1Quantity: 3);
            AllowIdenticalSkuSplit();

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(-2, result.Code);
            Assert.Equal("拆分订单原单货品数据变更，请刷新!", result.Message);
            // The split query runs once and nothing is written, so the check comes before any
            // write.
            Assert.Single(StandInFactory.Find(SplitQuery));
            AssertNothingWritten();
        }

        [Fact]
        public void SplitRetailOrderWithResult_RefusesARequestWithNoSplitID()
        {
            // The header and goods tables have only their schema and no rows, and both quantity
            // sets are empty.
            StandInFactory.AnswerTables(SplitQuery, Wide(HeaderColumns, "ID"), Wide(GoodsColumns, "ID"),
                StandInFactory.Table("AutoID,Quantity"), StandInFactory.Table("AutoID,Quantity"));

            // An empty request gives no split ID to look up, so the method refuses before it reads
            // the shop option.
            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(withRows: false), "U01");

            Assert.Equal(-2, result.Code);
            Assert.StartsWith("未找到符合条件的拆分订单", result.Message);
            Assert.Empty(StandInFactory.Find("FROM KS2_Options"));
            AssertNothingWritten();
        }

        [Fact]
        public void SplitRetailOrderWithResult_RefusesAnOrderNoLongerUnprocessedWhoseHeaderIsNotRead()
        {
            AnswerOrder();
            // The split query is answered again with empty header and goods tables while the
            // quantity sets still match the request; the test expects a refusal as if the order
            // were not found.
            StandInFactory.AnswerTables(SplitQuery, Wide(HeaderColumns, "ID"), Wide(GoodsColumns, "ID"),
                StandInFactory.Table("AutoID,Quantity", new object[] { "A1", 2 }, new object[] { "A2", 1 }),
                StandInFactory.Table("AutoID,Quantity", new object[] { "A1", 1 }, new object[] { "A1", 1 }, new object[] { "A2", 1 }));

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(-2, result.Code);
            Assert.StartsWith("未找到符合条件的拆分订单", result.Message);
            AssertNothingWritten();
        }

        [Fact]
        public void SplitRetailOrderWithResult_RefusesMoreOrdersThanTheSplitNumLimit()
        {
            AnswerOrder();
            AllowIdenticalSkuSplit();
            // A split-count limit of 2 against the three parts requested yields code 500, and the
            // count function must have been asked about R001.
            StandInFactory.AnswerScalar("@Name=KS2_RetailOrderSplitNum", "2");

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(500, result.Code);
            Assert.Equal("拆分单数超过限制", result.Message);
            Assert.Equal("R001", StandInFactory.Find("dbo.GetSplitQtyByOldRetailOrderID").Single()["RetailOrderID"]);
            AssertNothingWritten();
        }

        [Fact]
        public void SplitRetailOrderWithResult_RefusesOneGoodsLineOverSeveralOrdersWhenTheShopOptionIsOff()
        {
            AnswerOrder();
            // With the shop option read as 0, the two A1 units may not go to separate orders.
            StandInFactory.AnswerScalar("@KSCustomer_ID=SHOP1", "0");

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(-2, result.Code);
            Assert.Equal("同一个SKU多个数量不允许拆单!", result.Message);
            Assert.Equal("SHOP1", StandInFactory.Find("FROM KS2_Options").Single()["KSCustomer_ID"]);
            AssertNothingWritten();
        }

        [Theory]
        [InlineData(null)]
        [InlineData("6")]
        public void SplitRetailOrderWithResult_RollsTheNewOrdersBackAndRefusesWhenTheRecheckFails(string accessThridPartType)
        {
            AnswerOrder();
            AllowIdenticalSkuSplit();
            // With null the shop-type lookup gets no answer, and with "6" it gets that type; both
            // cases expect the same rollback.
            if (accessThridPartType != null)
            {
                StandInFactory.AnswerTables("FROM KS2_Customer WHERE", StandInFactory.Table("KSCustomer_ID,AccessThridPartType", new object[] { "SHOP1", accessThridPartType }));
            }
            // The recheck after the inserts returns 1, so the original order no longer qualifies.
            StandInFactory.AnswerScalar("(OperatorStatusID!=0 OR ISNULL(IsSplit,0) <> 0", 1);

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(500, result.Code);
            Assert.Equal("当前拆分订单状态不为未处理、未拆分、未合并，不允许拆分！", result.Message);
            // The headers were inserted before the recheck, so the test expects a DELETE for R001
            // inside the transaction and a final ROLLBACK, with no IsSplit mark, remark or commit.
            Assert.Equal(3, StandInFactory.Find("INSERT INTO [KS2_RetailOrder] (").Count);
            var delete = StandInFactory.Find("DELETE FROM  KS2_RetailOrder").Single();
            Assert.Equal("R001", delete["RetailOrderID"]);
            Assert.True(delete.InTransaction);
            Assert.Empty(StandInFactory.Find("SET IsSplit=1"));
            Assert.Empty(StandInFactory.Find("KS2_RetailOrderRemarkLog"));
            Assert.Empty(StandInFactory.Find("COMMIT"));
            Assert.Equal("ROLLBACK", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void SplitRetailOrderWithResult_ReturnsThePartsAsJsonForAJDShop()
        {
            AnswerOrder();
            AllowIdenticalSkuSplit();
            // Shop type 1 makes the method return the three parts as JSON in the message with code
            // -1 instead of writing them.
            StandInFactory.AnswerTables("FROM KS2_Customer WHERE", StandInFactory.Table("KSCustomer_ID,AccessThridPartType", new object[] { "SHOP1", "1" }));

            Result result = new KS2_RetailOrder().SplitRetailOrderWithResult(Request(), "U01");

            Assert.Equal(-1, result.Code);
            var parts = JsonConvert.DeserializeObject<List<KS2_RetailOrderInfo>>(result.Message);
            Assert.Equal(3, parts.Count);
            Assert.All(parts, p => Assert.Equal("SHOP1", p.KSCustomer_ID));
            Assert.All(parts, p => Assert.Equal("E100", p.EOrderID));
            // Each returned part holds one goods line, keeping its platform goods ID (G1 or G2)
            // and its barcode.
            Assert.Equal(new[] { "G1", "G1", "G2" }, parts.Select(p => p.KS2_RetailOrderGoods.Single().EOrderGoodsID));
            Assert.Equal(new[] { "B1", "B1", "B2" }, parts.Select(p => p.KS2_RetailOrderGoods.Single().BarCode));
            Assert.Equal("SHOP1", StandInFactory.Find("FROM KS2_Customer WHERE").Single()["KSCustomer_ID"]);
            Assert.Empty(StandInFactory.Find("INSERT INTO [KS2_RetailOrderGoods]"));
            AssertNothingWritten();
        }

        [Fact]
        public void InsertByEntityForTransaction_WritesHeaderGoodsAndPromotionsOnTheCallersTransaction()
        {
            // The highest existing ID O0000000041 makes the next one O0000000042; the MAX query is
            // limited by a pattern of O plus ten digits.
            StandInFactory.AnswerScalar("SELECT MAX([RetailOrderID])", "O0000000041");
            // The columns of KS2_RetailOrderGoods come back in column_id order; only BarCode,
            // Quantity and UnitPrice among them are expected in the staging copy.
            StandInFactory.AnswerTables("ORDER BY column_id", StandInFactory.Table("name",
                new object[] { "AutoID" }, new object[] { "RetailOrderID" }, new object[] { "RetailOrderGoodsID" }, new object[] { "Goods_No" },
                new object[] { "BarCode" }, new object[] { "Size" }, new object[] { "Quantity" }, new object[] { "UnitPrice" }));
            KS2_RetailOrderInfo info = new KS2_RetailOrderInfo
            {
                KSCustomer_ID = "SHOP1", EOrderID = "E100", Warehouse_No = "W01", PostFee = 5m, PaymentAmount = 85m, SplitRetailOrderID = "R001",
                KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>
                {
                    new KS2_RetailOrderGoodsInfo { BarCode = "B1", Quantity = 2, UnitPrice = 30m },
                    new KS2_RetailOrderGoodsInfo { BarCode = "B2", Quantity = 1, UnitPrice = 40m },
                },
                PromotionDetails = new List<KS2_RetailOrderPromotion> { new KS2_RetailOrderPromotion { PromotionName = "Spring", DiscountAmount = "5" } },
            };
            // The goods total of 80.00 (paid 85.00 less 5.00 postage) against a list total of 100.00.
            StandInFactory.AnswerTables(PriceSummary, StandInFactory.Table("BarCode,Quantity,Amount,UnitPrice",
                new object[] { "B1", 2, 60m, 30m }, new object[] { "B2", 1, 40m, 40m }));

            InsertOnTheCallersTransaction(info);

            Assert.Equal("O0000000042", info.RetailOrderID);
            Assert.Equal("O[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]", StandInFactory.Find("SELECT MAX([RetailOrderID])").Single()["Pattern"]);
            var header = StandInFactory.Find("INSERT INTO [KS2_RetailOrder] (").Single();
            Assert.Equal("O0000000042", header["RetailOrderID"]);
            Assert.Equal("SHOP1", header["KSCustomer_ID"]);
            Assert.Equal("E100", header["EOrderID"]);
            Assert.Equal(5m, header["PostFee"]);
            Assert.Equal(85m, header["PaymentAmount"]);
            Assert.Equal("R001", header["SplitRetailOrderID"]);
            Assert.Equal("W01", header["InWarehouse_No"]);
            Assert.Equal("KS2_RetailOrderGoods", StandInFactory.Find("ORDER BY column_id").Single()["TableName"]);
            var copy = StandInFactory.Find("SELECT TOP 0").Single();
            // SELECT TOP 0 … INTO creates an empty ## table with the chosen columns' shapes and
            // copies no rows.
            Assert.StartsWith("SELECT TOP 0 [BarCode], [Quantity], [UnitPrice] INTO [##", copy.Text);
            Assert.EndsWith("FROM [KS2_RetailOrderGoods]", copy.Text);
            // The staging table's name is cut from between "INTO [" and the next "]" so that later
            // commands can be matched to it.
            string staging = copy.Text.Substring(copy.Text.IndexOf("INTO [") + 6).Split(']')[0];
            var staged = StandInFactory.Find("INSERT INTO [" + staging + "]");
            Assert.Equal(new object[] { "B1", "B2" }, staged.Select(c => c["BarCode"]));
            Assert.Equal(new object[] { 2, 1 }, staged.Select(c => c["Quantity"]));
            // Barcodes are then resolved by a single join of the staging table to Barcode.
            Assert.Single(StandInFactory.Find("FROM [" + staging + "] A LEFT JOIN Barcode B"));
            Assert.Contains("SUM(Quantity*UnitPrice)/SUM(Quantity) AS UnitPrice", StandInFactory.Find(PriceSummary).Single().Text);
            var prices = StandInFactory.Find("SET DiscountPrice=@DiscountPrice");
            Assert.Equal(new object[] { "B1", "B2" }, prices.Select(c => c["BarCode"]));
            // Goods paid 80.00 against a list total of 100.00 give a factor of 0.8. B1 gets 30 ×
            // 0.8 = 24 and TotalFee 24 × 2 = 48; B2 gets 40 × 0.8 = 32 and TotalFee 32 × 1 = 32.
            Assert.Equal(new object[] { 24m, 32m }, prices.Select(c => c["DiscountPrice"]));
            Assert.Equal(new object[] { 48m, 32m }, prices.Select(c => c["TotalFee"]));
            Assert.Equal("O0000000042", StandInFactory.Find("INSERT INTO [KS2_RetailOrderGoods]").Single()["RetailOrderID"]);
            var promotion = StandInFactory.Find("INSERT INTO [KS2_RetailOrderPromotion]").Single();
            Assert.Equal("O0000000042", promotion["RetailOrderID"]);
            Assert.Equal("Spring", promotion["PromotionName"]);
            Assert.Equal("5", promotion["DiscountAmount"]);
            // Every command naming a retail-order table or a ## table runs in the caller's
            // transaction. The method neither commits nor rolls back.
            Assert.All(StandInFactory.Executed.Where(c => c.Text.Contains("RetailOrder") || c.Text.Contains("[##")), c => Assert.True(c.InTransaction));
            Assert.Empty(StandInFactory.Find("COMMIT"));
            Assert.Empty(StandInFactory.Find("ROLLBACK"));
        }

        [Fact]
        public void InsertByEntityForTransaction_PricesASingleBarcodeAtItsUnitPriceLessTheDiscountPerUnit()
        {
            // With one barcode, goods paid 55 - 5 = 50 against a list total of 2 × 30 = 60 leave a
            // discount of 10, or 5 per unit. The price is therefore 30 - 5 = 25 and TotalFee is 25
            // × 2 = 50.
            StandInFactory.AnswerTables(PriceSummary, StandInFactory.Table("BarCode,Quantity,Amount,UnitPrice", new object[] { "B1", 2, 60m, 30m }));
            KS2_RetailOrderInfo info = new KS2_RetailOrderInfo
            {
                KSCustomer_ID = "SHOP1", PostFee = 5m, PaymentAmount = 55m,
                KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo> { new KS2_RetailOrderGoodsInfo { BarCode = "B1", Quantity = 2, UnitPrice = 30m } },
                PromotionDetails = new List<KS2_RetailOrderPromotion>(),
            };

            InsertOnTheCallersTransaction(info);

            var price = StandInFactory.Find("SET DiscountPrice=@DiscountPrice").Single();
            // Convert.ToDecimal compares by value whatever numeric type the parameter holds.
            Assert.Equal(25m, Convert.ToDecimal(price["DiscountPrice"]));
            Assert.Equal(50m, price["TotalFee"]);
        }

        /// <summary>
        /// The helper opens a connection and a transaction and passes both in, but never commits.
        /// Any COMMIT or ROLLBACK recorded would therefore come from the method itself.
        /// </summary>
        private static void InsertOnTheCallersTransaction(KS2_RetailOrderInfo info)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                new KS2_RetailOrder().InsertByEntityForTransaction(db, conn, trans, info);
            }
        }
    }
}
