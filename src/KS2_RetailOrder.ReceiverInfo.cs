/*
 * Writes receiver details back onto retail orders, and builds SQL that copies gift lines from a
 * merged order onto one of its source orders. UpdateOrderReceiverInfo loads the first table of a
 * DataSet into a temporary table and overwrites each matching order's receiver columns in one
 * joined UPDATE on the same connection. AppendHandleGiftSql only appends text to the caller's
 * builder; the caller must bind @RetailOrderID and @UserNo and run the batch. Database access goes
 * through the per-instance db field.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.Entity;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Kingshop.Dal.Tool;


namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// Rows are matched on RetailOrderID, so the first table needs that column plus every
        /// receiver column named in the SET list. For each of name, address, phone and mobile, the
        /// plain, Encrypt and StringIndex columns are copied together.
        /// </summary>
        public void UpdateOrderReceiverInfo(DataSet dsReceiverInfo, string UserNo)
        {
            DbConnection conn = null;
            DbCommand cmd = null;
            // Declared outside the try so the catch block can log the exact SQL text that failed.
            StringBuilder sb = new StringBuilder();
            try {
                using (conn = db.CreateConnection()) {
                    //创建临时表
                    string strTmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsReceiverInfo.Tables[0]);
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET A.ReceiverState = B.ReceiverState, A.ReceiverCity = B.ReceiverCity, A.ReceiverDistrict = B.ReceiverDistrict, A.ReceiverStreet = B.ReceiverStreet");
                    sb.AppendLine("     , A.ReceiverAddress = B.ReceiverAddress, A.ReceiverAddressEncrypt = B.ReceiverAddressEncrypt, A.ReceiverAddressStringIndex = B.ReceiverAddressStringIndex");
                    sb.AppendLine("     , A.ReceiverName = B.ReceiverName, A.ReceiverNameEncrypt = B.ReceiverNameEncrypt, A.ReceiverNameStringIndex = B.ReceiverNameStringIndex");
                    sb.AppendLine("     , A.ReceiverPhone = B.ReceiverPhone, A.ReceiverPhoneEncrypt = B.ReceiverPhoneEncrypt, A.ReceiverPhoneStringIndex = B.ReceiverPhoneStringIndex");
                    sb.AppendLine("     , A.ReceiverMobile = B.ReceiverMobile, A.ReceiverMobileEncrypt = B.ReceiverMobileEncrypt, A.ReceiverMobileStringIndex = B.ReceiverMobileStringIndex");
                    sb.AppendLine("FROM [KS2_RetailOrder] A");
                    // Orders without a row in the temporary table keep their values, and rows
                    // whose RetailOrderID matches no order are ignored. If one RetailOrderID
                    // appears twice, SQL Server applies only one of the rows and does not say
                    // which.
                    sb.AppendLine("INNER JOIN [" + strTmpTable + "] B ON A.RetailOrderID = B.RetailOrderID");

                    using (cmd = db.GetSqlStringCommand(sb.ToString())) {
                        // Ties the command to the connection that owns the temporary table instead
                        // of letting it open its own.
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (Exception e) {
                // Logs the built SQL along with the exception, then rethrows so the caller still
                // sees the failure.
                Log.Instance.SaveLog("KS2_RetailOrder(UpdateOrderReceiverInfo)", e, sb.ToString());
                throw e;
            } finally {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Appends two INSERT statements, one for the log and one for the goods. The log insert
        /// must come first: both skip barcodes the target order already has, so once the goods were
        /// copied the log insert would find nothing left to record.
        /// </summary>
        private static void AppendHandleGiftSql(StringBuilder sb)
        {
            #region 记入[KS2_RetailOrderQuantityLog]表
            sb.AppendLine("INSERT INTO [KS2_RetailOrderQuantityLog] ([AutoID]");
            sb.AppendLine("                                       , [RetailOrderID]");
            sb.AppendLine("                                       , [Goods_No]");
            sb.AppendLine("                                       , [WebGoodsName]");
            sb.AppendLine("                                       , [ColorID]");
            sb.AppendLine("                                       , [Long]");
            sb.AppendLine("                                       , [Size]");
            sb.AppendLine("                                       , [Barcode]");
            sb.AppendLine("                                       , [Quantity]");
            sb.AppendLine("                                       , [Remark]");
            sb.AppendLine("                                       , [Operator]");
            sb.AppendLine("                                       , [ModifyTime])");
            sb.AppendLine(" SELECT  NEWID() AutoID");
            // Target order: the first KS2_RetailOrder whose MergeRetailOrderID is this order, with
            // the lowest OrderStatusID first. For example, merged order M built from O1 (status
            // 10) and O2 (status 30) sends its gifts to O1. With no such order the subquery yields
            // NULL.
            sb.AppendLine(", (SELECT TOP 1 old.RetailOrderID FROM KS2_RetailOrder old where old.MergeRetailOrderID=@RetailOrderID order by old.OrderStatusID) RetailOrderID");
            sb.AppendLine(", A.Goods_No");
            sb.AppendLine(", A.WebGoodsName");
            sb.AppendLine(", A.ColorID");
            sb.AppendLine(", A.Long");
            sb.AppendLine(", A.Size");
            sb.AppendLine(", A.Barcode");
            sb.AppendLine(", A.Quantity");
            sb.AppendLine(", '原单复制['+@RetailOrderID+']合并订单添加的赠品'");
            sb.AppendLine(", @UserNo");
            sb.AppendLine(", GETDATE()");
            sb.AppendLine("FROM KS2_RetailOrderGoods A WHERE IsGiftGoods=1 AND A.RetailOrderID=@RetailOrderID ");
            // Skips gifts whose barcode is already on the target order, so running the batch again
            // adds no duplicate log rows.
            sb.AppendLine("AND NOT EXISTS(SELECT * FROM KS2_RetailOrderGoods WHERE RetailOrderID=(SELECT TOP 1 old.RetailOrderID FROM KS2_RetailOrder old where old.MergeRetailOrderID=A.RetailOrderID order by old.OrderStatusID) and BarCode=A.BarCode)");
            #endregion
            sb.AppendLine("INSERT INTO [KS2_RetailOrderGoods] ([AutoID]");
            sb.AppendLine("                                 , [RetailOrderID]");
            sb.AppendLine("                                 , [BarCode]");
            sb.AppendLine("                                 , [Goods_No]");
            sb.AppendLine("                                 , [ColorID]");
            sb.AppendLine("                                 , [Long]");
            sb.AppendLine("                                 , [Size]");
            sb.AppendLine("                                 , [Quantity]");
            sb.AppendLine("                                 , [WebGoodsName]");
            sb.AppendLine("                                 , [SkuPropertiesName]");
            sb.AppendLine("                                 , [UnitPrice]");
            sb.AppendLine("                                 , [DiscountPrice]");
            sb.AppendLine("                                 , [Discount]");
            sb.AppendLine("                                 , [TotalFee]");
            sb.AppendLine("                                 , [RefundID]");
            sb.AppendLine("                                 , [RefundStatus]");
            sb.AppendLine("                                 , [IsGiftGoods]");
            sb.AppendLine("                                  )");
            // Uses the same target-order lookup as the log insert, so log rows and goods rows land
            // on the same order.
            sb.AppendLine("SELECT NEWID() AutoID,(SELECT TOP 1 old.RetailOrderID FROM KS2_RetailOrder old where old.MergeRetailOrderID=A.RetailOrderID order by old.OrderStatusID) RetailOrderID,");
            sb.AppendLine("A.BarCode,A.Goods_No,A.ColorID,A.Long,A.Size,A.Quantity,A.WebGoodsName,A.SkuPropertiesName,A.UnitPrice,DiscountPrice,A.Discount,A.TotalFee,A.RefundID,A.RefundStatus,A.IsGiftGoods");
            sb.AppendLine("FROM KS2_RetailOrderGoods A WHERE IsGiftGoods=1 AND A.RetailOrderID=@RetailOrderID ");
            // Repeats the barcode check, so gifts already on the target order are not copied
            // twice.
            sb.AppendLine("AND NOT EXISTS(SELECT * FROM KS2_RetailOrderGoods WHERE RetailOrderID=(SELECT TOP 1 old.RetailOrderID FROM KS2_RetailOrder old where old.MergeRetailOrderID=A.RetailOrderID order by old.OrderStatusID) and BarCode=A.BarCode)");
        }

        #region data
        /// <summary>
        /// Each instance creates its own Database through DatabaseService, and
        /// UpdateOrderReceiverInfo opens its connections from it.
        /// </summary>
        private Database db = DatabaseService.NewDatabase();
        private readonly KS2_JDSafe _dalKS2_JDSafe = new KS2_JDSafe();
        private readonly KS2_SafeLog _dalKS2_SafeLog = new KS2_SafeLog();

        #endregion
    }
}
