/*
 * Splits one unprocessed retail order into several new orders, based on rows in
 * dsRetailOrder.Tables[0] where each distinct ID marks one new order. The input rows are copied to
 * a SQL temp table, and one batch of queries reads the order headers, the summed goods per new
 * order, and two goods lists for a completeness check. A split cap is then checked, along with a
 * per-shop rule on spreading one goods line over several orders and the shop's API type. Each part
 * gets a share of the postage, points and bonus, and is inserted in one transaction, after which
 * the original is marked split and remark logs are written. For some API types the parts go back
 * to the caller as JSON and are not written here.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Entity.RestPacket.JuShuiTan.RetailOrder.Request;
using Torvoza.Kingshop.Entity.RestPacket.ZNet.RetailOrder.Request;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using Torvoza.Fgs.DAL.Common.Entry;
using Torvoza.Kingshop.NetDal;
using Torvoza.Kingshop.Entity.RestPacket.OMS;
using Torvoza.Kingshop.Entity.RestPacket.Common.RetailOrder;
using Torvoza.EIP.Business;
using Torvoza.Kingshop.Entity.KS2EntryApp.InvandWHLocation.Commonds;
using Torvoza.Kingshop.Entity.KS2EntryApp.InvandWHLocation.Request;
using Torvoza.Kingshop.Dal.Tool;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        #region 拆分
        /// <summary>
        /// 订单拆分
        /// </summary>
        /// <param name="dsRetailOrder">待拆分对象</param>
        public Result SplitRetailOrderWithResult(DataSet dsRetailOrder, string userNo)
        {
            // The success message is set up front, and every early exit overwrites Code and
            // Message. The plain success path leaves Code as the Result constructor set it.
            Result result = new Result();
            result.Message = "拆分成功!";
            // The split-count cap is on unless the optional FilterTable has a row whose Key is
            // IsSplitNumControl and whose Value is exactly "0". The loop stops at the first such
            // row.
            bool IsSplitNumControl = true;
            // The null-conditional with "?? false" means a null dataset, or one without
            // FilterTable, just keeps the cap on at this point.
            if (dsRetailOrder?.Tables.Contains("FilterTable") ?? false)
            {
                foreach (DataRow dr in dsRetailOrder.Tables["FilterTable"].Rows)
                {
                    if (ConvertService.ConvertToString(dr["Key"]) == "IsSplitNumControl" && ConvertService.ConvertToString(dr["Value"]) == "0")
                    {
                        IsSplitNumControl = false;
                        break;
                    }
                }
            }
            // The builder and transaction are declared outside the try so the catch block can log
            // whatever SQL text was built last.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            DbTransaction transaction = null;
            // This list and orderInfo are only created when one of the three API flags below is
            // set. Otherwise the list stays null and is never serialized.
            List<KS2_RetailOrderInfo> jdOrderInfoList = null;
            KS2_RetailOrderInfo orderInfo = null;
            bool isJDSplit = false;
            bool isShuuSplit = false;
            bool isOMSSplit = false;
            // The column check runs once, and its result gates both the extra SELECT column and
            // the copy into info further down, so the two stay in step.
            bool existMaiBusinessPerson = Tool.ExistColumn(TABLE_KS2_RetailOrder, "MaiBusinessPerson");

            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    //生成临时表
                    string tmpRetailOrder = DatabaseService.NewTempTableName();
                    // The name from NewTempTableName is replaced by the one DataTableToSqlTmpTable
                    // returns. Every query below joins on that returned name.
                    tmpRetailOrder = DatabaseService.DataTableToSqlTmpTable(db, connection, dsRetailOrder.Tables[0]);

                    sbSql.Length = 0;
                    // This command holds four SELECTs, which come back as Tables[0] to Tables[3].
                    // This first one yields a header row for each input ID, joined to the original
                    // order row.
                    sbSql.AppendLine("SELECT distinct B.ID, A.RetailOrderID, A.RetailOrderDate, A.Manual_ID, A.PlatformID, A. MergeRetailOrderID, A.EOrderID, A.OrderStatusID  ");
                    sbSql.AppendLine("     , A.KSCustomer_ID, A.SellerWarehouseAddress, A.SellerAlipayNo, A.SellerRemark, A.BuyerNo, A.BuyerAlipayNo, A.BuyerEmail");
                    sbSql.AppendLine("     , A.BuyerRemark, A.PaymentTypeID, A.AlipayTradeNo, A.PostFee, A.PayTime, A.ReceiverName, A.ReceiverState, A.ReceiverCity");
                    sbSql.AppendLine("     , A.ReceiverDistrict, A.ReceiverStreet, A.ReceiverAddress, A.ReceiverZip, A.ReceiverMobile, A.ReceiverPhone, A.SellerFlag, A.SendTime");
                    sbSql.AppendLine("     , A.NoteTypeID, A.InvoiceTypeID, A.InvoiceTitle, A.InvoiceContent, A.IsPaymentReceived, A.ConfimTime, A.Operator");
                    sbSql.AppendLine("     , A.OperatorStatusID, A.OperatorRemark, A.PrintOperator, A.IsAutoPosted, A.IsLock, A.VIP, A.LogisticsID");
                    // Type on the input row decides where ToStockID lands: "1" fills Customer_id
                    // and "2" fills Warehouse_No. The other column gets an empty string.
                    sbSql.AppendLine("     , CASE WHEN B.Type = '1' THEN b.ToStockID ELSE '' END  Customer_id, CASE WHEN B.Type = '2' THEN b.ToStockID ELSE '' END Warehouse_No");
                    sbSql.AppendLine("     , A.IsFx, A.FxSellerNick, A.TCOrderID, A.CheckCustomer_ID, A.OrderDownCustomer,A.OnlineArea_ID,A.SaleTypeID,A.EExpressType");
                    sbSql.AppendLine(",[ReceiverMobileEncrypt],[ReceiverMobileStringIndex],[ReceiverPhoneStringIndex],[ReceiverPhoneEncrypt],[ReceiverAddressEncrypt],[ReceiverNameEncrypt],[ReceiverNameStringIndex],[ForbiddingDelivery],[ReceiverAddressStringIndex], A.OrderType, A.DefaultCheckCustomer_ID, A.Integral_Money, A.Bouns_Money, A.PaymentAmount");
                    sbSql.AppendLine("     ,a.BusiManID");
                    sbSql.AppendLine("      , A.BuyerNoStringIndex, A.BuyerAlipayNoStringIndex, A.BuyerEmailStringIndex, A.BuyerNoEncrypt, A.BuyerAlipayNoEncrypt, A.BuyerEmailEncrypt");
                    sbSql.AppendLine("     ,a.VerificationCode,a.OAID,a.SendLimitDate,a.FenXiaoMan,a.SecondFenXiaoMan, a.DeliveryMode,A.BuyerOpenId, A.ParentEOrderID, A.IsRestore, A.LastSortingStockID ");
                    sbSql.AppendLine("     , A.PriorityDelivery, A.QualityCheckFlag, A.PackingRequirement, A.DeliveryToDoor, A.IsManual");
                    sbSql.AppendLine("     , A.Entrance, A.OutOrderNo, A.OutWaybillOrderCode, A.OutAppId, a.RemoteServiceType, a.ThirdParty_WarehouseCode");
                    if (existMaiBusinessPerson)
                    {
                        sbSql.AppendLine(" ,A.MaiBusinessPerson");
                    }
                    sbSql.AppendLine("FROM KS2_RetailOrder a");
                    sbSql.AppendFormat("INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID \n", tmpRetailOrder);
                    // An original that is already processed, split or merged yields no header
                    // rows, and the empty-table check further down turns that into a -2 result.
                    sbSql.AppendLine("WHERE A.OperatorStatusID = 0 AND ISNULL(A.IsSplit,0) = 0 AND ISNULL(A.IsMerge,0) = 0");

                    // Tables[1] gives the goods for each new order. Input quantities are summed
                    // per ID and goods line, so the same line listed twice under one ID becomes
                    // one row.
                    sbSql.AppendFormat("SELECT b.ID,a.RetailOrderID,a.BarCode,a.Goods_No,a.ColorID,a.Long,a.Size,SUM(b.Quantity) Quantity,a.WebGoodsName,a.SkuPropertiesName ");
                    sbSql.AppendLine("                 ,a.UnitPrice,a.DiscountPrice,a.Discount,a.TotalFee,a.RefundID,a.RefundStatus");
                    sbSql.AppendLine("                 ,a.RefundAmount,a.RefundApplyTime,a.RefundReason,a.EOrderGoodsID,a.WebBarcodeNum,a.WebGoodsNum, A.IsGiftGoods");
                    sbSql.AppendLine("                 , A.PriorityDelivery, A.QualityCheckFlag, A.ProblemDesc, A.OrderLabel");
                    // A goods line matches an input row only when RetailOrderID, BarCode,
                    // DiscountPrice (null treated as 0) and AutoID all agree.
                    sbSql.AppendFormat("FROM KS2_RetailOrderGoods a INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID AND a.BarCode=b.BarCode and ISNULL(a.DiscountPrice,0) = ISNULL(b.DiscountPrice,0) and a.AutoID = b.AutoID ",
                                                      tmpRetailOrder
                                                        );

                    sbSql.AppendLine("GROUP BY b.ID,a.RetailOrderID,a.BarCode,a.Goods_No,a.ColorID,a.Long,a.Size,a.WebGoodsName,a.SkuPropertiesName ");
                    sbSql.AppendLine("                 ,a.UnitPrice,a.DiscountPrice,a.Discount,a.TotalFee,a.RefundID,a.RefundStatus");
                    sbSql.AppendLine("                 ,a.RefundAmount,a.RefundApplyTime,a.RefundReason,a.EOrderGoodsID,a.WebBarcodeNum,a.WebGoodsNum, A.IsGiftGoods");
                    sbSql.AppendLine("                 , A.PriorityDelivery, A.QualityCheckFlag, A.ProblemDesc, A.OrderLabel");


                    //检查优惠货品全部存在
                    sbSql.AppendLine("SELECT A.AutoID, A.Quantity");
                    sbSql.AppendLine("FROM KS2_RetailOrderGoods a");
                    sbSql.AppendFormat("WHERE EXISTS (SELECT 1 FROM {0} CA WHERE A.RetailOrderID=CA.RetailOrderID) \n",
                        tmpRetailOrder
                        );
                    // Tables[3] lists the goods lines matched by input rows, carrying the input
                    // quantity instead of the stored one.
                    sbSql.AppendLine("SELECT A.AutoID, B.Quantity  ");
                    sbSql.AppendFormat("FROM KS2_RetailOrderGoods a INNER JOIN {0} b ON a.RetailOrderID=b.RetailOrderID AND a.BarCode=b.BarCode and ISNULL(a.DiscountPrice,0) = ISNULL(b.DiscountPrice,0) and a.AutoID = b.AutoID ", tmpRetailOrder);
                    DataSet dsSplitOrder = null;
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = connection;

                        dsSplitOrder = db.ExecuteDataSet(cmd);
                    }
                    // The split must cover every original line and the whole quantity. For
                    // example, lines X with quantity 2 and Y with quantity 1, sent as X 1 + X 1 +
                    // Y 1, give 2 distinct AutoIDs and a total of 3 on both sides, so it passes.
                    // Sending only X 2 gives 1 AutoID against 2, so it returns -2.
                    if (dsSplitOrder.Tables[2].AsEnumerable().Select(x => x["AutoID"].ToString()).Distinct().Count() != dsSplitOrder.Tables[3].AsEnumerable().Select(x => x["AutoID"].ToString()).Distinct().Count() || dsSplitOrder.Tables[2].AsEnumerable().Sum(x => ConvertService.ConvertToInt(x["Quantity"])) != dsSplitOrder.Tables[3].AsEnumerable().Sum(x => ConvertService.ConvertToInt(x["Quantity"])))
                    {
                        result.Code = -2;
                        result.Message = "拆分订单原单货品数据变更，请刷新!";
                        return result;
                    }

                    //查询拆分订单
                    DataView dvSplitOrder = new DataView(dsRetailOrder.Tables[0]);
                    // Each distinct ID becomes one new order. This row count drives the main loop,
                    // the postage average and the cap check.
                    DataTable dtSplitOrder = dvSplitOrder.ToTable(true, "ID");
                    // This check runs after the completeness check, so an order that no longer
                    // qualifies can still surface as the goods-changed message first.
                    if (!(dsSplitOrder.Tables[0].Rows.Count > 0))
                    {
                        result.Code = -2;
                        result.Message = "未找到符合条件的拆分订单，请检查当前订单是否已删除，状态是否为未处理、未拆分、未合并!";
                        return result;
                    }
                    //订单数量限制
                    if (IsSplitNumControl)
                    {
                        // The cap comes from the KS2_RetailOrderSplitNum option. A value of 0 or
                        // below skips the cap entirely.
                        int splitOrderNumMax = ConvertService.ConvertToInt(new KS2_Commons().GetOptionsData("KS2_RetailOrderSplitNum"));
                        if (splitOrderNumMax > 0)
                        {
                            int splitOrderNum = dtSplitOrder.Rows.Count;
                            //  第一次拆分不占用第一单
                            int splitQtyByOldRetailOrderId = 0;
                            // The third column of the first input row is taken as the original
                            // order number. The same value is used again after the loop for the
                            // status recheck and the updates.
                            string roID = dsRetailOrder.Tables[0].Rows[0][2].ToString();
                            sbSql.Length = 0;
                            // This query returns a row only if the order already has a non-empty
                            // SplitRetailOrderID. The count comes from the two database functions
                            // named here.
                            sbSql.AppendLine("SELECT dbo.GetSplitQtyByOldRetailOrderID(dbo.GetOldRetailOrderIDBySplitRetailOrderID(A.RetailOrderID)) ");
                            sbSql.AppendLine("FROM KS2_RetailOrder A ");
                            sbSql.AppendLine("WHERE A.RetailOrderID = @RetailOrderID AND ISNULL(A.SplitRetailOrderID,'') <>''");
                            using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                            {
                                cmd.Connection = connection;
                                db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, roID);
                                splitQtyByOldRetailOrderId = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                            }
                            // If earlier splits exist, one of the new parts is not counted against
                            // the cap. For example, a cap of 5, 3 existing parts and 3 new IDs
                            // gives 3 - 1 = 2 counted, and 5 - 3 - 2 = 0 passes. A fourth ID would
                            // give -1 and return 500.
                            if (splitQtyByOldRetailOrderId > 0)
                            {
                                splitOrderNum--;
                            }
                            if (splitOrderNumMax - splitQtyByOldRetailOrderId - splitOrderNum < 0)
                            {
                                result.Code = 500;
                                result.Message = "拆分单数超过限制";
                                return result;
                            }
                        }
                    }
                    //获取店铺API信息
                    string customerid = dsSplitOrder.Tables[0].Rows[0]["KSCustomer_ID"].ToString();
                    string eorderid = dsSplitOrder.Tables[0].Rows[0]["EOrderID"].ToString();
                    string srid = dsSplitOrder.Tables[0].Rows[0][FIELD_RETAILORDERID].ToString();


                    // IsIdenticalSKUSplit is a per-shop option that defaults to false when it
                    // cannot be read as a bool.
                    bool isIdenticalSKUSplit = CustomConvert.ToBool(KS2_Commons.GetKSCustomerOptions(customerid, "IsIdenticalSKUSplit"), false);

                    if (!isIdenticalSKUSplit)
                    {
                        // Rows are grouped by (AutoID, ID) and then by AutoID. If any goods line
                        // appears under more than one ID, the split is refused. For example, line
                        // X with 1 under ID 1 and 1 under ID 2 fails, while X with 2 under ID 1
                        // alone passes.
                        if (dsRetailOrder.Tables[0].Select().GroupBy(s => new { AutoID = s["AutoID"].ToString(), ID = s["ID"].ToString() }).GroupBy(s => s.Key.AutoID).Where(s => s.Count() > 1).Count() > 0)
                        {
                            result.Code = -2;
                            result.Message = "同一个SKU多个数量不允许拆单!";
                            return result;
                        }
                    }

                    // The postage is split evenly, rounded to cents, and the last part takes the
                    // remainder. For example, 10.00 over 3 parts gives 3.33, 3.33 and 10.00 - 6.66
                    // = 3.34, so the parts always add up to the original.
                    decimal splitorder_post = ConvertToDecimal(dsSplitOrder.Tables[0].Rows[0]["PostFee"]);
                    decimal splitorder_ave = Math.Round(splitorder_post / dtSplitOrder.Rows.Count, 2);
                    decimal allpostfee = 0;
                    decimal allIntegral = 0;
                    decimal allBonus = 0;

                    // AccessThridPartType picks the flag: "1" sets isJDSplit, "2" sets
                    // isShuuSplit, and "6" sets isOMSSplit. Any other value, or no API row, leaves
                    // all three false.
                    DataRow drApiInfo = new KS2_Customer().GetApiInfo(customerid);
                    if (drApiInfo != null)
                    {
                        if (ConvertService.ConvertToString(drApiInfo["AccessThridPartType"]) == "1")
                        {
                            isJDSplit = true;
                        }
                        else if (ConvertService.ConvertToString(drApiInfo["AccessThridPartType"]) == "2")
                        {
                            // Type "2" only counts as isShuuSplit when the KS_JushuitanMode option
                            // is not "1". Otherwise that shop is split locally like one with no
                            // flag.
                            if (Fgs.DAL.OptionsSetNet.GetOptionDataByName("KS_JushuitanMode") != "1")
                            {
                                isShuuSplit = true;
                            }
                        }
                        else if (ConvertService.ConvertToString(drApiInfo["AccessThridPartType"]) == "6")
                        {
                            isOMSSplit = true;
                        }
                    }
                    if (isJDSplit || isShuuSplit || isOMSSplit)
                    {
                        jdOrderInfoList = new List<KS2_RetailOrderInfo>();
                    }
                    // The transaction starts only after all the read-only checks, so those earlier
                    // queries run outside it. With isJDSplit or isShuuSplit set, no statement
                    // below uses it.
                    transaction = connection.BeginTransaction();
                    for (int i = 0; i < dtSplitOrder.Rows.Count; i++)
                    {
                        decimal allsum = 0;

                        // The ID is spliced into a DataTable filter expression. Element [0] is the
                        // first header row for that ID, and a duplicate header row with a
                        // different Type or ToStockID would be ignored.
                        DataRow drorder = dsSplitOrder.Tables[0].Select("ID='" + dtSplitOrder.Rows[i][0]?.ToString() + "'")[0];
                        // The platform entry carries the shop, the platform order number and the
                        // original order number, plus a trimmed copy of each goods line added in
                        // the inner loop.
                        if (isJDSplit || isShuuSplit || isOMSSplit)
                        {
                            orderInfo = new KS2_RetailOrderInfo();
                            orderInfo.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();

                            orderInfo.KSCustomer_ID = customerid;
                            orderInfo.EOrderID = eorderid;
                            orderInfo.RetailOrderID = drorder[FIELD_RETAILORDERID].ToString();
                            if (isOMSSplit)
                            {
                                orderInfo.SplitRetailOrderID = srid;
                            }
                            jdOrderInfoList.Add(orderInfo);
                        }
                        KS2_RetailOrderInfo info = new KS2_RetailOrderInfo();
                        if (string.IsNullOrEmpty(ConvertService.ConvertToString(drorder["RetailOrderDate"])))
                        {
                            info.RetailOrderDate = null;
                        }
                        else
                        {
                            info.RetailOrderDate = ConvertToDateTime(drorder["RetailOrderDate"]);
                        }
                        info.Manual_ID = ConvertToString(drorder["Manual_ID"]);
                        info.PlatformID = ConvertToInt(drorder["PlatformID"]);
                        // For OMS shops, a non-empty platform order number gets a 1-based part
                        // suffix, so E100 becomes E100_1, E100_2 and so on. Other shops copy it
                        // unchanged.
                        if (!string.IsNullOrEmpty(drorder["EOrderID"].ToString()) & isOMSSplit)
                        {
                            info.EOrderID = drorder["EOrderID"].ToString() + "_" + (i + 1).ToString();
                        }
                        else
                        {
                            info.EOrderID = drorder["EOrderID"].ToString();
                        }

                        info.OrderStatusID = ConvertToInt(drorder["OrderStatusID"]);
                        info.KSCustomer_ID = drorder["KSCustomer_ID"].ToString();
                        info.SellerWarehouseAddress = drorder["SellerWarehouseAddress"].ToString();
                        info.SellerAlipayNo = drorder["SellerAlipayNo"].ToString();
                        info.SellerRemark = drorder["SellerRemark"].ToString();
                        info.BuyerNo = drorder["BuyerNo"].ToString();
                        info.BuyerAlipayNo = drorder["BuyerAlipayNo"].ToString();
                        info.BuyerRemark = drorder["BuyerRemark"].ToString();
                        info.BuyerEmail = drorder["BuyerEmail"].ToString();
                        info.PaymentTypeID = ConvertToInt(drorder["PaymentTypeID"]);
                        info.AlipayTradeNo = drorder["AlipayTradeNo"].ToString();
                        info.BusiManID = drorder["BusiManID"]?.ToString();

                        // This is the last-part remainder step of the postage split worked out
                        // above. It relies on allpostfee holding the sum of every earlier part.
                        if (i == dtSplitOrder.Rows.Count - 1)
                        {
                            info.PostFee = splitorder_post - allpostfee;
                        }
                        else
                        {
                            info.PostFee = splitorder_ave;
                            allpostfee += splitorder_ave;
                        }
                        if (string.IsNullOrEmpty(ConvertService.ConvertToString(drorder["PayTime"])))
                        {
                            info.PayTime = null;
                        }
                        else
                        {
                            info.PayTime = ConvertToDateTime(drorder["PayTime"]);
                        }
                        info.ReceiverName = drorder["ReceiverName"].ToString();
                        info.ReceiverState = drorder["ReceiverState"].ToString();
                        info.ReceiverCity = drorder["ReceiverCity"].ToString();
                        info.ReceiverDistrict = drorder["ReceiverDistrict"].ToString();
                        info.ReceiverStreet = drorder["ReceiverStreet"].ToString();
                        info.ReceiverAddress = drorder["ReceiverAddress"].ToString();
                        info.ReceiverZip = drorder["ReceiverZip"].ToString();
                        info.ReceiverMobile = drorder["ReceiverMobile"].ToString();
                        info.ReceiverPhone = drorder["ReceiverPhone"].ToString();
                        info.SellerFlag = ConvertToInt(drorder["SellerFlag"].ToString());
                        if (string.IsNullOrEmpty(ConvertService.ConvertToString(drorder["SendTime"])))
                        {
                            info.SendTime = null;
                        }
                        else
                        {
                            info.SendTime = ConvertToDateTime(drorder["SendTime"]);
                        }

                        info.NoteTypeID = ConvertToInt(drorder["NoteTypeID"]);
                        info.InvoiceTypeID = ConvertToInt(drorder["InvoiceTypeID"]);
                        info.InvoiceTitle = drorder["InvoiceTitle"].ToString();
                        info.InvoiceContent = drorder["InvoiceContent"].ToString();
                        info.IsPaymentReceived = drorder["IsPaymentReceived"].ToString() == "1" ? true : false;
                        if (string.IsNullOrEmpty(ConvertService.ConvertToString(drorder["ConfimTime"])))
                        {
                            info.ConfimTime = null;
                        }
                        else
                        {
                            info.ConfimTime = ConvertToDateTime(drorder["ConfimTime"]);
                        }

                        // The modification time is this server's clock at copy time, not the
                        // original order's value.
                        info.Modi_Date = DateTime.Now;
                        info.Operator = drorder["Operator"].ToString();
                        info.OperatorStatusID = ConvertToInt(drorder["OperatorStatusID"]);
                        info.OperatorRemark = drorder["OperatorRemark"].ToString();
                        info.PrintOperator = drorder["PrintOperator"].ToString();
                        info.IsAutoPosted = drorder["IsAutoPosted"].ToString() == "1" ? true : false;
                        info.IsLock = drorder["IsLock"].ToString() == "1" ? true : false;
                        // Each part points back to the original through SplitRetailOrderID. The
                        // queries after the loop find and delete parts by this column.
                        info.SplitRetailOrderID = drorder[FIELD_RETAILORDERID].ToString();
                        // These two values come from the Type-dependent CASE columns in the header
                        // query.
                        info.Customer_id = drorder["Customer_id"].ToString();
                        info.Warehouse_No = drorder["Warehouse_No"].ToString();
                        info.Vip = drorder["Vip"].ToString();
                        info.LogisticsID = drorder["LogisticsID"].ToString();
                        info.IsFx = ConvertService.ConvertToBool(drorder["IsFx"]);
                        info.FxSellerNick = drorder["FxSellerNick"].ToString();
                        info.TCOrderID = drorder["TCOrderID"].ToString();
                        info.CheckCustomer_ID = drorder["CheckCustomer_ID"].ToString();
                        info.OrderDownCustomer = drorder["OrderDownCustomer"].ToString();
                        info.OnlineArea_ID = drorder["OnlineArea_ID"].ToString();
                        info.SaleTypeID = ConvertService.ConvertToInt(drorder["SaleTypeID"]);
                        info.EExpressType = ConvertService.ConvertToInt(drorder["EExpressType"]);
                        info.ReceiverAddressEncrypt = drorder["ReceiverAddressEncrypt"].ToString();
                        info.ReceiverMobileEncrypt = drorder["ReceiverMobileEncrypt"].ToString();
                        info.ReceiverMobileStringIndex = drorder["ReceiverMobileStringIndex"].ToString();
                        info.ReceiverPhoneStringIndex = drorder["ReceiverPhoneStringIndex"].ToString();
                        info.ReceiverPhoneEncrypt = drorder["ReceiverPhoneEncrypt"].ToString();
                        info.ReceiverNameEncrypt = drorder["ReceiverNameEncrypt"].ToString();
                        info.ReceiverNameStringIndex = drorder["ReceiverNameStringIndex"].ToString();
                        info.ReceiverAddressStringIndex = drorder["ReceiverAddressStringIndex"].ToString();

                        info.ForbiddingDelivery = ConvertService.ConvertToInt(drorder["ForbiddingDelivery"]);
                        info.OrderType = ConvertToInt(drorder["OrderType"]);

                        info.VerificationCode = CustomConvert.ToString<object>(drorder["VerificationCode"], null);
                        info.FenXiaoMan = drorder["FenXiaoMan"].ToString();
                        info.SecondFenXiaoMan = drorder["SecondFenXiaoMan"].ToString();
                        List<KS2_RetailOrderGoodsInfo> listGoods = new List<KS2_RetailOrderGoodsInfo>();
                        // The goods rows are picked by the same ID filter as the header, and their
                        // quantities are already summed per goods line by the batch query.
                        DataRow[] drgoods = dsSplitOrder.Tables[1].Select("ID='" + dtSplitOrder.Rows[i][0]?.ToString() + "'");
                        for (int j = 0; j < drgoods.Length; j++)
                        {
                            KS2_RetailOrderGoodsInfo goodsInfo = new KS2_RetailOrderGoodsInfo();
                            DataRow dr = drgoods[j];
                            goodsInfo.BarCode = dr["BarCode"].ToString();
                            goodsInfo.Goods_No = dr["Goods_No"].ToString();
                            goodsInfo.ColorID = dr["ColorID"].ToString();
                            goodsInfo.Long = dr["Long"].ToString();
                            goodsInfo.Size = dr["Size"].ToString();
                            goodsInfo.Quantity = ConvertToInt(dr["Quantity"]);
                            goodsInfo.WebGoodsName = dr["WebGoodsName"].ToString();
                            goodsInfo.SkuPropertiesName = dr["SkuPropertiesName"].ToString();
                            goodsInfo.UnitPrice = ConvertToDecimal(dr["UnitPrice"]);
                            goodsInfo.DiscountPrice = ConvertToDecimal(dr["DiscountPrice"]);
                            goodsInfo.Discount = ConvertToDecimal(dr["Discount"]);
                            // TotalFee is recomputed from the part's own quantity and not taken
                            // from the stored line total. For example, 2 × 49.50 gives 99.00 even
                            // if the original line held 4 units.
                            goodsInfo.TotalFee = ConvertToDecimal(dr["DiscountPrice"]) * ConvertToInt(dr["Quantity"]);
                            goodsInfo.RefundID = dr["RefundID"].ToString();
                            goodsInfo.RefundStatus = dr["RefundStatus"].ToString();
                            goodsInfo.RefundAmount = ConvertToDecimal(dr["RefundAmount"].ToString());
                            if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["RefundApplyTime"])))
                            {
                                goodsInfo.RefundApplyTime = null;
                            }
                            else
                            {
                                goodsInfo.RefundApplyTime = ConvertToDateTime(dr["RefundApplyTime"].ToString());
                            }
                            goodsInfo.RefundReason = dr["RefundReason"].ToString();
                            goodsInfo.EOrderGoodsID = dr["EOrderGoodsID"].ToString();
                            goodsInfo.WebBarcodeNum = dr["WebBarcodeNum"].ToString();
                            goodsInfo.WebGoodsNum = dr["WebGoodsNum"].ToString();
                            goodsInfo.IsGiftGoods = ConvertService.ConvertToBool(dr["IsGiftGoods"]);

                            goodsInfo.PriorityDelivery = ConvertService.ConvertToBool(dr["PriorityDelivery"]);
                            goodsInfo.QualityCheckFlag = ConvertService.ConvertToBool(dr["QualityCheckFlag"]);
                            goodsInfo.ProblemDesc = ConvertService.ConvertToString(dr["ProblemDesc"]);
                            goodsInfo.OrderLabel = ConvertService.ConvertToString(dr["OrderLabel"]);

                            listGoods.Add(goodsInfo);

                            // allsum is this part's goods total. It feeds PaymentAmount and the
                            // points and bonus shares.
                            allsum = allsum + goodsInfo.TotalFee;

                            // The platform copy keeps only BarCode, Quantity and EOrderGoodsID for
                            // each line.
                            if (isJDSplit || isShuuSplit || isOMSSplit)
                            {
                                KS2_RetailOrderGoodsInfo goodInfo = new KS2_RetailOrderGoodsInfo();
                                goodInfo.BarCode = goodsInfo.BarCode;
                                goodInfo.Quantity = goodsInfo.Quantity;
                                goodInfo.EOrderGoodsID = goodsInfo.EOrderGoodsID;
                                orderInfo.KS2_RetailOrderGoods.Add(goodInfo);
                            }
                        }
                        info.KS2_RetailOrderGoods = listGoods;
                        // Promotion details are not carried over, and each part starts with an
                        // empty list.
                        info.PromotionDetails = new List<KS2_RetailOrderPromotion>();
                        // The part's payment is its goods total plus its postage share, not a
                        // share of the original PaymentAmount.
                        info.PaymentAmount = allsum + info.PostFee;

                        info.DefaultCheckCustomer_ID = drorder["DefaultCheckCustomer_ID"].ToString();
                        info.BuyerAlipayNoEncrypt = drorder["BuyerAlipayNoEncrypt"].ToString();
                        info.BuyerAlipayNoStringIndex = drorder["BuyerAlipayNoStringIndex"].ToString();
                        info.BuyerEmailEncrypt = drorder["BuyerEmailEncrypt"].ToString();
                        info.BuyerEmailStringIndex = drorder["BuyerEmailStringIndex"].ToString();
                        info.BuyerNoEncrypt = drorder["BuyerNoEncrypt"].ToString();
                        info.BuyerNoStringIndex = drorder["BuyerNoStringIndex"].ToString();
                        // Points and bonus follow the postage pattern: earlier parts get a
                        // proportional share, and the last part takes the remainder so the totals
                        // match the original.
                        if (i == dtSplitOrder.Rows.Count - 1)
                        {
                            info.Integral_Money = Math.Round(ConvertToDecimal(drorder["Integral_Money"]) - allIntegral, 2);
                            info.Bouns_Money = Math.Round(ConvertToDecimal(drorder["Bouns_Money"]) - allBonus, 2);
                        }
                        else
                        {
                            // Each share is the original amount times allsum over (original
                            // PaymentAmount minus original postage), with the ratio set to 0 when
                            // that base is 0. For example, points 20, payment 110 and postage 10
                            // give a base of 100, so a part with goods worth 30 gets 6.00.
                            info.Integral_Money = Math.Round(ConvertToDecimal(drorder["Integral_Money"]) * (ConvertToDecimal(drorder["PaymentAmount"]) - splitorder_post == 0 ? 0 : (allsum / (ConvertToDecimal(drorder["PaymentAmount"]) - splitorder_post))), 2);
                            allIntegral += info.Integral_Money;
                            info.Bouns_Money = Math.Round(ConvertToDecimal(drorder["Bouns_Money"]) * (ConvertToDecimal(drorder["PaymentAmount"]) - splitorder_post == 0 ? 0 : (allsum / (ConvertToDecimal(drorder["PaymentAmount"]) - splitorder_post))), 2);
                            allBonus += info.Bouns_Money;
                        }

                        info.OAID = ConvertService.ConvertToString(drorder["OAID"]);
                        info.SendLimitDate = CustomConvert.ToDateTimeOrNull(drorder["SendLimitDate"]);

                        info.DeliveryMode = CustomConvert.ToInt16OrNull(drorder["DeliveryMode"]);
                        info.BuyerOpenId = drorder["BuyerOpenId"].ToString();
                        info.ParentEOrderID = drorder["ParentEOrderID"].ToString();
                        info.IsRestore = ConvertService.ConvertToBool(drorder["IsRestore"]);
                        info.LastSortingStockID = drorder["LastSortingStockID"].ToString();
                        info.PriorityDelivery = ConvertService.ConvertToBool(drorder["PriorityDelivery"]);
                        info.QualityCheckFlag = ConvertService.ConvertToBool(drorder["QualityCheckFlag"]);
                        info.PackingRequirement = ConvertService.ConvertToString(drorder["PackingRequirement"]);
                        info.DeliveryToDoor = ConvertService.ConvertToBool(drorder["DeliveryToDoor"]);
                        info.IsManual = ConvertService.ConvertToBool(drorder["IsManual"]);
                        info.Entrance = ConvertService.ConvertToString(drorder["Entrance"]);
                        info.OutOrderNo = ConvertService.ConvertToString(drorder["OutOrderNo"]);
                        info.OutWaybillOrderCode = ConvertService.ConvertToString(drorder["OutWaybillOrderCode"]);
                        info.OutAppId = ConvertService.ConvertToString(drorder["OutAppId"]);
                        info.remoteServiceType = ConvertService.ConvertToString(drorder["RemoteServiceType"]);
                        info.ThirdParty_WarehouseCode = ConvertService.ConvertToString(drorder["ThirdParty_WarehouseCode"]);
                        if (existMaiBusinessPerson)
                        {
                            info.MaiBusinessPerson = ConvertService.ConvertToString(drorder["MaiBusinessPerson"]);
                        }
                        

                        // Parts are inserted here for OMS shops and for shops with no flag. For
                        // OMS, the platform entry then takes whatever RetailOrderID the insert
                        // left on info, replacing the original order number.
                        if (!(isJDSplit || isShuuSplit))
                        {
                            InsertByEntityForTransaction(db, connection, transaction, info);//插入原拆单
                            if (isOMSSplit)
                            {
                                orderInfo.RetailOrderID = info.RetailOrderID;
                            }
                        }


                    }


                    // The status recheck, marking the original and logging only happen on the same
                    // path that inserted parts.
                    if (!(isJDSplit || isShuuSplit))
                    {
                        string srid_temp = dsRetailOrder.Tables[0].Rows[0][2].ToString();
                        int dealNum = 0;
                        // 校验状态
                        sbSql.Length = 0;
                        // Inside the transaction the original is checked again. A row here means
                        // it changed after the first query, and that change is treated as a
                        // conflict.
                        sbSql.AppendLine("SELECT 1 FROM KS2_RetailOrder WHERE RetailOrderID=@RetailOrderID AND (OperatorStatusID!=0 OR ISNULL(IsSplit,0) <> 0 OR ISNULL(IsMerge,0) <> 0)");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = connection; cmd.Transaction = transaction;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, srid_temp);
                            dealNum = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                        }

                        // dealNum is 1 when the original is no longer open and 0 when it is still
                        // unprocessed, unsplit and unmerged.
                        if (dealNum == 0)
                        {
                            //生成拆分新单后更新原单为已拆分
                            string splitNewOrderIDs = string.Empty;
                            List<string> splitNewOrderIDList = new List<string>();

                            sbSql.Length = 0;
                            sbSql.AppendLine("UPDATE KS2_RetailOrder SET IsSplit=1 WHERE RetailOrderID=@RetailOrderID");
                            // The SQL text is written to both safe logs before it runs, with the
                            // user number. The same pair of calls precedes each write below.
                            _dalKS2_JDSafe.InsertJDSafeLog("KS2_RetailOrderProcess", "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                            _dalKS2_SafeLog.InsertSafeLog("KS2_RetailOrderProcess", -1, "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                            using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                            {
                                cmd.Connection = connection; cmd.Transaction = transaction;
                                db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, srid_temp);
                                cmd.ExecuteNonQuery();
                            }
                            //获取原单的已合并订单号
                            sbSql.Length = 0;
                            sbSql.AppendLine("SELECT RetailOrderID FROM KS2_RetailOrder ");
                            // This finds the new parts through their SplitRetailOrderID. The
                            // original's own row has just been set to IsSplit=1, so the filter
                            // drops it.
                            sbSql.AppendLine("WHERE SplitRetailOrderID=@RetailOrderID AND ISNULL(IsSplit,0)<>1");
                            using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                            {
                                cmd.Connection = connection; cmd.Transaction = transaction;
                                db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, srid_temp);
                                using (IDataReader dr = cmd.ExecuteReader())
                                {
                                    while (dr.Read())
                                    {
                                        splitNewOrderIDList.Add(ConvertService.ConvertToString(dr[0]));
                                        // splitNewOrderIDs builds up as a comma-led list such as
                                        // ",A,B,C", which is trimmed when the remarks are written.
                                        splitNewOrderIDs = splitNewOrderIDs + "," + ConvertService.ConvertToString(dr[0]);
                                    }
                                }
                            }
                            sbSql.Length = 0;

                            // One INSERT is built per part, each with its own numbered parameters.
                            // Operator and ModifyTime are shared, and all the inserts run as a
                            // single command.
                            for (int k = 0; k < splitNewOrderIDList.Count; k++)
                            {
                                sbSql.AppendLine("INSERT KS2_RetailOrderRemarkLog");
                                sbSql.AppendLine("     (AutoID,RetailOrderID,Remark,Operator,ModifyTime)");
                                sbSql.AppendFormat(" VALUES( newID(),@RetailOrderID{0},@Remark{0}", k);
                                sbSql.AppendFormat("           ,@Operator,@ModifyTime)");
                            }
                            // 操作记入日志区
                            if (sbSql.Length > 0)
                            {
                                _dalKS2_JDSafe.InsertJDSafeLog("KS2_RetailOrderProcess", "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                                _dalKS2_SafeLog.InsertSafeLog("KS2_RetailOrderProcess", -1, "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                                {
                                    cmd.Connection = connection; cmd.Transaction = transaction;
                                    for (int k = 0; k < splitNewOrderIDList.Count; k++)
                                    {
                                        string item = splitNewOrderIDList[k];
                                        db.AddInParameter(cmd, "RetailOrderID" + k, DbType.String, item);
                                        // Each remark names the original and the other parts. With
                                        // parts A, B and C, the text for B strips "B" from "A,B,C"
                                        // and lists "A,,C".
                                        db.AddInParameter(cmd, "Remark" + k, DbType.String, "订单拆分,拆分订单号：\"" + srid_temp + "\",同单拆分订单有:" + splitNewOrderIDs.Substring(1).Replace(item, ""));
                                    }
                                    db.AddInParameter(cmd, "Operator", DbType.String, userNo);
                                    db.AddInParameter(cmd, "ModifyTime", DbType.DateTime, DateTime.Now);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        else
                        {
                            // 删除拆分的订单
                            sbSql.Length = 0;
                            // When the status check fails, the original is kept and the
                            // transaction is rolled back, which undoes the inserted parts and
                            // this DELETE, and code 500 is returned.
                            sbSql.AppendLine("DELETE FROM  KS2_RetailOrder");
                            // Only part rows are deleted: the RetailOrderID filter keeps the
                            // original row, even if its SplitRetailOrderID points to itself.
                            sbSql.AppendLine("WHERE SplitRetailOrderID=@RetailOrderID ");
                            sbSql.AppendLine("  AND RetailOrderID !=@RetailOrderID");

                            _dalKS2_JDSafe.InsertJDSafeLog("KS2_RetailOrderProcess", "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                            _dalKS2_SafeLog.InsertSafeLog("KS2_RetailOrderProcess", -1, "", userNo, "", "SQL", DateTime.Now, "", "", sbSql.ToString());
                            using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                            {
                                cmd.Connection = connection; cmd.Transaction = transaction;
                                db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, srid_temp);
                                cmd.ExecuteNonQuery();
                            }

                            // Code 500 here also blocks the JSON result below, so the caller gets
                            // this message instead.
                            result.Code = 500;
                            result.Message = "当前拆分订单状态不为未处理、未拆分、未合并，不允许拆分！";
                        }
                        // The outcome depends on the recheck: the transaction commits when the
                        // original was still open and rolls back otherwise. Clearing the variable
                        // means nothing below touches this transaction again.
                        if (dealNum == 0) { transaction.Commit(); } else { transaction.Rollback(); }
                        transaction = null;
                    }
                    // For flagged shops a non-500 result becomes Code -1, with the platform
                    // entries as JSON in Message. For OMS the parts are already committed at this
                    // point. For the other two flags nothing was written, and the JSON is the only
                    // output.
                    if ((isJDSplit || isShuuSplit || isOMSSplit) && result.Code != 500)
                    {
                        result.Code = -1;
                        result.Message = JsonConvert.SerializeObject(jdOrderInfoList);
                    }
                    return result;
                }
            }
            catch (Exception exp)
            {
                // The SQL text built last is saved with the exception to help find the failing
                // step, and the exception is then thrown again to the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(SplitRetailOrderWithResult)", exp, sbSql.ToString());
                throw exp;
            }
        }
        #endregion
    }
}
