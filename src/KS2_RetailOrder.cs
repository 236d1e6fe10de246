/*
 * Reads and saves retail orders through the db database object and returns each query result as a
 * named DataTable inside one DataSet. SelectByID opens one connection and runs a series of
 * parameterized queries on it: order header, goods, customer, change logs, promotions, the buyer's
 * earlier orders, related bills, expected arrivals and VIP data. For the expected arrivals it
 * calls GetRenoticeTable with a temporary table of order IDs. The narrower Select methods each
 * return one renamed table. Save stamps a new bill number or checks the existing order's status,
 * may prepare gift handling, then writes the header and child tables in one transaction before a
 * final status check and commit.
 */
using System;

using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using System.Text;

using Newtonsoft.Json;
using System.Linq;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.Commons;

using Torvoza.Fgs.DAL.Common;

namespace Torvoza.Kingshop.NewDal
{
	public partial class KS2_RetailOrder
    {
        /// <summary>
        /// 零售订单
        /// </summary>
        private const string TABLE_KS2_RetailOrder = "KS2_RetailOrder";
        /// <summary>
        /// 零售订单货品
        /// </summary>
        private const string TABLE_KS2_RetailOrderGOODS = "KS2_RetailOrderGoods";
        /// <summary>
        /// 零售订单客户
        /// </summary>
        private const string TABLE_KS2_RetailOrderCUSTOMER = "KS2_RetailOrderCustomer";
        /// <summary>
        /// 零售订单修改记录
        /// </summary>
        private const string TABLE_KS2_RetailOrderLOG = "KS2_RetailOrderLog";
        /// <summary>
        /// 零售订单数量修改记录
        /// </summary>
        private const string TABLE_KS2_RetailOrderQUANTITYLOG = "KS2_RetailOrderQuantityLog";
        /// <summary>
        /// 零售订单備註修改记录
        /// </summary>
        private const string TABLE_KS2_RetailOrderREMARKLOG = "KS2_RetailOrderRemarkLog";
        private const string FIELD_RETAILORDERID = "RetailOrderID";

        /// <summary>
        /// 查询零售订单
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet SelectByID(string retailOrderID)
        {
            // Passing false makes the overload load the full order tables as well as the buyer
            // history, related bills, expected arrivals and VIP data.
            return SelectByID(retailOrderID,false);
        }

