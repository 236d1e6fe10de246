/*
 * Builds the parameterized SQL commands that save changed DataRow data back to KS2_RetailOrder and
 * to its goods, customer and log tables. Each method assembles its SQL text in a StringBuilder,
 * gets a command from the shared db object, and adds input parameters that name a source column
 * and a DataRowVersion instead of holding a value. The values are therefore taken from whichever
 * row the command is later run against. Update commands find the stored row by the Original value
 * of its key, while the SET list and the other commands use the Current values.
 */
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        #region KS2_RetailOrder 数据表存取方法

        /// <summary>
        /// Builds the UPDATE for one KS2_RetailOrder row. Unlike the other builders, it checks the
        /// database schema first, so the SQL text can differ between databases that do or do not
        /// have the IsOnlyDeliveryPostFee column.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrder()
        {
            // Both the SET clause and the parameter list below read this flag, so one check keeps
            // the column and its parameter paired. If only one of them were added, the SQL would
            // refer to an undeclared @IsOnlyDeliveryPostFee, or it would carry a parameter that
            // nothing uses.
            bool existOnlyDeliveryPostFee = false;
            // Generic.ExistColumn is called on each build of this command against
            // TABLE_KS2_RetailOrder. The result is not cached here, so a change to the schema is
            // picked up the next time the command is built.
            if (Torvoza.Fgs.DAL.Generic.ExistColumn(TABLE_KS2_RetailOrder, "IsOnlyDeliveryPostFee"))
            {
                existOnlyDeliveryPostFee = true;
            }

            // Each AppendLine ends its fragment with a line break, so the finished text is one
            // multi-line statement. The padding inside the literals is only alignment, and SQL
            // ignores it.
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            // RetailOrderID is itself in the SET list, which lets an update change the key of an
            // order. The WHERE clause below still finds the row by its old key.
            body.AppendLine("UPDATE [KS2_RetailOrder] SET [RetailOrderID]          = @RetailOrderID");
            body.AppendLine("                          , [SellerWarehouseAddress] = @SellerWarehouseAddress");
            body.AppendLine("                          , [SellerAlipayNo]         = @SellerAlipayNo");
            body.AppendLine("                          , [ReceiverName]           = @ReceiverName");
            body.AppendLine("                          , [ReceiverState]          = @ReceiverState");
            body.AppendLine("                          , [ReceiverCity]           = @ReceiverCity");
            body.AppendLine("                          , [ReceiverDistrict]       = @ReceiverDistrict");
            body.AppendLine("                          , [ReceiverStreet]         = @ReceiverStreet");
            body.AppendLine("                          , [ReceiverAddress]        = @ReceiverAddress");
            body.AppendLine("                          , [ReceiverZip]            = @ReceiverZip");
            body.AppendLine("                          , [ReceiverMobile]         = @ReceiverMobile");
            body.AppendLine("                          , [ReceiverPhone]          = @ReceiverPhone");
            body.AppendLine("                          , [SellerFlag]             = @SellerFlag");
            body.AppendLine("                          , [SendTime]               = @SendTime");
            body.AppendLine("                          , [NoteTypeID]             = @NoteTypeID");
            body.AppendLine("                          , [InvoiceTypeID]          = @InvoiceTypeID");
            body.AppendLine("                          , [InvoiceTitle]           = @InvoiceTitle");
            body.AppendLine("                          , [InvoiceContent]         = @InvoiceContent");
            body.AppendLine("                          , [IsPaymentReceived]      = @IsPaymentReceived");
            body.AppendLine("                          , [ConfimTime]             = @ConfimTime");
            body.AppendLine("                          , [Operator]               = @Operator");
            body.AppendLine("                          , [OperatorStatusID]       = @OperatorStatusID");
            body.AppendLine("                          , [OperatorRemark]         = @OperatorRemark");
            body.AppendLine("                          , [PrintOperator]          = @PrintOperator");
            body.AppendLine("                          , [LogisticsID]            = @LogisticsID");
            body.AppendLine("                          , [IsAutoPosted]           = @IsAutoPosted");
            body.AppendLine("                          , [IsLock]                 = @IsLock");
            body.AppendLine("                          , [Customer_Id]            = @Customer_Id");
            body.AppendLine("                          , [Warehouse_No]           = @Warehouse_No");
            body.AppendLine("                          , [PaymentAmount]          = @PaymentAmount");
            body.AppendLine("                          , [EExpressType]           = @EExpressType");
            body.AppendLine("                          , [Priority]               = @Priority");
            body.AppendLine("                          , [PostFee]                = @PostFee");
            // The Encrypt and StringIndex columns are written the same way as the plain receiver
            // fields. Each has its own placeholder, and each is filled from the row column of the
            // same name.
            body.AppendLine("                          , [ReceiverMobileEncrypt]      = @ReceiverMobileEncrypt");
            body.AppendLine("                          , [ReceiverMobileStringIndex]  = @ReceiverMobileStringIndex");
            body.AppendLine("                          , [ReceiverPhoneEncrypt]       = @ReceiverPhoneEncrypt");
            body.AppendLine("                          , [ReceiverPhoneStringIndex]   = @ReceiverPhoneStringIndex");
            body.AppendLine("                          , [ReceiverAddressEncrypt]     = @ReceiverAddressEncrypt");
            body.AppendLine("                          , [ReceiverNameEncrypt]        = @ReceiverNameEncrypt");
            body.AppendLine("                          , [ReceiverNameStringIndex]    = @ReceiverNameStringIndex");
            body.AppendLine("                          , [ReceiverAddressStringIndex]    = @ReceiverAddressStringIndex");
            // PaymentTypeID is sent as Int16 further down, one of the few columns here that is not
            // passed as AnsiString.
            body.AppendLine("                          , [PaymentTypeID]    = @PaymentTypeID");
            // This is the optional column. It sits between PaymentTypeID and IsManual only in the
            // text, and the comma that starts each appended line keeps the statement valid whether
            // or not it is present.
            if (existOnlyDeliveryPostFee)
            {
                body.AppendLine("                          , [IsOnlyDeliveryPostFee]    = @IsOnlyDeliveryPostFee");
            }
            // IsManual is appended unconditionally, so it is the last SET item in both variants of
            // the statement.
            body.AppendLine("                          , [IsManual]    = @IsManual");
            // @OldRetailOrderID is bound to the Original version of the key column. For example,
            // if a row's RetailOrderID is edited from A to B, the statement becomes SET
            // RetailOrderID = B ... WHERE RetailOrderID = A, and it still matches the stored row.
            body.AppendLine(" WHERE [RetailOrderID] = @OldRetailOrderID");

            string sql = body.ToString();
            // db.GetSqlStringCommand wraps the text as a plain SQL command, not a stored-procedure
            // call.
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The five-argument AddInParameter stores no value. It records the source column
                // and the row version, so the value is read from the row at the time the command
                // runs.
                db.AddInParameter(dbCommand, "OldRetailOrderID", DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Original);
                // The SQL text names @RetailOrderID, so this parameter only binds if
                // FIELD_RETAILORDERID holds that same name. The same constant is used as both the
                // parameter name and the source column throughout this class.
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "RetailOrderDate", DbType.AnsiString, "RetailOrderDate", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Manual_ID", DbType.AnsiString, "Manual_ID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "PlatformID", DbType.AnsiString, "PlatformID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "EOrderID", DbType.AnsiString, "EOrderID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "OrderStatusID", DbType.AnsiString, "OrderStatusID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, "KSCustomer_ID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SellerWarehouseAddress", DbType.AnsiString, "SellerWarehouseAddress", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SellerAlipayNo", DbType.AnsiString, "SellerAlipayNo", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SellerRemark", DbType.AnsiString, "SellerRemark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BuyerNo", DbType.AnsiString, "BuyerNo", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BuyerAlipayNo", DbType.AnsiString, "BuyerAlipayNo", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BuyerRemark", DbType.AnsiString, "BuyerRemark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BuyerEmail", DbType.AnsiString, "BuyerEmail", DataRowVersion.Current);
                // PaymentAmount and PostFee are passed as AnsiString, so their numeric values go
                // to the database as text. PaymentTypeID, NoteTypeID and EExpressType go as Int16
                // and Priority as Int32.
                db.AddInParameter(dbCommand, "PaymentAmount", DbType.AnsiString, "PaymentAmount", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "PaymentTypeID", DbType.Int16, "PaymentTypeID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "AlipayTradeNo", DbType.AnsiString, "AlipayTradeNo", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "PostFee", DbType.AnsiString, "PostFee", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "PayTime", DbType.AnsiString, "PayTime", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverName", DbType.AnsiString, "ReceiverName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverState", DbType.AnsiString, "ReceiverState", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverCity", DbType.AnsiString, "ReceiverCity", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverDistrict", DbType.AnsiString, "ReceiverDistrict", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverStreet", DbType.AnsiString, "ReceiverStreet", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverAddress", DbType.AnsiString, "ReceiverAddress", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverZip", DbType.AnsiString, "ReceiverZip", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverMobile", DbType.AnsiString, "ReceiverMobile", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverPhone", DbType.AnsiString, "ReceiverPhone", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SellerFlag", DbType.AnsiString, "SellerFlag", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SendTime", DbType.AnsiString, "SendTime", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "NoteTypeID", DbType.Int16, "NoteTypeID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "InvoiceTypeID", DbType.AnsiString, "InvoiceTypeID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "InvoiceTitle", DbType.AnsiString, "InvoiceTitle", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "InvoiceContent", DbType.AnsiString, "InvoiceContent", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "IsPaymentReceived", DbType.AnsiString, "IsPaymentReceived", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ConfimTime", DbType.AnsiString, "ConfimTime", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Modi_Date", DbType.AnsiString, "Modi_Date", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "OperatorStatusID", DbType.AnsiString, "OperatorStatusID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "OperatorRemark", DbType.AnsiString, "OperatorRemark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "PrintOperator", DbType.AnsiString, "PrintOperator", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "LogisticsID", DbType.AnsiString, "LogisticsID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "IsMerge", DbType.AnsiString, "IsMerge", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "IsAutoPosted", DbType.AnsiString, "IsAutoPosted", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "IsLock", DbType.AnsiString, "IsLock", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Customer_Id", DbType.AnsiString, "Customer_Id", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Warehouse_No", DbType.AnsiString, "Warehouse_No", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "EExpressType", DbType.Int16, "EExpressType", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Priority", DbType.Int32, "Priority", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverMobileEncrypt", DbType.AnsiString, "ReceiverMobileEncrypt", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverMobileStringIndex", DbType.AnsiString, "ReceiverMobileStringIndex", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverPhoneEncrypt", DbType.AnsiString, "ReceiverPhoneEncrypt", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverPhoneStringIndex", DbType.AnsiString, "ReceiverPhoneStringIndex", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverAddressEncrypt", DbType.AnsiString, "ReceiverAddressEncrypt", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverNameEncrypt", DbType.AnsiString, "ReceiverNameEncrypt", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverNameStringIndex", DbType.AnsiString, "ReceiverNameStringIndex", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ReceiverAddressStringIndex", DbType.AnsiString, "ReceiverAddressStringIndex", DataRowVersion.Current);
                // This is guarded by the same flag as the SET line, so the parameter exists
                // exactly when the statement refers to it.
                if (existOnlyDeliveryPostFee)
                {
                    db.AddInParameter(dbCommand, "IsOnlyDeliveryPostFee", DbType.Boolean, "IsOnlyDeliveryPostFee", DataRowVersion.Current);
                }
                // IsOnlyDeliveryPostFee and IsManual are sent as DbType.Boolean. Their row columns
                // must therefore hold values the provider can convert to a bit.
                db.AddInParameter(dbCommand, "IsManual", DbType.Boolean, "IsManual", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds a DELETE that removes one KS2_RetailOrder row by its key. It touches no rows in
        /// the goods, customer or log tables.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrder()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("DELETE FROM [KS2_RetailOrder]");
            // A single equality on RetailOrderID, so at most the rows sharing that key are
            // removed.
            body.AppendLine(" WHERE [RetailOrderID] = @RetailOrderID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The key is read from the Current version of the row, the same name-and-source
                // pattern as the other builders.
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                return dbCommand;
            }
        }

        #endregion

        #region KS2_RetailOrderGoods 数据表存取方法

        /// <summary>
        /// Builds the INSERT for one KS2_RetailOrderGoods line. The row supplies every value,
        /// including the AutoID key, so the database is not asked to generate it.
        /// </summary>
        private DbCommand GetInsertCommand_RetailOrderGoods()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            // The column list and the VALUES list below must stay in the same order and have the
            // same count. Both list 17 entries, from AutoID to IsGiftGoods.
            body.AppendLine("INSERT INTO [KS2_RetailOrderGoods] ([AutoID]");
            body.AppendLine("                                 , [RetailOrderID]");
            body.AppendLine("                                 , [BarCode]");
            body.AppendLine("                                 , [Goods_No]");
            body.AppendLine("                                 , [ColorID]");
            // Long and Size are bracketed like every other name, which lets them be used as
            // identifiers here.
            body.AppendLine("                                 , [Long]");
            body.AppendLine("                                 , [Size]");
            body.AppendLine("                                 , [Quantity]");
            body.AppendLine("                                 , [WebGoodsName]");
            body.AppendLine("                                 , [SkuPropertiesName]");
            body.AppendLine("                                 , [UnitPrice]");
            body.AppendLine("                                 , [DiscountPrice]");
            body.AppendLine("                                 , [Discount]");
            body.AppendLine("                                 , [TotalFee]");
            body.AppendLine("                                 , [RefundID]");
            body.AppendLine("                                 , [RefundStatus]");
            body.AppendLine("                                 , [IsGiftGoods]");
            body.AppendLine("                                  )");
            // Each placeholder here has a parameter of the same name added below, and the insert
            // relies on that one-to-one match.
            body.AppendLine("                           VALUES (@AutoID");
            body.AppendLine("                                 , @RetailOrderID");
            body.AppendLine("                                 , @BarCode");
            body.AppendLine("                                 , @Goods_No");
            body.AppendLine("                                 , @ColorID");
            body.AppendLine("                                 , @Long");
            body.AppendLine("                                 , @Size");
            body.AppendLine("                                 , @Quantity");
            body.AppendLine("                                 , @WebGoodsName");
            body.AppendLine("                                 , @SkuPropertiesName");
            body.AppendLine("                                 , @UnitPrice");
            body.AppendLine("                                 , @DiscountPrice");
            body.AppendLine("                                 , @Discount");
            body.AppendLine("                                 , @TotalFee");
            body.AppendLine("                                 , @RefundID");
            body.AppendLine("                                 , @RefundStatus");
            body.AppendLine("                                 , @IsGiftGoods");
            body.AppendLine("                                  )");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // AutoID is sent as a Guid and taken from the row. The caller must fill it before
                // this command runs, because the INSERT names it explicitly.
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BarCode", DbType.AnsiString, "BarCode", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Goods_No", DbType.AnsiString, "Goods_No", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ColorID", DbType.AnsiString, "ColorID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Long", DbType.AnsiString, "Long", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Size", DbType.AnsiString, "Size", DataRowVersion.Current);
                // In the insert, Quantity goes as Int32 and the money fields as Decimal. The
                // update builder below sends the same columns as AnsiString.
                db.AddInParameter(dbCommand, "Quantity", DbType.Int32, "Quantity", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "WebGoodsName", DbType.AnsiString, "WebGoodsName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SkuPropertiesName", DbType.AnsiString, "SkuPropertiesName", DataRowVersion.Current);
                // The SQL parameter is UnitPrice, but its value is read from the row column named
                // Price. A row without a Price column cannot supply this parameter.
                db.AddInParameter(dbCommand, "UnitPrice", DbType.Decimal, "Price", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "DiscountPrice", DbType.Decimal, "DiscountPrice", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Discount", DbType.Decimal, "Discount", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "TotalFee", DbType.Decimal, "TotalFee", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "RefundID", DbType.AnsiString, "RefundID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "RefundStatus", DbType.AnsiString, "RefundStatus", DataRowVersion.Current);
                // IsGiftGoods is written on insert only. The update statement below has no
                // IsGiftGoods in its SET list, so an update leaves the stored value as it was.
                db.AddInParameter(dbCommand, "IsGiftGoods", DbType.Boolean, "IsGiftGoods", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds the UPDATE for one goods line, keyed by AutoID. RetailOrderID is not in the SET
        /// list, so an update never moves a line to a different order.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrderGoods()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            // AutoID appears in the SET list, so a changed Guid in the row is written through. The
            // WHERE clause still finds the line by its Original AutoID.
            body.AppendLine("UPDATE [KS2_RetailOrderGoods] SET [AutoID]           = @AutoID");
            body.AppendLine("                               , [BarCode]           = @BarCode");
            body.AppendLine("                               , [Goods_No]          = @Goods_No");
            body.AppendLine("                               , [ColorID]           = @ColorID");
            body.AppendLine("                               , [Long]              = @Long");
            body.AppendLine("                               , [Size]              = @Size");
            body.AppendLine("                               , [Quantity]          = @Quantity");
            body.AppendLine("                               , [WebGoodsName]      = @WebGoodsName");
            body.AppendLine("                               , [SkuPropertiesName] = @SkuPropertiesName");
            body.AppendLine("                               , [UnitPrice]         = @UnitPrice");
            body.AppendLine("                               , [DiscountPrice]     = @DiscountPrice");
            body.AppendLine("                               , [Discount]          = @Discount");
            body.AppendLine("                               , [TotalFee]          = @TotalFee");
            body.AppendLine("                               , [RefundID]          = @RefundID");
            body.AppendLine("                               , [RefundStatus]      = @RefundStatus");
            // Only the Guid identifies the line. Neither RetailOrderID nor any other column takes
            // part in the match.
            body.AppendLine(" WHERE [AutoID] = @OldAutoID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The parameter is bound to the Original version, so the update targets the row as
                // it was loaded even after AutoID is edited.
                db.AddInParameter(dbCommand, "OldAutoID", DbType.Guid, "AutoID", DataRowVersion.Original);
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "BarCode", DbType.AnsiString, "BarCode", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Goods_No", DbType.AnsiString, "Goods_No", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ColorID", DbType.AnsiString, "ColorID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Long", DbType.AnsiString, "Long", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Size", DbType.AnsiString, "Size", DataRowVersion.Current);
                // Quantity and the price fields are all sent as AnsiString in this command. How
                // the text is turned back into a number is left to the database side.
                db.AddInParameter(dbCommand, "Quantity", DbType.AnsiString, "Quantity", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "WebGoodsName", DbType.AnsiString, "WebGoodsName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "SkuPropertiesName", DbType.AnsiString, "SkuPropertiesName", DataRowVersion.Current);
                // UnitPrice again reads from the row column Price, the same mapping as in the
                // insert.
                db.AddInParameter(dbCommand, "UnitPrice", DbType.AnsiString, "Price", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "DiscountPrice", DbType.AnsiString, "DiscountPrice", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Discount", DbType.AnsiString, "Discount", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "TotalFee", DbType.AnsiString, "TotalFee", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "RefundID", DbType.AnsiString, "RefundID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "RefundStatus", DbType.AnsiString, "RefundStatus", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds a DELETE that removes one goods line by its Guid key.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrderGoods()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("DELETE FROM [KS2_RetailOrderGoods]");
            body.AppendLine(" WHERE [AutoID] = @AutoID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The key is read from the Current version of the row.
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                return dbCommand;
            }
        }

        #endregion

        #region KS2_RetailOrderCustomer 数据表存取方法

        /// <summary>
        /// Builds the INSERT that links one customer to one order with a Scale value. The pair
        /// RetailOrderID and Customer_ID is what the update and delete below use to find the row.
        /// </summary>
        private DbCommand GetInsertCommand_RetailOrderCustomer()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("INSERT INTO [KS2_RetailOrderCustomer] ([RetailOrderID]");
            body.AppendLine("                                    , [Customer_ID]");
            // Only three columns are written, and none of them is generated by this statement.
            body.AppendLine("                                    , [Scale])");
            body.AppendLine("                              VALUES (@RetailOrderID");
            body.AppendLine("                                    , @Customer_ID");
            body.AppendLine("                                    , @Scale)");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, "Customer_ID", DataRowVersion.Current);
                // Scale is sent as Decimal on insert but as AnsiString in the update builder.
                db.AddInParameter(dbCommand, "Scale", DbType.Decimal, "Scale", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds the UPDATE for one order–customer link. It matches on both the old order key and
        /// the old customer key, so changing Customer_ID in the row replaces the customer on the
        /// existing link.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrderCustomer()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("UPDATE [KS2_RetailOrderCustomer] SET [Customer_ID]   = @Customer_ID");
            body.AppendLine("                                  , [Scale]         = @Scale");
            // Both Original values are needed. Matching on RetailOrderID alone would hit every
            // customer linked to that order.
            body.AppendLine(" WHERE [RetailOrderID] = @OldRetailOrderID");
            body.AppendLine("    AND [Customer_ID] = @OldCustomer_ID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The two Old parameters read the Original row version, and the rest read Current.
                // For example, a link edited from customer C1 to C2 is found by C1 and then set to
                // C2.
                db.AddInParameter(dbCommand, "OldRetailOrderID", DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Original);
                db.AddInParameter(dbCommand, "OldCustomer_ID", DbType.AnsiString, "Customer_ID", DataRowVersion.Original);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, "Customer_ID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Scale", DbType.AnsiString, "Scale", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds a DELETE for one order–customer link, identified by the pair of keys.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrderCustomer()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("DELETE FROM [KS2_RetailOrderCustomer]");
            body.AppendLine(" WHERE [RetailOrderID] = @RetailOrderID");
            // Without this second condition, deleting one link would remove every customer row for
            // the order.
            body.AppendLine("     AND [Customer_ID] = @Customer_ID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // Both key parts come from the Current version of the row.
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Customer_ID", DbType.AnsiString, "Customer_ID", DataRowVersion.Current);
                return dbCommand;
            }
        }

        #endregion

        /// <summary>
        /// Builds the INSERT for one KS2_RetailOrderLog entry, which records an item name, its old
        /// and new values and an operator against an order. Unlike its siblings, this builder is
        /// internal rather than private.
        /// </summary>
        internal DbCommand GetInsertCommand_RetailOrderLog()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            // The six column names and the six VALUES placeholders must stay in the same order.
            body.AppendLine("INSERT INTO [KS2_RetailOrderLog] ([AutoID]");
            body.AppendLine("                               , [RetailOrderID]");
            body.AppendLine("                               , [ItemName]");
            body.AppendLine("                               , [OldValue]");
            body.AppendLine("                               , [NewValue]");
            body.AppendLine("                               , [Operator])");
            body.AppendLine("                         VALUES (@AutoID");
            body.AppendLine("                               , @RetailOrderID");
            body.AppendLine("                               , @ItemName");
            body.AppendLine("                               , @OldValue");
            body.AppendLine("                               , @NewValue");
            body.AppendLine("                               , @Operator)");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // AutoID is supplied by the row as a Guid, so each log row needs its own value set
                // before the insert runs.
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ItemName", DbType.AnsiString, "ItemName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "OldValue", DbType.AnsiString, "OldValue", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "NewValue", DbType.AnsiString, "NewValue", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds the UPDATE for one log entry, keyed by AutoID. Only the four descriptive columns
        /// are changed, so neither the key nor the order it belongs to is rewritten.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrderLog()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("UPDATE [KS2_RetailOrderLog] SET [ItemName]      = @ItemName");
            body.AppendLine("                             , [OldValue]      = @OldValue");
            body.AppendLine("                             , [NewValue]      = @NewValue");
            body.AppendLine("                             , [Operator]      = @Operator");
            // Only the Original AutoID identifies the entry.
            body.AppendLine(" WHERE [AutoID] = @OldAutoID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // This is the only key parameter, read from the Original version, so a log row is
                // found by the Guid it was loaded with.
                db.AddInParameter(dbCommand, "OldAutoID", DbType.Guid, "AutoID", DataRowVersion.Original);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ItemName", DbType.AnsiString, "ItemName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "OldValue", DbType.AnsiString, "OldValue", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "NewValue", DbType.AnsiString, "NewValue", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                return dbCommand;
            }
        }

        /// <summary>
        /// Builds a DELETE that removes one log entry by its Guid key.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrderLog()
        {
            StringBuilder body = new StringBuilder();
            body.Length = 0;
            body.AppendLine("DELETE FROM [KS2_RetailOrderLog]");
            body.AppendLine(" WHERE [AutoID] = @AutoID");

            string sql = body.ToString();
            using (DbCommand dbCommand = db.GetSqlStringCommand(sql))
            {
                // The key is read from the Current version of the row.
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                return dbCommand;
            }
        }
    }
}
