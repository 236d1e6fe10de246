/*
 * Builds and changes retail-order data for exchanges and gift saving, using Enterprise Library
 * Data Access commands that run SQL assembled in a StringBuilder. GetUseStockByKsCustomerID chains
 * temp-named tables through several statements and stored procedures and returns the name of its
 * last table, so the caller's connection must stay open while that table is read.
 * CreateRetailExchangeBill writes a new order from an exchange notice and stores its number in
 * KS2_RetailExchange.NewRetailOrderID. UpdateRetailOrderExchangeStatus later finds the new orders
 * through that column. SaveGiftsInfo trims requested gifts to the available stock before handing
 * them to another save overload.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using System.Data.Common;

namespace Torvoza.Kingshop.NewDal
{
	public partial class KS2_RetailOrder
	{
        /// <summary>
        /// Computes the quantity per barcode that one shop customer can draw on, for the goods in
        /// its hand-send settings. Customer stock and warehouse usable stock go into one merge
        /// table by stock ID, goods, colour and length, then get spread to one row per size and
        /// summed per barcode. Each step reads tables written by earlier steps on the same
        /// connection, so the order of steps is fixed.
        /// </summary>
        public string GetUseStockByKsCustomerID(Database db, DbConnection conn, string ksCustomer_ID)
        {
            StringBuilder sbSql = new StringBuilder();
            // Declared outside the try so the name can be returned after the last step fills it.
            string tableBarcodeQuantity = DatabaseService.NewTempTableName();
            DbCommand cmd = null;

            try
            {
                // Goods numbers come from the barcodes set as SendBarcode. DISTINCT leaves one row
                // per goods number even when several barcodes share it.
                string tableGoodsNo = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT DISTINCT B.Goods_no  INTO " + tableGoodsNo + " FROM KS2_GoodsHandSendSetting A");
                sbSql.AppendLine("INNER JOIN BarCode B ON B.BarCode=A.SendBarcode");
                sbSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID ");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Type 1 rows of KS2_Stock are read as customers and type 2 rows as warehouses. A
                // null Percent becomes 1.
                string tableCustomer = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT StockID AS Customer_ID,ISNULL([Percent],1) AS [Percent]");
                sbSql.AppendLine("INTO [" + tableCustomer + "]");
                sbSql.AppendLine("FROM KS2_Stock");
                sbSql.AppendLine("WHERE [Type]=1");
                sbSql.AppendLine("AND KS2_Stock.KSCustomer_ID = @KSCustomer_ID");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.Connection = conn;
                    cmd.CommandTimeout = 600000;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                string tableWarehouse = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT StockID AS Warehouse_No,ISNULL([Percent],1) AS [Percent]");
                sbSql.AppendLine("INTO [" + tableWarehouse + "]");
                sbSql.AppendLine("FROM KS2_Stock");
                sbSql.AppendLine("WHERE [Type]=2");
                sbSql.AppendLine("AND KS2_Stock.KSCustomer_ID = @KSCustomer_ID");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.Connection = conn;
                    cmd.CommandTimeout = 600000;

                    Tool.ExecuteNonQueryForLog(cmd);
                }
                // The index is created on the warehouse table, which is then passed to
                // p_GetUsableStock below.
                DatabaseService.CreateIndex(db, conn, null, tableWarehouse, "Warehouse_No", "IX_Tmp_Warehouse_No", false);

                // The procedure gets table names, not data. It reads tableGoodsNo and
                // tableCustomer and writes its result into tableCustomerStock.
                string tableCustomerStock = DatabaseService.NewTempTableName();
                using (cmd = db.GetStoredProcCommand("p_ReCalcStockByCustomer"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tableCustomerStock);
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tableGoodsNo);
                    db.AddInParameter(cmd, "Customer", DbType.AnsiString, tableCustomer);
                    cmd.CommandTimeout = 600000;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                string tableUsableStock = DatabaseService.NewTempTableName();
                using (cmd = db.GetStoredProcCommand("p_GetUsableStock"))
                {
                    cmd.Connection = conn;
                    // Empty single-value filters go with the table-name filters, which supply the
                    // warehouses and goods for this customer.
                    db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "WarehouseTable", DbType.AnsiString, tableWarehouse);
                    db.AddInParameter(cmd, "Goods_No", DbType.AnsiString, "");
                    db.AddInParameter(cmd, "GoodsTable", DbType.AnsiString, tableGoodsNo);
                    db.AddInParameter(cmd, "DataTable", DbType.AnsiString, tableUsableStock);
                    db.AddInParameter(cmd, "IsTotal", DbType.Boolean, false);
                    cmd.CommandTimeout = 600000;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Customer stock rows get StockType 1 here and warehouse rows get StockType 2 in
                // the next insert. The same Commons.GetListSizeString call is used in every merge
                // step, so the size columns line up.
                string tableMergeStock = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT Customer_ID AS [StockID],1 AS [StockType],Goods_No,ColorID,Long," + Commons.GetListSizeString(0,"", true, true));
                sbSql.AppendLine("INTO [" + tableMergeStock + "]");
                sbSql.AppendLine("FROM [" + tableCustomerStock + "]");
                sbSql.AppendLine("GROUP BY Customer_ID,Goods_No,ColorID,Long");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // INSERT without a column list depends on this SELECT giving the same columns, in
                // the same order, as the SELECT INTO that created the merge table.
                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO [" + tableMergeStock + "]");
                sbSql.AppendLine("SELECT Warehouse_No AS [StockID],2 AS [StockType],Goods_No,ColorID,Long," + Commons.GetListSizeString(0, "", true, true));
                sbSql.AppendLine("FROM [" + tableUsableStock + "]");
                sbSql.AppendLine("GROUP BY Warehouse_No,Goods_No,ColorID,Long");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // The zero row needs one S column per size so its column count matches the merge
                // table. With a size count of 3, the loop appends ",0 S1", ",0 S2" and ",0 S3".
                int intSizeCount = Commons.GetSizeCount();

                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO [" + tableMergeStock + "]");
                // Adds a zero row with empty StockID and StockType 0 for each colour and length of
                // every goods number. Every combination then has at least one row, even with no
                // stock anywhere, and zeros leave the sums unchanged.
                sbSql.AppendLine("SELECT '',0,g.Goods_no,vcl.colorID,vcl.long");
                for (int intIndex = 1; intIndex <= intSizeCount; intIndex++)
                {
                    sbSql.AppendLine(",0 S" + intIndex.ToString());
                }
                sbSql.AppendLine("FROM [" + tableGoodsNo + "] g");
                //当使用KS2_GoodsHandSendSetting的Goods_no 关联Goods时 可能会造成数据重复，于是 转移到 Goods vGoodsColorLong 关联
                sbSql.AppendLine("inner join vGoodsColorLong vcl on g.Goods_no=vcl.Goods_no ");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Groups again by stock ID, type, goods, colour and length, so a stock row and a
                // zero row for the same key become one row. Each row is tagged with the shop
                // customer ID through the parameter.
                string tableSizeStock = DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT @KSCustomer_ID AS KSCustomer_ID,[StockID],[StockType],Goods_No,ColorID,Long," + Commons.GetListSizeString(0, "", true, true));
                sbSql.AppendLine("INTO [" + tableSizeStock + "]");
                sbSql.AppendLine("FROM [" + tableMergeStock + "]");
                sbSql.AppendLine("GROUP BY [StockID],[StockType],Goods_No,ColorID,Long");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // p_GetColDataFromSize reads the per-size-column table and writes
                // tableRowColumnStock. The next step reads Size and Quantity columns from that
                // table.
                string tableRowColumnStock = DatabaseService.NewTempTableName();
                using (cmd = db.GetStoredProcCommand("p_GetColDataFromSize"))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RowTable", DbType.AnsiString, tableSizeStock);
                    db.AddInParameter(cmd, "ColTable", DbType.AnsiString, tableRowColumnStock);
                    db.AddInParameter(cmd, "IsDelNull", DbType.Boolean, 0);

                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // Joining on goods, colour, length and size turns each row into a barcode.
                // Quantities from all stock IDs and types add up per barcode. For example, 4 in a
                // customer stock, 2 in a warehouse and 0 from the zero row give 6. A null quantity
                // counts as 0.
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT B.Barcode,SUM(ISNULL(A.Quantity,0 )) Quantity");
                sbSql.AppendLine("INTO [" + tableBarcodeQuantity + "]");
                sbSql.AppendLine("FROM [" + tableRowColumnStock + "] A");
                sbSql.AppendLine("INNER JOIN BarCode B ON A.Goods_No=B.Goods_no AND A.ColorID=B.ColorID AND A.Long=B.Long AND A.Size=B.Size");
                sbSql.AppendLine("GROUP BY B.Barcode");
                sbSql.AppendLine("");
                // The clustered index on Barcode is built in the same batch, right after the table
                // is filled.
                sbSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tableBarcodeQuantity + " ON [" + tableBarcodeQuantity + "](Barcode)");

                using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;

                    Tool.ExecuteNonQueryForLog(cmd);
                }

            }
            catch (Exception ex)
            {
                // The log entry carries the SQL text last built in sbSql, then the exception is
                // rethrown to the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(GetUseStockByKsCustomerID)", ex, sbSql.ToString());

                throw ex;
            }

            // Returns only the table name. The table is read through that name on the caller's
            // connection.
            return tableBarcodeQuantity;
        }

        /// <summary>
        /// Creates one new retail order for a return/exchange notice, inside one transaction on its
        /// own connection. Header values come from the original order and the notice's exchange
        /// rows. Goods lines come from exchange rows with a new barcode and a positive quantity.
        /// Returns true after commit, including when no goods qualify and so nothing is inserted.
        /// Errors roll back, are logged and are rethrown.
        /// </summary>
        public bool CreateRetailExchangeBill(string retailOrderID, string UserNo, string RenoticeID) 
        {
            #region 实体方法：KS2_RetailOrder_CreateRetailExchange
            
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            DbConnection conn = null;
            
            // A null or empty user number is stored as "System" in the Operator column.
            string strUserNo = string.IsNullOrEmpty(UserNo) ? "System" : UserNo;
            
            try
            {
                conn = db.CreateConnection();
                conn.Open();

                trans = conn.BeginTransaction();

                // Both temp-named tables are created by SELECT INTO inside the transaction and
                // filled before the insert batch runs.
                string tableRetailExchange = DatabaseService.NewTempTableName();
                string tableRetailExchangeGoods = DatabaseService.NewTempTableName();

                //生成关联订单货品表
                sbSql.AppendLine("SELECT DISTINCT GETDATE() AS [RetailOrderDate],'' AS [Manual_ID],[PlatformID],'' AS EOrderID,3 AS [OrderStatusID]");
                // ExchangeStatus becomes 0 when the customer's KS2_Options row for this key holds
                // 'TRUE' or '1', and 1 otherwise. ISNULL turns a missing option into 0.
                sbSql.AppendLine("     , CASE WHEN ISNULL((SELECT TOP 1 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_TmallExchangeCanDirectDelivery' AND (CA.[Data]='TRUE' OR CA.[Data]='1')),0)=1 THEN 0 ELSE 1 END [ExchangeStatus]");
                // IsLock works the other way from ExchangeStatus: 1 only when this option is set
                // to 'TRUE' or '1', and 0 otherwise.
                sbSql.AppendLine("     , CASE WHEN ISNULL((SELECT TOP 1 1 FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_NoPuReceiptAutoLockExchange' AND (CA.[Data]='TRUE' OR CA.[Data]='1')),0)=1 THEN 1 ELSE 0 END [IsLock]");
                sbSql.AppendLine(",[KSCustomer_ID]" + ",[SellerWarehouseAddress]" + ",[SellerAlipayNo]" + ",[SellerRemark]" + ",[BuyerNo]" + ",[BuyerAlipayNo]" + ",[BuyerRemark]" + ",[BuyerEmail]" + ",");
                // The amount adds up ChangeQty * DiscountPrice over this notice's exchange rows
                // that become goods below, and then adds its post fee. For example, 2*50 + 1*30
                // plus a post fee of 10 gives 140.
                sbSql.AppendLine("(SELECT SUM(ChangeQty * DiscountPrice) FROM KS2_RetailExchange k0 where k0.RetailOrderID = A.RetailOrderID AND k0.RenoticeID = @RenoticeID AND Len(RTrim(Isnull(k0.NewBarCode,''))) > 0 AND k0.ChangeQty > 0) + ISNULL(B.PostFee, 0) AS PaymentAmount");
                // Logistics and post fee come from the exchange row. Receiver fields use the
                // exchange row's value and fall back to the original order's value when it is
                // null.
                sbSql.AppendLine(",[PaymentTypeID]" + ",[AlipayTradeNo]" + ",B.LogisticsID"+",B.PostFee,[PayTime],Isnull(B.ReceiverName,A.ReceiverName) ReceiverName,");
                sbSql.AppendLine("Isnull(B.ReceiverState,A.ReceiverState) ReceiverState,Isnull(B.ReceiverCity,A.ReceiverCity) ReceiverCity,Isnull(B.ReceiverDistrict,A.ReceiverDistrict) ReceiverDistrict, Isnull(B.ReceiverStreet, A.ReceiverStreet) ReceiverStreet,");
                sbSql.AppendLine("Isnull(B.ReceiverAddress,A.ReceiverAddress) ReceiverAddress,[ReceiverZip],Isnull(B.ReceiverMobile,A.ReceiverMobile) ReceiverMobile,");
                sbSql.AppendLine("Isnull(B.ReceiverPhone,A.ReceiverPhone) ReceiverPhone,[SellerFlag],[SendTime]," + "[NoteTypeID]" + ",[InvoiceTypeID]" + ",[InvoiceTitle]" + ",");
                sbSql.AppendLine("[InvoiceContent]," + "[IsPaymentReceived]" + ",[ConfimTime]" + ",[Modi_Date],@Operator as [Operator]");
                sbSql.AppendLine(",0 as [OperatorStatusID]," + "[OperatorRemark],'' AS PrintOperator,0 AS IsMerge,0 AS IsAutoPosted,[Customer_ID],[Warehouse_No]");
                // VIP is kept only when the exchange has no mobile of its own or the same mobile
                // as the order. A different mobile clears it.
                sbSql.AppendLine(",CASE WHEN (A.ReceiverMobile = B.ReceiverMobile OR B.ReceiverMobile IS NULL) THEN A.VIP ELSE NULL END VIP");
                sbSql.AppendLine(",A.BuyerOpenId, A.ParentEOrderID");
                sbSql.AppendLine(" INTO [" + tableRetailExchange + "]");
                // The inner join gives one row per exchange row of this notice. DISTINCT merges
                // rows whose selected header values are all equal.
                sbSql.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailExchange B ON A.RetailOrderID = B.RetailOrderID");
                sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID AND B.RenoticeID=@RenoticeID ");
				

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, strUserNo);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID ?? string.Empty);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, RenoticeID ?? string.Empty);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
		
                // Clears the buffer after the header step. Text added from here on, including the
                // goods SELECT INTO and the IF block, runs as one batch in the second command.
                sbSql.Length = 0;
                sbSql.AppendLine(" ");
                // TotalFee treats a null quantity or price as 0. For example, ChangeQty 3 at
                // DiscountPrice 25 gives 75.
                sbSql.AppendLine("SELECT A.NewBarCode as BarCode,B.[Goods_No],B.[ColorID],B.[Long],B.[Size],A.ChangeQty AS Quantity,C.Goods_name AS WebGoodsName");
                sbSql.AppendLine(",'' AS SkuPropertiesName,A.[UnitPrice],A.[DiscountPrice],A.[Discount],Isnull(A.ChangeQty,0) * Isnull(A.DiscountPrice,0) AS TotalFee,'' AS [RefundID],'' AS [RefundStatus]");
                sbSql.AppendLine(" INTO [" + tableRetailExchangeGoods + "]");
                sbSql.AppendLine(" FROM KS2_RetailExchange A INNER JOIN Barcode B ON A.NewBarCode = B.BarCode LEFT JOIN Goods C ON B.Goods_no = C.Goods_no");
                // These filters match the sum in PaymentAmount, so the header amount and the line
                // totals cover the same rows. The inner join to Barcode also drops new barcodes
                // that have no Barcode row.
                sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID AND Len(RTrim(Isnull(A.NewBarCode,''))) > 0 AND A.ChangeQty > 0 AND A.RenoticeID=@RenoticeID ");

                //生成新订单号

                string newRetailOrderID = GetBillNo();

                // GetBillNo runs before the batch. The bill number is taken even when the IF below
                // finds no goods and inserts nothing.
                sbSql.AppendLine(" ");
                // Every insert and the update below run only when at least one goods row
                // qualifies.
                sbSql.AppendLine(" IF EXISTS(SELECT 1 FROM [" + tableRetailExchangeGoods + "])");
                sbSql.AppendLine(" BEGIN ");
                //插入KS2_RetailOrder
                sbSql.AppendLine(" INSERT INTO [KS2_RetailOrder] ([RetailOrderID],[RetailOrderDate],[Manual_ID],[PlatformID],[EOrderID],");
                sbSql.AppendLine("[OrderStatusID],[KSCustomer_ID],[SellerWarehouseAddress],[SellerAlipayNo],[SellerRemark],[BuyerNo],[BuyerAlipayNo],");
                sbSql.AppendLine("[BuyerRemark],[BuyerEmail],[PaymentAmount],[PaymentTypeID],[AlipayTradeNo],[LogisticsID],[PostFee],[PayTime],[ReceiverName],[ReceiverState],");
                sbSql.AppendLine("[ReceiverCity],[ReceiverDistrict],[ReceiverStreet],[ReceiverAddress],[ReceiverZip],[ReceiverMobile],[ReceiverPhone],[SellerFlag],[SendTime],");
                sbSql.AppendLine("[NoteTypeID],[InvoiceTypeID],[InvoiceTitle],[InvoiceContent],[IsPaymentReceived],[ConfimTime],[Modi_Date],[Operator],");
                sbSql.AppendLine("[OperatorStatusID],[OperatorRemark],[PrintOperator],[IsMerge],[IsAutoPosted],[IsLock],[Customer_ID],[Warehouse_No],[VIP],[ExchangeStatus]");
                sbSql.AppendLine(",[BuyerOpenId],[ParentEOrderID]) ");
                // The new order number is put into the SQL as a literal, and all other header
                // columns are copied from the temp header table.
                sbSql.AppendLine(string.Format(" SELECT '{0}',[RetailOrderDate],[Manual_ID],[PlatformID],[EOrderID],", newRetailOrderID));
                sbSql.AppendLine("[OrderStatusID],[KSCustomer_ID],[SellerWarehouseAddress],[SellerAlipayNo],[SellerRemark],[BuyerNo],[BuyerAlipayNo],");
                sbSql.AppendLine("[BuyerRemark],[BuyerEmail],[PaymentAmount],[PaymentTypeID],[AlipayTradeNo],[LogisticsID],[PostFee],[PayTime],[ReceiverName],[ReceiverState],");
                sbSql.AppendLine("[ReceiverCity],[ReceiverDistrict],[ReceiverStreet],[ReceiverAddress],[ReceiverZip],[ReceiverMobile],[ReceiverPhone],[SellerFlag],[SendTime],");
                sbSql.AppendLine("[NoteTypeID],[InvoiceTypeID],[InvoiceTitle],[InvoiceContent],[IsPaymentReceived],[ConfimTime],[Modi_Date],[Operator],");
                sbSql.AppendLine("[OperatorStatusID],[OperatorRemark],[PrintOperator],[IsMerge],[IsAutoPosted],[IsLock],[Customer_ID],[Warehouse_No],[VIP],[ExchangeStatus]");
                sbSql.AppendLine(",[BuyerOpenId], ParentEOrderID");
                sbSql.AppendLine(" FROM [" + tableRetailExchange + "]");

                //插入KS2_RetailOrderGoods

                sbSql.AppendLine(" ");
                sbSql.AppendLine("INSERT INTO [KS2_RetailOrderGoods] ([AutoID],[RetailOrderID],[BarCode],[Goods_No],[ColorID],[Long],[Size],[Quantity],");
                sbSql.AppendLine("[WebGoodsName],[SkuPropertiesName],[UnitPrice],[DiscountPrice],[Discount],[TotalFee],[RefundID],[RefundStatus]) ");
                // Each goods line gets a new GUID from NEWID() as AutoID and the same new order
                // number as its header.
                sbSql.AppendLine(string.Format("SELECT NEWID(),'{0}',[BarCode],[Goods_No],[ColorID],[Long],[Size],[Quantity],", newRetailOrderID));
                sbSql.AppendLine("[WebGoodsName],[SkuPropertiesName],[UnitPrice],[DiscountPrice],[Discount],[TotalFee],[RefundID],[RefundStatus] ");
                sbSql.AppendLine(" FROM [" + tableRetailExchangeGoods + "]");

                sbSql.AppendLine(" ");
                // Writes the new order number to every exchange row of this order and notice,
                // including rows the goods filter left out. UpdateRetailOrderExchangeStatus finds
                // the new orders through this column.
                sbSql.AppendLine(string.Format(" UPDATE KS2_RetailExchange SET NewRetailOrderID = '{0}' WHERE RetailOrderID = @RetailOrderID AND RenoticeID=@RenoticeID", 
                    newRetailOrderID));

                sbSql.AppendLine(" END ");
                // Both parameters are added again because this is a separate command. The
                // @Operator parameter is not needed here, since the operator value already sits in
                // the header table.
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID ?? string.Empty);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, RenoticeID ?? string.Empty);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                // Commits the temp-table steps, the inserts and the update together.
                trans.Commit();

                return true;
	
            }
            catch (Exception ex)
            {
                // Rollback runs only once the transaction has started. A failure while opening the
                // connection goes straight to the rethrow.
                Log.Instance.SaveLog("KS2_RetailOrder(CreateRetailExchangeBill)", ex, sbSql.ToString());
                if (trans != null)
                    trans.Rollback();

                throw ex;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }

            #endregion
        }

        /// <summary>
        /// Convenience overload that opens its own connection and runs the update with no
        /// transaction. The using block disposes the connection afterwards.
        /// </summary>
        public void UpdateRenoticeApply(string retailOrderID, string UserNo, string RenoticeID)
        {
            Database db = DatabaseService.NewDatabase();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                UpdateRenoticeApply(retailOrderID, UserNo, RenoticeID, db, conn, null);
            }
        }

        /// <summary>
        /// Sets Status to 1 on the notice row for this order and notice, stamps InputDate with the
        /// server time and records the operator. Null IDs become empty strings, so they match only
        /// rows with empty IDs.
        /// </summary>
        public void UpdateRenoticeApply(string retailOrderID, string UserNo, string RenoticeID, Database db, DbConnection conn, DbTransaction trans)
        {
            StringBuilder sbSql = new StringBuilder();

            string strUserNo = string.IsNullOrEmpty(UserNo) ? "System" : UserNo;
			
            try
            {
                //更新KS2_RenoticeApply
                sbSql.AppendLine("Update KS2_RenoticeApply set [Status] = 1 ,InputDate = GETDATE(),Operator = @Operator");
                sbSql.AppendLine(" where RenoticeID = @RenoticeID and RetailOrderID = @RetailOrderID");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "Operator", DbType.AnsiString, strUserNo);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, RenoticeID ?? string.Empty);
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID ?? string.Empty);
                    cmd.Connection = conn;
                    // A null transaction lets the command run outside any transaction on the given
                    // connection.
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    cmd.ExecuteNonQuery();
                }
			}
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateRenoticeApply)", ex, sbSql.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// 换货生成的新零售订单更新换出确认状态为0
        /// </summary>
        public void UpdateRetailOrderExchangeStatus(string retailOrderID, string UserNo, string RenoticeID)
        {
            #region 实体方法：KS2_RetailOrder_UpdateRetailOrderExchangeStatus
            
            // Clears ExchangeStatus and IsLock on the orders that CreateRetailExchangeBill made
            // for this order and notice, in a transaction on its own connection.
            StringBuilder sbSql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            DbConnection conn = null;
            
            string strUserNo = string.IsNullOrEmpty(UserNo) ? "System" : UserNo;
			
            try
            {
                conn = db.CreateConnection();
                conn.Open();

                sbSql.AppendLine("update KS2_RetailOrder set ExchangeStatus = 0, [IsLock] = 0");
                sbSql.AppendLine(" where RetailOrderID in");
				// The subquery finds the new orders through NewRetailOrderID, so it matches
				// nothing until CreateRetailExchangeBill has written that column for this order
				// and notice.
				sbSql.AppendLine("(Select NewRetailOrderID from KS2_RetailExchange where RetailOrderID = @RetailOrderID and RenoticeID  = @RenoticeID)");
				
				// The transaction starts after the SQL is built and before the command runs.
				// Rollback is guarded because an open failure leaves trans null.
				trans = conn.BeginTransaction();
				
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID ?? string.Empty);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, RenoticeID ?? string.Empty);
                    cmd.Connection = conn;
					cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
				trans.Commit();
			}
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateRetailOrderExchangeStatus)", ex, sbSql.ToString());
                if (trans != null)
                    trans.Rollback();

                throw ex;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }

            #endregion
        }

        /// <summary>
        /// 换货生成的新零售订单更新换出确认状态为0
        /// </summary>
        public void UpdateRetailOrderExchangeStatus(Database db, DbConnection conn, DbTransaction trans, string retailOrderID, string UserNo, string RenoticeID)
        {
            // Runs the same update as the overload above, but on the caller's connection and
            // transaction. The caller commits or rolls back, and this method only logs and
            // rethrows.
            StringBuilder sbSql = new StringBuilder();
            string strUserNo = string.IsNullOrEmpty(UserNo) ? "System" : UserNo;

            try
            {
                sbSql.AppendLine("update KS2_RetailOrder set ExchangeStatus = 0, [IsLock] = 0");
                sbSql.AppendLine(" where RetailOrderID in");
                sbSql.AppendLine("(Select NewRetailOrderID from KS2_RetailExchange where RetailOrderID = @RetailOrderID and RenoticeID  = @RenoticeID)");

                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID ?? string.Empty);
                    db.AddInParameter(cmd, "RenoticeID", DbType.AnsiString, RenoticeID ?? string.Empty);
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateRetailOrderExchangeStatus)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns orders from vKS2_RetailOrder that have no KS2_RetailOrderGoods row, together
        /// with customer and warehouse codes and names.
        /// </summary>
        public DataSet GetOrderNotGoodsInfo()
        {
            #region 实体方法：KS2_RetailOrder_GetOrderNotGoodsInfo

            DbCommand cmd ;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.*, B.Customer_ID, C.Abbrev, C.Customer_Na, B.Warehouse_No, D.Warehouse_Na");
                    sbSql.AppendLine(" FROM vKS2_RetailOrder A ");
                    // A LEFT JOIN followed by the IS NULL test on KG keeps only orders with no
                    // matching goods row.
                    sbSql.AppendLine("LEFT JOIN KS2_RetailOrderGoods KG ON A.RetailOrderID = KG.RetailOrderID");
                    // The customer, Customer and Warehouse joins are LEFT joins, so an order with
                    // no matching KS2_Customer row still comes back, with null names.
                    sbSql.AppendLine("LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Customer C ON B.Customer_ID = C.Customer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Warehouse D ON B.Warehouse_No = D.Warehouse_No");
                    sbSql.AppendLine("WHERE KG.RetailOrderID IS NULL ");

                    using (cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;

                        DataSet ds = db.ExecuteDataSet(cmd);

                        // Renames the first result table to the table-name constant of this class.
                        ds.Tables[0].TableName = TABLE_KS2_RetailOrder;

                        return ds;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(GetOrderNotGoodsInfo)", ex, sbSql.ToString());

                throw ex;
            }

            #endregion
        }

        /// <summary>
        /// Lists the distinct receiver address sets found on a buyer's orders.
        /// </summary>
        public DataSet SelectByBuyerNo(string buyerNo)
        {
            #region 实体方法：KS2_RetailOrder_SelectByBuyerNo

            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sbSql.Length = 0;
                    // Selected starts as a false BIT on each row.
                    sbSql.AppendLine("SELECT DISTINCT CAST(0 AS BIT) AS Selected, A.ReceiverName");
                    // Phone, mobile and zip become empty strings in place of null. Other address
                    // fields stay null when missing.
                    sbSql.AppendLine(" , ISNULL(A.ReceiverPhone, '') ReceiverPhone, ISNULL(A.ReceiverMobile, '') ReceiverMobile, ISNULL(A.ReceiverZip, '') ReceiverZip");
                    sbSql.AppendLine(" , A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverAddress");
                    sbSql.AppendLine(" FROM KS2_RetailOrder AS A");
                    sbSql.AppendLine(" WHERE A.BuyerNo = @BuyerNo;");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, buyerNo);

                        DataSet ds = db.ExecuteDataSet(cmd);

                        ds.Tables[0].TableName = TABLE_KS2_RetailOrder;

                        return ds;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(SelectByBuyerNo)", ex, sbSql.ToString());

                throw ex;
            }

            #endregion
        }

        /// <summary>
        /// Saves gift lines with their quantity logs and returns a result message rather than
        /// throwing for missing input. When the requested gift quantity is more than the stock in
        /// GroupTotal, whole orders are dropped until the rest fits. The work goes to
        /// SaveGiftsInfo2 or the single-DataSet SaveGiftsInfo overload.
        /// </summary>
        public string SaveGiftsInfo(DataSet dsParam, string UserNo)
        {
            #region 实体方法：KS2_RetailOrder_SaveGiftsInfo

            // A null DataSet and each missing or empty table below give a failure message without
            // touching the database.
            if (dsParam==null)
            {
                return "添加失败，原因：DataSet为null。";
            }

            DataTable dtGoods = dsParam.Tables[TABLE_KS2_RetailOrderGOODS];
            DataTable dtQuantityLog = dsParam.Tables[TABLE_KS2_RetailOrderQUANTITYLOG];
            // GroupTotal is read only for its first cell, which holds the available stock.
            DataTable dtGroup = dsParam.Tables["GroupTotal"];

            // The presence of a table with this exact name, with no check of its content, chooses
            // SaveGiftsInfo2 below.
            bool blCheckUseStock = dsParam.Tables.Contains("CheckUseStcok");
            if (dtGoods == null || dtGoods.Rows.Count == 0)
            {
                return "添加失败，原因：DataTable KS2_RetailOrderGoods为null或不包含任何行。";
            }

            if (dtQuantityLog == null || dtQuantityLog.Rows.Count == 0)
            {
                return "添加失败，原因：DataTable KS2_RetailOrderQuantityLog为null或不包含任何行。";
            }

            if (dtGroup == null || dtGroup.Rows.Count == 0)
            {
                return "添加失败，原因：DataTable GroupTotal为null或不包含任何行。";
            }

            // Fills a missing ModifyTime with the local time. These rows are in the caller's
            // table, so the caller sees the change.
            foreach (DataRow dr in dtQuantityLog.Rows)
            {
                if (dr["ModifyTime"] == null || dr["ModifyTime"] == DBNull.Value)
                    dr["ModifyTime"] = DateTime.Now;
            }

            // Stock of 0 or less stops here with a failure message.
            int intStock = ConvertService.ConvertToInt(dtGroup.Rows[0][0]);

            if (intStock <= 0)
            {
                return "添加失败，原因：库存数量小于等于零。";
            }

            // Total requested gift quantity over all goods rows. For example, lines of 2, 3 and 4
            // give 9.
            int intQuantity =  ConvertService.ConvertToInt(dtGoods.Compute("SUM(Quantity)", ""));

            // The copies are separate tables with no DataSet. Only such tables can be added to
            // dsNewParam below, and the caller's tables stay untouched when rows are dropped.
            DataTable dtNewGoods = dtGoods.Copy();
            DataTable dtNewQuantityLog = dtQuantityLog.Copy();

            // Drops all goods and log rows of one order at a time, in the row order
            // GetRetailOrderPayTime returns. It stops when the remaining sum is at or below stock.
            // For example, with stock 5 and orders A (3) and B (4), the sum is 7. Dropping A first
            // leaves 4, and the loop ends.
            if (intStock < intQuantity)
            {
                //赠品数超过库存
                //先排除付款时间最早的赠品和赠品库存，直到剩下的累计赠品数小于库存

                //按RetailOrderID查询赠品订单付款时间
                DataTable dtCopyRetailOrder = new DataTable();
                // One row per goods row, so an order with several lines appears more than once in
                // the lookup table.
                dtCopyRetailOrder.Columns.Add(FIELD_RETAILORDERID);

                foreach (DataRow dr in dtNewGoods.Rows)
                {
                    dtCopyRetailOrder.Rows.Add(new object[]{dr[FIELD_RETAILORDERID]});
                }

                DataTable dtRetailOrder = GetRetailOrderPayTime(dtCopyRetailOrder);

                foreach (DataRow drOrder in dtRetailOrder.Rows)
                {
                    //删除NewGoods和QuantityLog

                    DataRow[] drGoods = dtNewGoods.Select(string.Format("RetailOrderID='{0}'",drOrder[FIELD_RETAILORDERID]));

                    foreach (DataRow drGood in drGoods)
                    {
                        dtNewGoods.Rows.Remove(drGood);
                    }

                    DataRow[] drLogs = dtNewQuantityLog.Select(string.Format("RetailOrderID='{0}'", drOrder[FIELD_RETAILORDERID]));

                    foreach (DataRow drLog in drLogs)
                    {
                        dtNewQuantityLog.Rows.Remove(drLog);
                    }

                    // Recomputes the sum after each order is removed, so the stop test uses only
                    // the rows that remain.
                    intQuantity = ConvertService.ConvertToInt(dtNewGoods.Compute("SUM(Quantity)", ""));

                    if (intQuantity <= intStock)
                    {
                        break;
                    }
                }
            }

            //把日志表中的操作人换成赠品生成人
            foreach (DataRow dr in dtNewQuantityLog.Rows)
            {
                dr["Operator"] = UserNo;
            }

            DataSet dsNewParam = new DataSet();
            // CheckOrderBeforeSaveGifts receives the trimmed copies, after Operator has been
            // replaced.
            CheckOrderBeforeSaveGifts(dtNewGoods, dtNewQuantityLog);

            //给dtGoods多添加一列，表示需要给库存产生一行数据
            dtNewGoods.Columns.Add("IsGiftGoods", typeof (bool));

            // Each remaining goods row is marked as a gift through the new IsGiftGoods column.
            foreach (DataRow dr in dtNewGoods.Rows)
            {
                dr["IsGiftGoods"] = true;
            }

            dsNewParam.Tables.Add(dtNewGoods);
            dsNewParam.Tables.Add(dtNewQuantityLog);

            int intResult = 0;

            // The chosen save overload returns the count placed in the "added" part of the
            // message.
            if(blCheckUseStock)
                intResult =  SaveGiftsInfo2(dsNewParam);
            else
                intResult = SaveGiftsInfo(dsNewParam);

            // The requested count is the row count of the caller's original goods table, taken
            // before trimming, next to the count the save reported.
            return string.Format("添加成功，要求添加{0}行赠品，实际添加{1}行。", dtGoods.Rows.Count.ToString(),intResult.ToString());

            #endregion
        }

    }
}