        /// <summary>
        /// 查询零售订单
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet SelectByID(string retailOrderID,bool fromOrderProcess)
        {
            // One builder is reused for every statement, and each step clears it with Length = 0
            // first. The catch block logs whatever text the builder last held, which points to the
            // query that failed.
            StringBuilder sbSql = new StringBuilder();
            DataSet myDataSet = new DataSet();
            try
            {
                // All queries share this connection. This matters for the temporary tables created
                // further down, because later statements on the same cnn refer to the ID table and
                // the renotice tables only by name.
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();
                    
                    // When fromOrderProcess is true, the seven order tables (header, goods,
                    // customer, three logs, promotions) are skipped. Callers then get only the
                    // history, related-bill, expected-arrival and CustomerVip tables and must not
                    // look up the others by name.
                    if (!fromOrderProcess)
                    {
                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT A.*, B.KSCustomer_ID, B.SellerNo, C.Abbrev, C.Customer_Na, D.Warehouse_Na,B.EExpressType, B.Customer_ID DefaultSaleCustomer_ID");
                        // StockId, StockName and StockType choose between warehouse and customer.
                        // A null or empty Customer_Id gives Warehouse_No, the warehouse name and
                        // type 1. A value such as 'C01' gives 'C01', the customer name and type 2.
                        // ISNULL(...,'') makes empty strings count as null here.
                        sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN A.Warehouse_No ELSE A.Customer_Id END AS StockId");
                        sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN D.Warehouse_Na ELSE C.Customer_Na END AS StockName");
                        sbSql.AppendLine(",CASE WHEN ISNULL(A.Customer_Id,'')='' THEN 1 ELSE 2 END AS StockType");
                        
                        // LEFT JOINs keep the header row even when the shop customer, customer or
                        // warehouse lookup has no match; those columns are then null.
                        sbSql.AppendLine(" FROM vKS2_RetailOrder A LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                        sbSql.AppendLine("                        LEFT JOIN Customer C ON A.Customer_ID = C.Customer_ID");
                        sbSql.AppendLine("                        LEFT JOIN Warehouse D ON A.Warehouse_No = D.Warehouse_No");
                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            // The result is copied because the table belongs to the DataSet that
                            // ExecuteDataSet created, and a DataTable cannot sit in two DataSets.
                            // The copy is renamed so callers can find it by table name.
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrder;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        // Goods rows carry two prices: B.UnitPrice is the list price from Goods,
                        // while the order line's own UnitPrice comes back as Price. rs.MappingData
                        // is looked up through MappingID and is null when RefundStatus has no
                        // mapping.
                        sbSql.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.EOrderGoodsID,A.BarCode,rs.MappingData,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName");
                        sbSql.AppendLine(",B.UnitPrice,A.UnitPrice Price ,A.DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus,A.IsGiftGoods");
                        sbSql.AppendLine("       , B.Goods_Name, C.Color ,B.HelpRemember,B.Range,B.Pattern,B.Item, A.WebBarcodeNum, A.WebGoodsNum");
                        sbSql.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                        sbSql.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                        sbSql.AppendLine("                            LEFT JOIN KS2_OrderGoodsRefundStatus rs ON A.RefundStatus = rs.MappingID");

                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrderGOODS;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        // Customer rows keep all their own columns plus the customer's
                        // abbreviation. A row whose Customer_ID is not in Customer still appears,
                        // with a null Abbrev.
                        sbSql.AppendLine("SELECT A.*, B.Abbrev");
                        sbSql.AppendLine(" FROM KS2_RetailOrderCustomer A LEFT JOIN Customer B ON A.Customer_ID = B.Customer_ID");
                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrderCUSTOMER;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        // The three log queries use an INNER JOIN on [Right] by Operator = UserNo.
                        // A log row whose operator has no matching user is therefore left out of
                        // the result rather than shown with a blank name.
                        sbSql.AppendLine("SELECT A.AutoID,A.ItemName,A.ModifyTime,A.NewValue,A.OldValue,A.Operator,B.UserName,A.RetailOrderID");
                        sbSql.AppendLine(" FROM KS2_RetailOrderLog A");
                        sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrderLOG;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT A.AutoID,A.Barcode,A.ColorID,A.Goods_No,A.Long,A.ModifyTime,A.Operator,B.UserName,A.Quantity,A.Remark,A.RetailOrderID,A.Size,A.WebGoodsName");
                        sbSql.AppendLine(" FROM KS2_RetailOrderQuantityLog A");
                        sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrderQUANTITYLOG;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT A.AutoID,A.ModifyTime,A.Operator,B.UserName,A.Remark,A.RetailOrderID ");
                        sbSql.AppendLine(" FROM KS2_RetailOrderRemarkLog A");
                        sbSql.AppendLine(" INNER JOIN [Right] B ON A.Operator=B.UserNo");
                        sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = TABLE_KS2_RetailOrderREMARKLOG;
                            myDataSet.Tables.Add(myDataTable);
                        }
                        sbSql.Length = 0;
                        // Promotions come back under the literal table name
                        // KS2_RetailOrderPromotion; Save neither stamps nor writes this table.
                        sbSql.AppendLine("SELECT A.AutoID,A.RetailOrderID,A.PromotionName,A.DiscountAmount,A.GiftItemName,A.GiftItemQuantity");
                        sbSql.AppendLine("FROM KS2_RetailOrderPromotion A");
                        sbSql.AppendLine("WHERE A.RetailOrderID = @RetailOrderID");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = cnn;
                            db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                            DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                            myDataTable.TableName = "KS2_RetailOrderPromotion";
                            myDataSet.Tables.Add(myDataTable);
                        }
                    }
                    /*================= 查询买家历史销售数据 =================*/
                    string BuyerNoStringIndex = string.Empty;
                    string BuyerOpenId = string.Empty;
                    // The two other buyer identifiers come back through the ref arguments.
                    // Together with BuyerNo they decide which earlier orders count as the same
                    // buyer's.
                    string BuyerNo = GetBuyerNoByRetailOrderID(retailOrderID, ref BuyerNoStringIndex, ref BuyerOpenId);                    
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT ");
                    // When all three identifiers are blank, TOP 0 returns an empty table that
                    // still has the normal columns. Without it, ISNULL(...,'') = '' on each
                    // identifier would match every order that has no buyer data.
                    if (string.IsNullOrWhiteSpace(BuyerNo) && string.IsNullOrWhiteSpace(BuyerNoStringIndex) && string.IsNullOrWhiteSpace(BuyerOpenId))
                    {
                        sbSql.AppendLine(" TOP 0 ");
                    }
                    sbSql.AppendLine("A.RetailOrderDate, B.Goods_No, C.Goods_Name, B.Quantity, C.UnitPrice, B.Discount, B.DiscountPrice");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = B.RetailOrderID");
                    sbSql.AppendLine("                       INNER JOIN Goods C ON B.Goods_No = C.Goods_no");
                    // All three identifiers must match at once, with null and empty treated alike.
                    // The current order, merged or split orders and orders with ExchangeStatus 1
                    // are excluded, and the newest orders come first.
                    sbSql.AppendLine(" WHERE ISNULL(A.BuyerNo,'') = @BuyerNo AND ISNULL(A.BuyerNoStringIndex,'') = @BuyerNoStringIndex AND ISNULL(A.BuyerOpenId,'') = @BuyerOpenId");
                    sbSql.AppendLine("     AND A.RetailOrderID <> @RetailOrderID");
                    sbSql.AppendLine("   AND ISNULL(A.IsMerge,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.IsSplit,0) = 0");
                    sbSql.AppendLine("   AND ISNULL(A.ExchangeStatus,0) <> 1");
                    sbSql.AppendLine(" ORDER BY A.RetailOrderDate DESC, B.Goods_No;");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = cnn;
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, BuyerNo);
                        db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, BuyerNoStringIndex);
                        db.AddInParameter(cmd, "BuyerOpenId", DbType.AnsiString, BuyerOpenId);
                        DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        myDataTable.TableName = "KS2_RetailOrderHistoryData";
                        myDataSet.Tables.Add(myDataTable);
                    }
                    /*================= 查询关联单据 =================*/
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT");
                    // TOP 0 again yields an empty table with the usual columns. The WHERE clause
                    // also rejects empty IDs, so a blank ID never matches rows whose RetailOrderID
                    // is empty.
                    if (string.IsNullOrWhiteSpace(retailOrderID))
                    {
                        sbSql.AppendLine(" TOP 0 ");
                    }
                    sbSql.AppendLine("DisplayIndex, BillTypeID, BillType, BillID, Manual_ID, BillDate");
                    sbSql.AppendLine(" FROM vKS2_RetailOrderRelationBill");
                    sbSql.AppendLine(" WHERE RetailOrderID = @RetailOrderID  AND  ISNULL(RetailOrderID,'')<>'' ");
                    // Rows are ordered by DisplayIndex and then BillDate, so bill types keep a
                    // fixed display order, with dates ascending within each type.
                    sbSql.AppendLine(" ORDER BY DisplayIndex, BillDate;");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = cnn;
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        myDataTable.TableName = "KS2_RetailOrderRelationBill";
                        myDataSet.Tables.Add(myDataTable);
                    }
                    /*================= 预计到货 =================*/
                    string TbretailOrderID = Torvoza.Core.DatabaseService.NewTempTableName();
                    // The ID is bound as a parameter; only the table name is concatenated. For a
                    // blank ID, TOP 0 still creates the table with its RetailOrderID column but no
                    // rows, so the renotice lookup finds nothing.
                    string tempTableSql = "SELECT " + (string.IsNullOrWhiteSpace(retailOrderID) ? " TOP 0 " : "") + " @RetailOrderID AS RetailOrderID INTO [" + TbretailOrderID + "]";
                    using (DbCommand cmd = db.GetSqlStringCommand(tempTableSql))
                    {
                        cmd.Connection = cnn;
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        // ExecuteNonQuery only creates and fills the table; nothing is read back
                        // at this step.
                        cmd.ExecuteNonQuery();
                    }
                    // Returns the name of the table that holds the expected-arrival rows after
                    // size conversion; the SELECT below reads from that name.
                    string ResultTable = GetRenoticeTable(db, cnn, TbretailOrderID);

                    sbSql.Length = 0;
                    // Size and Quantity are read here even though the SELECT INTO in
                    // GetRenoticeTable does not name them. They must therefore come from the size
                    // column list or the conversion step there.
                    sbSql.AppendLine("SELECT RetailOrderID,RenoticeID, Esti_Date, Remark, Goods_No, Goods_Name, ColorID, Long, Size, Quantity");
                    sbSql.AppendLine("     , UnitPrice, Discount, BalancePrice, Warehouse_No, Warehouse_Na, Receipt_Date, PuReceiptID");
                    sbSql.AppendLine(" FROM [" + ResultTable + "]");
                    sbSql.AppendLine(" ORDER BY Esti_Date, RenoticeID, Goods_No, ColorID, Long, Size");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = cnn;
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        myDataTable.TableName = "KS2_RetailOrderRenoticeData";
                        myDataSet.Tables.Add(myDataTable);
                    }


                    //vip   客户信息
                    sbSql.Length = 0;
                    // The INNER JOIN on VIP means that an order without a VIP, or whose VIP has no
                    // CustomerVIP row, gives an empty CustomerVip table.
                    sbSql.AppendLine("SELECT DISTINCT B.RetailOrderID,A.VIP,A.Name,A.Sex,A.BirthDate,B.BuyerNo,B.ReceiverState,B.ReceiverCity,B.ReceiverDistrict,B.ReceiverStreet");
                    sbSql.AppendLine("	,B.ReceiverZip,B.ReceiverAddress,A.Email,B.ReceiverPhone,B.ReceiverMobile,B.BuyerNo,A.QQ ");
                    sbSql.AppendLine("FROM CustomerVIP A");
                    sbSql.AppendLine("INNER JOIN KS2_RetailOrder B ON A.VIP=B.VIP");
                    sbSql.AppendLine(" WHERE  RetailOrderID =  @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = cnn;
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, BuyerNoStringIndex);
                        DataTable myDataTable = db.ExecuteDataSet(cmd).Tables[0].Copy();
                        myDataTable.TableName = "CustomerVip";
                        myDataSet.Tables.Add(myDataTable);
                    }


                    return myDataSet;
                }
            }
            catch (System.Exception ex)
            {
                // The log entry carries the last SQL text built before the failure; the exception
                // is then passed on to the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(SelectByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查询零售订单（明细）
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet SelectDetailByID(string retailOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();

                    sbSql.Length = 0;
                    // All goods-line columns come back with the goods name and colour. The LEFT
                    // JOINs keep lines whose goods or colour has no match.
                    sbSql.AppendLine("SELECT A.*, B.Goods_Name, C.Color");
                    sbSql.AppendLine(" FROM KS2_RetailOrderGoods A LEFT JOIN Goods B ON A.Goods_No = B.Goods_No");
                    sbSql.AppendLine("                            LEFT JOIN vGoodsColor C ON A.Goods_No = C.Goods_No AND A.ColorID = C.ColorID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID;");
                    // The command is not tied to cnn; Enterprise Library's ExecuteDataSet(cmd)
                    // gets a connection from db itself. The DataSet it creates is returned with
                    // its first table renamed.
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        myDataSet.Tables[0].TableName = TABLE_KS2_RetailOrderGOODS;
                        return myDataSet;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(SelectDetailByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查询订单发货信息
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet SelectDeliveryByID(string retailOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();

                    sbSql.Length = 0;
                    // Returns only the header columns needed for delivery, including each receiver
                    // field's StringIndex column and OAID, under the header table name.
                    sbSql.AppendLine("SELECT A.RetailOrderID, A.IsFx, A.OrderStatusID, A.SplitRetailOrderID, A.PaymentTypeID, A.OrderType,A.ActivityID,A.KSCustomer_ID,A.EOrderID");
                    sbSql.AppendLine("        , A.ReceiverName, A.ReceiverNameStringIndex, A.ReceiverMobile, A.ReceiverMobileStringIndex");
                    sbSql.AppendLine("        , A.ReceiverPhone, A.ReceiverPhoneStringIndex, A.ReceiverState, A.ReceiverCity, A.ReceiverDistrict");
                    sbSql.AppendLine("        , A.ReceiverStreet, A.ReceiverAddress, A.ReceiverAddressStringIndex");
                    sbSql.AppendLine("        , A.OAID");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        myDataSet.Tables[0].TableName = TABLE_KS2_RetailOrder;
                        return myDataSet;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(SelectDeliveryByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查询订单发货信息
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public DataSet OtherSelectDeliveryByID(string retailOrderID, string EOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection cnn = db.CreateConnection())
                {
                    cnn.Open();

                    sbSql.Length = 0;
                    // The branch depends on whether any order lists this one as its
                    // MergeRetailOrderID. If so, the merged source order with the given EOrderID
                    // supplies ActivityID. Otherwise the order whose ID
                    // DBO.GetOldRetailOrderIDBySplitRetailOrderID returns for this order is
                    // joined. In both cases a null or empty source ActivityID falls back to the
                    // order's own.
                    sbSql.AppendLine("IF EXISTS (SELECT 1 FROM KS2_RetailOrder EA WHERE EA.MergeRetailOrderID=@RetailOrderID)");
                    sbSql.AppendLine(" BEGIN");
                    // Both branches select the same columns in the same order, so the caller
                    // always sees one table shape. For example, if order X was merged from source
                    // orders with EOrderID 'E1' and 'E2', passing 'E1' takes the ActivityID of the
                    // 'E1' source order.
                    sbSql.AppendLine("SELECT A.RetailOrderID, A.IsFx, A.OrderStatusID, A.SplitRetailOrderID, A.PaymentTypeID, A.OrderType,CASE WHEN ISNULL(C.ActivityID,'')='' THEN A.ActivityID ELSE C.ActivityID END ActivityID");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A");
                    sbSql.AppendLine("         LEFT JOIN KS2_RetailOrder C ON C.MergeRetailOrderID=A.RetailOrderID AND C.EOrderID= @EOrderID");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    sbSql.AppendLine(" END");
                    sbSql.AppendLine("ELSE");
                    sbSql.AppendLine(" BEGIN");
                    sbSql.AppendLine("SELECT A.RetailOrderID, A.IsFx, A.OrderStatusID, A.SplitRetailOrderID, A.PaymentTypeID, A.OrderType,CASE WHEN ISNULL(C.ActivityID,'')='' THEN A.ActivityID ELSE C.ActivityID END ActivityID");
                    sbSql.AppendLine(" FROM KS2_RetailOrder A");
                    sbSql.AppendLine("         LEFT JOIN KS2_RetailOrder C ON C.RetailOrderID= DBO.GetOldRetailOrderIDBySplitRetailOrderID(A.RetailOrderID)");
                    sbSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    sbSql.AppendLine(" END");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, EOrderID);
                        DataSet myDataSet = db.ExecuteDataSet(cmd);
                        myDataSet.Tables[0].TableName = TABLE_KS2_RetailOrder;
                        return myDataSet;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(OtherSelectDeliveryByID)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #region db
        /// <summary>
        /// Builds expected-arrival data for the order IDs in TbretailOrderID and returns the name
        /// of the table that holds it. It runs on the caller's db and conn, so the ID table created
        /// there and the new table made here are reached by name on the same connection.
        /// </summary>
        public string GetRenoticeTable(Database db, DbConnection conn, string TbretailOrderID)
        {
            StringBuilder sbSql = new StringBuilder();
            try
            {
                // Returns a column-list fragment for the detail size columns, prefixed with the
                // alias C.; it is spliced directly into the SELECT text.
                string STRSIZE = Torvoza.Common.Dal.Commons.GetListSizeString(0, "C.", false);
                string TBRenotice = Torvoza.Core.DatabaseService.NewTempTableName();
                sbSql.Length = 0;
                // SELECT INTO creates the new table from renotice header, goods and detail rows.
                // INNER JOINs drop renotices without goods, detail or a Goods record. LEFT JOINs
                // keep rows that have no PuReceipt or warehouse yet. ReceivedQuantity starts at 0.
                sbSql.AppendLine("SELECT A.RetailOrderID,A.RenoticeID, A.Esti_Date, A.Remark, B.Goods_No, E.Goods_Name, C.ColorID, C.Long, " + STRSIZE);
                sbSql.AppendLine("     , E.UnitPrice, B.Discount, B.BalancePrice");
                sbSql.AppendLine("     , D.Warehouse_No, F.Warehouse_Na, D.Receipt_Date, D.PuReceiptID,0 AS ReceivedQuantity");
                sbSql.AppendLine(" INTO [" + TBRenotice + "]");
                sbSql.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
                sbSql.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID");
                sbSql.AppendLine("                 LEFT JOIN PuReceipt D ON A.RenoticeID = D.RenoticeID");
                sbSql.AppendLine("                 INNER JOIN Goods E ON B.Goods_No = E.Goods_No");
                sbSql.AppendLine("                 LEFT JOIN Warehouse F ON D.Warehouse_No = F.Warehouse_No");
                // EXISTS limits the renotices to the order IDs in the ID table; an empty ID table
                // gives an empty result.
                sbSql.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + TbretailOrderID + "] WHERE A.RetailOrderID = RetailOrderID) ");
                sbSql.AppendLine(" ORDER BY A.Esti_Date DESC, A.RenoticeID;");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    // The SELECT INTO returns no rows, so ExecuteNonQuery is enough; the data is
                    // read later through the returned table name.
                    cmd.ExecuteNonQuery();
                }
                sbSql.Length = 0;
                // Fills ReceivedQuantity where both the receipt ID and Goods_No match a
                // PuReceiptSSGoods row. Rows with no receipt, or with no matching receipt goods
                // line, keep 0.
                sbSql.AppendLine("UPDATE A SET ReceivedQuantity=SS.Quantity FROM " + TBRenotice + " A");
                sbSql.AppendLine(" INNER JOIN PuReceiptSSGoods SS ON A.PuReceiptID=SS.PuReceiptID AND A.Goods_No=SS.Goods_No");
                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                // The converted table's name is returned; the conversion works on TBRenotice over
                // the same connection.
                return Torvoza.Common.Dal.Commons.ConvertSizeRowToCol(db, conn, TBRenotice);
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrder(GetRenoticeTable)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion
        /// <summary>
        /// 获取单据编号
        /// </summary>
        /// <returns></returns>
        public string GetBillNo()
        {
            // Numbering is delegated to IDHelper with the prefix "O", the header table and its key
            // column.
            return Torvoza.EIP.Business.IDHelper.GetBillNo("O", TABLE_KS2_RetailOrder, FIELD_RETAILORDERID, "",11);
        }
        /// <summary>
        /// 保存零售订单
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public string Save(DataSet ds, string userNo)
        {
            // Save returns either the order ID on success or a message string for a rejected
            // change, so callers must tell the two apart.
            string retailOrderID = "";
            // This line runs before the try block, so a missing header table or an empty header
            // table throws without being logged. The header is always read from Rows[0].
            string ksCustomerID = ds.Tables[TABLE_KS2_RetailOrder].Rows[0]["KSCustomer_ID"].ToString();
            
            // tran stays null until just before the writes and is set back to null after Commit.
            // The catch block therefore rolls back only a transaction that was started and not
            // committed.
            DbTransaction tran = null;
            DbConnection cnn = null;
            StringBuilder sbSql = new StringBuilder();
            


            // These three values are set only for a new order with gift handling enabled, and are
            // then passed on to RetailOrderGoodsAddGifts.
            string UseStockTableName = string.Empty;
            bool enableAni = false;
            string tbRetailOrderGoods = "";
            try
            {
                // A header row in Added state means a new order. A bill number is taken and
                // written into the header and into every row of the goods, customer and three log
                // tables, so the child rows are saved under the same ID.
                if (ds.Tables[TABLE_KS2_RetailOrder].Rows[0].RowState == DataRowState.Added)//添加
                {
                    retailOrderID = GetBillNo();
                    ds.Tables[TABLE_KS2_RetailOrder].Rows[0][FIELD_RETAILORDERID] = retailOrderID;

                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderGOODS].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = retailOrderID;
                    }

                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderCUSTOMER].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = retailOrderID;
                    }

                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderLOG].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = retailOrderID;
                    }

                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderQUANTITYLOG].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = retailOrderID;
                    }

                    foreach (DataRow dr in ds.Tables[TABLE_KS2_RetailOrderREMARKLOG].Rows)
                    {
                        dr[FIELD_RETAILORDERID] = retailOrderID;
                    }
                }
                else//修改
                {
                    retailOrderID = ds.Tables[TABLE_KS2_RetailOrder].Rows[0][FIELD_RETAILORDERID].ToString();
                    // When the header table has an IsExpressPrint column, the unprocessed-status
                    // check is skipped; otherwise the order must have OperatorStatusID 0.
                    // ExistTableColumnValue takes comma-joined column and value lists, so ID O001
                    // gives "O001,0" for "RetailOrderID,OperatorStatusID".
                    if (!ds.Tables[0].Columns.Contains("IsExpressPrint"))
                    {
                        //判断此单据是否可以修改
                        if (!new KS2_Commons().ExistTableColumnValue(TABLE_KS2_RetailOrder, "RetailOrderID,OperatorStatusID", retailOrderID + ",0"))
                        {
                            return "只能修改未处理的单据";
                        }
                    }

                    // A locked order (IsLock 1) is rejected whatever the result of the status
                    // check above.
                    if (new KS2_Commons().ExistTableColumnValue(TABLE_KS2_RetailOrder, "RetailOrderID,IsLock", retailOrderID + ",1"))
                    {
                        return "订单已锁定";
                    }
                    // This is called before the connection and transaction below are opened.
                    DeleteKS2_OrderSendInfo(retailOrderID);
                }

                //取得connection用于事务处理
                cnn = db.CreateConnection();
                cnn.Open();

                if (ds.Tables[TABLE_KS2_RetailOrder].Rows[0].RowState == DataRowState.Added)//添加
                {
                    // Gift handling for a new order is decided before the transaction starts. If
                    // option KS2_IsNoEnableSendGift equals 1, it is off. Otherwise the customer
                    // needs at least one KS2_GoodsHandSendSetting row. When KS2_GiftCheckUseStock
                    // is also 1 and a usable-stock table name came back, that table's total
                    // quantity must be above 0.
                    bool isnohandsend = ConvertService.ConvertToInt(new KS2_Commons().GetOptionsData("KS2_IsNoEnableSendGift")) == 1;
                    bool ANI_GIFTCHECK_USESTOCK = (ConvertService.ConvertToInt(Torvoza.Fgs.DAL.Generic.GetOptions(db, cnn, "KS2_GiftCheckUseStock")) == 1);
                    if (!isnohandsend)
                    {
                        // The stock table name is concatenated into the SUM query below, so it
                        // must name a table that can be reached on cnn.
                        UseStockTableName = GetUseStockByKsCustomerID(db, cnn, ksCustomerID);//取得可用库存表
                        sbSql.Length = 0;
                        sbSql.AppendLine("SELECT COUNT(*)");
                        sbSql.AppendLine(" FROM KS2_GoodsHandSendSetting A ");
                        sbSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomerID ");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, ksCustomerID);
                            cmd.Connection = cnn;
                            // Any count above zero enables gift handling; a count of 2 is treated
                            // like 1.
                            enableAni = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                        }

                        if (enableAni)
                        {
                            // The stock check can only turn enableAni off. With the option off or
                            // no stock table name, the setting count alone decides.
                            if (ANI_GIFTCHECK_USESTOCK && !string.IsNullOrWhiteSpace(UseStockTableName))
                            {
                                sbSql.Length = 0;
                                sbSql.AppendLine("SELECT SUM(A.Quantity)");
                                sbSql.AppendLine(" FROM "+UseStockTableName+" A ");
                                using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                                {
                                    cmd.Connection = cnn;
                                    enableAni = ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                                }
                            }
                        }
                        if (enableAni)
                        {
                            // Copies the goods rows into a temporary table on cnn for the gift
                            // processing that runs inside the transaction.
                            tbRetailOrderGoods = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, cnn, ds.Tables[TABLE_KS2_RetailOrderGOODS]);
                        }
                    }
                }
                // Everything from here to Commit shares this transaction; a failure in any write
                // or check rolls all of it back.
                tran = cnn.BeginTransaction();

                // Gift processing happens only for a new order whose enableAni survived both
                // checks above. It runs before the DataSet writes and receives the header and
                // goods DataTables as well as the two table names.
                if (ds.Tables[TABLE_KS2_RetailOrder].Rows[0].RowState == DataRowState.Added && enableAni)//添加
                {
                    RetailOrderGoodsAddGifts(db, cnn, tran, retailOrderID, tbRetailOrderGoods, UseStockTableName, ds.Tables[TABLE_KS2_RetailOrder], ds.Tables[TABLE_KS2_RetailOrderGOODS]);//添赠处理
                }


                // The header is written first, then goods, customer and the three log tables. Each
                // uses its own insert, update and delete commands, chosen by row state.
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrder,
                                        GetInsertCommand_RetailOrder(),
                                        GetUpdateCommand_RetailOrder(),
                                        GetDeleteCommand_RetailOrder(), tran);
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderGOODS,
                                    GetInsertCommand_RetailOrderGoods(),
                                    GetUpdateCommand_RetailOrderGoods(),
                                    GetDeleteCommand_RetailOrderGoods(), tran);
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderCUSTOMER,
                                    GetInsertCommand_RetailOrderCustomer(),
                                    GetUpdateCommand_RetailOrderCustomer(),
                                    GetDeleteCommand_RetailOrderCustomer(), tran);
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderLOG,
                                    GetInsertCommand_RetailOrderLog(),
                                    GetUpdateCommand_RetailOrderLog(),
                                    GetDeleteCommand_RetailOrderLog(), tran);
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderQUANTITYLOG,
                                    GetInsertCommand_RetailOrderQuantityLog(),
                                    GetUpdateCommand_RetailOrderQuantityLog(),
                                    GetDeleteCommand_RetailOrderQuantityLog(), tran);
                db.UpdateDataSet(ds, TABLE_KS2_RetailOrderREMARKLOG,
                                    GetInsertCommand_RetailOrderRemarkLog(),
                                    GetUpdateCommand_RetailOrderRemarkLog(),
                                    GetDeleteCommand_RetailOrderRemarkLog(), tran);


                if (!ds.Tables[0].Columns.Contains("IsExpressPrint"))
                {
                    // The check runs after the writes but inside the transaction. A failing order
                    // is rolled back, and the same message as the earlier status check is
                    // returned.
                    if (!CheckOrderBeforeSave(db, cnn, tran, retailOrderID))
                    {
                        if (tran != null)
                        {
                            tran.Rollback();
                        }
                        return "只能修改未处理的单据";
                    }
                }
                // The header rows are copied into a temporary table inside the transaction and
                // passed to UpdateLogisticsProductCode, together with the shared builder and false
                // as its last argument.
                string tbRetailOrder = Torvoza.Common.Dal.SqlBulk.DataTableToSqlTmpTable(db, cnn, tran, ds.Tables[TABLE_KS2_RetailOrder]);
                UpdateLogisticsProductCode(db, cnn, tran, sbSql, tbRetailOrder, false);

                // After Commit, tran is cleared so that a later exception does not try to roll
                // back a committed transaction.
                tran.Commit();
                tran = null;
                return retailOrderID;
            }
            catch (System.Exception ex)
            {
                // Logs the last SQL text built, rolls back any open transaction and rethrows.
                Log.Instance.SaveLog("KS2_RetailOrder(Save)", ex, sbSql.ToString());
                if (tran != null)
                {
                    tran.Rollback();
                }
                throw ex;
            }
            finally
            {
                // cnn is still null when the edit branch returns early or fails before the
                // connection is created, hence the null check.
                if (cnn != null) cnn.Close();
            }
        }
    }
}
