/*
 * Reads one retail order's details into a DataSet of named tables. It can also update a single
 * column of an order row or delete an order's rows from KS2_PLuginTempCustomer. SelectByIDOptimize
 * and SelectDetailOther each run a fixed sequence of queries with one opened connection assigned
 * to every command, and add each result as a copied, renamed DataTable. Both methods use the same
 * table names. Every table that one of them fills with rows, the other requests with TOP 0, so
 * there it carries only its columns. Both also create a one-row table holding the order ID and
 * pass its name to a helper, which returns the table that the arrival-notice rows are read from.
 * Each method logs the text in its SQL builder before rethrowing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        #region SelectByIDOptimize

        /// <summary>SelectByIDOptimize</summary>
        /// <param name="retailOrderID">订单内码</param>
        public ResultDataSet SelectByIDOptimize(string retailOrderID)
        {
            // The builder is declared outside the try so the catch block can log the statement
            // that was last built; ret only receives the DataSet once every section has succeeded.
            ResultDataSet ret = new ResultDataSet();
            StringBuilder sbSql = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                // The connection is opened once and assigned to every command below, and the using
                // block closes it even when a query throws.
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();

                    #region 查询

                    #region 订单信息
                    // Each section empties the builder first; without this, every statement would
                    // be appended to the previous one's text.
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                    // StockId falls back to the warehouse when the order has no customer:
                    // Customer_Id NULL or '' with Warehouse_No 'W1' gives StockId 'W1', while
                    // Customer_Id 'C7' gives 'C7'.
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                    // StockType records which branch was taken: 1 for the warehouse branch, 2 for
                    // the customer branch, matching StockId and StockName.
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                    // The LEFT JOINs keep the order row even when its seller, customer or
                    // warehouse row is absent, leaving those columns NULL; an unknown
                    // RetailOrderID yields a table with all columns and zero rows.
                    sbSql.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        // FIELD_RETAILORDERID must name the @RetailOrderID placeholder in the
                        // statement, and the value is sent as a non-Unicode string.
                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        // Copy() detaches the result from the DataSet that ExecuteDataSet built,
                        // because a DataTable can belong to only one DataSet and adding it to ds
                        // unchanged would throw.
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        // Callers look tables up by these names, and ds.Tables.Add rejects a
                        // second table with the same name, so each section needs its own name.
                        dtOrders.TableName = TABLE_KS2_RetailOrder;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 商品信息
                    sbSql.Length = 0;
                    // Two prices are returned: B.UnitPrice from the Goods catalog under its own
                    // name, and the order line's own A.UnitPrice renamed to Price.
                    sbSql.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.EOrderGoodsID,A.BarCode,rs.MappingData,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.IsGiftGoods,A.WebGoodsName,A.SkuPropertiesName");
                    sbSql.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus");
                    sbSql.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item, A.WebBarcodeNum, A.WebGoodsNum");
                    sbSql.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                    sbSql.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                    // The LEFT JOINs keep every order line even without a matching Goods, color or
                    // refund-status row; MappingData is then NULL.
                    sbSql.AppendLine("                            LEFT JOIN KS2_OrderGoodsRefundStatus rs ON A.RefundStatus = rs.MappingID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderGOODS;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 经销商 & 分销商信息
                    sbSql.Length = 0;
                    // TOP 0 returns no rows but still gives the column layout, so A.* here follows
                    // whatever columns KS2_RetailOrderCustomer currently has.
                    sbSql.AppendLine("SELECT TOP 0 A.*, B.Abbrev");
                    sbSql.AppendLine(" FROM KS2_RetailOrderCustomer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderCUSTOMER;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 操作日志
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.ItemName,A.ModifyTime,A.NewValue,A.OldValue,A.Operator,B.UserName,A.RetailOrderID");
                    sbSql.AppendLine(" FROM KS2_RetailOrderLog A");
                    // Right is a reserved word in T-SQL, so the table name is bracketed. The INNER
                    // JOIN drops log rows whose Operator matches no UserNo.
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 商品数量/订单备注日志修改记录
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.Barcode,A.ColorID,A.Goods_No,A.Long,A.ModifyTime,A.Operator,B.UserName,A.Quantity,A.Remark,A.RetailOrderID,A.Size,A.WebGoodsName");
                    sbSql.AppendLine(" FROM KS2_RetailOrderQuantityLog A");
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderQUANTITYLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 订单备注日志修改记录
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.ModifyTime,A.Operator,B.UserName,A.Remark,A.RetailOrderID ");
                    sbSql.AppendLine(" FROM KS2_RetailOrderRemarkLog A");
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderREMARKLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 订单活动
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.RetailOrderID,A.PromotionName,A.DiscountAmount,A.GiftItemName,A.GiftItemQuantity");
                    // These lines have no leading space; the line break that AppendLine adds is
                    // what separates the clauses.
                    sbSql.AppendLine("FROM KS2_RetailOrderPromotion A");
                    sbSql.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderPromotion";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 此订单客户历史订单数据
                    // buyerNo stays empty here, and together with TOP 0 the history table comes
                    // back with columns only.
                    string buyerNo = string.Empty;
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 A.RetailOrderDate, B.Goods_No, C.Goods_Name, B.Quantity, C.UnitPrice, B.Discount, B.DiscountPrice");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sbSql.AppendLine("                       INNER JOIN Goods C ON B.Goods_No = C.Goods_no");
                    sbSql.AppendLine(" WHERE A.BuyerNo = @BuyerNo");
                    // Prior orders exclude the current one, merged orders, split orders and orders
                    // whose ExchangeStatus is 1; a NULL flag counts as 0.
                    sbSql.AppendLine("     AND A.RetailOrderID <> @RetailOrderID");
                    sbSql.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                    sbSql.AppendLine(" ORDER BY A.RetailOrderDate DESC, B.Goods_No;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(dbCommand, "BuyerNo", DbType.AnsiString, buyerNo);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderHistoryData";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region KS2_RetailOrderRelationBill
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 DisplayIndex, BillTypeID, BillType, BillID, Manual_ID, BillDate");
                    sbSql.AppendLine(" FROM vKS2_RetailOrderRelationBill");
                    sbSql.AppendLine(" WHERE RetailOrderID = @RetailOrderID  AND  ISNULL(RetailOrderID,'')<>'' ");
                    sbSql.AppendLine(" ORDER BY DisplayIndex, BillDate;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtBill = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtBill.TableName = "KS2_RetailOrderRelationBill";
                        ds.Tables.Add(dtBill);
                    }
                    #endregion

                    #region 调用存储过程返回到货通知数据集
                    // The name from NewTempTableName is used both to create the table and as the
                    // helper's input.
                    string tmpTableName = DatabaseService.NewTempTableName();
                    // SELECT ... INTO creates the table with one RetailOrderID column and one row
                    // holding the parameter value; the name is bracketed because it is
                    // concatenated into the text.
                    string sql = "SELECT @RetailOrderID AS RetailOrderID INTO [" + tmpTableName + "]";

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        // This runs directly on dbConn, so the table exists on that connection
                        // before the helper receives the same connection.
                        dbCommand.ExecuteNonQuery();

                    }

                    // The helper receives db, the open connection and the temp table's name, and
                    // returns the name of the table that the next query reads.
                    string renoticeTableName = GetRenoticeTableOptimize(db, dbConn, tmpTableName);

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT TOP 0 RetailOrderID,RenoticeID, Esti_Date, Remark, Goods_No, Goods_Name, ColorID, Long, Size, Quantity");
                    sbSql.AppendLine("     , UnitPrice, Discount, BalancePrice, Warehouse_No, Warehouse_Na, Receipt_Date, PuReceiptID");
                    // The returned name is concatenated inside brackets, and only the columns
                    // listed above are read from it; TOP 0 keeps just their layout.
                    sbSql.AppendLine(" FROM [" + renoticeTableName + "]");
                    sbSql.AppendLine(" ORDER BY Esti_Date, RenoticeID, Goods_No, ColorID, Long, Size");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;
                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderRenoticeData";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 会员基本信息

                    sbSql.Length = 0;
                    // VIP rows are matched to the order through the receiver's mobile number, and
                    // orders with a NULL or empty mobile never join.
                    sbSql.AppendLine("SELECT TOP 0 B.RetailOrderID,A.VIP,A.Name,A.Sex,A.BirthDate,B.BuyerNo,B.ReceiverState,B.ReceiverCity,B.ReceiverDistrict,B.ReceiverStreet");
                    sbSql.AppendLine("	,B.ReceiverZip,B.ReceiverAddress,A.Email,B.ReceiverPhone,B.ReceiverMobile,B.BuyerNo,A.QQ ");
                    sbSql.AppendLine("FROM CustomerVIP A");
                    sbSql.AppendLine("INNER JOIN KS2_RetailOrder B ON A.MobileTel=B.ReceiverMobile and isNull(B.ReceiverMobile,'') <> ''");
                    sbSql.AppendLine(" WHERE  RetailOrderID =  @RetailOrderID");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "CustomerVip";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #endregion

                    // Result receives the DataSet only after every table has been added.
                    ret.Result = ds;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the builder's current text, which is the most recently
                // built statement, and the exception is then rethrown to the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(SelectByID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion

        #region UpdateFieldByID

        /// <summary>UpdateFieldByID</summary>
        public void UpdateFieldByID(string retailOrderID, string fieldName, object value)
        {
            // This method creates its own Database rather than using the class's db field, and
            // opens no connection itself.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                // The column name is placed inside brackets with every ']' doubled so it stays one
                // identifier: "a]b" becomes [a]]b]. A null fieldName produces [].
                sbSql.AppendLine("UPDATE KS2_RetailOrder SET [" + (fieldName ?? string.Empty).Replace("]", "]]") + "] = @Value");
                sbSql.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    // The DbType is chosen from the runtime type's full name. A null value throws
                    // here, and the exception is logged and rethrown.
                    switch (value.GetType().ToString())
                    {
                        case "System.Boolean":
                            db.AddInParameter(dbCommand, "Value", DbType.Boolean, value);
                            break;
                        // Only bool, float and int get typed parameters: 1.5f goes as Single,
                        // while 1.5 (a double) falls to the default case.
                        case "System.Single":
                            db.AddInParameter(dbCommand, "Value", DbType.Single, value);
                            break;
                        case "System.Int32":
                            db.AddInParameter(dbCommand, "Value", DbType.Int32, value);
                            break;
                        // Every other type, including double, decimal and DateTime, is sent as a
                        // non-Unicode string parameter.
                        default:
                            db.AddInParameter(dbCommand, "Value", DbType.AnsiString, value);
                            break;
                    }
                    db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                    // The affected-row count is ignored, so an unknown RetailOrderID changes
                    // nothing and raises no error.
                    db.ExecuteNonQuery(dbCommand);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(UpdateFieldByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        #endregion

        #region SelectDetailOther

        /// <summary>SelectDetailOther</summary>
        public ResultDataSet SelectDetailOther(string retailOrderID)
        {
            ResultDataSet ret = new ResultDataSet();
            StringBuilder sbSql = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection dbConn = db.CreateConnection())
                {
                    dbConn.Open();

                    #region 查询

                    #region 订单信息
                    sbSql.Length = 0;
                    // TOP 0 gives the order table's columns without rows, including the computed
                    // StockId, StockName and StockType columns.
                    sbSql.AppendLine("SELECT TOP 0 A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                    sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                    sbSql.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                    sbSql.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrder;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 商品信息
                    sbSql.Length = 0;
                    // Unlike the goods query in SelectByIDOptimize, this column list has no
                    // IsGiftGoods, WebBarcodeNum or WebGoodsNum.
                    sbSql.AppendLine("SELECT TOP 0 A.AutoID,A.RetailOrderID,A.EOrderGoodsID,A.BarCode,rs.MappingData,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName");
                    sbSql.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus");
                    sbSql.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item");
                    sbSql.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                    sbSql.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                    sbSql.AppendLine("                            LEFT JOIN KS2_OrderGoodsRefundStatus rs ON A.RefundStatus = rs.MappingID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderGOODS;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 经销商 & 分销商信息
                    sbSql.Length = 0;
                    // This method reads the customer rows and all three logs with no row limit.
                    sbSql.AppendLine("SELECT A.*, B.Abbrev");
                    sbSql.AppendLine(" FROM KS2_RetailOrderCustomer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderCUSTOMER;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 操作日志
                    sbSql.Length = 0;
                    // The INNER JOIN with [Right] drops log rows whose Operator has no UserNo
                    // match.
                    sbSql.AppendLine("SELECT A.AutoID,A.ItemName,A.ModifyTime,A.NewValue,A.OldValue,A.Operator,B.UserName,A.RetailOrderID");
                    sbSql.AppendLine(" FROM KS2_RetailOrderLog A");
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 商品数量/订单备注日志修改记录
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.AutoID,A.Barcode,A.ColorID,A.Goods_No,A.Long,A.ModifyTime,A.Operator,B.UserName,A.Quantity,A.Remark,A.RetailOrderID,A.Size,A.WebGoodsName");
                    sbSql.AppendLine(" FROM KS2_RetailOrderQuantityLog A");
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderQUANTITYLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 订单备注日志修改记录
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.AutoID,A.ModifyTime,A.Operator,B.UserName,A.Remark,A.RetailOrderID ");
                    sbSql.AppendLine(" FROM KS2_RetailOrderRemarkLog A");
                    sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = TABLE_KS2_RetailOrderREMARKLOG;
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 订单活动
                    sbSql.Length = 0;
                    // Promotion rows are read in full here, in whatever order the database returns
                    // them.
                    sbSql.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.PromotionName,A.DiscountAmount,A.GiftItemName,A.GiftItemQuantity");
                    sbSql.AppendLine("FROM KS2_RetailOrderPromotion A");
                    sbSql.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderPromotion";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 此订单客户历史订单数据
                    string buyerNo = string.Empty;
                    string buyerNoStringIndex = string.Empty;
                    string buyerOpenId = string.Empty;
                    // GetBuyerNoByRetailOrderID returns the buyer number and fills
                    // buyerNoStringIndex and buyerOpenId through the ref arguments, all of which
                    // identify the buyer in the history query.
                    buyerNo = GetBuyerNoByRetailOrderID(retailOrderID, ref buyerNoStringIndex, ref buyerOpenId);
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT ");
                    // With all three identifiers blank, the WHERE clause would match every other
                    // order whose three buyer columns are NULL or empty, so TOP 0 returns columns
                    // only.
                    if (string.IsNullOrWhiteSpace(buyerNo) && string.IsNullOrWhiteSpace(buyerNoStringIndex) && string.IsNullOrWhiteSpace(buyerOpenId))
                    {
                        sbSql.AppendLine(" TOP 0 ");
                    }
                    sbSql.AppendLine("A.RetailOrderDate, B.Goods_No, C.Goods_Name, B.Quantity, C.UnitPrice, B.Discount, B.DiscountPrice");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sbSql.AppendLine("                       INNER JOIN Goods C ON B.Goods_No = C.Goods_no");
                    // ISNULL turns NULL columns into '' so they can equal empty parameters, and
                    // all three must match: BuyerNo 'b1' with the other two empty matches only
                    // orders whose BuyerNoStringIndex and BuyerOpenId are NULL or ''.
                    sbSql.AppendLine(" WHERE ISNULL(A.BuyerNo,'') = @BuyerNo AND ISNULL(A.BuyerNoStringIndex,'') = @BuyerNoStringIndex AND ISNULL(A.BuyerOpenId,'') = @BuyerOpenId");
                    sbSql.AppendLine("     AND A.RetailOrderID <> @RetailOrderID");
                    sbSql.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                    // The newest orders come first, and lines within one order date are sorted by
                    // Goods_No.
                    sbSql.AppendLine(" ORDER BY A.RetailOrderDate DESC, B.Goods_No;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(dbCommand, "BuyerNo", DbType.AnsiString, buyerNo);
                        db.AddInParameter(dbCommand, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                        db.AddInParameter(dbCommand, "BuyerOpenId", DbType.AnsiString, buyerOpenId);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderHistoryData";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region KS2_RetailOrderRelationBill
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT ");
                    // A blank order ID yields the bill table's columns without rows; the ISNULL
                    // test in the WHERE clause would also exclude blank IDs.
                    if (string.IsNullOrWhiteSpace(retailOrderID))
                    {
                        sbSql.AppendLine(" TOP 0 ");
                    }
                    sbSql.AppendLine(" DisplayIndex, BillTypeID, BillType, BillID, Manual_ID, BillDate");
                    sbSql.AppendLine(" FROM vKS2_RetailOrderRelationBill");
                    sbSql.AppendLine(" WHERE RetailOrderID = @RetailOrderID  AND  ISNULL(RetailOrderID,'')<>'' ");
                    // The rows come back grouped by DisplayIndex, and by BillDate within each
                    // group.
                    sbSql.AppendLine(" ORDER BY DisplayIndex, BillDate;");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtBill = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtBill.TableName = "KS2_RetailOrderRelationBill";
                        ds.Tables.Add(dtBill);
                    }
                    #endregion

                    #region 调用存储过程返回到货通知数据集
                    string tmpTableName = DatabaseService.NewTempTableName();
                    // With a blank order ID, TOP 0 still creates the table with its RetailOrderID
                    // column but inserts no row.
                    string sql = "SELECT " + (string.IsNullOrWhiteSpace(retailOrderID) ? " TOP 0 " : "") + " @RetailOrderID AS RetailOrderID INTO [" + tmpTableName + "]";

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        dbCommand.ExecuteNonQuery();

                    }

                    // This method calls GetRenoticeTable rather than GetRenoticeTableOptimize, and
                    // its column list below also reads ReceivedQuantity.
                    string renoticeTableName = GetRenoticeTable(db, dbConn, tmpTableName);

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT RetailOrderID,RenoticeID, Esti_Date, Remark, Goods_No, Goods_Name, ColorID, Long, Size, Quantity");
                    sbSql.AppendLine("     , UnitPrice, Discount, BalancePrice, Warehouse_No, Warehouse_Na, Receipt_Date, PuReceiptID,ReceivedQuantity");
                    sbSql.AppendLine(" FROM [" + renoticeTableName + "]");
                    // The notice lines are ordered by expected date, then notice ID, then goods,
                    // color, Long and Size.
                    sbSql.AppendLine(" ORDER BY Esti_Date, RenoticeID, Goods_No, ColorID, Long, Size");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "KS2_RetailOrderRenoticeData";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #region 会员基本信息

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT DISTINCT B.RetailOrderID,A.VIP,A.Name,A.Sex,A.BirthDate,B.BuyerNo,B.ReceiverState,B.ReceiverCity,B.ReceiverDistrict,B.ReceiverStreet");
                    sbSql.AppendLine("	,B.ReceiverZip,B.ReceiverAddress,A.Email,B.ReceiverPhone,B.ReceiverMobile,B.BuyerNo,A.QQ ");
                    sbSql.AppendLine("FROM CustomerVIP A");
                    // Here VIP rows are matched through the VIP column, and DISTINCT collapses
                    // join rows that come out identical.
                    sbSql.AppendLine("INNER JOIN KS2_RetailOrder B ON A.VIP=B.VIP");
                    sbSql.AppendLine(" WHERE  RetailOrderID =  @RetailOrderID");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConn;

                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(dbCommand, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                        DataTable dtOrders = db.ExecuteDataSet(dbCommand).Tables[0].Copy();
                        dtOrders.TableName = "CustomerVip";
                        ds.Tables.Add(dtOrders);
                    }
                    #endregion

                    #endregion

                    // Result receives the DataSet only after every table has been added.
                    ret.Result = ds;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the builder's text, which is the statement built most
                // recently, and the exception is then rethrown.
                Log.Instance.SaveLog("KS2_RetailOrder(SelectByID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion



        /// <summary>
        /// 刪除銷售訂單的臨時客戶數據
        /// </summary>
        /// <param name="strRetailOrderID">訂單內碼</param>
        public void DeleteKS2_OrderSendInfo(string strRetailOrderID)
        {
            // This method builds its own Database and connection instead of using the class's db
            // field.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Clear();
                    // T-SQL accepts DELETE without FROM, and every KS2_PLuginTempCustomer row
                    // whose RetailOrderID equals the parameter is removed.
                    sbSql.AppendLine(" DELETE KS2_PLuginTempCustomer WHERE RetailOrderID=@RetailOrderID");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, strRetailOrderID);
                        // The affected-row count is ignored, so an order with no matching rows
                        // finishes without error.
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The DELETE text is logged with the exception and the exception is rethrown, so
                // the caller still sees the failure.
                Log.Instance.SaveLog("KS2_RetailOrder.DeleteKS2_OrderSendInfo", ex, sbSql.ToString());
                throw ex;
            }
        }
    }
}
