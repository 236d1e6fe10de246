/*
 * Builds, updates and reads retail order data, and turns a purchase receipt's return notice into
 * goods-receipt ("check") and dealer-return records. The JSON update compares each incoming field
 * with the stored row and writes the changed values to the order log in the same transaction as
 * the update. The temp-table methods copy a caller's DataTable onto the open connection and join
 * it in a single statement, so the temp table and the statement must share that connection. The
 * check and dealer-return generators never open or commit anything themselves: every statement
 * runs on the caller's connection and transaction. AutoBuildCheckAndDealereturn writes the check
 * header, goods, size details and payment row, then calls BuildDealereturn, which
 * AutoBuildDealereturn also calls on its own to write only the return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Torvoza.Kingshop.Entity.Common;
using System.Transactions;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Fgs.DAL;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Commons.RetailOrder;
using Torvoza.Kingshop.Commons.Tool;
using Torvoza.Kingshop.Commons.Template;
using Torvoza.Kingshop.Entity.Tool;
using Torvoza.Kingshop.Dal.RetailOrder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.EIP.Business;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Commons.CustomerService;
using Torvoza.Kingshop.Entity.RetailOrder;
using Torvoza.Kingshop.Dal.Product;
using Torvoza.Kingshop.Dal.KSMessageRemind;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Commons.JDSafe;
using Torvoza.Kingshop.Dal.Safe;



namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// 根据Json修改信息(自动记录Log)
        /// </summary>
        /// <param name="json"></param>
        /// <param name="userNo">操作人工号</param>
        /// <param name="retailOrderId">零售单号主键(在Json没有出现此项时,使用传入的订单号,如本参数依旧为空,抛出异常)</param>
        /// <param name="old">要更新的零售单信息(如传入此参数,操作将节省查询零售单信息的SQL操作)</param>
        public void DynamicUpdateRetailOrderByRetailOrderId(string json, string userNo, string retailOrderId = null, DataRow old = null)
        {
            // The `as` cast means only a JSON object yields a usable value, and its properties are
            // later enumerated in document order.
            var jsonObject = JsonConvert.DeserializeObject(json) as JObject;
            // The key lookup ignores case, so "retailorderid" or "RETAILORDERID" in the JSON also
            // supplies the order id; the argument is only a fallback when the JSON lacks that key
            // or its value is empty.
            var _retailOrderId = CustomConvert.ToString(jsonObject.GetValue(@"RetailOrderId", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(_retailOrderId))
            {
                _retailOrderId = retailOrderId;
                if (string.IsNullOrEmpty(_retailOrderId))
                { throw new Exception("RetailOrderId 不能为空"); }
            }
            // A row passed by the caller is trusted as the current state; otherwise one query
            // loads it, and the change log depends on it.
            if (old == null)
            {
                old = this.GetRetailOrderByRetailOrderId(_retailOrderId);
            }
            // GetRetailOrderByRetailOrderId returns null for an unknown id, so an id with no
            // matching order stops here before any SQL is built.
            if (old == null)
            { throw new Exception("RetailOrderId不对,未查询到相关信息"); }

            // These columns match KS2_RetailOrderLog apart from AutoID, which the log insert fills
            // with NEWID().
            DataTable dt = new DataTable();
            dt.Columns.Add(FIELD_RETAILORDERID);
            dt.Columns.Add("ItemName");
            dt.Columns.Add("OldValue");
            dt.Columns.Add("NewValue");
            dt.Columns.Add("Operator");

            var parameters = new List<KeyValuePair<string, string>>();
            string commandStr = @"Update KS2_RetailOrder Set ";
            foreach (var item in jsonObject)
            {
                // The id key is never written to the SET list; it only feeds the WHERE clause, so
                // the primary key cannot be changed through this method.
                if (item.Key.ToUpper() != @"RetailOrderId".ToUpper())
                {
                    // Parameters are named by position. For
                    // {"RetailOrderId":"R1","Status":"2","Remark":"x"} the text becomes "Update
                    // KS2_RetailOrder Set [Status]=@p0,[Remark]=@p1 Where
                    // RetailOrderId=@RetailOrderId".
                    string paramName = "p" + parameters.Count.ToString();
                    // Doubling "]" keeps a key that contains a closing bracket inside one
                    // bracketed column name.
                    commandStr = commandStr + "[" + item.Key.Replace("]", "]]") + "]=@" + paramName + ",";
                    // Every value is sent as its JSON text and bound as AnsiString, so SQL Server
                    // converts it to the column's type when the update runs.
                    parameters.Add(new KeyValuePair<string, string>(paramName, item.Value.ToString()));
                    #region Log
                    if (old != null)
                    {
                        // The stored and new values are compared as strings. A key that is not a
                        // column of the row makes the DataRow indexer throw here, before any SQL
                        // runs.
                        if (CustomConvert.ToString(old[item.Key]) != CustomConvert.ToString(item.Value))
                        {
                            DataRow nr = dt.NewRow();
                            nr[FIELD_RETAILORDERID] = _retailOrderId;
                            nr["ItemName"] = item.Key;
                            nr["OldValue"] = old[item.Key];
                            nr["NewValue"] = item.Value;
                            nr["Operator"] = userNo;
                            dt.Rows.Add(nr);
                        }
                    }
                    #endregion
                }
            }
            //Remove Redundant Comma
            commandStr = commandStr.Remove(commandStr.Length - 1, 1);
            //Where
            commandStr += @" Where RetailOrderId=@RetailOrderId";

            //这里我们开启一个本地事务
            try
            {
                // The update and the log insert use one connection and one transaction, so log
                // rows are committed only together with the change they describe.
                using (DbConnection conn = this.db.CreateConnection())
                {
                    conn.Open();
                    // If any step below throws, Commit is never reached, and the transaction is
                    // left uncommitted when the connection is disposed.
                    DbTransaction tran = conn.BeginTransaction();

                    using (DbCommand cmd = this.db.GetSqlStringCommand(commandStr))
                    {
                        cmd.Transaction = tran;
                        cmd.Connection = conn;

                        // This binds the order id used by the WHERE clause. The SET parameters are
                        // added after it in p0, p1 order.
                        this.db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, _retailOrderId);
                        foreach (var parameter in parameters)
                        {
                            this.db.AddInParameter(cmd, parameter.Key, DbType.AnsiString, parameter.Value);
                        }

                        cmd.ExecuteNonQuery();
                    }

                    #region 记录Log
                    // When no field differs from the stored row, no temp table is created and no
                    // log rows are written, but the update itself still runs.
                    if (dt.Rows.Count > 0)
                    {
                        // The temp table is created on the same connection and transaction,
                        // because a temporary table created on another session would not be
                        // visible to the INSERT that follows.
                        string logTmpTableName = DatabaseService.DataTableToSqlTmpTable(this.db, conn, tran, dt);
                        StringBuilder strLogSql = new StringBuilder();
                        strLogSql.Clear();
                        // A single INSERT ... SELECT copies all changed-field rows at once,
                        // generating a new GUID for each row.
                        strLogSql.AppendLine(@"INSERT INTO [KS2_RetailOrderLog]([AutoID],[RetailOrderID],[ItemName],[OldValue],[NewValue],[Operator])");
                        strLogSql.AppendLine(@"SELECT NEWID(),[RetailOrderID],[ItemName],[OldValue],[NewValue],[Operator]");
                        strLogSql.AppendLine(@"FROM [" + logTmpTableName + "]");
                        using (DbCommand cmd = this.db.GetSqlStringCommand(strLogSql.ToString()))
                        {
                            cmd.Transaction = tran;
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    #endregion

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                // Server-side callers log the error together with the SQL text and rethrow it.
                // User-side callers get the error wrapped in a SqlMsgException carrying the SQL.
                if (GlobalStaticVariable.LogIdentity != LogIdentityEnums.UserSide)
                {
                    Log.Instance.SaveLog("KS2_RetailOrder(DynamicUpdateRetailOrderByRetailOrderId)", ex, commandStr);
                }
                else
                {
                    throw new SqlMsgException(ex, commandStr);
                }
                throw ex;
            }
        }

        /// <summary>
        /// 获取零售单到指定表中
        /// </summary>
        /// <param name="RetailOrderId">零售单号</param>
        /// <returns></returns>
        public DataRow GetRetailOrderByRetailOrderId(string RetailOrderId)
        {
            // Returns the first row for the id, or null when none exists;
            // DynamicUpdateRetailOrderByRetailOrderId relies on that null to reject unknown ids.
            try
            {
                using (DbConnection conn = this.db.CreateConnection())
                {
                    conn.Open();
                    string commandStr = @"SELECT Top 1 * FROM KS2_RetailOrder Where RetailOrderID=@RetailOrderID";

                    using (var cmd = this.db.GetSqlStringCommand(commandStr))
                    {
                        cmd.Connection = conn;
                        this.db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, RetailOrderId);
                        // The result is the first table of the DataSet; the row stays usable after
                        // the connection closes because it is detached data.
                        var dt = this.db.ExecuteDataSet(cmd).Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            return dt.Rows[0];
                        }
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(GetRetailOrderByRetailOrderId)", ex);
                throw ex;
            }
        }

        /// <summary>       
        /// 根据盘点Checkid获取零售表中的单号到数据表中
        /// </summary>
        /// <param name="checkid">盘点编号</param>
        /// <returns></returns>
        public DataTable GetRetailOrderByCheckid(string checkid)
        {
            // Returns every retail order whose id appears in vn_CheckGoods for the check. An
            // unknown check id gives an empty table, not null.
            string strSql = @"Select * from KS2_RetailOrder where RetailOrderID In(select RetailOrderID from vn_CheckGoods  where checkid=@Checkid)";
            try
            {
                using (DbConnection conn = this.db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = this.db.GetSqlStringCommand(strSql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "Checkid", DbType.AnsiString, checkid);
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(GetRetailOrderByCheckid)", ex, strSql);
                throw ex;
            }
        }


        /// <summary>
        /// 获取打印零售单据信息
        /// </summary>
        /// <param name="dsRetailOrderID"></param>
        /// <returns></returns>
        public DataSet GetPrintRetailOrderInfo(DataSet dsRetailOrderID)
        {
            // This method uses a fresh Database from DatabaseService instead of the instance's db
            // field.
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // The first table of the input DataSet must contain a RetailOrderID column,
                    // because the index and the EXISTS filter below both use it.
                    string strTmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrderID.Tables[0]);

                    // The clustered index is built on the temp table's order-id column to speed
                    // the EXISTS lookup. It receives strSql, which is then cleared before the
                    // header query is built.
                    Tool.CreateClusteredIndex(db, conn, strSql, strTmpTable, FIELD_RETAILORDERID);

                    //订单头信息
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.RetailOrderID, A.KSCustomer_ID, A.PlatformID, A.EExpressType, A.Entrance, a.RemoteServiceType");
                    strSql.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    // EXISTS returns each order at most once even when the input lists the same id
                    // several times; ids with no order are simply absent from the result.
                    strSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + strTmpTable + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet dsResult = db.ExecuteDataSet(cmd);
                        // The table is renamed to the TABLE_KS2_RetailOrder name so callers can
                        // find it by name rather than by index.
                        dsResult.Tables[0].TableName = TABLE_KS2_RetailOrder;
                        return dsResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder.GetPrintRetailOrderInfo", ex, strSql.ToString());
                throw ex;
            }
        }



        /// <summary>
        /// 根据PureceiptID自动生成退货通知单/入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="PureceiptId"></param>
        /// <param name="UserNo"></param>
        public void AutoBuildCheckAndDealereturn(Database db, DbConnection conn, DbTransaction tran, string PureceiptId, string UserNo)
        {
            // Passing false selects the retail-order path: header joins to KS2_RetailOrder and
            // unit prices come from the return-apply lines.
            AutoBuildCheckAndDealereturn(db, conn, tran, PureceiptId, UserNo, false);
        }



        /// <summary>
        /// 根据PureceiptID自动生成退货通知单/入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="PureceiptId"></param>
        /// <param name="UserNo"></param>
        public void AutoBuildCheckAndDealereturn(Database db, DbConnection conn, DbTransaction tran, string PureceiptId, string UserNo, bool bCreateWarehouseReceiveReturnBatch)
        {
            // One builder is reused for every statement, so when a step fails the catch logs the
            // text of the statement that was running.
            StringBuilder strSql = new StringBuilder();

            try
            {
                var strRenoticeID = "";
                var strCustomer_id = "";
                strSql.Clear();
                // The customer comes from the receipt, and falls back to the return notice's
                // customer when the receipt's value is null or empty.
                strSql.AppendLine(" Select A.RenoticeID,CASE WhEN ISNULL(A.Customer_id,'')='' THEN B.Customer_ID ELSE A.Customer_id END Customer_id");
                strSql.AppendLine(" From PuReceipt A");
                strSql.AppendLine(" INNER JOIN Renotice b ON a.RenoticeID=b.RenoticeID");
                strSql.AppendLine(" Where A.PureceiptID=@PureceiptID");
                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "PureceiptID", System.Data.DbType.AnsiString, PureceiptId);
                    // The query runs inside the caller's transaction, so it can see rows the
                    // caller has written but not yet committed.
                    DataTable dt = db.ExecuteDataSet(cmd, tran).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        strRenoticeID = ConvertService.ConvertToString(dt.Rows[0]["RenoticeID"]);
                        strCustomer_id = ConvertService.ConvertToString(dt.Rows[0]["Customer_ID"]);
                    }
                    // A receipt with no row, or with no return notice, ends the method quietly
                    // without writing anything.
                    if (string.IsNullOrEmpty(strRenoticeID)) return;
                }

                #region 生成入库单

                #region 判断客户
                // This is the number of size columns S1..Sn, used to build the size-detail column
                // lists for both the check and the dealer return.
                int sizeCount = Generic.GetMaxSizeCount();

                //判断是否自营
                var bSelf = Customer.IsSelf(strCustomer_id);

                var prefix_checkID = "K";

                var table_check = "Check";

                var table_checkGoods = "CheckGoods";

                var table_checkDetail = "CheckDetail";

                if (!bSelf)
                {
                    prefix_checkID = "L";
                    table_check = "CheckL";
                    table_checkGoods = "CheckLGoods";
                    table_checkDetail = "CheckLDetail";
                }
                #endregion

                // The option value "1" switches from numbered bill ids to random ones;
                // BuildDealereturn reads the same option for return ids.
                var is_RandomCheckID = Generic.GetOptions("KS_AutoRandomCheckID").Trim() == "1";

                var strCheckID = string.Empty;

                if (is_RandomCheckID)
                {
                    // Produces the prefix plus nine upper-case hex characters of a new GUID, for
                    // example "K" followed by 9 characters, 10 in total.
                    strCheckID = prefix_checkID + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
                }
                else
                {
                    // The numbered id is issued through the caller's transaction, so it is
                    // allocated together with the inserts that use it.
                    strCheckID = Generic.GetNewBillNo(db, tran, prefix_checkID, table_check, "CheckID", strCustomer_id);
                }


                strSql.Clear();
                strSql.AppendLine("INSERT INTO [" + table_check + "] (CheckID,Customer_ID,Warehouse_No,CheckDate,Modi_Date,Operator,Posted");
                strSql.AppendLine("     ,PostedDate,PostUser,CheckTime,Remark,Input_Date,VIP_Card,RetailOrderID,Manual_ID)");
                // The dates are cut to the day with style 23 (yyyy-mm-dd), while CheckTime keeps
                // the full current time. DISTINCT removes duplicate header rows that the
                // CustomerVIP join could produce.
                strSql.AppendLine("SELECT DISTINCT @CheckID,A.Customer_ID,A.Warehouse_No ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime)  ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) ,@UserNo ,A.Posted ,");
                strSql.AppendLine("     CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) ,@UserNo, GETDATE() AS CheckTime ,CAST(A.Remark AS VARCHAR(8000)) AS Remark,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime)");
                // In normal mode the header takes the customer VIP, and uses the retail order id
                // as both RetailOrderID and Manual_ID. In batch mode VIP is blank, VipPoOrderID is
                // used as RetailOrderID, and the first ReturnSn of the notice's JIT return goods
                // becomes Manual_ID.
                if (!bCreateWarehouseReceiveReturnBatch) strSql.AppendLine("  , D.VIP, A.RetailOrderID, A.RetailOrderID Manual_ID"); else strSql.AppendLine("  , '' VIP, A.VipPoOrderID RetailOrderID, (SELECT TOP 1 CA.ReturnSn FROM KS2_JItReturnInfoGoods CA WHERE CA.RenoticeID = A.RenoticeID) Manual_ID");
                strSql.AppendLine("FROM Renotice A");
                // In normal mode the INNER JOIN means a notice without a matching retail order
                // inserts no check header.
                if (!bCreateWarehouseReceiveReturnBatch)
                {
                    strSql.AppendLine("INNER JOIN KS2_RetailOrder C ON A.RetailOrderID=C.RetailOrderID");
                    strSql.AppendLine("LEFT JOIN CustomerVIP D ON C.vip=D.vip AND ISNULL(D.vip,'')<>''");
                }
                strSql.AppendLine(" where 1=1");
                strSql.AppendLine(" And A.RenoticeID=@RenoticeID");
                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                    db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                    db.AddInParameter(cmd, "CheckID", System.Data.DbType.AnsiString, strCheckID);
                    Tool.ExecuteNonQueryForLog(cmd);
                }

                // One temp table name serves both branches: each branch fills it with SELECT INTO,
                // and the goods insert joins it by Goods_No.
                var strTrTableName = DatabaseService.NewTempTableName();
                //零售单计算出该商品的折扣单价(取零售单该商品折扣后单价)
                if (!bCreateWarehouseReceiveReturnBatch)
                {
                    strSql.Clear();
                    // This gives a quantity-weighted return price per goods, with a divisor of 1
                    // when the quantities sum to zero or null. For example, 2 units at 50 and 1
                    // unit at 80 give (100+80)/3 = 60.
                    strSql.AppendLine("Select a.RenoticeID,b.Goods_No,sum(b.ReturnPrice*b.Quantity)/(CASE WHEN ISNULL(SUM(B.Quantity),0)=0 THEN 1 ELSE SUM(B.Quantity) END) UnitPrice");
                    strSql.AppendLine(" INTO [" + strTrTableName + "]");
                    strSql.AppendLine("from KS2_RenoticeApply a ");
                    strSql.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods b on a.RenoticeApplyID=b.RenoticeApplyID");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine(" AND a.RenoticeID=@RenoticeID");
                    strSql.AppendLine(" GROUP BY a.RenoticeID,b.Goods_No");
                    using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
                else
                {
                    strSql.Clear();
                    // In batch mode the price is a plain average of UnitPrice over the notice's
                    // JIT return rows for each goods item.
                    strSql.AppendLine("SELECT A.Goods_No, AVG(A.UnitPrice) UnitPrice");
                    strSql.AppendLine(" INTO [" + strTrTableName + "]");
                    strSql.AppendLine("from KS2_JItReturnInfoGoods a ");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine(" AND a.RenoticeID=@RenoticeID");
                    strSql.AppendLine(" AND EXISTS ( SELECT 1 FROM KS2_JItReturnInfoGoods x WHERE a.RenoticeID = x.RenoticeID AND a.Goods_No = x.Goods_No )");
                    strSql.AppendLine(" GROUP BY Goods_No");
                    using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = tran;
                        db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }


                strSql.Clear();
                strSql.AppendLine("INSERT INTO " + table_checkGoods + " (CheckGoodsID,CheckID,Goods_No,Quantity,UnitPrice,Discount,DiscountPrice,pre_discountprice,BalancePrice,[STATUS])");
                // Line ids are the CheckID followed by a five-digit row number in Goods_No order:
                // STR pads to width 5 and the spaces become zeros, so the first line of K123 is
                // K12300001. Quantities are negated so the check records goods coming back.
                strSql.AppendLine("SELECT DISTINCT @CheckID+REPLACE(STR(ROW_NUMBER() OVER (ORDER BY B.Goods_No), 5), ' ', '0') ,@CheckID ,B.Goods_No ,-B.Quantity Quantity ,tr.UnitPrice ,");
                // Discount is fixed at 1, and every price column takes the temp-table price.
                // Because of the LEFT JOIN, goods with no price row get null prices.
                strSql.AppendLine("       1,tr.UnitPrice,tr.UnitPrice ,tr.UnitPrice AS BalancePrice ,'退货' AS [STATUS]");
                strSql.AppendLine("FROM Renotice A");
                strSql.AppendLine("INNER JOIN RenoticeGoods B ON A.RenoticeID=B.RenoticeID");
                strSql.AppendLine("INNER JOIN Customer D ON A.Customer_id=D.Customer_id");
                strSql.AppendLine("LEFT JOIN [" + strTrTableName + "] tr on b.Goods_No=tr.Goods_No");
                strSql.AppendLine(" where 1=1");
                strSql.AppendLine(" And A.RenoticeID=@RenoticeID");
                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                    db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                    db.AddInParameter(cmd, "CheckID", System.Data.DbType.AnsiString, strCheckID);
                    Tool.ExecuteNonQueryForLog(cmd);
                }


                strSql.Clear();
                // Detail rows find their goods line through the new CheckID plus Goods_No. Sizes
                // are negated by GetnegativeSizeField so they agree with the negative line
                // quantities.
                strSql.AppendLine("INSERT INTO " + table_checkDetail + " (CheckGoodsID,ColorId,Long," + SizeField.GetSizeFieldForInsert(sizeCount, "") + ")");
                strSql.AppendLine("SELECT  B.CheckGoodsID");
                strSql.AppendLine("	,D.ColorID,D.Long," + GetnegativeSizeField(sizeCount, "", ""));
                strSql.AppendLine("FROM Renotice A");
                strSql.AppendLine("INNER JOIN RenoticeGoods C ON A.RenoticeID=C.RenoticeID");
                strSql.AppendLine("INNER JOIN " + table_checkGoods + " B ON B.CheckID=@CheckID and C.Goods_No=B.Goods_No");
                strSql.AppendLine("INNER JOIN RenoticeDetail D ON C.RenoticeGoodsID=D.RenoticeGoodsID");
                strSql.AppendLine(" where 1=1");
                strSql.AppendLine(" And A.RenoticeID=@RenoticeID");
                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                    db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                    db.AddInParameter(cmd, "CheckID", System.Data.DbType.AnsiString, strCheckID);
                    Tool.ExecuteNonQueryForLog(cmd);
                }


                #region 生成CheckPay//退货付款相关信息
                strSql.Length = 0;
                // The payment amount is the sum of DiscountPrice times Quantity over the check,
                // which is negative because quantities are negative. For example, 2 units returned
                // at 60 give -120.
                strSql.AppendLine(";WITH cteData ");
                strSql.AppendLine("AS (");
                strSql.AppendLine("      SELECT CheckID,SUM(ISNULL(DiscountPrice,0) * ISNULL(Quantity,0)) AS Amount");
                strSql.AppendLine("    FROM [" + table_checkGoods + "] A");
                strSql.AppendLine("    WHERE CheckID =@CheckID");
                strSql.AppendLine("      GROUP BY CheckID");
                strSql.AppendLine(")");
                strSql.AppendLine(",cteRetailPayment ");
                strSql.AppendLine("AS (");
                // Only the first payment method flagged as default is used. The two one-row CTEs
                // are cross-joined, so at most one CheckPay row is inserted, and none when no
                // default payment exists.
                strSql.AppendLine("    SELECT TOP 1 PaymentID ");
                strSql.AppendLine("    FROM RetailPayment ");
                strSql.AppendLine("    WHERE ISNULL(SetDefault,0) = 1 ");
                strSql.AppendLine(")");

                strSql.AppendLine("INSERT INTO CheckPay(CheckID,PaymentID,PayMoney,Balance)");
                strSql.AppendLine("SELECT A.CheckID,B.PaymentID,A.Amount,0");
                strSql.AppendLine("FROM cteData A, cteRetailPayment B ");

                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    db.AddInParameter(cmd, "CheckID", System.Data.DbType.AnsiString, strCheckID);
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    Tool.ExecuteNonQueryForLog(cmd);
                }
                #endregion

                #endregion

                // The dealer return is then built in the same transaction, reusing the same
                // builder, receipt, notice, customer and size count.
                BuildDealereturn(db, conn, tran, UserNo, bCreateWarehouseReceiveReturnBatch, strSql, PureceiptId, strRenoticeID, strCustomer_id, sizeCount);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(AutoBuildCheckAndDealereturn)", ex, strSql.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 根据PureceiptID自动生成退货通知单/入库单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="PureceiptId"></param>
        /// <param name="UserNo"></param>
        public void AutoBuildDealereturn(Database db, DbConnection conn, DbTransaction tran, string PureceiptId, string UserNo, bool bCreateWarehouseReceiveReturnBatch)
        {
            // Uses the same receipt-to-notice lookup as AutoBuildCheckAndDealereturn, but skips
            // the check and writes only the dealer return.
            StringBuilder strSql = new StringBuilder();

            try
            {
                var strRenoticeID = "";
                var strCustomer_id = "";
                strSql.Clear();
                strSql.AppendLine(" Select A.RenoticeID,CASE WhEN ISNULL(A.Customer_id,'')='' THEN B.Customer_ID ELSE A.Customer_id END Customer_id");
                strSql.AppendLine(" From PuReceipt A");
                strSql.AppendLine(" INNER JOIN Renotice b ON a.RenoticeID=b.RenoticeID");
                strSql.AppendLine(" Where A.PureceiptID=@PureceiptID");
                using (var cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    db.AddInParameter(cmd, "PureceiptID", System.Data.DbType.AnsiString, PureceiptId);
                    DataTable dt = db.ExecuteDataSet(cmd, tran).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        strRenoticeID = ConvertService.ConvertToString(dt.Rows[0]["RenoticeID"]);
                        strCustomer_id = ConvertService.ConvertToString(dt.Rows[0]["Customer_ID"]);
                    }
                    // With no notice found, nothing is written and the method returns normally.
                    if (string.IsNullOrEmpty(strRenoticeID)) return;
                }

                #region 生成退货单
                int sizeCount = Generic.GetMaxSizeCount();

                BuildDealereturn(db, conn, tran, UserNo, bCreateWarehouseReceiveReturnBatch, strSql, PureceiptId, strRenoticeID, strCustomer_id, sizeCount);
                #endregion
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(AutoBuildDealereturn)", ex, strSql.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 创建退货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="UserNo"></param>
        /// <param name="sb"></param>
        /// <param name="PureceiptId"></param>
        /// <param name="strRenoticeID"></param>
        /// <param name="sizeCount"></param>
        /// <returns></returns>
        private static string BuildDealereturn(Database db, DbConnection conn, DbTransaction tran, string UserNo, bool bCreateWarehouseReceiveReturnBatch, StringBuilder sb, string PureceiptId, string strRenoticeID, string strCustomer_id, int sizeCount)
        {
            // The random-id option is the same one that controls check ids, so check and return
            // ids are either both random or both numbered. Return ids always use prefix "N".
            var is_RandomDealereturnID = Generic.GetOptions("KS_AutoRandomCheckID").Trim() == "1";
            var strDealereturnID = string.Empty;
            var prefix_dealereturnID = "N";
            if (is_RandomDealereturnID)
                strDealereturnID = prefix_dealereturnID + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
            else
                strDealereturnID = Generic.GetNewBillNo(db, tran, "N", "DealeReturn", "DealeReturnID", strCustomer_id);

            sb.Clear();
            sb.AppendLine("INSERT INTO [Dealereturn] (DealereturnID,RenoticeID,Customer_ID,Return_Date,Modi_Date,Flag,Operator,Warehouse_No,Posted");
            sb.AppendLine("     ,PostedDate,PostUser,Remark,Input_Date,Manual_ID)");
            // The header is inserted already posted (Posted 1, Flag 1), with dates cut to the day
            // just as in the check header.
            sb.AppendLine("SELECT DISTINCT @DealereturnID,@RenoticeID,A.Customer_ID ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime)  ,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime),1,@UserNo,A.Warehouse_No,1,");
            sb.AppendLine("       CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime) ,@UserNo, CAST(A.Remark AS VARCHAR(8000)) AS Remark,CAST(CONVERT(VARCHAR(10),GETDATE(),23) AS DateTime)");
            if (!bCreateWarehouseReceiveReturnBatch) sb.AppendLine("  , A.RetailOrderID Manual_ID"); else sb.AppendLine("  , '' Manual_ID");
            sb.AppendLine("FROM Renotice A");
            // In normal mode no columns are taken from these joins; the INNER JOIN only prevents a
            // header when the notice's retail order does not exist.
            if (!bCreateWarehouseReceiveReturnBatch)
            {
                sb.AppendLine("INNER JOIN KS2_RetailOrder C ON A.RetailOrderID=C.RetailOrderID");
                sb.AppendLine("LEFT JOIN CustomerVIP D ON C.vip=D.vip AND ISNULL(D.vip,'')<>''");
            }
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" And A.RenoticeID=@RenoticeID");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                db.AddInParameter(cmd, "DealereturnID", System.Data.DbType.AnsiString, strDealereturnID);
                Tool.ExecuteNonQueryForLog(cmd);
            }


            sb.Clear();
            sb.AppendLine("INSERT INTO DealereturnGoods (DealereturnGoodsID,DealereturnID,Goods_No,Quantity,UnitPrice,Discount,BalancePrice)");
            // Line ids follow the same pattern as check lines, the DealereturnID plus a five-digit
            // row number. Quantities here stay positive and are copied from the notice.
            sb.AppendLine("SELECT DISTINCT @DealereturnID+REPLACE(STR(ROW_NUMBER() OVER (ORDER BY B.Goods_No), 5), ' ', '0') ,@DealereturnID ,B.Goods_No ,B.Quantity Quantity ,B.UnitPrice ,");
            // BalancePrice is the customer's MarketPlaceDiscount times the notice unit price, with
            // a missing discount counted as 0. For example, 0.8 times 100 gives 80.
            sb.AppendLine("       B.Discount,ISNULL(D.MarketPlaceDiscount,0)*B.UnitPrice AS BalancePrice");
            sb.AppendLine("FROM Renotice A");
            sb.AppendLine("INNER JOIN RenoticeGoods B ON A.RenoticeID=B.RenoticeID");
            sb.AppendLine("INNER JOIN Customer D ON A.Customer_id=D.Customer_id");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" And A.RenoticeID=@RenoticeID");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                db.AddInParameter(cmd, "DealereturnID", System.Data.DbType.AnsiString, strDealereturnID);
                Tool.ExecuteNonQueryForLog(cmd);
            }



            sb.Clear();
            // Sizes are copied unchanged through SizeField.GetSizeField, matching the positive
            // quantities on the return lines.
            sb.AppendLine("INSERT INTO DealereturnDetail (DealereturnGoodsID,ColorID,Long," + SizeField.GetSizeFieldForInsert(sizeCount, "") + ")");
            sb.AppendLine("SELECT  B.DealereturnGoodsID");
            sb.AppendLine("	,D.ColorID,D.Long," + SizeField.GetSizeField(sizeCount, "", ""));
            sb.AppendLine("FROM Renotice A");
            sb.AppendLine("INNER JOIN RenoticeGoods C ON A.RenoticeID=C.RenoticeID");
            // Detail rows attach to the return lines just inserted, found by the new DealereturnID
            // plus Goods_No.
            sb.AppendLine("INNER JOIN DealereturnGoods B ON B.DealereturnID=@DealereturnID and C.Goods_No=B.Goods_No");
            sb.AppendLine("INNER JOIN RenoticeDetail D ON C.RenoticeGoodsID=D.RenoticeGoodsID");
            sb.AppendLine(" where 1=1");
            sb.AppendLine(" And A.RenoticeID=@RenoticeID");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "RenoticeID", System.Data.DbType.AnsiString, strRenoticeID);
                db.AddInParameter(cmd, "UserNo", System.Data.DbType.AnsiString, UserNo);
                db.AddInParameter(cmd, "DealereturnID", System.Data.DbType.AnsiString, strDealereturnID);
                Tool.ExecuteNonQueryForLog(cmd);
            }


            sb.Clear();
            sb.AppendLine(" Update A");
            // Manual_ID is replaced by the notice's retail order id only when that id is not null
            // or blank; otherwise the receipt keeps its current Manual_ID.
            sb.AppendLine(" Set A.Manual_ID= CASE WHEN LTRIM(ISNULL(B.RetailOrderID,'')) = '' THEN A.Manual_ID ELSE B.RetailOrderID END ");
            // This links the receipt to the new return so it can be found from the receipt.
            sb.AppendLine(" ,A.DealereturnID=@DealereturnID");
            sb.AppendLine(" From Pureceipt A");
            sb.AppendLine(" INNER JOIN Renotice B On A.RenoticeID=B.RenoticeID");
            sb.AppendLine(" Where A.PureceiptID=@PureceiptID");
            using (var cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                db.AddInParameter(cmd, "PureceiptID", System.Data.DbType.AnsiString, PureceiptId);
                db.AddInParameter(cmd, "DealereturnID", System.Data.DbType.AnsiString, strDealereturnID);
                Tool.ExecuteNonQueryForLog(cmd);
            }

            // The new return id is returned, though neither caller in this class uses it.
            return strDealereturnID;
        }

        #region GetnegativeSizeField

        /// <summary>
        /// 生成负的号码字段值
        /// </summary>
        /// <param name="intSizeCount">号码组数量</param>
        /// <param name="AsName">字段的别名,主要为与Prev配合使用时使用,一般的话可以去掉传参</param>
        /// <returns></returns>
        public static string GetnegativeSizeField(int intSizeCount, string Prev, string AsName)
        {
            // For a count of 2 with Prev "A." and AsName "", the result is "-ISNULL(A.S1, 0) AS
            // 'S1',-ISNULL(A.S2, 0) AS 'S2'". Nulls become 0 before negation.
            string sizeFields = "";
            for (int SizeLoop = 1; SizeLoop <= intSizeCount; SizeLoop++)
            {
                sizeFields += ",-ISNULL(" + Prev + "S" + SizeLoop.ToString() + ", 0) AS '" + AsName + "S" + SizeLoop.ToString() + "'";
            }
            // This strips the leading comma. The count must be at least 1, because Remove on an
            // empty string throws ArgumentOutOfRangeException.
            return sizeFields.Remove(0, 1);
        }
        #endregion

        /// <summary>
        /// 修改订单地址信息
        /// </summary>
        /// <param name="dsAddressInfo"></param>
        /// <param name="UserNo"></param>
        public void UpdateOrderAddress(DataSet dsAddressInfo, string UserNo)
        {
            DbConnection con = null;
            DbCommand cmd = null;

            StringBuilder strSql = new StringBuilder();
            try
            {
                using (con = db.CreateConnection())
                {
                    // The first table must carry RetailOrderID plus all seven receiver columns
                    // that the UPDATE reads, and the temp table exists only for this connection.
                    string tempTableName = DatabaseService.DataTableToSqlTmpTable(db, con, dsAddressInfo.Tables[0]);

                    strSql.Length = 0;
                    // All seven address fields are overwritten from the input row, including
                    // nulls. Input ids with no matching order are ignored by the inner join.
                    strSql.AppendLine(@"UPDATE A SET A.ReceiverState = B.ReceiverState, A.ReceiverCity = B.ReceiverCity, A.ReceiverDistrict = B.ReceiverDistrict, A.ReceiverStreet = B.ReceiverStreet, A.ReceiverAddress = B.ReceiverAddress, A.ReceiverAddressEncrypt = B.ReceiverAddressEncrypt, A.ReceiverAddressStringIndex = B.ReceiverAddressStringIndex");
                    strSql.AppendLine(@"FROM [KS2_RetailOrder] A");
                    strSql.AppendLine(@"INNER JOIN [" + tempTableName + @"] B ON A.RetailOrderID = B.RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        cmd.Connection = con;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateOrderAddress)", ex, strSql.ToString());
                throw ex;
            }
            finally
            {
                // The connection is closed in finally whether or not the update succeeded.
                if (con != null) con.Close();
            }
        }
    }
}
