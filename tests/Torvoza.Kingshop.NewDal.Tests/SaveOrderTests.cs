/*
 * Checks how KS2_RetailOrder writes orders: numbering with GetBillNo, Save for new and edited
 * orders, UpdateGoodsInfo and SaveGiftsInfo. Tests build DataSets with OrderSet or GiftSet,
 * register answers for command fragments, run one write, and then inspect the recorded commands.
 * They check which commands ran inside the transaction, which temp tables (## plus 32 hex digits,
 * pulled out by TempName) link one step to the next, and whether the run ends in COMMIT or
 * ROLLBACK. Refused calls are checked by their returned message and by how few commands were sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SqlServerStandIn;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class SaveOrderTests : StandInTest
    {
        /// <summary>
        /// These four child tables carry only AutoID and RetailOrderID. Together with header and
        /// goods they make the six tables Save writes.
        /// </summary>
        private static readonly string[] ChildTables = { "KS2_RetailOrderCustomer", "KS2_RetailOrderLog", "KS2_RetailOrderQuantityLog", "KS2_RetailOrderRemarkLog" };

        /// <summary>
        /// Renames the table before adding it, then returns it so callers can keep filling or
        /// editing it.
        /// </summary>
        private static DataTable Add(DataSet ds, string name, DataTable table)
        {
            table.TableName = name;
            ds.Tables.Add(table);
            return table;
        }

        /// <summary>
        /// The six tables of an order with one row each: new rows when id is null, otherwise an
        /// order loaded with that id whose header was then edited.
        /// </summary>
        private static DataSet OrderSet(string id)
        {
            DataSet ds = new DataSet();
            // When id is null, `(object)id ?? DBNull.Value` leaves RetailOrderID empty, so Save
            // must assign the number itself and copy it into every table.
            DataTable order = Add(ds, "KS2_RetailOrder", StandInFactory.Table("RetailOrderID,KSCustomer_ID,EOrderID,BuyerNo,BuyerNoStringIndex,PaymentAmount,ReceiverName",
                new object[] { (object)id ?? DBNull.Value, "SHOP01", "E1", "buyer1", "", 199m, "Li Lei" }));
            Add(ds, "KS2_RetailOrderGoods", StandInFactory.Table("AutoID,RetailOrderID,BarCode,Goods_No,ColorID,Long,Size,Quantity,WebGoodsName,Price,UnitPrice,DiscountPrice,Discount,TotalFee,RefundID,IsGiftGoods",
                new object[] { Guid.NewGuid(), (object)id ?? DBNull.Value, "6901234567890", "G1", "01", "", "M", 1, "Shirt", 199m, DBNull.Value, 0m, 0m, 199m, "", false }));
            foreach (string name in ChildTables)
            {
                Add(ds, name, StandInFactory.Table("AutoID,RetailOrderID", new object[] { Guid.NewGuid(), (object)id ?? DBNull.Value }));
            }
            // AcceptChanges marks every row unchanged, and the one edit then leaves only the
            // header row modified. The existing-order test sees that edit in the UPDATE's
            // ReceiverName parameter.
            if (id != null)
            {
                ds.AcceptChanges();
                order.Rows[0]["ReceiverName"] = "Han Meimei";
            }
            return ds;
        }

        /// <summary>Gift lines (order, quantity) with one quantity-log row each and the stock.</summary>
        private static DataSet GiftSet(int stock, params (string id, int qty)[] lines)
        {
            DataSet ds = new DataSet();
            DataTable goods = Add(ds, "KS2_RetailOrderGoods", StandInFactory.Table("AutoID,RetailOrderID,BarCode,Quantity,Price"));
            // Quantity is switched to int while the table is still empty. The other columns keep
            // whatever type Table gave them.
            goods.Columns["Quantity"].DataType = typeof(int);
            DataTable log = Add(ds, "KS2_RetailOrderQuantityLog", StandInFactory.Table("AutoID,RetailOrderID,Barcode,Quantity,Operator,ModifyTime"));
            // Each (id, qty) pair adds a goods row and a log row with the same order, barcode and
            // quantity. For example, ("O1", 3) gives barcode B-O1 with quantity 3 in both tables.
            foreach (var line in lines)
            {
                goods.Rows.Add(Guid.NewGuid(), line.id, "B-" + line.id, line.qty, 10m);
                log.Rows.Add(Guid.NewGuid(), line.id, "B-" + line.id, line.qty, "clerk", DBNull.Value);
            }
            // GroupTotal's single Stock value is the stock available for all gift lines. A value
            // of 0 or less makes SaveGiftsInfo refuse.
            Add(ds, "GroupTotal", StandInFactory.Table("Stock", new object[] { stock }));
            return ds;
        }

        private static string TempName(ExecutedCommand cmd, int index = 0)
        {
            // The index argument picks among several temp names in one command text. It throws if
            // the text holds fewer matches than requested.
            return Regex.Matches(cmd.Text, "##[0-9a-f]{32}")[index].Value;
        }

        private static List<object> Inserted(string table)
        {
            // Keeps only row-by-row VALUES inserts, which leaves out INSERT ... SELECT from temp
            // tables. It returns their order numbers in execution order.
            return StandInFactory.Find("INSERT INTO [" + table + "] ([AutoID]").Where(c => c.Text.Contains("VALUES")).Select(c => c["RetailOrderID"]).ToList();
        }

        [Fact]
        public void GetBillNo_GivesTheNumberAfterTheLargestOfItsShape()
        {
            // The answered maximum ends in 41, so the next number must be 42, keeping the O prefix
            // and ten-digit width.
            StandInFactory.AnswerScalar("LIKE @Pattern", "O0000000041");

            string id = new KS2_RetailOrder().GetBillNo();

            Assert.Equal("O0000000042", id);
            ExecutedCommand cmd = Assert.Single(StandInFactory.Executed);
            Assert.Contains("SELECT MAX([RetailOrderID]) FROM [KS2_RetailOrder]", cmd.Text);
            // The LIKE pattern is O followed by ten digit classes, so MAX only considers numbers
            // of exactly that shape.
            Assert.Equal("O[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]", cmd["Pattern"]);
        }

        [Fact]
        public void Save_NewOrder_NumbersEveryRowAndWritesTheSixTablesInOneTransaction()
        {
            // With KS2_IsNoEnableSendGift answered 1, no gift-setting query or stock recalculation
            // may run.
            StandInFactory.AnswerScalar("@Name=KS2_IsNoEnableSendGift", "1");
            DataSet ds = OrderSet(null);

            string id = new KS2_RetailOrder().Save(ds, "admin");

            // No answer is registered for the MAX lookup, and numbering starts at O0000000001.
            Assert.Equal("O0000000001", id);
            Assert.Equal(id, ds.Tables["KS2_RetailOrder"].Rows[0]["RetailOrderID"]);
            List<ExecutedCommand> writes = StandInFactory.Executed.Where(c => c.Text.StartsWith("INSERT INTO [KS2_RetailOrder")).ToList();
            // The prefix [KS2_RetailOrder matches all six table names, so the count of six means
            // one insert per table.
            Assert.Equal(6, writes.Count);
            Assert.StartsWith("INSERT INTO [KS2_RetailOrder] (", writes[0].Text);
            // Every insert shares the one transaction and carries the newly assigned number.
            Assert.All(writes, c => { Assert.True(c.InTransaction); Assert.Equal(id, c["RetailOrderID"]); });
            // The run ends with exactly one COMMIT and no ROLLBACK.
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
            Assert.Single(StandInFactory.Find("COMMIT"));
            Assert.Empty(StandInFactory.Find("ROLLBACK"));
            Assert.Empty(StandInFactory.Find("KS2_GoodsHandSendSetting"));
            Assert.Empty(StandInFactory.Find("p_ReCalcStockByCustomer"));
        }

        [Fact]
        public void Save_NewOrderWithGiftSettings_BuildsTheStockAndInsertsTheAnsweredGiftWithItsPrice()
        {
            StandInFactory.AnswerScalar("@Name=KS2_GiftCheckUseStock", "1");
            StandInFactory.AnswerScalar("SELECT COUNT(*)", 1);
            StandInFactory.AnswerScalar("SELECT SUM(A.Quantity)", 5);
            StandInFactory.AnswerTables("SELECT C.Goods_Name", StandInFactory.Table("Goods_Name,SendBarcode,SendQuantity,UnitPrice,DiscountPrice,Discount,TotalFee,RefundID,Goods_No,ColorID,Long,Size",
                new object[] { "Gift cup", "6900000000001", 1, 59m, 0, 0, 0, 0, "G9", "02", "", "F" }));
            DataSet ds = OrderSet(null);
            ds.Tables["KS2_RetailOrder"].Columns.Add("BuyerOpenId");
            ds.Tables["KS2_RetailOrder"].Rows[0]["BuyerOpenId"] = "open1";

            string id = new KS2_RetailOrder().Save(ds, "admin");

            Assert.Equal("O0000000001", id);
            // The stock table: goods of the shop's gift settings, its stocks, then the three procedures.
            string goodsNo = TempName(StandInFactory.Find("SELECT DISTINCT B.Goods_no")[0]);
            // The shop id from the header filters the goods of the gift settings.
            Assert.Equal("SHOP01", StandInFactory.Find("SELECT DISTINCT B.Goods_no")[0]["KSCustomer_ID"]);
            ExecutedCommand recalc = StandInFactory.Find("p_ReCalcStockByCustomer").Single();
            ExecutedCommand usable = StandInFactory.Find("p_GetUsableStock").Single();
            ExecutedCommand toRows = StandInFactory.Find("p_GetColDataFromSize").Single();
            Assert.All(new[] { recalc, usable, toRows }, c => Assert.Equal(CommandType.StoredProcedure, c.CommandType));
            // p_ReCalcStockByCustomer and p_GetUsableStock read the same goods table. Their
            // customer and warehouse tables come from the [Type]=1 and [Type]=2 selects
            // respectively.
            Assert.Equal(goodsNo, recalc["GoodsTable"]);
            Assert.Equal(TempName(StandInFactory.Find("WHERE [Type]=1")[0]), recalc["Customer"]);
            Assert.Equal(goodsNo, usable["GoodsTable"]);
            Assert.Equal(TempName(StandInFactory.Find("WHERE [Type]=2")[0]), usable["WarehouseTable"]);
            Assert.Equal("", usable["Warehouse_No"]);
            // An empty warehouse number with IsTotal false asks for usable stock per warehouse
            // table instead of a single total.
            Assert.Equal(false, usable["IsTotal"]);
            Assert.Equal(TempName(StandInFactory.Find("SELECT @KSCustomer_ID AS KSCustomer_ID")[0]), toRows["RowTable"]);
            ExecutedCommand stockByBarcode = StandInFactory.Find("SELECT B.Barcode,SUM").Single();
            // The barcode stock select names two temp tables: its own result at index 0 and the
            // procedure's column table at index 1.
            Assert.Equal(TempName(stockByBarcode, 1), toRows["ColTable"]);
            string stock = TempName(stockByBarcode);
            // The gift count check sums quantities from that stock table.
            Assert.Contains(stock, StandInFactory.Find("SELECT SUM(A.Quantity)")[0].Text);
            // The goods go to a temp table before the transaction; the gift batch reads it and the stock.
            ExecutedCommand goodsTemp = StandInFactory.Find("CREATE TABLE")[0];
            // The first CREATE TABLE is the goods temp table, built before the transaction begins.
            Assert.False(goodsTemp.InTransaction);
            ExecutedCommand gifts = StandInFactory.Find("SELECT C.Goods_Name").Single();
            Assert.True(gifts.InTransaction);
            Assert.Contains("[" + TempName(goodsTemp) + "] CA", gifts.Text);
            Assert.Contains("FROM " + stock, gifts.Text);
            // The gift batch receives the shop, buyer number and open id of the header.
            Assert.Equal("SHOP01", gifts["KSCustomerID"]);
            Assert.Equal("buyer1", gifts["BuyerNo"]);
            Assert.Equal("open1", gifts["BuyerOpenId"]);
            // A buy-N-get-N setting's counter is raised once, by the quantity sent for the order.
            Assert.Contains("WHERE KS2_GoodsHandSendSetting.[Type] NOT IN ('买就送', '买N送N')", gifts.Text);
            // The header's payment amount of 199 reaches the gift batch as a decimal parameter.
            Assert.Equal(199m, gifts["PaymentAmount"]);
            // The gift line is inserted with the order's lines, with its catalogue price.
            List<ExecutedCommand> lines = StandInFactory.Find("INSERT INTO [KS2_RetailOrderGoods]");
            // There are two goods inserts: the order's own line first, then the answered gift
            // line.
            Assert.Equal(2, lines.Count);
            Assert.True(lines[1].InTransaction);
            Assert.Equal(id, lines[1]["RetailOrderID"]);
            Assert.Equal("6900000000001", lines[1]["BarCode"]);
            Assert.Equal(1, lines[1]["Quantity"]);
            // UnitPrice is the answered 59, not the order line's 199.
            Assert.Equal(59m, lines[1]["UnitPrice"]);
            Assert.Equal(true, lines[1]["IsGiftGoods"]);
            Assert.Equal(false, lines[0]["IsGiftGoods"]);
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void Save_ExistingOrderNotUnprocessed_IsRefusedWithoutWriting()
        {
            // No answer for the status check means the order is not unprocessed. The refusal
            // message comes back, and only that check ran.
            string result = new KS2_RetailOrder().Save(OrderSet("O0000000007"), "admin");

            Assert.Equal("只能修改未处理的单据", result);
            ExecutedCommand check = Assert.Single(StandInFactory.Executed);
            Assert.Equal("O0000000007", check["RetailOrderID"]);
            // The status check passes 0 as a string parameter.
            Assert.Equal("0", check["OperatorStatusID"]);
        }

        [Fact]
        public void Save_LockedOrder_IsRefusedWithoutWriting()
        {
            // The status check answers 1 so the save gets past it, and the lock check then answers
            // 1. Exactly these two commands run before the refusal.
            StandInFactory.AnswerScalar("[OperatorStatusID] = @OperatorStatusID", 1);
            StandInFactory.AnswerScalar("[IsLock] = @IsLock", 1);

            string result = new KS2_RetailOrder().Save(OrderSet("O0000000007"), "admin");

            Assert.Equal("订单已锁定", result);
            Assert.Equal(2, StandInFactory.Executed.Count);
            Assert.Equal("1", StandInFactory.Find("[IsLock] = @IsLock")[0]["IsLock"]);
        }

        [Fact]
        public void Save_ExistingOrder_IsWrittenAndCommitted()
        {
            StandInFactory.AnswerScalar("[OperatorStatusID] = @OperatorStatusID", 1);

            string result = new KS2_RetailOrder().Save(OrderSet("O0000000007"), "admin");

            Assert.Equal("O0000000007", result);
            // The plugin temp-customer cleanup for this order runs before the transaction starts.
            ExecutedCommand sendInfo = StandInFactory.Find("DELETE KS2_PLuginTempCustomer").Single();
            Assert.Equal("O0000000007", sendInfo["RetailOrderID"]);
            Assert.False(sendInfo.InTransaction);
            ExecutedCommand update = StandInFactory.Find("UPDATE [KS2_RetailOrder] SET").Single();
            Assert.True(update.InTransaction);
            // The UPDATE locates the row by OldRetailOrderID and carries the edited receiver.
            Assert.Equal("O0000000007", update["OldRetailOrderID"]);
            Assert.Equal("Han Meimei", update["ReceiverName"]);
            // An edited order is never re-inserted, and its gifts are not rebuilt.
            Assert.Empty(StandInFactory.Find("INSERT INTO [KS2_RetailOrder"));
            Assert.Empty(StandInFactory.Find("KS2_GoodsHandSendSetting"));
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void Save_ExistingOrderProcessedMeanwhile_IsRolledBack()
        {
            StandInFactory.AnswerScalar("[OperatorStatusID] = @OperatorStatusID", 1);
            // The in-transaction recheck answers status 2. After the UPDATE and the Sorting check,
            // the whole write is rolled back and the refusal is returned.
            StandInFactory.AnswerScalar("SELECT OperatorStatusID", 2);

            string result = new KS2_RetailOrder().Save(OrderSet("O0000000007"), "admin");

            Assert.Equal("只能修改未处理的单据", result);
            Assert.True(StandInFactory.Find("UPDATE [KS2_RetailOrder] SET").Single().InTransaction);
            Assert.True(StandInFactory.Find("FROM Sorting").Single().InTransaction);
            ExecutedCommand recheck = StandInFactory.Find("SELECT OperatorStatusID").Single();
            Assert.True(recheck.InTransaction);
            Assert.Equal("O0000000007", recheck["RetailOrderID"]);
            Assert.Equal("ROLLBACK", StandInFactory.Executed.Last().Text);
            Assert.Empty(StandInFactory.Find("COMMIT"));
        }

        [Fact]
        public void UpdateGoodsInfo_UpdatesTheGoodsFromATempTableAndSavesTheQuantityLogInOneTransaction()
        {
            DataSet ds = new DataSet();
            Guid autoId = Guid.NewGuid();
            Add(ds, "KS2_RetailOrderGoods", StandInFactory.Table("AutoID,BarCode,Goods_No,ColorID,Long,Size", new object[] { autoId, "6901234567891", "G1", "02", "", "L" }));
            // The log row carries "other" as its order number. The insert must use the order
            // number argument instead.
            Add(ds, "KS2_RetailOrderQuantityLog", StandInFactory.Table("AutoID,RetailOrderID,Barcode,Quantity,Operator", new object[] { Guid.NewGuid(), "other", "6901234567891", 1, "admin" }));

            new KS2_RetailOrder().UpdateGoodsInfo(ds, "O0000000007", "admin");

            ExecutedCommand create = StandInFactory.Find("CREATE TABLE").Single();
            // The temp table is created outside the transaction, before the update that joins it.
            Assert.False(create.InTransaction);
            // The goods AutoID reaches the temp table as the first positional parameter, p0.
            Assert.Equal(autoId, StandInFactory.Find("INSERT INTO [" + TempName(create) + "]").Single()["p0"]);
            ExecutedCommand update = StandInFactory.Find("UPDATE [KS2_RetailOrderGoods] SET BarCode=B.BarCode").Single();
            Assert.Contains("INNER JOIN [" + TempName(create) + "] B ON A.AutoID=B.AutoID", update.Text);
            // The update joins on AutoID but also filters on the order number, so rows of other
            // orders are untouched.
            Assert.Contains("WHERE A.RetailOrderID=@RetailOrderID", update.Text);
            Assert.Equal("O0000000007", update["RetailOrderID"]);
            Assert.True(update.InTransaction);
            ExecutedCommand log = StandInFactory.Find("INSERT INTO [KS2_RetailOrderQuantityLog]").Single();
            Assert.Equal("O0000000007", log["RetailOrderID"]);
            Assert.True(log.InTransaction);
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void SaveGiftsInfo_RefusesMissingTablesAndStockOfZero()
        {
            KS2_RetailOrder ro = new KS2_RetailOrder();
            // Checks run in this order: DataSet null, goods, quantity log, GroupTotal, then stock.
            // Each removal below uncovers the next earlier check.
            DataSet ds = GiftSet(0, ("O1", 1));

            Assert.Equal("添加失败，原因：库存数量小于等于零。", ro.SaveGiftsInfo(ds, "gifter"));
            ds.Tables.Remove("GroupTotal");
            Assert.Equal("添加失败，原因：DataTable GroupTotal为null或不包含任何行。", ro.SaveGiftsInfo(ds, "gifter"));
            ds.Tables.Remove("KS2_RetailOrderQuantityLog");
            Assert.Equal("添加失败，原因：DataTable KS2_RetailOrderQuantityLog为null或不包含任何行。", ro.SaveGiftsInfo(ds, "gifter"));
            ds.Tables["KS2_RetailOrderGoods"].Rows.Clear();
            Assert.Equal("添加失败，原因：DataTable KS2_RetailOrderGoods为null或不包含任何行。", ro.SaveGiftsInfo(ds, "gifter"));
            Assert.Equal("添加失败，原因：DataSet为null。", ro.SaveGiftsInfo(null, "gifter"));
            // No validation failure sends any command.
            Assert.Empty(StandInFactory.Executed);
        }

        [Fact]
        public void SaveGiftsInfo_InsertsTheGiftLinesAndTheirLogInOneTransaction()
        {
            // Stock 10 covers the total quantity 1+2, so both lines are added.
            string result = new KS2_RetailOrder().SaveGiftsInfo(GiftSet(10, ("O1", 1), ("O2", 2)), "gifter");

            Assert.Equal("添加成功，要求添加2行赠品，实际添加2行。", result);
            // Each order's picking-slip lookup in Sorting runs in line order.
            Assert.Equal(new object[] { "O1", "O2" }, StandInFactory.Find("FROM Sorting").Select(c => c["RetailOrderID"]));
            List<ExecutedCommand> lines = StandInFactory.Find("INSERT INTO [KS2_RetailOrderGoods]");
            Assert.Equal(2, lines.Count);
            Assert.All(lines, c => { Assert.True(c.InTransaction); Assert.Equal(true, c["IsGiftGoods"]); });
            List<ExecutedCommand> logs = StandInFactory.Find("INSERT INTO [KS2_RetailOrderQuantityLog]");
            Assert.Equal(2, logs.Count);
            Assert.All(logs, c => { Assert.True(c.InTransaction); Assert.Equal("gifter", c["Operator"]); });
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }

        [Fact]
        public void SaveGiftsInfo_StockShort_DropsWholeOrdersInTheAnsweredPayTimeOrderUntilTheTotalFits()
        {
            // The answered pay-time order is O2, O1, O3. The total 3+2+2=7 exceeds stock 5, and
            // dropping O2 first leaves 5, which fits, so O1 and O3 stay.
            StandInFactory.AnswerTables("PayTime", StandInFactory.Table("RetailOrderID,PayTime,PaymentTypeID",
                new object[] { "O2", new DateTime(2026, 1, 3), 2 }, new object[] { "O1", new DateTime(2026, 1, 2), 2 }, new object[] { "O3", new DateTime(2026, 1, 1), 2 }));

            string result = new KS2_RetailOrder().SaveGiftsInfo(GiftSet(5, ("O1", 3), ("O2", 2), ("O3", 2)), "gifter");

            // Three lines were requested and two were added. The message reports both counts.
            Assert.Equal("添加成功，要求添加3行赠品，实际添加2行。", result);
            Assert.Equal(new object[] { "O1", "O3" }, Inserted("KS2_RetailOrderGoods"));
            // A dropped order loses its log row too, not only its goods line.
            Assert.Equal(new object[] { "O1", "O3" }, Inserted("KS2_RetailOrderQuantityLog"));
        }

        [Fact]
        public void SaveGiftsInfo_LeavesOutOrdersWithAPickingSlipOrNoLongerUnprocessed()
        {
            // Each fragment ends with a parameter value, so its answer applies to one order: O1
            // has a picking slip, and O2 reads status 3.
            StandInFactory.AnswerScalar("FROM Sorting where RetailOrderID=@RetailOrderID \n@RetailOrderID=O1", 1);
            StandInFactory.AnswerScalar("KS2_RetailOrder where RetailOrderID=@RetailOrderID \n@RetailOrderID=O2", 3);

            // LogLength before the call and LogSince after it isolate the log lines this call
            // wrote.
            long before = LogLength();

            string result = new KS2_RetailOrder().SaveGiftsInfo(GiftSet(10, ("O1", 1), ("O2", 1), ("O3", 1)), "gifter");

            Assert.Equal("添加成功，要求添加3行赠品，实际添加1行。", result);
            Assert.Equal(new object[] { "O3" }, Inserted("KS2_RetailOrderGoods"));
            Assert.Equal(new object[] { "O3" }, Inserted("KS2_RetailOrderQuantityLog"));
            string added = LogSince(before);
            Assert.Contains("RetailOrderID:O1 有关联配货单", added);
            // O1's exclusion is logged with its reason, while O2's status exclusion leaves no log
            // line.
            Assert.DoesNotContain("O2", added);
        }

        [Fact]
        public void SaveGiftsInfo_WithCheckUseStcok_InsertsFromTempTablesInOneTransaction()
        {
            // The single INSERT ... SELECT reports 2 rows affected, which becomes the actual count
            // in the message.
            StandInFactory.AnswerRowsAffected("INSERT INTO [KS2_RetailOrderGoods]", 2);
            DataSet ds = GiftSet(10, ("O1", 1), ("O2", 1));
            // An empty table named CheckUseStcok switches SaveGiftsInfo to the temp-table path.
            ds.Tables.Add("CheckUseStcok");

            string result = new KS2_RetailOrder().SaveGiftsInfo(ds, "gifter");

            Assert.Equal("添加成功，要求添加2行赠品，实际添加2行。", result);
            List<ExecutedCommand> temps = StandInFactory.Find("CREATE TABLE");
            Assert.Equal(2, temps.Count);
            // The first temp table holds the goods lines, including the gift flag column.
            Assert.Contains("[IsGiftGoods] BIT", temps[0].Text);
            ExecutedCommand lines = StandInFactory.Find("INSERT INTO [KS2_RetailOrderGoods]").Single();
            // Goods and log rows are each copied by one INSERT ... SELECT from their own temp
            // table.
            Assert.EndsWith("FROM " + TempName(temps[0]), lines.Text.TrimEnd());
            Assert.True(lines.InTransaction);
            ExecutedCommand logs = StandInFactory.Find("INSERT INTO [KS2_RetailOrderQuantityLog]").Single();
            Assert.EndsWith("FROM " + TempName(temps[1]), logs.Text.TrimEnd());
            Assert.True(logs.InTransaction);
            // No row-by-row VALUES inserts run on this path.
            Assert.Empty(StandInFactory.Find("VALUES (@AutoID"));
            Assert.Equal("COMMIT", StandInFactory.Executed.Last().Text);
        }
    }
}
