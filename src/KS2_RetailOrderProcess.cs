/*
 * Saves one retail order with its goods lines and promotions, using only the connection and
 * transaction the caller passes in. A new order number is drawn first and written back to the
 * entity, and then the header row is inserted. The header's warehouse and customer come from the
 * entity when either is set; otherwise they come from the first matching region rule or, failing
 * that, from the customer's own warehouse. Goods lines are staged in a global temp table and
 * joined to the Barcode table for Goods_No, ColorID, Long and Size. They are then given recomputed
 * DiscountPrice and TotalFee values, so that the amounts assigned to the barcodes add up to the
 * payment less the post fee. The staged lines are copied into KS2_RetailOrderGoods and each
 * promotion is inserted, all under the same order number. Nothing here commits or rolls back: on
 * failure the exception is logged and rethrown to the caller.
 */
using System;
using System.Text;
using System.Data.Common;
using Torvoza.Kingshop.Entity;
using Torvoza.Core;
using System.Data;
using Torvoza.Common.Dal;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.SqlClient;
using Torvoza.EIP.Business;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        #region InsertByEntityForTransaction

        /// <summary>
        /// 一次性新增
        /// </summary>
        /// <param name="info"></param>
        public void InsertByEntityForTransaction(Database db, DbConnection conn, DbTransaction trans,
            KS2_RetailOrderInfo info)
        {
            // One command variable serves every statement below. Each using block disposes the
            // command it holds before the variable is pointed at the next one, so no command
            // outlives its own step.
            DbCommand dc = null;

            // The builder is cleared with Length = 0 before each statement rather than replaced.
            // That way the same object stays reachable from the catch block, which logs whatever
            // text it last held.
            StringBuilder sql = new StringBuilder();

            try
            {
                // The result decides whether MaiBusinessPerson is written at all, and it has to be
                // applied the same way in three places: the column list, the VALUES list and the
                // parameter set. If one changes without the others, the INSERT no longer lines up
                // its columns, values and parameters.
                bool existMaiBusinessPerson = NewDal.Tool.ExistColumn(TABLE_KS2_RetailOrder, "MaiBusinessPerson");
                
                //生成单号
                string id = IDHelper.GetBillNo(db, conn, trans, "O", TABLE_KS2_RetailOrder, FIELD_RETAILORDERID, "", 11);

                // The generated number is stored on the entity at once, so the caller can read it
                // afterwards. The same local id is bound as the key of the header, every goods
                // line and every promotion row, which is what links them. It is drawn with the
                // caller's connection and transaction passed in.
                info.RetailOrderID = id;

                //如果订单归属仓和客户没有设置则判断配送范围进行默认设置
                bool useRegionSetting = string.IsNullOrEmpty(info.Warehouse_No) && string.IsNullOrEmpty(info.Customer_id);
                // The region lookup is used only when both Warehouse_No and Customer_id are null
                // or empty. The lookup, the customer fallback and the header INSERT are sent as
                // one batch, so the local variables they set can feed the INSERT directly without
                // a round trip.
                sql.Length = 0;
                // T-SQL variables start as NULL, and these two stay NULL unless an assignment
                // below sets them. The INSERT writes whatever they hold at the end of the branch
                // taken.
                sql.AppendLine("DECLARE @Warehouse_No VARCHAR(30)");
                sql.AppendLine("DECLARE @Customer_id VARCHAR(30)");
                if (useRegionSetting)
                {
                    // Only one row is read, and its Type decides which variable it fills: Type 1
                    // sets @Customer_id, Type 2 sets @Warehouse_No, and the CASE without ELSE
                    // writes NULL into the other. For example, a winning row of Type 2 with ItemID
                    // W01 leaves @Customer_id NULL and @Warehouse_No W01. A row of any other Type
                    // leaves both NULL.
                    sql.AppendLine("SELECT TOP 1 @Customer_id=CASE WHEN a.Type=1 THEN a.ItemID END");
                    sql.AppendLine("            ,@Warehouse_No=CASE WHEN a.Type=2 THEN a.ItemID END");
                    sql.AppendLine("FROM KS2_RegionSetting a");
                    // State, city and district must all match. These three parameters are bound
                    // further down for the INSERT as well, so one value serves both statements.
                    sql.AppendLine("WHERE a.ReceiverState=@ReceiverState AND a.ReceiverCity=@ReceiverCity AND a.ReceiverDistrict=@ReceiverDistrict ");
                    // The rule with the lowest Level wins, and ties go to the lowest ItemID. If no
                    // row matches, the SELECT assigns nothing and both variables keep NULL.
                    sql.AppendLine("ORDER BY  Level ASC,ItemID ASC");

                    // Falls back to the warehouse stored on the order's customer record when the
                    // region step set neither variable. That happens either because no rule
                    // matched or because the winning rule's Type was neither 1 nor 2. If no
                    // customer row matches, @Warehouse_No stays NULL, and on this path
                    // @Customer_id stays NULL in every case.
                    sql.AppendLine("IF @Warehouse_No IS NULL AND @Customer_id IS NULL");
                    sql.AppendLine("SELECT @Warehouse_No=a.Warehouse_No FROM KS2_Customer a WHERE a.KSCustomer_ID=@KSCustomer_ID ");
                }
                else
                {
                    // When either value is set on the entity, the region rules are skipped
                    // entirely. Both variables then take the entity's values, even if one of them
                    // is empty.
                    sql.AppendLine("SET @Warehouse_No=@InWarehouse_No ");
                    sql.AppendLine("SET @Customer_id=@InCustomer_id ");
                }

                // The column list and the VALUES list below pair by position. Any column added,
                // removed or moved here needs the same change at the same place in the VALUES
                // list, plus a bound parameter of the same name.
                sql.AppendLine("INSERT INTO [KS2_RetailOrder] ([RetailOrderID]");
                sql.AppendLine("                            , [RetailOrderDate]");
                sql.AppendLine("                            , [Manual_ID]");
                sql.AppendLine("                            , [PlatformID]");
                sql.AppendLine("                            , [EOrderID]");
                sql.AppendLine("                            , [OrderStatusID]");
                sql.AppendLine("                            , [AlipayTradeNo]");
                sql.AppendLine("                            , [KSCustomer_ID]");
                sql.AppendLine("                            , [SellerWarehouseAddress]");
                sql.AppendLine("                            , [SellerAlipayNo]");
                sql.AppendLine("                            , [SellerRemark]");
                sql.AppendLine("                            , [BuyerNo]");
                sql.AppendLine("                            , [BuyerAlipayNo]");
                sql.AppendLine("                            , [BuyerRemark]");
                sql.AppendLine("                            , [BuyerEmail]");
                sql.AppendLine("                            , [PaymentAmount]");
                sql.AppendLine("                            , [PaymentTypeID]");
                sql.AppendLine("                            , [PostFee]");
                sql.AppendLine("                            , [PayTime]");
                sql.AppendLine("                            , [ReceiverName]");
                sql.AppendLine("                            , [ReceiverState]");
                sql.AppendLine("                            , [ReceiverCity]");
                sql.AppendLine("                            , [ReceiverDistrict]");
                sql.AppendLine("                            , [ReceiverStreet]");
                sql.AppendLine("                            , [ReceiverAddress]");
                sql.AppendLine("                            , [ReceiverZip]");
                sql.AppendLine("                            , [ReceiverMobile]");
                sql.AppendLine("                            , [ReceiverPhone]");
                sql.AppendLine("                            , [SellerFlag]");
                sql.AppendLine("                            , [SendTime]");
                sql.AppendLine("                            , [NoteTypeID]");
                sql.AppendLine("                            , [InvoiceTypeID]");
                sql.AppendLine("                            , [InvoiceTitle]");
                sql.AppendLine("                            , [InvoiceContent]");
                sql.AppendLine("                            , [IsPaymentReceived]");
                sql.AppendLine("                            , [ConfimTime]");
                sql.AppendLine("                            , [Modi_Date]");
                sql.AppendLine("                            , [Operator]");
                sql.AppendLine("                            , [OperatorStatusID]");
                sql.AppendLine("                            , [OperatorRemark]");
                sql.AppendLine("                            , [PrintOperator]");
                sql.AppendLine("                            , [IsMerge]");
                sql.AppendLine("                            , [IsAutoPosted]");
                sql.AppendLine("                            , [IsLock]");
                sql.AppendLine("                            , [Customer_id]");
                sql.AppendLine("                            , [Warehouse_No]");
                sql.AppendLine("                            , [SplitRetailOrderID]");
                sql.AppendLine("                            , [IsFx]");
                sql.AppendLine("                            , [Vip]");
                sql.AppendLine("                            , [LogisticsID]");
                sql.AppendLine("                            , [CheckCustomer_ID]");
                sql.AppendLine("                            , [OrderDownCustomer]");
                sql.AppendLine("                            , [OnlineArea_ID]");
                sql.AppendLine("                            , [SaleTypeID]");
                sql.AppendLine("                            , [EExpressType]");
                sql.AppendLine("                            , [ForbiddingDelivery]");
                sql.AppendLine("                            , [DeliveryKPITime]");
                // The Encrypt and StringIndex columns are filled straight from the matching entity
                // properties; nothing in this method computes them.
                sql.AppendLine("    , [ReceiverMobileEncrypt]");
                sql.AppendLine("    , [ReceiverMobileStringIndex]");
                sql.AppendLine("    , [ReceiverPhoneEncrypt]");
                sql.AppendLine("    , [ReceiverPhoneStringIndex]");
                sql.AppendLine("    , [ReceiverAddressEncrypt]");
                sql.AppendLine("    , [ReceiverNameEncrypt]");
                sql.AppendLine("    , [ReceiverNameStringIndex]");
                sql.AppendLine("    , [ReceiverAddressStringIndex]");
                sql.AppendLine("    , [OrderType]");
                sql.AppendLine("    , [DefaultCheckCustomer_ID]");
                sql.AppendLine("    , [Integral_Money]");
                sql.AppendLine("    , [Bouns_Money]");
                sql.AppendLine("    , [BusiManID]");
                sql.AppendLine("    , [BuyerNoEncrypt]");
                sql.AppendLine("    , [BuyerNoStringIndex]");
                sql.AppendLine("    , [BuyerAlipayNoEncrypt]");
                sql.AppendLine("    , [BuyerAlipayNoStringIndex]");
                sql.AppendLine("    , [BuyerEmailEncrypt]");
                sql.AppendLine("    , [BuyerEmailStringIndex]");
                sql.AppendLine("    ,[VerificationCode]");
                // OAID and SendLimitDate share one line here and in the VALUES list, which matters
                // when counting columns against values.
                sql.AppendLine("    ,[OAID],[SendLimitDate]");
                sql.AppendLine("    ,[FenXiaoMan]");
                sql.AppendLine("    ,[SecondFenXiaoMan]");
                sql.AppendLine("    ,[DeliveryMode]");
                sql.AppendLine("    ,[BuyerOpenId]");
                sql.AppendLine("    ,[ParentEOrderID]");
                sql.AppendLine("    ,[IsRestore]");
                sql.AppendLine("    ,[LastSortingStockID]");
                sql.AppendLine("    ,[PriorityDelivery]");
                sql.AppendLine("    ,[QualityCheckFlag]");
                sql.AppendLine("    ,[PackingRequirement]");
                sql.AppendLine("    , [DeliveryToDoor]");
                sql.AppendLine("    , [IsManual]");
                sql.AppendLine("    , [Entrance]");
                sql.AppendLine("    , [OutOrderNo]");
                sql.AppendLine("    , [OutWaybillOrderCode]");
                sql.AppendLine("    , [OutAppId]");
                sql.AppendLine("    , RemoteServiceType");
                sql.AppendLine("    , ThirdParty_WarehouseCode");

                // First of the three places guarded by existMaiBusinessPerson.
                if (existMaiBusinessPerson)
                {
                    sql.AppendLine("   , MaiBusinessPerson");
                }
                sql.AppendLine("                            )");
                // Most values are bound parameters. @Warehouse_No and @Customer_id are the local
                // variables set above, which is why no parameter of those names is added to the
                // command.
                sql.AppendLine("                      VALUES (@RetailOrderID");
                sql.AppendLine("                            , @RetailOrderDate");
                sql.AppendLine("                            , @Manual_ID");
                sql.AppendLine("                            , @PlatformID");
                sql.AppendLine("                            , @EOrderID");
                sql.AppendLine("                            , @OrderStatusID");
                sql.AppendLine("                            , @AlipayTradeNo");
                sql.AppendLine("                            , @KSCustomer_ID");
                sql.AppendLine("                            , @SellerWarehouseAddress");
                sql.AppendLine("                            , @SellerAlipayNo");
                sql.AppendLine("                            , @SellerRemark");
                sql.AppendLine("                            , @BuyerNo");
                sql.AppendLine("                            , @BuyerAlipayNo");
                sql.AppendLine("                            , @BuyerRemark");
                sql.AppendLine("                            , @BuyerEmail");
                sql.AppendLine("                            , @PaymentAmount");
                sql.AppendLine("                            , @PaymentTypeID");
                sql.AppendLine("                            , @PostFee");
                sql.AppendLine("                            , @PayTime");
                sql.AppendLine("                            , @ReceiverName");
                sql.AppendLine("                            , @ReceiverState");
                sql.AppendLine("                            , @ReceiverCity");
                sql.AppendLine("                            , @ReceiverDistrict");
                sql.AppendLine("                            , @ReceiverStreet");
                sql.AppendLine("                            , @ReceiverAddress");
                sql.AppendLine("                            , @ReceiverZip");
                sql.AppendLine("                            , @ReceiverMobile");
                sql.AppendLine("                            , @ReceiverPhone");
                sql.AppendLine("                            , @SellerFlag");
                sql.AppendLine("                            , @SendTime");
                sql.AppendLine("                            , @NoteTypeID");
                sql.AppendLine("                            , @InvoiceTypeID");
                sql.AppendLine("                            , @InvoiceTitle");
                sql.AppendLine("                            , @InvoiceContent");
                sql.AppendLine("                            , @IsPaymentReceived");
                sql.AppendLine("                            , @ConfimTime");
                sql.AppendLine("                            , @Modi_Date");
                sql.AppendLine("                            , @Operator");
                sql.AppendLine("                            , @OperatorStatusID");
                sql.AppendLine("                            , @OperatorRemark");
                sql.AppendLine("                            , @PrintOperator");
                sql.AppendLine("                            , @IsMerge");
                sql.AppendLine("                            , @IsAutoPosted");
                sql.AppendLine("                            , @IsLock");
                sql.AppendLine("                            , @Customer_id");
                sql.AppendLine("                            , @Warehouse_No");
                sql.AppendLine("                            , @SplitRetailOrderID");
                sql.AppendLine("                            , @IsFx");
                sql.AppendLine("                            , @Vip");
                sql.AppendLine("                            , @LogisticsID");
                sql.AppendLine("                            , @CheckCustomer_ID");
                sql.AppendLine("                            , @OrderDownCustomer");
                sql.AppendLine("                            , @OnlineArea_ID");
                sql.AppendLine("                            , @SaleTypeID");
                sql.AppendLine("                            , @EExpressType");
                sql.AppendLine("                            , @ForbiddingDelivery");
                sql.AppendLine("                            , @DeliveryKPITime");
                sql.AppendLine("                            , @ReceiverMobileEncrypt");
                sql.AppendLine("                            , @ReceiverMobileStringIndex");
                sql.AppendLine("                            , @ReceiverPhoneEncrypt");
                sql.AppendLine("                            , @ReceiverPhoneStringIndex");
                sql.AppendLine("                            , @ReceiverAddressEncrypt");
                sql.AppendLine("                            , @ReceiverNameEncrypt");
                sql.AppendLine("                            , @ReceiverNameStringIndex");
                sql.AppendLine("                            , @ReceiverAddressStringIndex");
                sql.AppendLine("                            , @OrderType");
                sql.AppendLine("                            , @DefaultCheckCustomer_ID");
                sql.AppendLine("                            , @Integral_Money");
                sql.AppendLine("                            , @Bouns_Money");
                sql.AppendLine("                            , @BusiManID");
                sql.AppendLine("                            , @BuyerNoEncrypt");
                sql.AppendLine("                            , @BuyerNoStringIndex");
                sql.AppendLine("                            , @BuyerAlipayNoEncrypt");
                sql.AppendLine("                            , @BuyerAlipayNoStringIndex");
                sql.AppendLine("                            , @BuyerEmailEncrypt");
                sql.AppendLine("                            , @BuyerEmailStringIndex");
                sql.AppendLine("                            ,@VerificationCode");
                sql.AppendLine("                            ,@OAID,@SendLimitDate");
                sql.AppendLine("                            ,@FenXiaoMan");
                sql.AppendLine("                            ,@SecondFenXiaoMan");
                sql.AppendLine("                            ,@DeliveryMode");
                sql.AppendLine("                            ,@BuyerOpenId");
                sql.AppendLine("                            ,@ParentEOrderID");
                sql.AppendLine("                            ,@IsRestore");
                sql.AppendLine("                            ,@LastSortingStockID");
                sql.AppendLine("                            ,@PriorityDelivery");
                sql.AppendLine("                            ,@QualityCheckFlag");
                sql.AppendLine("                            ,@PackingRequirement");
                sql.AppendLine("                            ,@DeliveryToDoor");
                sql.AppendLine("                            ,@IsManual");
                sql.AppendLine("                            ,@Entrance");
                sql.AppendLine("                            ,@OutOrderNo");
                sql.AppendLine("                            ,@OutWaybillOrderCode");
                sql.AppendLine("                            ,@OutAppId");
                // RemoteServiceType and ThirdParty_WarehouseCode are written without brackets in
                // the column list; they still pair by position with these two values.
                sql.AppendLine("                             , @RemoteServiceType");
                sql.AppendLine("                             , @ThirdParty_WarehouseCode");
                // Second guarded place; it must follow the same condition as the column list so
                // both lists keep the same length.
                if (existMaiBusinessPerson)
                {
                    sql.AppendLine("                             , @MaiBusinessPerson");
                }
                sql.AppendLine("                             )");

                // This single command carries the whole batch, so the DECLAREs and the region
                // lookup run in the same call as the header INSERT.
                using (dc = db.GetSqlStringCommand(sql.ToString()))
                {
                    // The @In parameters are bound only on the branch whose SQL refers to them,
                    // the one with SET @Warehouse_No=@InWarehouse_No.
                    if (!useRegionSetting)
                    {
                        // The ?? "" turns a null entity value into an empty string. On this
                        // branch, a warehouse or customer that was not set is therefore saved as
                        // an empty string, not NULL.
                        db.AddInParameter(dc, "InWarehouse_No", DbType.AnsiString, info.Warehouse_No ?? "");
                        db.AddInParameter(dc, "InCustomer_id", DbType.AnsiString, info.Customer_id ?? "");
                    }
                    // The SQL names this value @RetailOrderID, so FIELD_RETAILORDERID has to hold
                    // that parameter name. The same constant is reused for the goods and promotion
                    // inserts.
                    db.AddInParameter(dc, FIELD_RETAILORDERID, DbType.AnsiString, id);
                    db.AddInParameter(dc, "Manual_ID", DbType.AnsiString, info.Manual_ID);
                    db.AddInParameter(dc, "PlatformID", DbType.AnsiString, info.PlatformID);
                    db.AddInParameter(dc, "EOrderID", DbType.AnsiString, info.EOrderID);
                    db.AddInParameter(dc, "OrderStatusID", DbType.Int16, info.OrderStatusID);
                    db.AddInParameter(dc, "AlipayTradeNo", DbType.AnsiString, info.AlipayTradeNo);
                    // KSCustomer_ID is also read by the customer fallback in the region branch, so
                    // it decides the warehouse when no region rule applies.
                    db.AddInParameter(dc, "KSCustomer_ID", DbType.AnsiString, info.KSCustomer_ID);
                    db.AddInParameter(dc, "SellerWarehouseAddress", DbType.AnsiString, info.SellerWarehouseAddress);
                    db.AddInParameter(dc, "SellerAlipayNo", DbType.AnsiString, info.SellerAlipayNo);
                    db.AddInParameter(dc, "SellerRemark", DbType.AnsiString, info.SellerRemark);
                    db.AddInParameter(dc, "BuyerNo", DbType.AnsiString, info.BuyerNo);
                    db.AddInParameter(dc, "BuyerAlipayNo", DbType.AnsiString, info.BuyerAlipayNo);
                    db.AddInParameter(dc, "BuyerRemark", DbType.AnsiString, info.BuyerRemark);
                    db.AddInParameter(dc, "BuyerEmail", DbType.AnsiString, info.BuyerEmail);
                    db.AddInParameter(dc, "PaymentAmount", DbType.AnsiString, info.PaymentAmount);
                    db.AddInParameter(dc, "PaymentTypeID", DbType.Int16, info.PaymentTypeID);
                    db.AddInParameter(dc, "PostFee", DbType.Decimal, info.PostFee);
                    db.AddInParameter(dc, "ReceiverName", DbType.AnsiString, info.ReceiverName);
                    // ReceiverState, ReceiverCity and ReceiverDistrict also feed the region
                    // lookup's WHERE clause. An empty value in any of them means no rule matches,
                    // and the customer fallback is used instead.
                    db.AddInParameter(dc, "ReceiverState", DbType.AnsiString, info.ReceiverState);
                    db.AddInParameter(dc, "ReceiverCity", DbType.AnsiString, info.ReceiverCity);
                    db.AddInParameter(dc, "ReceiverDistrict", DbType.AnsiString, info.ReceiverDistrict);
                    db.AddInParameter(dc, "ReceiverStreet", DbType.AnsiString, info.ReceiverStreet);
                    db.AddInParameter(dc, "ReceiverAddress", DbType.AnsiString, info.ReceiverAddress);
                    db.AddInParameter(dc, "ReceiverZip", DbType.AnsiString, info.ReceiverZip);
                    db.AddInParameter(dc, "ReceiverMobile", DbType.AnsiString, info.ReceiverMobile);
                    db.AddInParameter(dc, "ReceiverPhone", DbType.AnsiString, info.ReceiverPhone);
                    db.AddInParameter(dc, "SellerFlag", DbType.Int32, info.SellerFlag);
                    db.AddInParameter(dc, "NoteTypeID", DbType.Int32, info.NoteTypeID);
                    db.AddInParameter(dc, "InvoiceTypeID", DbType.Int32, info.InvoiceTypeID);
                    db.AddInParameter(dc, "InvoiceTitle", DbType.AnsiString, info.InvoiceTitle);
                    db.AddInParameter(dc, "InvoiceContent", DbType.AnsiString, info.InvoiceContent);
                    db.AddInParameter(dc, "IsPaymentReceived", DbType.Boolean, info.IsPaymentReceived);
                    db.AddInParameter(dc, "Operator", DbType.AnsiString, info.Operator);
                    db.AddInParameter(dc, "OperatorStatusID", DbType.Int32, info.OperatorStatusID);
                    db.AddInParameter(dc, "OperatorRemark", DbType.AnsiString, info.OperatorRemark);
                    db.AddInParameter(dc, "PrintOperator", DbType.AnsiString, info.PrintOperator);
                    db.AddInParameter(dc, "IsMerge", DbType.Boolean, info.IsMerge);
                    db.AddInParameter(dc, "IsAutoPosted", DbType.Boolean, info.IsAutoPosted);
                    db.AddInParameter(dc, "IsLock", DbType.Boolean, info.IsLock);
                    db.AddInParameter(dc, "SplitRetailOrderID", DbType.AnsiString, info.SplitRetailOrderID);
                    db.AddInParameter(dc, "IsFx", DbType.Boolean, info.IsFx);
                    db.AddInParameter(dc, "Vip", DbType.AnsiString, info.Vip);
                    db.AddInParameter(dc, "LogisticsID", DbType.AnsiString, info.LogisticsID);
                    db.AddInParameter(dc, "SaleTypeID", DbType.Int16, info.SaleTypeID);
                    db.AddInParameter(dc, "CheckCustomer_ID", DbType.AnsiString, info.CheckCustomer_ID);
                    db.AddInParameter(dc, "OrderDownCustomer", DbType.AnsiString, info.OrderDownCustomer);
                    db.AddInParameter(dc, "OnlineArea_ID", DbType.AnsiString, info.OnlineArea_ID);
                    db.AddInParameter(dc, "EExpressType", DbType.Int16, info.EExpressType);
                    db.AddInParameter(dc, "ForbiddingDelivery", DbType.Int16, info.ForbiddingDelivery);
                    db.AddInParameter(dc, "FenXiaoMan", DbType.AnsiString, info.FenXiaoMan);
                    db.AddInParameter(dc, "SecondFenXiaoMan", DbType.AnsiString, info.SecondFenXiaoMan);

                    // A null date goes in as DBNull.Value, so the column is stored as NULL. The
                    // same pattern repeats for PayTime, SendTime, ConfimTime, Modi_Date and
                    // DeliveryKPITime.
                    if (info.RetailOrderDate != null)
                    {
                        db.AddInParameter(dc, "RetailOrderDate", DbType.DateTime, info.RetailOrderDate);
                    }
                    else
                    {
                        db.AddInParameter(dc, "RetailOrderDate", DbType.DateTime, DBNull.Value);
                    }

                    if (info.PayTime != null)
                    {
                        db.AddInParameter(dc, "PayTime", DbType.DateTime, info.PayTime);
                    }
                    else
                    {
                        db.AddInParameter(dc, "PayTime", DbType.DateTime, DBNull.Value);
                    }

                    if (info.SendTime != null)
                    {
                        db.AddInParameter(dc, "SendTime", DbType.DateTime, info.SendTime);
                    }
                    else
                    {
                        db.AddInParameter(dc, "SendTime", DbType.DateTime, DBNull.Value);
                    }

                    if (info.ConfimTime != null)
                    {
                        db.AddInParameter(dc, "ConfimTime", DbType.DateTime, info.ConfimTime);
                    }
                    else
                    {
                        db.AddInParameter(dc, "ConfimTime", DbType.DateTime, DBNull.Value);
                    }

                    if (info.Modi_Date != null)
                    {
                        db.AddInParameter(dc, "Modi_Date", DbType.DateTime, info.Modi_Date);
                    }
                    else
                    {
                        db.AddInParameter(dc, "Modi_Date", DbType.DateTime, DBNull.Value);
                    }

                    if (info.DeliveryKPITime != null)
                    {
                        db.AddInParameter(dc, "DeliveryKPITime", DbType.DateTime, info.DeliveryKPITime);
                    }
                    else
                    {
                        db.AddInParameter(dc, "DeliveryKPITime", DbType.DateTime, DBNull.Value);
                    }

                    // Parameters are matched to the SQL by name, so their order here need not
                    // follow the column list. ReceiverNameEncrypt, for instance, is bound after
                    // ReceiverAddressStringIndex although its column comes earlier.
                    db.AddInParameter(dc, "ReceiverMobileEncrypt", DbType.AnsiString, info.ReceiverMobileEncrypt);
                    db.AddInParameter(dc, "ReceiverMobileStringIndex", DbType.AnsiString, info.ReceiverMobileStringIndex);
                    db.AddInParameter(dc, "ReceiverPhoneEncrypt", DbType.AnsiString, info.ReceiverPhoneEncrypt);
                    db.AddInParameter(dc, "ReceiverPhoneStringIndex", DbType.AnsiString, info.ReceiverPhoneStringIndex);
                    db.AddInParameter(dc, "ReceiverAddressEncrypt", DbType.AnsiString, info.ReceiverAddressEncrypt);
                    db.AddInParameter(dc, "ReceiverNameStringIndex", DbType.AnsiString, info.ReceiverNameStringIndex);
                    db.AddInParameter(dc, "ReceiverAddressStringIndex", DbType.AnsiString, info.ReceiverAddressStringIndex);
                    db.AddInParameter(dc, "ReceiverNameEncrypt", DbType.AnsiString, info.ReceiverNameEncrypt);
                    db.AddInParameter(dc, "OrderType", DbType.AnsiString, info.OrderType);

                    db.AddInParameter(dc, "DefaultCheckCustomer_ID", DbType.AnsiString, info.DefaultCheckCustomer_ID);
                    db.AddInParameter(dc, "Integral_Money", DbType.Decimal, info.Integral_Money);
                    db.AddInParameter(dc, "Bouns_Money", DbType.Decimal, info.Bouns_Money);
                    db.AddInParameter(dc, "BusiManID", DbType.AnsiString, info.BusiManID);

                    db.AddInParameter(dc, "BuyerNoEncrypt", DbType.AnsiString, info.BuyerNoEncrypt);
                    db.AddInParameter(dc, "BuyerNoStringIndex", DbType.AnsiString, info.BuyerNoStringIndex);
                    db.AddInParameter(dc, "BuyerAlipayNoEncrypt", DbType.AnsiString, info.BuyerAlipayNoEncrypt);
                    db.AddInParameter(dc, "BuyerAlipayNoStringIndex", DbType.AnsiString, info.BuyerAlipayNoStringIndex);
                    db.AddInParameter(dc, "BuyerEmailEncrypt", DbType.AnsiString, info.BuyerEmailEncrypt);
                    db.AddInParameter(dc, "BuyerEmailStringIndex", DbType.AnsiString, info.BuyerEmailStringIndex);

                    db.AddInParameter(dc, "VerificationCode", DbType.AnsiString, info.VerificationCode);
                    db.AddInParameter(dc, "OAID", DbType.AnsiString, info.OAID);
                    db.AddInParameter(dc, "SendLimitDate", DbType.DateTime, info.SendLimitDate);

                    db.AddInParameter(dc, "DeliveryMode", DbType.Int16, info.DeliveryMode);

                    db.AddInParameter(dc, "BuyerOpenId", DbType.AnsiString, info.BuyerOpenId);

                    db.AddInParameter(dc, "ParentEOrderID", DbType.AnsiString, info.ParentEOrderID);
                    db.AddInParameter(dc, "IsRestore", DbType.Boolean, info.IsRestore);
                    db.AddInParameter(dc, "LastSortingStockID", DbType.AnsiString, info.LastSortingStockID);
                    db.AddInParameter(dc, "PriorityDelivery", DbType.Boolean, info.PriorityDelivery);
                    db.AddInParameter(dc, "QualityCheckFlag", DbType.Boolean, info.QualityCheckFlag);
                    db.AddInParameter(dc, "PackingRequirement", DbType.AnsiString, info.PackingRequirement);
                    db.AddInParameter(dc, "DeliveryToDoor", DbType.Boolean, info.DeliveryToDoor);
                    db.AddInParameter(dc, "IsManual", DbType.Boolean, info.IsManual);
                    db.AddInParameter(dc, "Entrance", DbType.AnsiString, info.Entrance);
                    db.AddInParameter(dc, "OutOrderNo", DbType.AnsiString, info.OutOrderNo);
                    db.AddInParameter(dc, "OutWaybillOrderCode", DbType.AnsiString, info.OutWaybillOrderCode);
                    db.AddInParameter(dc, "OutAppId", DbType.AnsiString, info.OutAppId);
                    db.AddInParameter(dc, "RemoteServiceType", DbType.AnsiString, info.remoteServiceType);
                    db.AddInParameter(dc, "ThirdParty_WarehouseCode", DbType.AnsiString, info.ThirdParty_WarehouseCode);
                    // Third guarded place: the parameter is bound only when its column and value
                    // were added to the SQL.
                    if (existMaiBusinessPerson)
                    {
                        db.AddInParameter(dc, "MaiBusinessPerson", DbType.AnsiString, info.MaiBusinessPerson);
                    }
                    // Attaching the caller's connection and transaction makes this INSERT part of
                    // the same transaction as every later statement. A rollback by the caller then
                    // undoes the header together with the goods and promotions.
                    dc.Connection = conn; dc.Transaction = trans;
                    Tool.ExecuteNonQueryForLog(dc);
                }

                // The ## prefix makes a global temp table, visible across sessions, so a fresh
                // GUID goes into the name to keep concurrent calls apart. The name is wrapped in
                // square brackets wherever it is used, which the hyphens in the GUID text require.
                string tempTableName1 = "##" + Guid.NewGuid().ToString();
                // The staging table takes its shape from KS2_RetailOrderGoods. The lowercased list
                // passed here names AutoID, the order keys, and the four columns that the barcode
                // join adds later.
                DatabaseService.CopyTableStructure(conn, trans, TABLE_KS2_RetailOrderGOODS, tempTableName1, "AutoID,RetailOrderID, RetailOrderGoodsID,Goods_No,ColorID,Long,Size".ToLower());
                //插入订单商品明细表
                foreach (KS2_RetailOrderGoodsInfo detail in info.KS2_RetailOrderGoods)
                {
                    // One INSERT per goods line, each built fresh. Lines are not merged here, so
                    // two lines with the same barcode stay as two rows.
                    sql.Length = 0;
                    // Only the web-side fields are written. Goods_No, ColorID, Long, Size, AutoID
                    // and the order number are not set here; they come later from the barcode join
                    // and the final INSERT.
                    sql.AppendLine("INSERT INTO [" + tempTableName1 + "] ([WebGoodsName]");
                    sql.AppendLine("                               , [BarCode]");
                    sql.AppendLine("                               , [Quantity]");
                    sql.AppendLine("                               , [SkuPropertiesName]");
                    sql.AppendLine("                               , [UnitPrice]");
                    sql.AppendLine("                               , [DiscountPrice]");
                    sql.AppendLine("                               , [Discount]");
                    sql.AppendLine("                               , [TotalFee]");
                    sql.AppendLine("                               , [RefundID]");
                    sql.AppendLine("                               , [RefundStatus]");
                    sql.AppendLine("                               , [RefundAmount]");
                    sql.AppendLine("                               , [RefundApplyTime]");
                    sql.AppendLine("                               , [RefundReason]");
                    sql.AppendLine("                               , [EOrderGoodsID]");
                    sql.AppendLine("                               , [WebBarcodeNum]");
                    sql.AppendLine("                               , [WebGoodsNum]");
                    sql.AppendLine("                               , [IsGiftGoods]");
                    sql.AppendLine("                               , [PriorityDelivery]");
                    sql.AppendLine("                               , [QualityCheckFlag]");
                    sql.AppendLine("                               , [ProblemDesc]");
                    sql.AppendLine("                               , [OrderLabel]");
                    sql.AppendLine("                               )");
                    sql.AppendLine("                         VALUES (@WebGoodsName");
                    sql.AppendLine("                               , @BarCode");
                    sql.AppendLine("                               , @Quantity");
                    sql.AppendLine("                               , @SkuPropertiesName");
                    sql.AppendLine("                               , @UnitPrice");
                    sql.AppendLine("                               , @DiscountPrice");
                    sql.AppendLine("                               , @Discount");
                    sql.AppendLine("                               , @TotalFee");
                    sql.AppendLine("                               , @RefundID");
                    sql.AppendLine("                               , @RefundStatus");
                    sql.AppendLine("                               , @RefundAmount");
                    sql.AppendLine("                               , @RefundApplyTime");
                    sql.AppendLine("                               , @RefundReason");
                    sql.AppendLine("                               , @EOrderGoodsID");
                    sql.AppendLine("                               , @WebBarcodeNum");
                    sql.AppendLine("                               , @WebGoodsNum");
                    sql.AppendLine("                               , @IsGiftGoods");
                    sql.AppendLine("                               , @PriorityDelivery");
                    sql.AppendLine("                               , @QualityCheckFlag");
                    sql.AppendLine("                               , @ProblemDesc");
                    sql.AppendLine("                               , @OrderLabel");
                    sql.AppendLine("                               )");

                    // Each line gets its own command, bound from that line's entity.
                    using (dc = db.GetSqlStringCommand(sql.ToString()))
                    {
                        db.AddInParameter(dc, "WebGoodsName", DbType.AnsiString, detail.WebGoodsName);
                        db.AddInParameter(dc, "BarCode", DbType.AnsiString, detail.BarCode);
                        db.AddInParameter(dc, "Quantity", DbType.Int32, detail.Quantity);
                        db.AddInParameter(dc, "SkuPropertiesName", DbType.AnsiString, detail.SkuPropertiesName);
                        db.AddInParameter(dc, "UnitPrice", DbType.Decimal, detail.UnitPrice);
                        db.AddInParameter(dc, "DiscountPrice", DbType.Decimal, detail.DiscountPrice);
                        db.AddInParameter(dc, "Discount", DbType.Decimal, detail.Discount);
                        db.AddInParameter(dc, "TotalFee", DbType.Decimal, detail.TotalFee);
                        db.AddInParameter(dc, "RefundID", DbType.AnsiString, detail.RefundID);
                        db.AddInParameter(dc, "RefundStatus", DbType.AnsiString, detail.RefundStatus);
                        db.AddInParameter(dc, "RefundAmount", DbType.AnsiString, detail.RefundAmount);
                        db.AddInParameter(dc, "RefundApplyTime", DbType.AnsiString, detail.RefundApplyTime);
                        db.AddInParameter(dc, "RefundReason", DbType.AnsiString, detail.RefundReason);
                        db.AddInParameter(dc, "EOrderGoodsID", DbType.AnsiString, detail.EOrderGoodsID);
                        db.AddInParameter(dc, "WebBarcodeNum", DbType.AnsiString, detail.WebBarcodeNum);
                        db.AddInParameter(dc, "WebGoodsNum", DbType.AnsiString, detail.WebGoodsNum);
                        db.AddInParameter(dc, "IsGiftGoods", DbType.Boolean, detail.IsGiftGoods);
                        db.AddInParameter(dc, "PriorityDelivery", DbType.Boolean, detail.PriorityDelivery);
                        db.AddInParameter(dc, "QualityCheckFlag", DbType.Boolean, detail.QualityCheckFlag);
                        db.AddInParameter(dc, "ProblemDesc", DbType.AnsiString, detail.ProblemDesc);
                        db.AddInParameter(dc, "OrderLabel", DbType.AnsiString, detail.OrderLabel);
                        // Same connection and transaction as the header, so the staging rows are
                        // written inside the caller's transaction.
                        dc.Transaction = trans; dc.Connection = conn;
                        Tool.ExecuteNonQueryForLog(dc);
                    }
                }

                //根据条码，生成款号，色，长，码
                string tempTableName2 = DatabaseService.NewTempTableName();
                // Copies every staged line into a second temp table, with Goods_No, ColorID, Long
                // and Size looked up from Barcode by matching barcode text.
                sql.Length = 0;
                sql.AppendLine("SELECT A.*, B.Goods_No, B.ColorID, B.Long, B.Size");
                sql.AppendLine(" INTO [" + tempTableName2 + "]");
                // With a LEFT JOIN, a line whose barcode has no Barcode row is kept with NULL in
                // the four looked-up columns rather than dropped from the order.
                sql.AppendLine(" FROM [" + tempTableName1 + "] A LEFT JOIN Barcode B ON A.Barcode = B.Barcode");
                using (dc = db.GetSqlStringCommand(sql.ToString()))
                {
                    dc.Connection = conn; dc.Transaction = trans;
                    Tool.ExecuteNonQueryForLog(dc);
                }
                //反算
                sql.Length = 0;
                // Lines are grouped by barcode, so two lines with the same barcode share one
                // quantity and amount total and their average unit price. The largest quantity
                // comes first, which leaves the smallest group as the last row.
                sql.AppendLine("SELECT BarCode,SUM(Quantity) AS Quantity,SUM(Quantity*UnitPrice) AS Amount,SUM(Quantity*UnitPrice)/SUM(Quantity) AS UnitPrice ");
                sql.AppendLine("FROM [" + tempTableName2 + "]");
                sql.AppendLine("GROUP BY BarCode");
                sql.AppendLine("ORDER BY SUM(Quantity) DESC");
                DataSet ds = new DataSet();
                using (dc = db.GetSqlStringCommand(sql.ToString()))
                {
                    dc.Connection = conn;
                    dc.Transaction = trans;
                    // The grouped result is read back into memory because the price share-out
                    // below is worked out in C#, row by row, in the order the query returns.
                    ds = db.ExecuteDataSet(dc);
                }
                // totalFee is the amount the goods must add up to: what was paid less the post
                // fee. For example, a payment of 160.00 with 10.00 post fee leaves 150.00 to
                // spread over the lines.
                decimal totalFee = info.PaymentAmount - info.PostFee;//减去运费的金额
                // With no goods lines the query returns no rows and the share-out is skipped. The
                // final INSERT then copies nothing, so the order is saved with only its header and
                // promotions.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    //如果只有一个商品
                    if (ds.Tables[0].Rows.Count == 1)
                    {
                        // Single barcode: the price is cut by the gap between the list amount and
                        // the goods total, spread over the quantity. For example, a unit price of
                        // 60.00, an amount of 120.00, a goods total of 100.00 and a quantity of 2
                        // give 60 − (120 − 100) / 2 = 50.00. A quantity of 0 throws
                        // DivideByZeroException.
                        decimal _DiscountPrice = Convert.ToDecimal(ds.Tables[0].Rows[0]["UnitPrice"]) - (Convert.ToDecimal(ds.Tables[0].Rows[0]["Amount"]) - totalFee) / Convert.ToInt32(ds.Tables[0].Rows[0]["Quantity"]);
                        // This UPDATE has no WHERE clause, so it sets every staged row. With one
                        // barcode group every row shares that barcode, and each one receives the
                        // whole totalFee as its TotalFee.
                        sql.Length = 0;
                        sql.AppendLine("UPDATE [" + tempTableName2 + "] ");
                        sql.AppendLine("SET DiscountPrice=@DiscountPrice");
                        sql.AppendLine("     ,TotalFee=@TotalFee");
                        using (dc = db.GetSqlStringCommand(sql.ToString()))
                        {
                            // The price is rounded to two places, while totalFee is stored as it
                            // is. Math.Round on a decimal rounds halves to the even digit by
                            // default, so 50.125 becomes 50.12.
                            db.AddInParameter(dc, "DiscountPrice", DbType.Decimal, Math.Round(_DiscountPrice, 2).ToString());
                            db.AddInParameter(dc, "TotalFee", DbType.Decimal, totalFee);
                            dc.Connection = conn;
                            dc.Transaction = trans;
                            Tool.ExecuteNonQueryForLog(dc);
                        }
                    }
                    else
                    {
                        //从第二个商品起，金额按默认选项设置（一般从大到小）
                        decimal totalLastProductAmount = 0;
                        // totalAmount is the sum of quantity times list price over all barcodes,
                        // and the gap totalAmount − totalFee is the discount to share out. If
                        // every line has a zero price, totalAmount is 0 and the division in the
                        // loop throws DivideByZeroException.
                        decimal totalAmount = Convert.ToDecimal(ds.Tables[0].Compute("SUM(Amount)", ""));//商品价格*数量的总计
                        // Rows are visited in the query's order, largest quantity first, so the
                        // loop reaches the smallest group last.
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = ds.Tables[0].Rows[i];
                            decimal discountPrice = 0;//更新后单个商品价格
                            decimal lineTotalFee = 0;//更新后单个商品总计
                            // The last row takes whatever is left of totalFee after the earlier
                            // rows. Any rounding left over from them ends up on the group with the
                            // smallest quantity, and the barcode totals add up to totalFee
                            // exactly.
                            if (i == ds.Tables[0].Rows.Count - 1)//最后一个商品=总计-之前商品的总价
                            {
                                // This leftover is not rounded; it is the exact difference between
                                // totalFee and the rounded totals before it.
                                lineTotalFee = totalFee - totalLastProductAmount;
                                // The last row's price is the leftover divided by its quantity and
                                // then rounded. When that quantity is above 1, price times
                                // quantity can differ from its TotalFee by a cent. For example, a
                                // leftover of 9.67 over 2 units gives 4.835, rounded half to even
                                // to 4.84, and 4.84 × 2 = 9.68.
                                discountPrice = Math.Round((lineTotalFee) / Convert.ToInt32(dr["Quantity"]), 2);
                            }
                            else
                            {
                                // Each earlier row bears a share of the discount in proportion to
                                // its Amount, spread over its quantity. For example, take 3 units
                                // at 40.00 (Amount 120.00) and 1 unit at 80.00 (Amount 80.00),
                                // with totalAmount 200.00 and totalFee 150.00. The first row's
                                // price is 40 − 120 / 200 × 50 / 3 = 30.00 and its TotalFee 90.00;
                                // the last row then gets 150 − 90 = 60.00 at 60.00 each.
                                discountPrice = Convert.ToDecimal(dr["UnitPrice"]) - Convert.ToDecimal(dr["Amount"]) / totalAmount * (totalAmount - totalFee) / Convert.ToInt32(dr["Quantity"]);
                                discountPrice = Math.Round(discountPrice, 2);
                                // TotalFee is computed from the rounded price, so the running
                                // total carries the rounding. For example, 2 units at 10.00 and
                                // then 1 unit at 10.00 with totalFee 29.00 give 10 − 20 / 30 × 1 /
                                // 2 = 9.6667. That rounds to 9.67 with a TotalFee of 19.34, and
                                // the last row then gets 29 − 19.34 = 9.66.
                                lineTotalFee = Math.Round(discountPrice * Convert.ToInt32(dr["Quantity"]), 2);
                                // Only rows before the last add to this running total, which the
                                // last row subtracts from totalFee.
                                totalLastProductAmount += lineTotalFee;
                            }
                            sql.Length = 0;
                            sql.AppendLine("UPDATE [" + tempTableName2 + "] ");
                            sql.AppendLine("SET DiscountPrice=@DiscountPrice");
                            sql.AppendLine("     ,TotalFee=@TotalFee");
                            // Each barcode's values go to every staged row with that barcode. If
                            // two lines share a barcode, each row gets the full group TotalFee,
                            // not a split of it.
                            sql.AppendLine("WHERE BarCode=@BarCode");
                            using (dc = db.GetSqlStringCommand(sql.ToString()))
                            {
                                db.AddInParameter(dc, "DiscountPrice", DbType.Decimal, discountPrice);
                                db.AddInParameter(dc, "TotalFee", DbType.Decimal, lineTotalFee);
                                db.AddInParameter(dc, "BarCode", DbType.AnsiString, dr["BarCode"]);
                                dc.Connection = conn;
                                dc.Transaction = trans;
                                Tool.ExecuteNonQueryForLog(dc);
                            }
                        }
                    }
                }

                // Moves the staged and recomputed lines into the real goods table in one
                // statement; the column list and the SELECT list pair by position.
                sql.Length = 0;
                sql.AppendLine("INSERT INTO [KS2_RetailOrderGoods]");
                sql.AppendLine("         ([AutoID]");
                sql.AppendLine("        , [RetailOrderID]");
                sql.AppendLine("        , [Goods_No]");
                sql.AppendLine("        , [WebGoodsName]");
                sql.AppendLine("        , [ColorID]");
                sql.AppendLine("        , [Long]");
                sql.AppendLine("        , [Size]");
                sql.AppendLine("        , [BarCode]");
                sql.AppendLine("        , [Quantity]");
                sql.AppendLine("        , [SkuPropertiesName]");
                sql.AppendLine("        , [UnitPrice]");
                sql.AppendLine("        , [DiscountPrice]");
                sql.AppendLine("        , [Discount]");
                sql.AppendLine("        , [TotalFee]");
                sql.AppendLine("        , [RefundID]");
                sql.AppendLine("        , [RefundStatus]");
                sql.AppendLine("        , [RefundAmount]");
                sql.AppendLine("        , [RefundApplyTime]");
                sql.AppendLine("        , [RefundReason]");
                sql.AppendLine("        , [EOrderGoodsID]");
                sql.AppendLine("        , [WebBarcodeNum]");
                sql.AppendLine("        , [WebGoodsNum]");
                sql.AppendLine("        , [IsGiftGoods]");
                sql.AppendLine("        , [PriorityDelivery]");
                sql.AppendLine("        , [QualityCheckFlag]");
                sql.AppendLine("        , [ProblemDesc]");
                sql.AppendLine("        , [OrderLabel]");
                sql.AppendLine("        )");
                // Each goods row gets a new GUID from NEWID() as its AutoID, and the order number
                // comes from the bound parameter, because the staging table holds neither.
                sql.AppendLine(" SELECT   NEWID()");
                sql.AppendLine("        , @RetailOrderID");
                sql.AppendLine("        , [Goods_No]");
                sql.AppendLine("        , [WebGoodsName]");
                sql.AppendLine("        , [ColorID]");
                sql.AppendLine("        , [Long]");
                sql.AppendLine("        , [Size]");
                sql.AppendLine("        , [BarCode]");
                sql.AppendLine("        , [Quantity]");
                sql.AppendLine("        , [SkuPropertiesName]");
                sql.AppendLine("        , [UnitPrice]");
                sql.AppendLine("        , [DiscountPrice]");
                sql.AppendLine("        , [Discount]");
                sql.AppendLine("        , [TotalFee]");
                sql.AppendLine("        , [RefundID]");
                sql.AppendLine("        , [RefundStatus]");
                sql.AppendLine("        , [RefundAmount]");
                sql.AppendLine("        , [RefundApplyTime]");
                sql.AppendLine("        , [RefundReason]");
                sql.AppendLine("        , [EOrderGoodsID]");
                sql.AppendLine("        , [WebBarcodeNum]");
                sql.AppendLine("        , [WebGoodsNum]");
                sql.AppendLine("        , [IsGiftGoods]");
                sql.AppendLine("        , [PriorityDelivery]");
                sql.AppendLine("        , [QualityCheckFlag]");
                sql.AppendLine("        , [ProblemDesc]");
                sql.AppendLine("        , [OrderLabel]");
                sql.AppendLine(" FROM [" + tempTableName2 + "]");

                using (dc = db.GetSqlStringCommand(sql.ToString()))
                {
                    // Binds the same id that was used for the header row, so every goods line
                    // points at this order.
                    db.AddInParameter(dc, FIELD_RETAILORDERID, DbType.AnsiString, id);
                    dc.Connection = conn; dc.Transaction = trans;
                    Tool.ExecuteNonQueryForLog(dc);
                }

                //插入促销物品
                foreach (Entity.KS2_RetailOrderPromotion detail in info.PromotionDetails)
                {
                    // Promotions are inserted one row per entry, directly into
                    // KS2_RetailOrderPromotion, with no staging table or recalculation.
                    sql.Length = 0;
                    sql.AppendLine("INSERT INTO [KS2_RetailOrderPromotion]");
                    sql.AppendLine("         (AutoID");
                    sql.AppendLine("         ,[RetailOrderID]");
                    sql.AppendLine("        , [PromotionName]");
                    sql.AppendLine("        , [DiscountAmount]");
                    sql.AppendLine("        , [GiftItemName]");
                    sql.AppendLine("        , [GiftItemQuantity])");
                    sql.AppendLine(" VALUES ");
                    sql.AppendLine("        (@AutoID");
                    sql.AppendLine("        ,@RetailOrderID");
                    sql.AppendLine("        , @PromotionName");
                    sql.AppendLine("        , @DiscountAmount");
                    sql.AppendLine("        , @GiftItemName");
                    sql.AppendLine("        , @GiftItemQuantity)");

                    using (dc = db.GetSqlStringCommand(sql.ToString()))
                    {
                        // The AutoID is a fresh GUID made in C# and passed as a string, whereas
                        // the goods rows get theirs from NEWID() in SQL.
                        db.AddInParameter(dc, "AutoID", DbType.AnsiString, Guid.NewGuid().ToString());
                        db.AddInParameter(dc, FIELD_RETAILORDERID, DbType.AnsiString, id);
                        db.AddInParameter(dc, "PromotionName", DbType.AnsiString, detail.PromotionName);
                        db.AddInParameter(dc, "DiscountAmount", DbType.AnsiString, detail.DiscountAmount);
                        db.AddInParameter(dc, "GiftItemName", DbType.AnsiString, detail.GiftItemName);
                        db.AddInParameter(dc, "GiftItemQuantity", DbType.AnsiString, detail.GiftItemQuantity);
                        dc.Connection = conn; dc.Transaction = trans;
                        Tool.ExecuteNonQueryForLog(dc);
                    }
                }


            }
            catch (Exception e)
            {

                // The log gets the method name, the exception and the last statement written into
                // the shared builder. If a C# step such as the price share-out fails, that is the
                // statement built just before it.
                Log.Instance.SaveLog("KS2_RetailOrderProcess(InsertByEntityForTransaction)", e, sql.ToString());
                // The exception goes back to the caller, who owns the transaction and decides
                // whether to roll it back; nothing inserted so far is undone here.
                throw e;
            }
        }

        #endregion
    }
}
