/*
 * Data-access code for retail orders. It fills in empty logistics product codes for a batch of
 * orders, checks whether an order may still be saved, updates goods details together with their
 * quantity-change log, deletes orders (plainly, with a status code, or as a merged order) and runs
 * filtered searches. Most methods build SQL text in a StringBuilder, bind parameters and run it
 * through the Enterprise Library Database. UpdateLogisticsProductCode and CheckOrderBeforeSave run
 * on the caller's connection and optional transaction, while the other methods open their own. On
 * failure each method logs the SQL it built; all but UpdateLogisticsProductCode then rethrow.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;

using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;
using Newtonsoft.Json;
using System.Linq;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// 刷新物流产品编码
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sb"></param>
        /// <param name="tbNotExistsData"></param>
        /// <param name="isDown"></param>
        private void UpdateLogisticsProductCode(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tbNotExistsData, bool isDown = false)
        {
            // The three UPDATEs below run in sequence, and each touches only orders whose
            // LogisticsProductCode is still empty, so the first source that supplies a value wins.
            // For example, an SF order whose warehouse has IsUseAloneSFConfig = 1 and a non-empty
            // ExpressType gets the warehouse value in the first statement, and the second and
            // third statements then skip it.
            try
            {
                /*1）若快递是顺丰，仓库（档案仓库，导入仓库，进货仓库）有绑定物流产品编码（[仓库管理»详情 ]），
                  则使用当前零售订单，店铺，按照这个仓库绑定的物流产品编码来填充（非物流产品编码，BC，EC）。
                     2）若快递是顺丰，仓库（档案仓库，导入仓库，进货仓库）未绑定物流产品编码，
                      则使用当前零售订单店铺绑定的物流产品编码来填充（非物流产品编码，BC，EC）。
                     3）若快递不是顺丰，则使用零售订单勾选的快递名称对应的物流产品编码来填充（非物流产品编码，BC，EC）。*/
                sb.Length = 0;
                sb.AppendLine("	UPDATE A SET LogisticsProductCode = WE.[Data], ProductCodeBelongLogisticsID = 'SF' ");
                sb.AppendLine("	FROM KS2_RetailOrder A	");
                // isDown chooses which column of the batch table holds the order ID:
                // RetailOrderIDExists when true, RetailOrderID otherwise. The table name is
                // inserted as text inside brackets, so it must name a table visible on this
                // connection.
                if (isDown)
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists	");
                }
                else
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID	");
                }
                sb.AppendLine("	INNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID	");
                // The W join acts only as a filter, requiring the warehouse option
                // IsUseAloneSFConfig with Data = 1; the WE join supplies the code that is written.
                sb.AppendLine("	INNER JOIN ChannelOptions W ON A.Warehouse_No = W.ChannelID AND W.OptionType = 'Warehouse' AND W.[Name] = 'IsUseAloneSFConfig' AND W.[Data] = 1	");
                sb.AppendLine("	INNER JOIN ChannelOptions WE ON A.Warehouse_No = WE.ChannelID AND WE.OptionType = 'Warehouse' AND WE.[Name] = 'ExpressType'	");
                // A carrier counts as SF when its name contains 顺丰 anywhere. The owner column is
                // then set to the literal 'SF' rather than read from the logistics row.
                sb.AppendLine("	WHERE C.LogisticsName LIKE '%顺丰%'	");
                // ISNULL treats NULL and '' alike as "not filled", so running this again never
                // overwrites a code that is already set.
                sb.AppendLine("		AND ISNULL(A.LogisticsProductCode,'') = ''	");
                sb.AppendLine("		AND ISNULL(WE.[Data],'') <> ''	");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    // trans may be null, in which case the statement runs on conn without a
                    // transaction. This method never opens or closes conn.
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                sb.AppendLine("	UPDATE A SET LogisticsProductCode = CE.[Data], ProductCodeBelongLogisticsID = 'SF' ");
                sb.AppendLine("	FROM KS2_RetailOrder A	");

                if (isDown)
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists	");
                }
                else
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID	");
                }

                sb.AppendLine("	INNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID	");
                // This is the same rule as the warehouse step, but keyed by the order's
                // Customer_ID with OptionType 'Customer'. It reaches only orders the warehouse
                // step left empty.
                sb.AppendLine("	INNER JOIN ChannelOptions CT ON A.Customer_ID = CT.ChannelID AND CT.OptionType = 'Customer' AND CT.[Name] = 'IsUseAloneSFConfig' AND CT.[Data] = 1	");
                sb.AppendLine("	INNER JOIN ChannelOptions CE ON A.Customer_ID = CE.ChannelID AND CE.OptionType = 'Customer' AND CE.[Name] = 'ExpressType'	");
                sb.AppendLine("	WHERE C.LogisticsName LIKE '%顺丰%'	");
                sb.AppendLine("		AND ISNULL(A.LogisticsProductCode,'') = ''	");
                sb.AppendLine("		AND ISNULL(CE.[Data],'') <> ''	");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                sb.Length = 0;
                // This is the fallback for every carrier, SF included. It copies both the product
                // code and its owner ID from the order's logistics record, but only when that
                // record's ProductCode is not empty.
                sb.AppendLine("	UPDATE A SET LogisticsProductCode = C.ProductCode, ProductCodeBelongLogisticsID = C.ProductCodeBelongLogisticsID	");
                sb.AppendLine("	FROM KS2_RetailOrder A	");
                if (isDown)
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderIDExists	");
                }
                else
                {
                    sb.AppendLine("	INNER JOIN [" + tbNotExistsData + "] B ON A.RetailOrderID = B.RetailOrderID	");
                }

                sb.AppendLine("	INNER JOIN KS2_Logistics C ON A.LogisticsID = C.LogisticsID	");
                sb.AppendLine("	WHERE 1 = 1	");
                sb.AppendLine("		AND ISNULL(A.LogisticsProductCode,'') = ''	");
                sb.AppendLine("		AND ISNULL(C.ProductCode,'') <> ''	");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                    }
                    Tool.ExecuteNonQueryForLog(cmd);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller carries on. Statements that
                // already ran stay applied, unless the caller's transaction is later rolled back.
                Log.Instance.SaveLog("KS2_RetailOrder.UpdateLogisticsProductCode", ex);
            }
        }

        /// <summary>
        /// Returns false when any Sorting row references the order, and logs that case. It also
        /// returns false when the order's OperatorStatusID is anything but 0. Both queries share
        /// the caller's connection and transaction, so they see that transaction's uncommitted
        /// changes.
        /// </summary>
        private bool CheckOrderBeforeSave(Database db, DbConnection conn, DbTransaction trans, string orderID)
        {
            string sql = "SELECT COUNT(SortingID)  FROM Sorting where RetailOrderID=@RetailOrderID ";
            DbCommand cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, orderID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            // Example: two Sorting rows for the order give a count of 2, so the method logs and
            // returns false without reading the status.
            if (ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0)
            {
                Log.Instance.SaveLog("CheckOrderBeforeSave", "RetailOrderID:" + orderID + " 有关联配货单");
                return false;
            }

            sql = "SELECT OperatorStatusID  FROM  KS2_RetailOrder where RetailOrderID=@RetailOrderID ";
            cmd = db.GetSqlStringCommand(sql);
            db.AddInParameter(cmd, "@RetailOrderID", DbType.AnsiString, orderID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            // Only a status of exactly 0 lets the check pass.
            if (ConvertService.ConvertToInt(cmd.ExecuteScalar()) != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Writes edited barcode, goods number, color, length and size back to existing goods rows
        /// matched by AutoID, then saves the quantity-change log rows. Both writes share one
        /// transaction, which is committed only after both succeed.
        /// </summary>
        public void UpdateGoodsInfo(DataSet ds, string RetailOrderID, string userNo)
        {
            DbTransaction trans = null;
            DbConnection conn = null;
            DbCommand cmdGoods = null;

            StringBuilder sb = new StringBuilder();
            try
            {
                // The using block disposes conn, and the finally block also closes it, so the
                // connection is released on every path.
                using (conn = db.CreateConnection())
                {
                    // The goods table is loaded into a SQL temp table on this same connection, so
                    // the UPDATE below can join to it. This happens before BeginTransaction is
                    // called.
                    string strSqlTmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables[TABLE_KS2_RetailOrderGOODS]);
                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET BarCode=B.BarCode,Goods_No=B.Goods_No");
                    sb.AppendLine(",ColorID=B.ColorID,[Long]=B.[Long],[Size]=B.[Size]");
                    sb.AppendLine("FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine("INNER JOIN [" + strSqlTmpTable + "] B ON A.AutoID=B.AutoID");
                    // The filter on RetailOrderID means a temp-table row whose AutoID belongs to
                    // another order changes nothing.
                    sb.AppendLine("WHERE A.RetailOrderID=@RetailOrderID");

                    using (cmdGoods = db.GetSqlStringCommand(sb.ToString()))
                    {
                        trans = conn.BeginTransaction();
                        cmdGoods.Connection = conn;
                        cmdGoods.Transaction = trans;
                        db.AddInParameter(cmdGoods, FIELD_RETAILORDERID, DbType.AnsiString, RetailOrderID);

                        cmdGoods.ExecuteNonQuery();
                    }

                    #region 更新零售单商品数量调整明细
                    // Every log row is stamped with this order's ID before saving, so newly added
                    // rows are inserted under the right order.
                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderQUANTITYLOG].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = RetailOrderID;
                    }
                    // UpdateDataSet picks the insert, update or delete command for each row by its
                    // RowState and runs it inside trans.
                    db.UpdateDataSet(ds, TABLE_KS2_RetailOrderQUANTITYLOG, GetInsertCommand_RetailOrderQuantityLog(), GetUpdateCommand_RetailOrderQuantityLog(), GetDeleteCommand_RetailOrderQuantityLog(), trans);
                    #endregion
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateGoodsInfo)", ex, sb.ToString());
                // Rollback runs only if a transaction was started and still has a connection;
                // after a commit or rollback its Connection is null. For example, a failure while
                // building the temp table leaves trans null, so nothing is rolled back.
                if (trans != null && trans.Connection != null)
                {
                    trans.Rollback();
                }
                throw ex;
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Runs a single three-statement batch with no status check. It deletes the order, clears
        /// IsMerge and MergeRetailOrderID on every order that pointed to it, and deletes its
        /// KS2_PLuginTempCustomer rows.
        /// </summary>
        public void DeleteByID(string retailOrderID, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.Length = 0;
                sb.AppendLine("DELETE FROM KS2_RetailOrder");
                sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                sb.AppendLine("UPDATE KS2_RetailOrder SET IsMerge=0,MergeRetailOrderID=''");
                sb.AppendLine(" WHERE MergeRetailOrderID = @RetailOrderID ");

                sb.AppendLine(" DELETE KS2_PLuginTempCustomer WHERE RetailOrderID=@RetailOrderID");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                    db.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(DeleteByID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// The batch returns one code, and the checks run in order: 0 when OperatorStatusID is not
        /// 0, otherwise 1 when IsSplit = 1, otherwise 3 when IsMerge = 1, otherwise 2 after
        /// deleting. For example, an order with status 5 that is also split returns 0. An order ID
        /// that does not exist matches none of the checks, so it falls through and returns 2.
        /// </summary>
        public Result DeleteByIDWithReturnCode(string retailOrderID, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            Result result = new Result() { Code = -1 };

            try
            {
                sb.Length = 0;
                sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE OperatorStatusID!=0 AND RetailOrderID=@RetailOrderID)");
                sb.AppendLine("SELECT 0");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE IsSplit=1 AND RetailOrderID=@RetailOrderID)");
                sb.AppendLine("SELECT 1");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE IsMerge=1 AND RetailOrderID=@RetailOrderID)");
                sb.AppendLine("SELECT 3");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");

                //订单是否通过删除合并操作
                sb.AppendLine("if(dbo.fun_IsMergeRetailOrder(@RetailOrderID)=1)");
                sb.AppendLine(" BEGIN");
                sb.AppendLine("     INSERT KS2_RetailOrderRemarkLog(AutoID,RetailOrderID,Remark,Operator,ModifyTime,LogType,AssociatedOrder)");
                sb.AppendLine("     VALUES(NEWID(),@RetailOrderID,'删除合并',@UserNo,GETDATE(),1,'')");

                //更新取消赠品标记
                AppendHandleGiftSql(sb);

                // This END closes only the fun_IsMergeRetailOrder block. The deletes that follow
                // belong to the innermost ELSE branch.
                sb.AppendLine(" END");

                sb.AppendLine("DELETE FROM KS2_RetailOrder");
                sb.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                sb.AppendLine("UPDATE KS2_RetailOrder SET IsMerge=0,MergeRetailOrderID=''");
                sb.AppendLine(" WHERE MergeRetailOrderID = @RetailOrderID ");

                sb.AppendLine(" DELETE KS2_PLuginTempCustomer WHERE RetailOrderID=@RetailOrderID");

                // The three ENDs close the three nested ELSE BEGIN blocks above. Adding or
                // removing a check means keeping these pairs matched.
                sb.AppendLine("SELECT 2");
                sb.AppendLine("END");
                sb.AppendLine("END");
                sb.AppendLine("END");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    // ExecuteScalar reads the single value chosen by the batch, which replaces the
                    // initial -1.
                    result.Code = (int)db.ExecuteScalar(cmd);
                }
                return result;

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(DeleteByIDWithReturnCode)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Deletes an order only if at least one other order has IsMerge = 1 and names it as
        /// MergeRetailOrderID. It then releases those source orders and marks them IsDeleteMerge =
        /// 1. Code 1 means deleted, -1 means the order is not a merge target, and -2 means its
        /// status blocked the delete.
        /// </summary>
        public Result DeleteMergeOrderByID(string retailOrderID, string userNo)
        {
            Result result = new Result() { Code = 1 };

            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            bool isMerge = true;

            try
            {
                sb.Length = 0;
                sb.AppendLine("SELECT COUNT(1) FROM KS2_RetailOrder WHERE IsMerge=1 AND MergeRetailOrderID=@RetailOrderID");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                    isMerge = ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
                }

                // If no order names this one as its merge target, the method returns before any
                // delete runs.
                if (!isMerge)
                {
                    result.Code = -1;
                    result.Message = "仅能删除合并订单";
                    return result;
                }


                sb.Length = 0;
                // When the status is not 0, the batch only SELECTs, so no rows change.
                sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_RetailOrder WHERE OperatorStatusID!=0 AND RetailOrderID=@RetailOrderID)");
                sb.AppendLine("SELECT -1");
                sb.AppendLine("ELSE");
                sb.AppendLine("BEGIN");
                sb.AppendLine(" INSERT KS2_RetailOrderRemarkLog(AutoID,RetailOrderID,Remark,Operator,ModifyTime,LogType,AssociatedOrder)");
                sb.AppendLine(" VALUES(NEWID(),@RetailOrderID,'删除合并',@UserNo,GETDATE(),1,'')");


                AppendHandleGiftSql(sb);

                sb.AppendLine(" DELETE FROM KS2_RetailOrder");
                sb.AppendLine("  WHERE RetailOrderID = @RetailOrderID");

                sb.AppendLine(" DELETE KS2_PLuginTempCustomer WHERE RetailOrderID=@RetailOrderID");


                sb.AppendLine(" UPDATE KS2_RetailOrder SET IsMerge=0,MergeRetailOrderID='',IsDeleteMerge=1");
                sb.AppendLine("  WHERE MergeRetailOrderID = @RetailOrderID ");
                sb.AppendLine("END");

                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    // ADO.NET's ExecuteNonQuery returns -1 when no INSERT, UPDATE or DELETE ran.
                    // Here that happens only on the status branch. On the other branch the remark
                    // insert alone adds 1, so the result is at least 1.
                    int affectedRows = db.ExecuteNonQuery(cmd);
                    if (affectedRows == -1)
                    {
                        result.Code = -2;
                        result.Message = "零售订单【" + retailOrderID + "】不存在或者状态不是未处理";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(DeleteByID)", ex, sb.ToString());
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// FindHelper turns each filled-in condition from dsFindCondition into SQL text, appended
        /// after WHERE 1 = 1, plus a bound parameter. AddCondition maps each condition name to a
        /// column, a type and an optional operator. Warehouse_No and Customer_ID filter on the
        /// KS2_Customer join (B). Status and date-range conditions are also supported.
        /// </summary>
        public DataSet Find(DataSet dsFindCondition)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                FindHelper fhFindCondition = new FindHelper(dsFindCondition);
                fhFindCondition.AddCondition(FIELD_RETAILORDERID, "A.RetailOrderID", DbType.AnsiString);
                #region 查询条件
                fhFindCondition.AddCondition("Manual_ID", "A.Manual_ID", DbType.AnsiString);
                fhFindCondition.AddCondition("KSCustomer_ID", "B.KSCustomer_ID", DbType.AnsiString);
                fhFindCondition.AddCondition("EOrderID", "A.EOrderID", DbType.AnsiString);

                fhFindCondition.AddCondition("RetailOrderDate", "A.RetailOrderDate", DbType.AnsiString, "=");
                fhFindCondition.AddCondition("Warehouse_No", "B.Warehouse_No", DbType.AnsiString);
                fhFindCondition.AddCondition("Customer_ID", "B.Customer_ID", DbType.AnsiString);
                fhFindCondition.AddCondition("OperatorStatusID", "A.OperatorStatusID", DbType.AnsiString, "=");

                fhFindCondition.AddCondition("OrderStatusID", "A.OrderStatusID", DbType.AnsiString, "=");
                // The begin and end dates map to the same column with >= and <=, so giving both
                // selects an inclusive range.
                fhFindCondition.AddCondition("RetailOrderDateBegin", "A.RetailOrderDate", DbType.DateTime, ">=");
                fhFindCondition.AddCondition("RetailOrderDateEnd", "A.RetailOrderDate", DbType.DateTime, "<=");
                #endregion
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.*, B.Customer_ID, C.Abbrev, C.Customer_Na, B.Warehouse_No, D.Warehouse_Na");
                    sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("                        LEFT JOIN Customer C ON B.Customer_ID = C.Customer_ID");
                    sb.AppendLine("                        LEFT JOIN Warehouse D ON B.Warehouse_No = D.Warehouse_No");
                    sb.AppendLine(" WHERE 1 = 1" + fhFindCondition.GetConditionSQL());

                    string sql = sb.ToString();

                    foreach (FindParameter param in fhFindCondition.Parameters)
                    {
                        // An OrderStatusID value of "-1" widens the filter to statuses 2 and 3.
                        // "operatorstatusid" does not contain "orderstatusid", so only
                        // OrderStatusID triggers this. String.Replace is case-sensitive, so it
                        // works only if the condition text is exactly "= @orderstatusid".
                        if (param.Name.ToLower().Contains("orderstatusid") && param.Value.ToString() == "-1")
                        {
                            sql = sql.Replace("= @orderstatusid", " in (2,3)");
                        }
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = cnn;
                        foreach (FindParameter param in fhFindCondition.Parameters)
                        {
                            // Every parameter is still bound, including an OrderStatusID parameter
                            // whose placeholder was just replaced.
                            db.AddInParameter(cmd, param.Name, param.DbType, param.Value);
                        }

                        DataSet ds = db.ExecuteDataSet(cmd);
                        // The result table is renamed to TABLE_KS2_RetailOrder so callers can find
                        // it by that name.
                        ds.Tables[0].TableName = TABLE_KS2_RetailOrder;
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(Find)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Runs the same query as Find, but accepts only ID, manual ID, customer, electronic order
        /// and date conditions. Warehouse_No and Customer_ID filter on the view's own columns (A)
        /// rather than the KS2_Customer join.
        /// </summary>
        public DataSet Find2(DataSet dsFindCondition)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                FindHelper fhFindCondition = new FindHelper(dsFindCondition);
                fhFindCondition.AddCondition(FIELD_RETAILORDERID, "A.RetailOrderID", DbType.AnsiString);
                #region 查询条件
                fhFindCondition.AddCondition("Manual_ID", "A.Manual_ID", DbType.AnsiString);
                fhFindCondition.AddCondition("KSCustomer_ID", "B.KSCustomer_ID", DbType.AnsiString);
                fhFindCondition.AddCondition("EOrderID", "A.EOrderID", DbType.AnsiString);

                fhFindCondition.AddCondition("RetailOrderDate", "A.RetailOrderDate", DbType.AnsiString, "=");
                fhFindCondition.AddCondition("Warehouse_No", "A.Warehouse_No", DbType.AnsiString);
                fhFindCondition.AddCondition("Customer_ID", "A.Customer_ID", DbType.AnsiString);
                #endregion
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.*, B.Customer_ID, C.Abbrev, C.Customer_Na, B.Warehouse_No, D.Warehouse_Na");
                    sb.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("                        LEFT JOIN Customer C ON B.Customer_ID = C.Customer_ID");
                    sb.AppendLine("                        LEFT JOIN Warehouse D ON B.Warehouse_No = D.Warehouse_No");
                    sb.AppendLine(" WHERE 1 = 1" + fhFindCondition.GetConditionSQL());

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = cnn;
                        foreach (FindParameter param in fhFindCondition.Parameters)
                        {
                            db.AddInParameter(cmd, param.Name, param.DbType, param.Value);
                        }
                        DataSet ds = db.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = TABLE_KS2_RetailOrder;
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(Find2)", ex, sb.ToString());
                throw ex;
            }
        }


    }
}
