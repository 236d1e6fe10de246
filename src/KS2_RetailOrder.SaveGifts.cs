/*
 * Reads payment times for a set of retail orders, drops goods and quantity-log rows whose orders
 * cannot be changed, saves goods and log rows in one transaction, and builds the parameterised
 * INSERT for the order header. The read and the check each open their own Database and connection.
 * The two save methods and the INSERT builder use the class-level db instead. The check works on
 * the same DataTables that the save methods write, pruning them in memory. SaveGiftsInfo2 copies
 * each table into a temp table and runs INSERT…SELECT, while SaveGiftsInfo pushes rows through
 * UpdateDataSet with insert-only commands. Both save methods commit the goods and log inserts
 * together or roll both back.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.EIP.Business;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Dal.Tool;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Collections.Generic;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.Dal.KSCommon;
using System.Linq;
using Torvoza.Fgs.DAL.Common;
using Torvoza.Fgs.DAL;
namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// 取出订单时间
        /// </summary>
        /// <param name="dtRetailOrderID"></param>
        /// <returns>返回订单时间</returns>
        private DataTable GetRetailOrderPayTime(DataTable dtRetailOrderID)
        {
            DbCommand cmd;
            // Builds a fresh Database for this call rather than using the shared db field.
            Database db = DatabaseService.NewDatabase();
            var jsql = new StringBuilder();
            try
            {
                // The using block disposes the connection on both the normal return and the
                // rethrow path.
                using (DbConnection con = db.CreateConnection())
                {
                    // The connection is opened first because the temp table is created through it
                    // and the query below refers to that table by name.
                    con.Open();
                    //数据存入临时表
                    string strTablename = DatabaseService.DataTableToSqlTmpTable(db, con, dtRetailOrderID);
                    //--根据主档ID获取订单
                    jsql.Length = 0;
                    // Returns one row per matching order: its ID, an effective pay time and its
                    // payment type.
                    jsql.AppendLine("SELECT A.RetailOrderID ");
                    // For PaymentTypeID 1 the order date stands in for the pay time. For example,
                    // an order of type 1 with a null PayTime still gets a value here, namely its
                    // RetailOrderDate.
                    jsql.AppendLine("    , (CASE WHEN A.PaymentTypeID = 1 THEN A.RetailOrderDate ELSE A.PayTime END) PayTime"); //--货到付款以订单建立时间为准
                    jsql.AppendLine("    , A.PaymentTypeID");
                    jsql.AppendLine(" FROM KS2_RetailOrder A");
                    // EXISTS is a semi-join, so an ID listed twice in dtRetailOrderID still yields
                    // only one result row. IDs with no order in KS2_RetailOrder produce nothing.
                    jsql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + strTablename + "] CA WHERE CA.RetailOrderID = A.RetailOrderID) ");
                    // Orders of other payment types that have no PayTime yet are left out. For
                    // example, a type-2 order with a null PayTime is missing from the result
                    // rather than returned with a null.
                    jsql.AppendLine(" AND (A.PaymentTypeID = 1 OR A.PayTime IS NOT NULL)");
                    // Sorts with the same CASE as the select list, so the newest effective pay
                    // time comes first.
                    jsql.AppendLine(" ORDER BY (CASE WHEN A.PaymentTypeID = 1 THEN A.RetailOrderDate ELSE A.PayTime END) DESC");
                    using (cmd = db.GetSqlStringCommand(jsql.ToString()))
                    {
                        cmd.Connection = con;
                        // The result is read into a DataSet, and only its first table is used.
                        DataSet ds = db.ExecuteDataSet(cmd);
                        // When no order qualifies, the table is empty rather than null.
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The SQL text is logged with the exception before it is rethrown to the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(GetRetailOrderPayTime)", ex, jsql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 如果订单已经关联配货单不能修改
        /// </summary>
        /// <param name="dtGoods"></param>
        /// <param name="dtLog"></param>
        private void CheckOrderBeforeSaveGifts(DataTable dtGoods, DataTable dtLog)
        {
            // Local Database and connection. The connection is not in a using block; the finally
            // block closes it.
            Database db = DatabaseService.NewDatabase();
            DbConnection cnn = db.CreateConnection();
            // One cmd variable is reassigned for every query in the loop.
            DbCommand cmd = null;
            try
            {
                cnn.Open();
                // Adds the marker column to the caller's table. Columns.Add throws if a column
                // with this name already exists, so the method cannot run twice on the same table.
                // Rows that are never flagged keep DBNull in this column.
                dtGoods.Columns.Add("IsRemove", typeof (bool));
                foreach (DataRow dr in dtGoods.Rows)
                {
                    // The order ID is trimmed before it is used as the query parameter, so padded
                    // values in the table still match.
                    string SelectOrderID = ConvertService.ConvertToString(dr[FIELD_RETAILORDERID]).Trim();
                    // Counts Sorting rows for the order. Any linked row makes the order
                    // unchangeable.
                    string Commandtext = "SELECT COUNT(SortingID)  FROM Sorting where RetailOrderID=@RetailOrderID ";
                    cmd = db.GetSqlStringCommand(Commandtext);
                    db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, SelectOrderID);
                    cmd.Connection = cnn;
                    // For example, a count of 2 flags the row and a count of 0 leaves it
                    // unflagged.
                    if (ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0)
                    {
                        // Only the Sorting case is logged. The status case below flags the row
                        // silently.
                        Log.Instance.SaveLog("CheckOrderBeforeSaveGifts", "RetailOrderID:"+SelectOrderID+" 有关联配货单");
                        dr["IsRemove"] = true;
                    }
                    // This check runs even when the row is already flagged, so each goods row
                    // costs two round trips.
                    Commandtext = "SELECT OperatorStatusID  FROM  KS2_RetailOrder where RetailOrderID=@RetailOrderID ";
                    cmd = db.GetSqlStringCommand(Commandtext);
                    db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, SelectOrderID);
                    cmd.Connection = cnn;
                    // Any OperatorStatusID other than 0 flags the row. For example, status 0 keeps
                    // the row and status 3 removes it.
                    if (ConvertService.ConvertToInt(cmd.ExecuteScalar()) != 0)
                    {
                        dr["IsRemove"] = true;
                    }
                }
                // Select returns a fixed array, so rows can be removed from dtGoods while this
                // array is being iterated. DBNull rows do not match IsRemove=true.
                var removeRows=dtGoods.Select("IsRemove=true");
                foreach (DataRow dr in removeRows)
                {
                    // The ID is read before Remove because a removed row no longer holds data.
                    var orderID = ConvertService.ConvertToString(dr[FIELD_RETAILORDERID]).Trim();
                    // Rows.Remove detaches the row rather than marking it Deleted, so a later save
                    // does not treat it as a delete.
                    dtGoods.Rows.Remove(dr);
                    // Reuses the removeRows variable, but the outer foreach keeps enumerating the
                    // array it started with. Quotes are doubled for the filter syntax, so O'Brien
                    // becomes 'O''Brien'. When several goods rows share an order, the first match
                    // removes that order's log rows and later matches find none.
                    removeRows = dtLog.Select(string.Format("RetailOrderID='{0}'", orderID.Replace("'", "''")));
                    foreach (DataRow drLog in removeRows)
                    {
                        // Log rows are dropped with their goods rows, so the log never describes
                        // goods that will not be saved.
                        dtLog.Rows.Remove(drLog);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are passed on unchanged in type, with no logging here.
                throw ex;
            }
            finally
            {
                // Close and Dispose run only when the connection reached the Open state.
                if (cnn.State == ConnectionState.Open)
                {
                    cnn.Close();
                    cnn.Dispose();
                }
            }
        }
        /// <summary>
        /// 保存赠品信息
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        private int SaveGiftsInfo2(DataSet ds)
        {
            // Counts only inserted goods rows. Rows written to the log table are not added.
            int returnValue = 0;
            DbConnection con = null;
            DbTransaction tran = null;
            StringBuilder jsql = new StringBuilder();
            try
            {
                // Uses the class-level db, unlike the two methods above.
                con = db.CreateConnection();
                con.Open();
                //将表格存储到sql 临时
                string strTmpTableGoods = DatabaseService.DataTableToSqlTmpTable(db, con, ds.Tables[TABLE_KS2_RetailOrderGOODS]);
                string strTmpTableLog = DatabaseService.DataTableToSqlTmpTable(db, con, ds.Tables[TABLE_KS2_RetailOrderQUANTITYLOG]);
                // Everything from here to Commit runs in one transaction on the same connection
                // that holds the temp tables.
                tran = con.BeginTransaction();
                jsql.Clear();
                // INSERT…SELECT maps columns by position, so this list and the SELECT list below
                // must keep the same order. For example, swapping Long and Size in only one list
                // would write Long values into Size.
                jsql.AppendLine("INSERT INTO [KS2_RetailOrderGoods] ([AutoID]");
                jsql.AppendLine(",[RetailOrderID]");
                jsql.AppendLine(",[BarCode]");
                jsql.AppendLine(",[Goods_No]");
                jsql.AppendLine(",[ColorID]");
                jsql.AppendLine(",[Long]");
                jsql.AppendLine(",[Size]");
                jsql.AppendLine(",[Quantity]");
                jsql.AppendLine(",[WebGoodsName]");
                jsql.AppendLine(",[SkuPropertiesName]");
                jsql.AppendLine(",[UnitPrice]");
                jsql.AppendLine(",[DiscountPrice]");
                jsql.AppendLine(",[Discount]");
                jsql.AppendLine(",[TotalFee]");
                jsql.AppendLine(",[RefundID]");
                jsql.AppendLine(",[RefundStatus] ");
                jsql.AppendLine(",[IsGiftGoods] )");
                // Columns are named explicitly, so any extra column in the temp table, such as the
                // IsRemove marker added by the check, is simply not read.
                jsql.AppendLine("SELECT [AutoID]");
                jsql.AppendLine(",[RetailOrderID]");
                jsql.AppendLine(",[BarCode]");
                jsql.AppendLine(",[Goods_No]");
                jsql.AppendLine(",[ColorID]");
                jsql.AppendLine(",[Long]");
                jsql.AppendLine(",[Size]");
                jsql.AppendLine(",[Quantity]");
                jsql.AppendLine(",[WebGoodsName]");
                jsql.AppendLine(",[SkuPropertiesName]");
                jsql.AppendLine(",[UnitPrice]");
                jsql.AppendLine(",[DiscountPrice]");
                jsql.AppendLine(",[Discount]");
                jsql.AppendLine(",[TotalFee]");
                jsql.AppendLine(",[RefundID]");
                jsql.AppendLine(",[RefundStatus]");
                jsql.AppendLine(",[IsGiftGoods]");
                // The temp table name returned above is appended directly into the statement.
                jsql.AppendLine("FROM " + strTmpTableGoods);

                DbCommand commandGoods = db.GetSqlStringCommand(jsql.ToString());
                commandGoods.Connection = con;
                commandGoods.Transaction = tran;
                // ExecuteNonQuery returns the number of goods rows inserted. For example, 5 rows
                // in the temp table add 5 to returnValue.
                returnValue += commandGoods.ExecuteNonQuery();
                jsql.Clear();
                // The log insert follows the same positional rule: both column lists must stay in
                // step.
                jsql.AppendLine("INSERT INTO [KS2_RetailOrderQuantityLog] ([AutoID]");
                jsql.AppendLine(",[RetailOrderID]");
                jsql.AppendLine(",[Goods_No]");
                jsql.AppendLine(",[WebGoodsName]");
                jsql.AppendLine(",[ColorID]");
                jsql.AppendLine(",[Long]");
                jsql.AppendLine(",[Size]");
                jsql.AppendLine(",[Barcode]");
                jsql.AppendLine(",[Quantity]");
                jsql.AppendLine(",[Remark]");
                jsql.AppendLine(",[Operator]");
                jsql.AppendLine(",[ModifyTime])");
                jsql.AppendLine("SELECT [AutoID]");
                jsql.AppendLine(",[RetailOrderID]");
                jsql.AppendLine(",[Goods_No]");
                jsql.AppendLine(",[WebGoodsName]");
                jsql.AppendLine(",[ColorID]");
                jsql.AppendLine(",[Long]");
                jsql.AppendLine(",[Size]");
                jsql.AppendLine(",[Barcode]");
                jsql.AppendLine(",[Quantity]");
                jsql.AppendLine(",[Remark]");
                jsql.AppendLine(",[Operator]");
                jsql.AppendLine(",[ModifyTime]");
                jsql.AppendLine("FROM " + strTmpTableLog);

                DbCommand commandQuantityLog = db.GetSqlStringCommand(jsql.ToString());
                commandQuantityLog.Connection = con;
                commandQuantityLog.Transaction = tran;
                // The affected-row count of the log insert is discarded.
                commandQuantityLog.ExecuteNonQuery();

                // Commit runs only after both inserts succeed, so the goods and log tables change
                // together.
                tran.Commit();
                return returnValue;
            }
            catch (Exception ex)
            {
                // tran is null when the failure happens before BeginTransaction, for example
                // during temp table creation. In that case there is nothing to roll back.
                if (tran != null)
                {
                    tran.Rollback();
                }
                // jsql holds whichever statement was last built, which points to the step that
                // failed.
                Log.Instance.SaveLog("KS2_RetailOrder(SaveGiftsInfo)", ex, jsql.ToString());
                throw ex;
            }
            finally
            {
                // con is null only if CreateConnection itself threw.
                if (con != null)
                {
                    con.Close();
                }
            }
        }
        /// <summary>
        /// 保存赠品信息
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        private int SaveGiftsInfo(DataSet ds)
        {
            // Same result as SaveGiftsInfo2: the number of goods rows written.
            int returnValue = 0;
            DbConnection con = null;
            DbTransaction tran = null;
            // jsql is never filled in this method, so the log call below records empty SQL text.
            StringBuilder jsql = new StringBuilder();
            try
            {
                con = db.CreateConnection();
                con.Open();
                // The transaction is passed to both UpdateDataSet calls so the two tables commit
                // or roll back as one unit.
                tran = con.BeginTransaction();
                // Only an insert command is supplied. Rows in the Added state are inserted and
                // Unchanged rows are skipped. A Modified or Deleted row would need an update or
                // delete command, and the adapter throws when that command is null. The call
                // returns the number of rows affected.
                returnValue += db.UpdateDataSet(ds, TABLE_KS2_RetailOrderGOODS, GetInsertCommand_RetailOrderGoods(), null, null, tran);
                // The log table is written in the same transaction, and its row count is not kept.
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderQUANTITYLOG, GetInsertCommand_RetailOrderQuantityLog(), null, null, tran);
                tran.Commit();
                return returnValue;
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    // Rollback undoes the goods rows already inserted when the log insert fails.
                    tran.Rollback();
                }
                Log.Instance.SaveLog("KS2_RetailOrder(SaveGiftsInfo)", ex, jsql.ToString());
                throw ex;
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
            }           
        }
        /// <summary>
        /// 获取装载订单维护语句
        /// </summary>
        /// <returns></returns>
        private DbCommand GetInsertCommand_RetailOrder()
        {

            // Decides at call time whether the optional IsOnlyDeliveryPostFee column takes part in
            // the statement.
            bool IsExistsField = false;//存在新字段
            // When the check reports the column in TABLE_KS2_RetailOrder, the column, its
            // placeholder and its parameter are all included.
            if (Generic.ExistColumn(TABLE_KS2_RetailOrder, "IsOnlyDeliveryPostFee"))
            {
                IsExistsField = true;
            }
            StringBuilder jsql = new StringBuilder();
            jsql.Length = 0;
            // Column list and VALUES list are matched by position. A column added here needs a
            // placeholder at the same position below and a parameter further down.
            jsql.AppendLine("INSERT INTO [KS2_RetailOrder] ([RetailOrderID]");
            jsql.AppendLine("                            , [RetailOrderDate]");
            jsql.AppendLine("                            , [Manual_ID]");
            jsql.AppendLine("                            , [PlatformID]");
            jsql.AppendLine("                            , [EOrderID]");
            jsql.AppendLine("                            , [OrderStatusID]");
            jsql.AppendLine("                            , [KSCustomer_ID]");
            jsql.AppendLine("                            , [SellerWarehouseAddress]");
            jsql.AppendLine("                            , [SellerAlipayNo]");
            jsql.AppendLine("                            , [SellerRemark]");
            jsql.AppendLine("                            , [BuyerNo]");
            jsql.AppendLine("                            , [BuyerAlipayNo]");
            jsql.AppendLine("                            , [BuyerRemark]");
            jsql.AppendLine("                            , [BuyerEmail]");
            jsql.AppendLine("                            , [PaymentAmount]");
            jsql.AppendLine("                            , [PaymentTypeID]");
            jsql.AppendLine("                            , [AlipayTradeNo]");
            jsql.AppendLine("                            , [PostFee]");
            jsql.AppendLine("                            , [PayTime]");
            jsql.AppendLine("                            , [ReceiverName]");
            jsql.AppendLine("                            , [ReceiverState]");
            jsql.AppendLine("                            , [ReceiverCity]");
            jsql.AppendLine("                            , [ReceiverDistrict]");
            jsql.AppendLine("                            , [ReceiverStreet]");
            jsql.AppendLine("                            , [ReceiverAddress]");
            jsql.AppendLine("                            , [ReceiverZip]");
            jsql.AppendLine("                            , [ReceiverMobile]");
            jsql.AppendLine("                            , [ReceiverPhone]");
            jsql.AppendLine("                            , [SellerFlag]");
            jsql.AppendLine("                            , [SendTime]");
            jsql.AppendLine("                            , [NoteTypeID]");
            jsql.AppendLine("                            , [InvoiceTypeID]");
            jsql.AppendLine("                            , [InvoiceTitle]");
            jsql.AppendLine("                            , [InvoiceContent]");
            jsql.AppendLine("                            , [IsPaymentReceived]");
            jsql.AppendLine("                            , [ConfimTime]");
            jsql.AppendLine("                            , [Modi_Date]");
            jsql.AppendLine("                            , [Operator]");
            jsql.AppendLine("                            , [OperatorStatusID]");
            jsql.AppendLine("                            , [OperatorRemark]");
            jsql.AppendLine("                            , [PrintOperator]");
            jsql.AppendLine("                            , [LogisticsID]");
            jsql.AppendLine("                            , [IsMerge]");
            jsql.AppendLine("                            , [IsAutoPosted]");
            jsql.AppendLine("                            , [IsLock]");
            jsql.AppendLine("                            , [Customer_ID]");
            jsql.AppendLine("                            , [Warehouse_No]");
            jsql.AppendLine("                            , [EExpressType]");
            jsql.AppendLine("                            , [Priority]");
            jsql.AppendLine("                            , [IsFx]");
            jsql.AppendLine("                            , [FxSellerNick]");
            jsql.AppendLine("                            , [TCOrderID]");
            jsql.AppendLine("                            , [ReceiverMobileEncrypt]");
            jsql.AppendLine("                            , [ReceiverMobileStringIndex]");
            jsql.AppendLine("                            , [ReceiverPhoneEncrypt]");
            jsql.AppendLine("                            , [ReceiverPhoneStringIndex]");
            jsql.AppendLine("                            , [ReceiverAddressEncrypt]");
            jsql.AppendLine("                            , [ReceiverNameEncrypt]");
            jsql.AppendLine("                            , [ReceiverNameStringIndex]");
            jsql.AppendLine("                            , [ReceiverAddressStringIndex]");
            jsql.AppendLine("                            , [BuyerNoEncrypt]");
            jsql.AppendLine("                            , [BuyerNoStringIndex]");
            jsql.AppendLine("                            , [BuyerAlipayNoEncrypt]");
            jsql.AppendLine("                            , [BuyerAlipayNoStringIndex]");
            jsql.AppendLine("                            , [BuyerEmailEncrypt]");
            jsql.AppendLine("                            , [BuyerEmailStringIndex]");
            // First of three matching IsOnlyDeliveryPostFee blocks: column list, VALUES and
            // parameters. All three must stay under the same flag, or the column and value counts
            // stop matching.
            if (IsExistsField)
            {
                jsql.AppendLine("                            , [IsOnlyDeliveryPostFee]");
            }
            // IsManual is always the last column, after the optional one, so its position shifts
            // by one depending on the flag.
            jsql.AppendLine("                            , [IsManual]");
            jsql.AppendLine("                            )");
            // Placeholders follow the column order above. For example, @Customer_Id fills
            // [Customer_ID].
            jsql.AppendLine("                      VALUES (@RetailOrderID");
            jsql.AppendLine("                            , @RetailOrderDate");
            jsql.AppendLine("                            , @Manual_ID");
            jsql.AppendLine("                            , @PlatformID");
            jsql.AppendLine("                            , @EOrderID");
            jsql.AppendLine("                            , @OrderStatusID");
            jsql.AppendLine("                            , @KSCustomer_ID");
            jsql.AppendLine("                            , @SellerWarehouseAddress");
            jsql.AppendLine("                            , @SellerAlipayNo");
            jsql.AppendLine("                            , @SellerRemark");
            jsql.AppendLine("                            , @BuyerNo");
            jsql.AppendLine("                            , @BuyerAlipayNo");
            jsql.AppendLine("                            , @BuyerRemark");
            jsql.AppendLine("                            , @BuyerEmail");
            jsql.AppendLine("                            , @PaymentAmount");
            jsql.AppendLine("                            , @PaymentTypeID");
            jsql.AppendLine("                            , @AlipayTradeNo");
            jsql.AppendLine("                            , @PostFee");
            jsql.AppendLine("                            , @PayTime");
            jsql.AppendLine("                            , @ReceiverName");
            jsql.AppendLine("                            , @ReceiverState");
            jsql.AppendLine("                            , @ReceiverCity");
            jsql.AppendLine("                            , @ReceiverDistrict");
            jsql.AppendLine("                            , @ReceiverStreet");
            jsql.AppendLine("                            , @ReceiverAddress");
            jsql.AppendLine("                            , @ReceiverZip");
            jsql.AppendLine("                            , @ReceiverMobile");
            jsql.AppendLine("                            , @ReceiverPhone");
            jsql.AppendLine("                            , @SellerFlag");
            jsql.AppendLine("                            , @SendTime");
            jsql.AppendLine("                            , @NoteTypeID");
            jsql.AppendLine("                            , @InvoiceTypeID");
            jsql.AppendLine("                            , @InvoiceTitle");
            jsql.AppendLine("                            , @InvoiceContent");
            jsql.AppendLine("                            , @IsPaymentReceived");
            jsql.AppendLine("                            , @ConfimTime");
            jsql.AppendLine("                            , @Modi_Date");
            jsql.AppendLine("                            , @Operator");
            jsql.AppendLine("                            , @OperatorStatusID");
            jsql.AppendLine("                            , @OperatorRemark");
            jsql.AppendLine("                            , @PrintOperator");
            jsql.AppendLine("                            , @LogisticsID");
            jsql.AppendLine("                            , @IsMerge");
            jsql.AppendLine("                            , @IsAutoPosted");
            jsql.AppendLine("                            , @IsLock");
            jsql.AppendLine("                            , @Customer_Id");
            jsql.AppendLine("                            , @Warehouse_No");
            jsql.AppendLine("                            , @EExpressType");
            jsql.AppendLine("                            , @Priority");
            jsql.AppendLine("                            , @IsFx");
            jsql.AppendLine("                            , @FxSellerNick");
            jsql.AppendLine("                            , @TCOrderID");
            jsql.AppendLine("                            , @ReceiverMobileEncrypt");
            jsql.AppendLine("                            , @ReceiverMobileStringIndex");
            jsql.AppendLine("                            , @ReceiverPhoneEncrypt");
            jsql.AppendLine("                            , @ReceiverPhoneStringIndex");
            jsql.AppendLine("                            , @ReceiverAddressEncrypt");
            jsql.AppendLine("                            , @ReceiverNameEncrypt");
            jsql.AppendLine("                            , @ReceiverNameStringIndex");
            jsql.AppendLine("                            , @ReceiverAddressStringIndex");
            jsql.AppendLine("                            , @BuyerNoEncrypt");
            jsql.AppendLine("                            , @BuyerNoStringIndex");
            jsql.AppendLine("                            , @BuyerAlipayNoEncrypt");
            jsql.AppendLine("                            , @BuyerAlipayNoStringIndex");
            jsql.AppendLine("                            , @BuyerEmailEncrypt");
            jsql.AppendLine("                            , @BuyerEmailStringIndex");
            // Second IsOnlyDeliveryPostFee block, keeping the VALUES list the same length as the
            // column list.
            if (IsExistsField)
            {
                jsql.AppendLine("                            , @IsOnlyDeliveryPostFee");
            }
            jsql.AppendLine("                            , @IsManual");
            jsql.AppendLine("                            )");
            // The command text is fixed here. The values come from the parameters bound below.
            using (DbCommand cmd = db.GetSqlStringCommand(jsql.ToString()))
            {
                // Each parameter is bound to a source column with DataRowVersion.Current, so when
                // the command is used for a DataTable update, each row's current value fills the
                // matching placeholder. The constant's value serves as both the parameter name and
                // the source column name.
                db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(cmd, "RetailOrderDate", DbType.DateTime, "RetailOrderDate", DataRowVersion.Current);
                db.AddInParameter(cmd, "Manual_ID", DbType.AnsiString, "Manual_ID", DataRowVersion.Current);
                db.AddInParameter(cmd, "PlatformID", DbType.Int16, "PlatformID", DataRowVersion.Current);
                db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, "EOrderID", DataRowVersion.Current);
                db.AddInParameter(cmd, "OrderStatusID", DbType.Int16, "OrderStatusID", DataRowVersion.Current);
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, "KSCustomer_ID", DataRowVersion.Current);
                db.AddInParameter(cmd, "SellerWarehouseAddress", DbType.AnsiString, "SellerWarehouseAddress", DataRowVersion.Current);
                db.AddInParameter(cmd, "SellerAlipayNo", DbType.AnsiString, "SellerAlipayNo", DataRowVersion.Current);
                db.AddInParameter(cmd, "SellerRemark", DbType.AnsiString, "SellerRemark", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, "BuyerNo", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerAlipayNo", DbType.AnsiString, "BuyerAlipayNo", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerRemark", DbType.AnsiString, "BuyerRemark", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerEmail", DbType.AnsiString, "BuyerEmail", DataRowVersion.Current);
                // PaymentAmount and PostFee are sent as Decimal, and the IDs and flags as Int16,
                // Int32 or Boolean, to match the column types.
                db.AddInParameter(cmd, "PaymentAmount", DbType.Decimal, "PaymentAmount", DataRowVersion.Current);
                db.AddInParameter(cmd, "PaymentTypeID", DbType.Int16, "PaymentTypeID", DataRowVersion.Current);
                db.AddInParameter(cmd, "AlipayTradeNo", DbType.AnsiString, "AlipayTradeNo", DataRowVersion.Current);
                db.AddInParameter(cmd, "PostFee", DbType.Decimal, "PostFee", DataRowVersion.Current);
                db.AddInParameter(cmd, "PayTime", DbType.DateTime, "PayTime", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverName", DbType.AnsiString, "ReceiverName", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverState", DbType.AnsiString, "ReceiverState", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverCity", DbType.AnsiString, "ReceiverCity", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverDistrict", DbType.AnsiString, "ReceiverDistrict", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverStreet", DbType.AnsiString, "ReceiverStreet", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverAddress", DbType.AnsiString, "ReceiverAddress", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverZip", DbType.AnsiString, "ReceiverZip", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverMobile", DbType.AnsiString, "ReceiverMobile", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverPhone", DbType.AnsiString, "ReceiverPhone", DataRowVersion.Current);
                db.AddInParameter(cmd, "SellerFlag", DbType.Int32, "SellerFlag", DataRowVersion.Current);
                db.AddInParameter(cmd, "SendTime", DbType.DateTime, "SendTime", DataRowVersion.Current);
                db.AddInParameter(cmd, "NoteTypeID", DbType.Int32, "NoteTypeID", DataRowVersion.Current);
                db.AddInParameter(cmd, "InvoiceTypeID", DbType.Int16, "InvoiceTypeID", DataRowVersion.Current);
                db.AddInParameter(cmd, "InvoiceTitle", DbType.AnsiString, "InvoiceTitle", DataRowVersion.Current);
                db.AddInParameter(cmd, "InvoiceContent", DbType.AnsiString, "InvoiceContent", DataRowVersion.Current);
                db.AddInParameter(cmd, "IsPaymentReceived", DbType.Boolean, "IsPaymentReceived", DataRowVersion.Current);
                db.AddInParameter(cmd, "ConfimTime", DbType.DateTime, "ConfimTime", DataRowVersion.Current);
                db.AddInParameter(cmd, "Modi_Date", DbType.DateTime, "Modi_Date", DataRowVersion.Current);
                db.AddInParameter(cmd, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                db.AddInParameter(cmd, "OperatorStatusID", DbType.Int16, "OperatorStatusID", DataRowVersion.Current);
                db.AddInParameter(cmd, "OperatorRemark", DbType.AnsiString, "OperatorRemark", DataRowVersion.Current);
                db.AddInParameter(cmd, "PrintOperator", DbType.AnsiString, "PrintOperator", DataRowVersion.Current);
                db.AddInParameter(cmd, "LogisticsID", DbType.AnsiString, "LogisticsID", DataRowVersion.Current);
                db.AddInParameter(cmd, "IsMerge", DbType.Boolean, "IsMerge", DataRowVersion.Current);
                db.AddInParameter(cmd, "IsAutoPosted", DbType.Boolean, "IsAutoPosted", DataRowVersion.Current);
                db.AddInParameter(cmd, "IsLock", DbType.Boolean, "IsLock", DataRowVersion.Current);
                // Both the parameter name and the source column are Customer_Id, so the DataTable
                // must have a column spelled that way for this parameter to get a value.
                db.AddInParameter(cmd, "Customer_Id", DbType.AnsiString, "Customer_Id", DataRowVersion.Current);
                db.AddInParameter(cmd, "Warehouse_No", DbType.AnsiString, "Warehouse_No", DataRowVersion.Current);
                db.AddInParameter(cmd, "EExpressType", DbType.Int16, "EExpressType", DataRowVersion.Current);
                db.AddInParameter(cmd, "Priority", DbType.Int32, "Priority", DataRowVersion.Current);
                db.AddInParameter(cmd, "IsFx", DbType.Boolean, "IsFx", DataRowVersion.Current);
                db.AddInParameter(cmd, "FxSellerNick", DbType.AnsiString, "FxSellerNick", DataRowVersion.Current);
                db.AddInParameter(cmd, "TCOrderID", DbType.AnsiString, "TCOrderID", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverMobileEncrypt", DbType.AnsiString, "ReceiverMobileEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverMobileStringIndex", DbType.AnsiString, "ReceiverMobileStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverPhoneEncrypt", DbType.AnsiString, "ReceiverPhoneEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverPhoneStringIndex", DbType.AnsiString, "ReceiverPhoneStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverAddressEncrypt", DbType.AnsiString, "ReceiverAddressEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverNameEncrypt", DbType.AnsiString, "ReceiverNameEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverNameStringIndex", DbType.AnsiString, "ReceiverNameStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "ReceiverAddressStringIndex", DbType.AnsiString, "ReceiverAddressStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerNoEncrypt", DbType.AnsiString, "BuyerNoEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, "BuyerNoStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerAlipayNoEncrypt", DbType.AnsiString, "BuyerAlipayNoEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerAlipayNoStringIndex", DbType.AnsiString, "BuyerAlipayNoStringIndex", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerEmailEncrypt", DbType.AnsiString, "BuyerEmailEncrypt", DataRowVersion.Current);
                db.AddInParameter(cmd, "BuyerEmailStringIndex", DbType.AnsiString, "BuyerEmailStringIndex", DataRowVersion.Current);
                // Third IsOnlyDeliveryPostFee block, adding the parameter only when the column and
                // placeholder were added.
                if (IsExistsField)
                {
                    db.AddInParameter(cmd, "IsOnlyDeliveryPostFee", DbType.Boolean, "IsOnlyDeliveryPostFee", DataRowVersion.Current);
                }
                // Added last so the parameter order matches the placeholder order.
                db.AddInParameter(cmd, "IsManual", DbType.Boolean, "IsManual", DataRowVersion.Current);
                // The command carries no connection or transaction. Those come from whatever code
                // executes it.
                return cmd;
            }
        }
    }
}
