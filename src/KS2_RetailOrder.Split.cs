/*
 * Splits one retail order into several new orders inside one database transaction. The caller's
 * rows, one per split line, are bulk-copied into a temporary table shaped by a SELECT TOP 0 INTO.
 * A single batch then reads the original header, the lines grouped per new order, and two quantity
 * lists that confirm the input covers the original's lines exactly. Each distinct ID becomes a new
 * order, with post fee, integral and bonus money shared out so that the last order takes the
 * remainder, and it is inserted inside the transaction. The original's status is then checked
 * again: if it is still eligible it is flagged as split and a remark log is written for each
 * child, otherwise the transaction is rolled back and an error is raised.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;

using RSCore = Torvoza.Core;

using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Dal.KSCommon;
using Torvoza.Kingshop.Dal.Safe;

using Tool = Torvoza.Kingshop.Dal.Tool;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// <para>描述：新增订单表操作类</para>
    /// </summary>
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// 拆分订单
        /// </summary>
        /// <returns></returns>
        public bool SplitRetailOrder(DataSet dsRetailOrder, string userNo)
        {
            // One command variable serves every statement, and each use sits in its own using
            // block, so each command is disposed before the next one is assigned.
            DbCommand cmd;

            Database db = RSCore.DatabaseService.NewDatabase();
            // One builder is reused, with Length reset to 0 before each statement, so the catch
            // block logs whichever statement was being built or run when the failure happened.
            StringBuilder sql = new StringBuilder();
            // Stays null until all reads are done, so only the inserts, the status recheck, the
            // split flag, the log inserts or the cleanup DELETE run inside the transaction.
            DbTransaction trans = null;

            //是否存在MaiBusinessPerson字段
            bool exist_MaiBusinessPerson = Tool.ExistColumn(TABLE_KS2_RetailOrder, "MaiBusinessPerson");
            try
            {
                // One open connection carries the temp table creation, the bulk copy, the reads
                // and the transaction, so the temporary table is created and filled on the same
                // connection that later reads it.
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //创建临时表
                    string tmpTableName = RSCore.DatabaseService.NewTempTableName();
                    sql.Length = 0;
                    // TOP 0 with INTO copies only column types and no rows, and the joins in FROM
                    // exist only to lend those types. Goods_Name and Color borrow EOrderID's type,
                    // ID is VARCHAR(10), Quantity is INT and Type is one character.
                    sql.AppendLine("SELECT TOP 0 CONVERT(VARCHAR(10),'') ID ");
                    sql.AppendLine("            ,a.EOrderID,a.RetailOrderID,a.RetailOrderDate,bc.Goods_No,a.EOrderID Goods_Name");
                    sql.AppendLine("            ,bc.ColorID,a.EOrderID Color,bc.Long,bc.Size,bc.BarCode");
                    // Type '1' marks ToStockID as a customer and '2' as a warehouse, which the
                    // header query turns into Customer_id or Warehouse_No.
                    sql.AppendLine("            ,CONVERT(INT,0) Quantity,b.DiscountPrice,b.AutoID, '1' [Type],a.Customer_id ToStockID");
                    sql.AppendLine("INTO " + tmpTableName);
                    sql.AppendLine("FROM KS2_RetailOrder a,BarCode bc,KS2_RetailOrderGoods B");
                    using (cmd = db.GetSqlStringCommand(sql.ToString()))
                    { cmd.Connection = conn; cmd.ExecuteNonQuery(); }
                    //转存从表数据
                    using (SqlBulkCopy bulkcopy = new SqlBulkCopy(conn as System.Data.SqlClient.SqlConnection))
                    {
                        // No ColumnMappings are set, so SqlBulkCopy maps columns by ordinal. The
                        // caller's Tables[0] must therefore list its columns in the temp table's
                        // order, from ID through ToStockID, and the later read of column index 2
                        // as RetailOrderID depends on that order.
                        bulkcopy.DestinationTableName = tmpTableName;
                        bulkcopy.WriteToServer(dsRetailOrder.Tables[0]);
                    }
                    //查询主表数据（符合拆分条件）
                    sql.Length = 0;
                    //订单据状态：0未处理1已核对2已打印3已发货4已部分发货5已收货6已下载7已退款8已退货9已删除10换货开单11订单拆分, 12 换货完成, 13 异常订单, 14邮费补开订单
                    sql.AppendLine("SELECT distinct B.ID, A.RetailOrderID, A.RetailOrderDate, A.Manual_ID, A.PlatformID, A. MergeRetailOrderID, A.EOrderID, A.OrderStatusID  ");
                    sql.AppendLine("     , A.KSCustomer_ID, A.SellerWarehouseAddress, A.SellerAlipayNo, A.SellerRemark, A.BuyerNo, A.BuyerAlipayNo, A.BuyerEmail");
                    sql.AppendLine("     , A.BuyerRemark, A.PaymentTypeID, A.AlipayTradeNo, A.PostFee, A.PayTime, A.ReceiverName, A.ReceiverState, A.ReceiverCity");
                    sql.AppendLine("     , A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverAddress, A.ReceiverZip, A.ReceiverMobile, A.ReceiverPhone, A.SellerFlag, A.SendTime");
                    sql.AppendLine("     , A.NoteTypeID, A.InvoiceTypeID, A.InvoiceTitle, A.InvoiceContent, A.IsPaymentReceived, A.ConfimTime, A.Operator");
                    sql.AppendLine("     , A.OperatorStatusID, A.OperatorRemark, A.PrintOperator, A.IsAutoPosted, A.IsLock, A.VIP, A.LogisticsID,A.ForbiddingDelivery");
                    // Each ID gets ToStockID in Customer_id or in Warehouse_No according to its
                    // Type, and the other column is empty. If rows of one ID disagree on Type or
                    // ToStockID, DISTINCT yields several header rows for that ID and the loop uses
                    // the first one.
                    sql.AppendLine("     , CASE WHEN B.Type = '1' THEN b.ToStockID ELSE '' END  Customer_id, CASE WHEN B.Type = '2' THEN b.ToStockID ELSE '' END Warehouse_No, A.OrderType");
                    sql.AppendLine("     , A.DefaultCheckCustomer_ID, A.Integral_Money, A.Bouns_Money, A.PaymentAmount,A.OAID,A.SendLimitDate, A.DeliveryMode,A.BuyerOpenId");
                    sql.AppendLine("     , A.ParentEOrderID, A.IsRestore, A.LastSortingStockID, A.PriorityDelivery, A.QualityCheckFlag, A.PackingRequirement, A.DeliveryToDoor, A.IsManual");
                    sql.AppendLine("     , A.Entrance, A.OutOrderNo, A.OutWaybillOrderCode, A.OutAppId, a.RemoteServiceType, a.ThirdParty_WarehouseCode");
                    // The column is selected only when the check reports it present. The same flag
                    // guards the read into the model further down, because indexing a DataRow by a
                    // column it lacks throws ArgumentException.
                    if (exist_MaiBusinessPerson)
                    {
                        sql.AppendLine("  ,A.MaiBusinessPerson");
                    }
                    sql.AppendLine("FROM KS2_RetailOrder a");
                    sql.AppendFormat("INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID \n", tmpTableName);
                    // Only an original with status 0 (unprocessed) that is not already split or
                    // merged returns a header. Otherwise Tables[0] is empty and the method throws
                    // before the transaction starts.
                    sql.AppendLine("WHERE A.OperatorStatusID = 0 AND ISNULL(A.IsSplit,0) = 0 AND ISNULL(A.IsMerge,0) = 0");
                    //查询从表数据（符合拆分条件）
                    sql.AppendFormat("SELECT b.ID,a.RetailOrderID,a.BarCode,a.Goods_No,a.ColorID,a.Long,a.Size,SUM(b.Quantity) Quantity,a.WebGoodsName,a.SkuPropertiesName ");
                    sql.AppendLine("                 ,a.UnitPrice,a.DiscountPrice,a.Discount,a.TotalFee,a.RefundID,a.RefundStatus");
                    sql.AppendLine("                 ,a.RefundAmount,a.RefundApplyTime,a.RefundReason,a.EOrderGoodsID,WebBarcodeNum,A.WebGoodsNum, A.IsGiftGoods");
                    sql.AppendLine("                 , A.PriorityDelivery, A.QualityCheckFlag, A.ProblemDesc, A.OrderLabel");
                    // An input row yields a line only if RetailOrderID, BarCode, DiscountPrice and
                    // AutoID all match the stored line.
                    sql.AppendFormat("FROM KS2_RetailOrderGoods a INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID AND a.BarCode=b.BarCode and a.DiscountPrice = b.DiscountPrice and a.AutoID = b.AutoID ",tmpTableName);
                    sql.AppendLine("GROUP BY b.ID,a.RetailOrderID,a.BarCode,a.Goods_No,a.ColorID,a.Long,a.Size,a.WebGoodsName,a.SkuPropertiesName ");
                    sql.AppendLine("                 ,a.UnitPrice,a.DiscountPrice,a.Discount,a.TotalFee,a.RefundID,a.RefundStatus");
                    sql.AppendLine("                 ,a.RefundAmount,a.RefundApplyTime,a.RefundReason,a.EOrderGoodsID,WebBarcodeNum,A.WebGoodsNum, A.IsGiftGoods");
                    sql.AppendLine("                 , A.PriorityDelivery, A.QualityCheckFlag, A.ProblemDesc, A.OrderLabel");
                    //获取从表Quantity合计（判断拆分后数量有无减少）
                    sql.AppendLine("SELECT A.AutoID, A.Quantity");
                    // Tables[2] lists every stored line of the original orders with its stored
                    // quantity, whether or not the input mentions it.
                    sql.AppendLine("FROM KS2_RetailOrderGoods a");
                    sql.AppendFormat("WHERE EXISTS (SELECT 1 FROM {0} CA WHERE A.RetailOrderID=CA.RetailOrderID) \n",tmpTableName);
                    sql.AppendLine("SELECT A.AutoID, B.Quantity  ");
                    // Tables[3] lists the stored AutoID for each input row with the requested
                    // quantity. Here DiscountPrice is compared through ISNULL, so a null on both
                    // sides counts as a match.
                    sql.AppendFormat("FROM KS2_RetailOrderGoods a INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID AND a.BarCode=b.BarCode and ISNULL(a.DiscountPrice,0) = ISNULL(b.DiscountPrice,0) and a.AutoID = b.AutoID ", tmpTableName);
                    DataSet ds = null;
                    // These reads run before any transaction. The check that follows requires the
                    // input to touch the same set of stored lines and to carry the same total
                    // quantity. For example, a line of 3 split as 1 and 2 passes, but 1 and 1
                    // fails with the refresh message.
                    using (cmd = db.GetSqlStringCommand(sql.ToString()))
                    { cmd.Connection = conn; ds = db.ExecuteDataSet(cmd); }
                    //0记录提取异常
                    if (ds.Tables[2].AsEnumerable().Select(x=>x["AutoID"].ToString()).Distinct().Count() != ds.Tables[3].AsEnumerable().Select(x=>x["AutoID"].ToString()).Distinct().Count() || 
                       (ds.Tables[2].AsEnumerable().Sum(x => RSCore.ConvertService.ConvertToInt(x["Quantity"])) != ds.Tables[3].AsEnumerable().Sum(x => RSCore.ConvertService.ConvertToInt(x["Quantity"])))) 
                    { throw new Exception("拆分订单原单货品数据变更，请刷新!");}

                    //对要保存或更新的主订单数据进行分组获取主订单ID列表
                    DataView dv = new DataView(dsRetailOrder.Tables[0]);
                    // Distinct IDs from the input: each one becomes one new order, and their count
                    // drives the fee shares below.
                    DataTable dt = dv.ToTable(true, new string[] { "ID" });
                    // Reached only when no original passed the status filter; this test runs after
                    // the quantity check.
                    if (!(ds.Tables[0].Rows.Count > 0)) { throw new Exception("未找到符合条件的拆分订单，请检查当前订单是否已删除，状态是否为未处理、未拆分、未合并"); }

                    //开始事务
                    trans = conn.BeginTransaction();
                    // Running totals of the rounded shares given to every order except the last.
                    // The last order receives the original amount minus these totals, so the
                    // shares add up exactly.
                    decimal totalPostFee = 0, totalIntegralMoney = 0, totalBounsMoney = 0; 
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Sum of this order's line fees; it feeds PaymentAmount and the integral
                        // and bonus shares.
                        decimal xTotalFee = 0;
                        // The ID is placed in quotes inside a DataTable filter expression, and the
                        // first matching header row is used.
                        DataRow dataRow = ds.Tables[0].Select("ID='" + dt.Rows[i][0]?.ToString() + "'")[0];
                        KS2_RetailOrderInfo model = new KS2_RetailOrderInfo();
                        model.RetailOrderDate = ConvertToDateTime(dataRow["RetailOrderDate"]);
                        //订单主表对象赋值
                        model.Manual_ID = ConvertToString(dataRow["Manual_ID"]);
                        model.PlatformID = ConvertToInt(dataRow["PlatformID"]);
                        model.EOrderID = dataRow["EOrderID"].ToString();
                        model.OrderStatusID = ConvertToInt(dataRow["OrderStatusID"]);
                        model.KSCustomer_ID = dataRow["KSCustomer_ID"].ToString();
                        model.SellerWarehouseAddress = dataRow["SellerWarehouseAddress"].ToString();
                        model.SellerAlipayNo = dataRow["SellerAlipayNo"].ToString();
                        model.SellerRemark = dataRow["SellerRemark"].ToString();
                        model.BuyerNo = dataRow["BuyerNo"].ToString();
                        model.BuyerAlipayNo = dataRow["BuyerAlipayNo"].ToString();
                        model.BuyerRemark = dataRow["BuyerRemark"].ToString();
                        model.BuyerEmail = dataRow["BuyerEmail"].ToString();
                        model.PaymentTypeID = ConvertToInt(dataRow["PaymentTypeID"]);
                        model.AlipayTradeNo = dataRow["AlipayTradeNo"].ToString();
                        // The last order takes the remainder. For example, PostFee 10 over 3
                        // orders gives 3.33, 3.33 and then 10 − 6.66 = 3.34.
                        if (i == dt.Rows.Count - 1)
                        {
                            model.PostFee = Math.Round(ConvertToDecimal(dataRow["PostFee"]) - totalPostFee, 2);
                        }
                        else
                        {
                            // Equal share rounded to 2 decimals, added to the running total.
                            model.PostFee = Math.Round(ConvertToDecimal(dataRow["PostFee"]) / dt.Rows.Count, 2);
                            totalPostFee += model.PostFee;
                        }
                        model.PayTime = ConvertToDateTime(dataRow["PayTime"]);
                        model.ReceiverName = dataRow["ReceiverName"].ToString();
                        model.ReceiverState = dataRow["ReceiverState"].ToString();
                        model.ReceiverCity = dataRow["ReceiverCity"].ToString();
                        model.ReceiverDistrict = dataRow["ReceiverDistrict"].ToString();
                        model.ReceiverStreet = dataRow["ReceiverStreet"].ToString();
                        model.ReceiverAddress = dataRow["ReceiverAddress"].ToString();
                        model.ReceiverZip = dataRow["ReceiverZip"].ToString();
                        model.ReceiverMobile = dataRow["ReceiverMobile"].ToString();
                        model.ReceiverPhone = dataRow["ReceiverPhone"].ToString();
                        model.SellerFlag = ConvertToInt(dataRow["SellerFlag"].ToString());
                        model.SendTime = ConvertToDateTime(dataRow["SendTime"]);
                        model.NoteTypeID = ConvertToInt(dataRow["NoteTypeID"]);
                        model.InvoiceTypeID = ConvertToInt(dataRow["InvoiceTypeID"]);
                        model.InvoiceTitle = dataRow["InvoiceTitle"].ToString();
                        model.InvoiceContent = dataRow["InvoiceContent"].ToString();
                        // These flags are true only when the stored value's text is exactly "1".
                        model.IsPaymentReceived = dataRow["IsPaymentReceived"].ToString() == "1" ? true : false;
                        model.ConfimTime = ConvertToDateTime(dataRow["ConfimTime"]);
                        // Set to the current time at split, not copied from the original.
                        model.Modi_Date = System.DateTime.Now;
                        model.Operator = dataRow["Operator"].ToString();
                        model.OperatorStatusID = ConvertToInt(dataRow["OperatorStatusID"]);
                        model.OperatorRemark = dataRow["OperatorRemark"].ToString();
                        model.PrintOperator = dataRow["PrintOperator"].ToString();
                        model.IsAutoPosted = dataRow["IsAutoPosted"].ToString() == "1" ? true : false;
                        model.IsLock = dataRow["IsLock"].ToString() == "1" ? true : false;
                        // Links each new order to the original; the child lookup and the cleanup
                        // DELETE below both find the new orders through this value.
                        model.SplitRetailOrderID = dataRow[FIELD_RETAILORDERID].ToString();
                        model.Customer_id = dataRow["Customer_id"].ToString();
                        model.Warehouse_No = dataRow["Warehouse_No"].ToString();
                        model.Vip = dataRow["Vip"].ToString();
                        model.LogisticsID = dataRow["LogisticsID"].ToString();
                        model.ForbiddingDelivery = RSCore.ConvertService.ConvertToInt(dataRow["ForbiddingDelivery"]);
                        model.OrderType = ConvertToInt(dataRow["OrderType"]);
                        model.SendLimitDate = CustomConvert.ToDateTimeOrNull(dataRow["SendLimitDate"]);
                        model.DeliveryMode = CustomConvert.ToInt16OrNull(dataRow["DeliveryMode"]);
                        model.BuyerOpenId = dataRow["BuyerOpenId"].ToString();
                        model.ParentEOrderID = dataRow["ParentEOrderID"].ToString();
                        model.IsRestore = RSCore.ConvertService.ConvertToBool(dataRow["IsRestore"]);
                        model.LastSortingStockID = dataRow["LastSortingStockID"].ToString();

                        // 循环子订单
                        List<KS2_RetailOrderGoodsInfo> modelDetailsList = new List<KS2_RetailOrderGoodsInfo>();
                        // Lines for this ID from the grouped result; an ID with no matching lines
                        // yields an order with no lines and a goods fee of 0.
                        DataRow[] goodDrs = ds.Tables[1].Select("ID='" + dt.Rows[i][0]?.ToString() + "'");
                        for (int j = 0; j < goodDrs.Length; j++)
                        {
                            KS2_RetailOrderGoodsInfo modelDetail = new KS2_RetailOrderGoodsInfo();
                            DataRow goodDr = goodDrs[j];
                            modelDetail.BarCode = goodDr["BarCode"].ToString();
                            modelDetail.Goods_No = goodDr["Goods_No"].ToString();
                            modelDetail.ColorID = goodDr["ColorID"].ToString();
                            modelDetail.Long = goodDr["Long"].ToString();   //尺码
                            modelDetail.Size = goodDr["Size"].ToString();  //码数
                            modelDetail.Quantity = ConvertToInt(goodDr["Quantity"]);
                            modelDetail.WebGoodsName = goodDr["WebGoodsName"].ToString();
                            modelDetail.SkuPropertiesName = goodDr["SkuPropertiesName"].ToString();
                            modelDetail.UnitPrice = ConvertToDecimal(goodDr["UnitPrice"]);
                            modelDetail.DiscountPrice = ConvertToDecimal(goodDr["DiscountPrice"]);
                            modelDetail.Discount = ConvertToDecimal(goodDr["Discount"]);
                            // Recomputed as the discount price times the split quantity instead of
                            // copying the stored TotalFee, e.g. 19.90 × 2 = 39.80.
                            modelDetail.TotalFee = ConvertToDecimal(goodDr["DiscountPrice"]) * ConvertToInt(goodDr["Quantity"]);
                            modelDetail.RefundID = goodDr["RefundID"].ToString();
                            modelDetail.RefundStatus = goodDr["RefundStatus"].ToString();
                            modelDetail.RefundAmount = ConvertToDecimal(goodDr["RefundAmount"].ToString());
                            modelDetail.RefundApplyTime = ConvertToDateTime(goodDr["RefundApplyTime"].ToString());
                            modelDetail.RefundReason = goodDr["RefundReason"].ToString();
                            modelDetail.EOrderGoodsID = goodDr["EOrderGoodsID"].ToString();
                            modelDetail.WebBarcodeNum = RSCore.ConvertService.ConvertToString(goodDr["WebBarcodeNum"]);
                            modelDetail.WebGoodsNum = RSCore.ConvertService.ConvertToString(goodDr["WebGoodsNum"]);
                            modelDetail.IsGiftGoods = RSCore.ConvertService.ConvertToBool(goodDr["IsGiftGoods"]);
                            modelDetail.PriorityDelivery = RSCore.ConvertService.ConvertToBool(goodDr["PriorityDelivery"]);
                            modelDetail.QualityCheckFlag = RSCore.ConvertService.ConvertToBool(goodDr["QualityCheckFlag"]);
                            modelDetail.ProblemDesc = RSCore.ConvertService.ConvertToString(goodDr["ProblemDesc"]);
                            modelDetail.OrderLabel = RSCore.ConvertService.ConvertToString(goodDr["OrderLabel"]);
                            modelDetailsList.Add(modelDetail);
                            xTotalFee += modelDetail.TotalFee;
                        }
                        model.KS2_RetailOrderGoods = modelDetailsList;
                        // Promotion details are not carried over; each new order gets an empty
                        // list.
                        model.PromotionDetails = new List<KS2_RetailOrderPromotion>();
                        // Goods fee plus this order's post fee share, e.g. 39.80 + 3.33 = 43.13.
                        model.PaymentAmount = xTotalFee + model.PostFee;
                        model.DefaultCheckCustomer_ID = dataRow["DefaultCheckCustomer_ID"].ToString();
                        if (i == dt.Rows.Count - 1)
                        {
                            // The last order takes what is left after the earlier rounded shares,
                            // as with PostFee.
                            model.Integral_Money = Math.Round(ConvertToDecimal(dataRow["Integral_Money"]) - totalIntegralMoney, 2);
                            model.Bouns_Money = Math.Round(ConvertToDecimal(dataRow["Bouns_Money"]) - totalBounsMoney, 2);
                        }
                        else
                        {
                            // Share in proportion to this order's goods fee over the original
                            // goods amount, which is PaymentAmount minus PostFee; a zero base
                            // gives a share of 0. For example, Integral_Money 5, PaymentAmount 110
                            // and PostFee 10 give a base of 100, so a goods fee of 40 gets 2.00.
                            model.Integral_Money = Math.Round(ConvertToDecimal(dataRow["Integral_Money"]) * (ConvertToDecimal(dataRow["PaymentAmount"]) - ConvertToDecimal(dataRow["PostFee"]) == 0?0:xTotalFee / (ConvertToDecimal(dataRow["PaymentAmount"]) - ConvertToDecimal(dataRow["PostFee"]))), 2);
                            totalIntegralMoney += model.Integral_Money;
                            // Bonus money follows the same proportional rule and the same
                            // zero-base guard.
                            model.Bouns_Money = Math.Round(ConvertToDecimal(dataRow["Bouns_Money"]) * (ConvertToDecimal(dataRow["PaymentAmount"]) - ConvertToDecimal(dataRow["PostFee"]) == 0 ? 0 : xTotalFee / (ConvertToDecimal(dataRow["PaymentAmount"]) - ConvertToDecimal(dataRow["PostFee"]))), 2);
                            totalBounsMoney += model.Bouns_Money;
                        }

//手工订单相关字段
                        model.OAID = RSCore.ConvertService.ConvertToString(dataRow["OAID"]);
                        model.PriorityDelivery = RSCore.ConvertService.ConvertToBool(dataRow["PriorityDelivery"]);
                        model.QualityCheckFlag = RSCore.ConvertService.ConvertToBool(dataRow["QualityCheckFlag"]);
                        model.PackingRequirement = RSCore.ConvertService.ConvertToString(dataRow["PackingRequirement"]);
                        model.DeliveryToDoor = RSCore.ConvertService.ConvertToBool(dataRow["DeliveryToDoor"]);
                        model.IsManual = RSCore.ConvertService.ConvertToBool(dataRow["IsManual"]);

//当当订单字段
                        model.Entrance = RSCore.ConvertService.ConvertToString(dataRow["Entrance"]);
                        model.OutOrderNo = RSCore.ConvertService.ConvertToString(dataRow["OutOrderNo"]);
                        model.OutWaybillOrderCode = RSCore.ConvertService.ConvertToString(dataRow["OutWaybillOrderCode"]);
                        model.OutAppId = RSCore.ConvertService.ConvertToString(dataRow["OutAppId"]);
                        model.remoteServiceType = RSCore.ConvertService.ConvertToString(dataRow["remoteServiceType"]);
                        model.ThirdParty_WarehouseCode = RSCore.ConvertService.ConvertToString(dataRow["ThirdParty_WarehouseCode"]);

                        // Same flag as in the query, because the column exists in the header row
                        // only when it was selected.
                        if (exist_MaiBusinessPerson)
                        {
                            model.MaiBusinessPerson = RSCore.ConvertService.ConvertToString(dataRow["MaiBusinessPerson"]);
                        }

                        //插入主表、子表数据
                        InsertByEntityForTransaction(db,conn,trans, model);
                    }
                    //保存当前单，修改保留原单S
                    string errmsg = string.Empty;
                    // The original ID is taken from the first input row's column 2 (RetailOrderID
                    // by bulk-copy ordinal). The recheck, the split flag and the log all use only
                    // this one ID, so the input is expected to belong to a single original.
                    string RetailOrderID = dsRetailOrder.Tables[0].Rows[0][2].ToString(); 

                    int opCount = 0;
                    sql.Length = 0;
                    // Recheck inside the transaction, after the inserts, so a status, split or
                    // merge change made since the unlocked read above is caught. Any returned row
                    // means the original is no longer eligible.
                    sql.AppendLine("SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=@RetailOrderID AND (OperatorStatusID!=0 OR ISNULL(IsSplit,0) <> 0 OR ISNULL(IsMerge,0) <> 0)");
                    using (cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        db.AddInParameter(cmd, "@RetailOrderID", DbType.String, RetailOrderID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        opCount = RSCore.ConvertService.ConvertToInt(cmd.ExecuteScalar());
                    }

                    if (opCount == 0)
                    {
                        string pOrders = string.Empty;
                        List<string> childOrderIDs = new List<string>();


                        sql.Length = 0;
                        // The split flag is set in the same transaction as the inserts, so the
                        // commit makes the original's flag and its children visible together.
                        sql.AppendLine("UPDATE KS2_RetailOrder SET IsSplit=1 WHERE RetailOrderID=@RetailOrderID");
                        using (cmd = db.GetSqlStringCommand(sql.ToString()))
                        {
                            db.AddInParameter(cmd, "@RetailOrderID", DbType.String, RetailOrderID);
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }

                        #region 查询子订单号，并写子订单日志

                        sql.Length = 0;
                        sql.AppendLine("SELECT RetailOrderID FROM KS2_RetailOrder ");
                        // Finds the new orders inserted above through SplitRetailOrderID, which
                        // they are visible to within this transaction. Rows flagged IsSplit = 1
                        // are excluded.
                        sql.AppendLine("WHERE SplitRetailOrderID=@RetailOrderID AND ISNULL(IsSplit,0)<>1");
                        using (cmd = db.GetSqlStringCommand(sql.ToString()))
                        {
                            db.AddInParameter(cmd, "@RetailOrderID", DbType.String, RetailOrderID);
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            using (IDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    childOrderIDs.Add(RSCore.ConvertService.ConvertToString(dr[0]));
                                    // Builds a list of the form ",A,B,C"; the leading comma is
                                    // stripped when each remark is built.
                                    pOrders += "," + RSCore.ConvertService.ConvertToString(dr[0]);
                                }
                            }
                        }
                        #endregion


                        sql.Length = 0;
                        // One INSERT per child, batched into one command. Per-child parameters
                        // carry the suffix k, while @Operator and @ModifyTime are shared by all
                        // statements.
                        for (int k = 0; k < childOrderIDs.Count; k++)
                        {
                            sql.AppendLine("INSERT KS2_RetailOrderRemarkLog");
                            sql.AppendLine("     (AutoID,RetailOrderID,Remark,Operator,ModifyTime)");
                            sql.AppendFormat(" VALUES( newID(),@ItemOrderID{0},@Remark{0}", k);
                            sql.Append("           ,@Operator,@ModifyTime)");
                        }
                        // Empty when no child was found, in which case no log command runs.
                        if (sql.Length > 0)
                        {
                            using (cmd = db.GetSqlStringCommand(sql.ToString()))
                            {
                                for (int k = 0; k < childOrderIDs.Count; k++)
                                {
                                    string item = childOrderIDs[k];
                                    db.AddInParameter(cmd, "@ItemOrderID" + k, DbType.String, item);
                                    // The remark names the original and the sibling orders.
                                    // Substring(1) drops the leading comma and Replace removes
                                    // this child's own ID, e.g. children A, B and C give "A,,C"
                                    // for B.
                                    db.AddInParameter(cmd, "@Remark" + k, DbType.String, "订单拆分," + "拆分订单号：\"" + RetailOrderID + "\",同单拆分订单有:" + pOrders.Substring(1).Replace(item, ""));
                                }
                                // A null user number is stored as an empty string.
                                db.AddInParameter(cmd, "@Operator", DbType.String, userNo ?? string.Empty);
                                db.AddInParameter(cmd, "@ModifyTime", DbType.DateTime, System.DateTime.Now);
                                cmd.Connection = conn;
                                cmd.Transaction = trans;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // Removes the new orders just inserted for this original, while keeping a
                        // row whose own RetailOrderID equals it. The transaction is then rolled
                        // back, which undoes the inserts and this DELETE, and the error is raised.
                        sql.Length = 0;
                        sql.AppendLine("DELETE FROM  KS2_RetailOrder ");
                        sql.AppendLine("WHERE SplitRetailOrderID=@RetailOrderID ");
                        sql.AppendLine("  AND RetailOrderID !=@RetailOrderID");
                        using (cmd = db.GetSqlStringCommand(sql.ToString()))
                        {
                            db.AddInParameter(cmd, "@RetailOrderID", DbType.String, RetailOrderID);
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                        // Setting the message makes the code below roll back instead of
                        // committing, then throw this message.
                        errmsg = "当前拆分订单状态不为未处理、未拆分、未合并，不允许拆分！";
                    }
                                   


                    //保存当前单，修改保留原单E

                    //订单事务提交
                    if (string.IsNullOrEmpty(errmsg)) { trans.Commit(); } else { trans.Rollback(); }
                    // Cleared after the commit or rollback so a later error does not act on a
                    // finished transaction.
                    trans = null;

                    // This is thrown only after the rollback, so the inserted orders are gone.
                    if(!string.IsNullOrEmpty(errmsg)) { throw new Exception(errmsg); }

                    // Reached only after a commit; every failure leaves as an exception, so false
                    // is never returned.
                    return true;
                }
            }
            catch (Exception e)
            {
                // Logs the exception with the table and method tag and the builder's current SQL,
                // then rethrows it to the caller.
                Log.Instance.SaveLog(TABLE_KS2_RetailOrder + "(SplitRetailOrder)", e, sql.ToString());
                throw e;
            }
        }
    }
}
