/*
 * Reads a retail order's buyer identifiers, and works out and records gift lines for a retail
 * order inside a caller's transaction. The three GetBuyerNoByRetailOrderID overloads chain into
 * the last one, which runs the query. The gift method builds one T-SQL batch. The batch fills a
 * temporary candidate table from KS2_GoodsHandSendSetting and trims it by repeat-gift history,
 * per-type ranking, a configured type priority and, optionally, a stock table. It then returns the
 * gifts, raises the settings' sent counts and writes KS2_GoodsHandSendLog. The returned gifts are
 * appended to the caller's order-goods DataTable as rows flagged IsGiftGoods.
 */
using Torvoza.Common.Dal;
using Torvoza.Core;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// Convenience overload that discards the buyer string index and open id; it returns null
        /// when no order row matches.
        /// </summary>
        public string GetBuyerNoByRetailOrderID(string retailOrderID)
        {
            string buyerNoStringIndex = string.Empty;

            return GetBuyerNoByRetailOrderID(retailOrderID, ref buyerNoStringIndex);
        }

        /// <summary>
        /// Passes a throwaway open id holder; buyerNoStringIndex is overwritten only when a row is
        /// found.
        /// </summary>
        public string GetBuyerNoByRetailOrderID(string retailOrderID, ref string buyerNoStringIndex)
        {
            string BuyerOpenId = string.Empty;
            return GetBuyerNoByRetailOrderID(retailOrderID, ref buyerNoStringIndex, ref BuyerOpenId);
        }

        /// <summary>
        /// Returns BuyerNo of the first matching row and writes BuyerNoStringIndex and BuyerOpenId
        /// into the ref arguments. Unlike the gift method, it runs on the class-level db with no
        /// caller connection or transaction.
        /// </summary>
        public string GetBuyerNoByRetailOrderID(string retailOrderID, ref string buyerNoStringIndex,ref string BuyerOpenId)
        {
            StringBuilder sbSQL = new StringBuilder();
            try
            {
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT BuyerNo, BuyerNoStringIndex,BuyerOpenId");
                sbSQL.AppendLine(" FROM KS2_RetailOrder");
                sbSQL.AppendLine(" WHERE RetailOrderID = @RetailOrderID");

                using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                {
                    db.AddInParameter(cmd, FIELD_RETAILORDERID, DbType.AnsiString, retailOrderID);

                    DataSet ds = db.ExecuteDataSet(cmd);
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        buyerNoStringIndex = ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNoStringIndex"]);
                        BuyerOpenId = ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerOpenId"]);
                        return ConvertService.ConvertToString(ds.Tables[0].Rows[0]["BuyerNo"]);
                    }
                    else
                    {
                        // Both ref outputs keep the caller's values here, so callers must test the
                        // return value for null rather than the outputs.
                        return null;
                    }

                }
            }
            catch (Exception ex)
            {
                // The log entry carries the SQL text, and then the exception goes back to the
                // caller.
                Log.Instance.SaveLog("KS2_RetailOrder(GetBuyerNoByRetailOrderID)", ex, sbSQL.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 零售单商品添加赠品
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <param name="tbRetailOrderGoods"></param>
        /// <param name="dtRetailOrder"></param>
        /// <param name="dtRetailOrderGoods"></param>
        public void RetailOrderGoodsAddGifts(Microsoft.Practices.EnterpriseLibrary.Data.Database db, DbConnection conn, DbTransaction trans
            , string retailOrderID, string tbRetailOrderGoods, string tbUseStock, DataTable dtRetailOrder, DataTable dtRetailOrderGoods)
        {
            // Only the first row of dtRetailOrder is read. These lookups run before the try block,
            // so an empty table or a missing column throws without being logged. BuyerOpenId is
            // the only optional column.
            string KSCustomer_ID = dtRetailOrder.Rows[0]["KSCustomer_ID"].ToString();
            decimal PaymentAmount = ConvertService.ConvertToDecimal(dtRetailOrder.Rows[0]["PaymentAmount"]);
            string buyerNo = dtRetailOrder.Rows[0]["BuyerNo"].ToString();
            string buyerNoStringIndex = dtRetailOrder.Rows[0]["BuyerNoStringIndex"].ToString();
            string buyerOpenId = dtRetailOrder.Columns.Contains("BuyerOpenId") ? dtRetailOrder.Rows[0]["BuyerOpenId"].ToString() : string.Empty;
            string eOrderID = dtRetailOrder.Rows[0]["EOrderID"].ToString();
            // When the order has no e-order id, the retail order id becomes the key for the send
            // log and for the once-per-order count check in the batch.
            if (string.IsNullOrWhiteSpace(eOrderID))
            {
                eOrderID = retailOrderID;
            }
            StringBuilder sbSQL = new StringBuilder();
            try
            {
                // With option KS2_GiftCheckUseStock equal to 1, the batch limits gifts to the
                // quantities in tbUseStock and subtracts what it gives.
                bool useStock = ConvertService.ConvertToInt(Fgs.DAL.Generic.GetOptions(db, trans, "KS2_GiftCheckUseStock")) == 1;
                int platformID = -1;
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT A.PlatformID");
                sbSQL.AppendLine(" FROM KS2_Customer A ");
                sbSQL.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomerID ");

                using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                {
                    db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, KSCustomer_ID);
                    // The lookup runs on the caller's connection and transaction, so it sees rows
                    // the transaction has already changed. The db parameter, not the class field,
                    // creates the commands in this method.
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    platformID = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                }
                bool isRepeatGift = ConvertService.ConvertToBool(Fgs.DAL.Generic.GetOptions(db, trans, "KS2_RepeatGift"));
                // Without repeat gifting, a customer outside platforms 29, 23 and 36 who has
                // neither BuyerNo nor BuyerNoStringIndex gets no gifts. BuyerOpenId alone does not
                // keep the method going.
                if (!isRepeatGift && !new int[] { 29, 23, 36 }.Contains(platformID)
                    && string.IsNullOrWhiteSpace(buyerNo) && string.IsNullOrWhiteSpace(buyerNoStringIndex))
                {
                    return;
                }

                //临时取出应赠送的商品记录和值
                string tbGoodsHandSendSetting = DatabaseService.NewTempTableName();
                string tbSentGoodsHandSendSetting = DatabaseService.NewTempTableName();
                sbSQL.Length = 0;
                // @SendGoodsLevel picks which gift type wins when several qualify; a missing or
                // empty KS2_GoodsLevelSetting option falls back to '买就送'.
                sbSQL.AppendLine("DECLARE @SendGoodsLevel varchar(50)");
                sbSQL.AppendLine(" SELECT TOP(1) @SendGoodsLevel = A.Data ");
                sbSQL.AppendLine("  FROM Options A");
                sbSQL.AppendLine("  WHERE A.Name = 'KS2_GoodsLevelSetting' ");
                sbSQL.AppendLine("IF ISNULL(@SendGoodsLevel, '') = ''");
                sbSQL.AppendLine("BEGIN");
                sbSQL.AppendLine("  SET @SendGoodsLevel = '买就送'");
                sbSQL.AppendLine("END");
                // WHERE 1 = 2 copies the column layout into an empty candidate table. RowNumber
                // and ID are recast as plain int so that ROW_NUMBER values and IDs can be inserted
                // later.
                sbSQL.AppendLine("SELECT CONVERT(int, 0) AS RowNumber, CONVERT(int, 0) AS ID, A.Type, A.SendBarcode, A.SendQuantity, A.IsGroupSendAdd, A.GroupName");
                sbSQL.AppendLine(" INTO " + tbGoodsHandSendSetting);
                sbSQL.AppendLine(" FROM KS2_GoodsHandSendSetting A");
                sbSQL.AppendLine(" WHERE 1 = 2");
                sbSQL.AppendLine("DECLARE @SendCount INT");
                if (useStock)
                {
                    // A stock total of zero or less ends the batch before any result set, so ds
                    // has no tables and nothing is added, logged or counted. An empty stock table
                    // gives a NULL sum, which fails the test, so the batch carries on.
                    sbSQL.AppendLine("   SELECT @SendCount = SUM(Quantity) FROM " + tbUseStock);
                    sbSQL.AppendLine("   IF @SendCount <= 0");
                    sbSQL.AppendLine("   BEGIN");
                    sbSQL.AppendLine("     RETURN ");
                    sbSQL.AppendLine("   END");
                }
                sbSQL.AppendLine("DECLARE @OrderDate datetime");
               
                // Validity windows are compared with the database server's current time, not with
                // any date on the order.
                sbSQL.AppendLine("SET @OrderDate = GetDate()");
                sbSQL.AppendLine("  DELETE FROM " + tbGoodsHandSendSetting + " WHERE 1 = 1");
                //买N送N
                sbSQL.AppendLine("  INSERT INTO " + tbGoodsHandSendSetting + "(RowNumber, ID, Type, SendBarcode, SendQuantity, IsGroupSendAdd, GroupName)");
                // For this type the gift quantity is the purchased line's Quantity, so buying 3 of
                // BuyBarcode sends 3 of SendBarcode. Rows are ranked within each group by start
                // date.
                sbSQL.AppendLine("  SELECT ROW_NUMBER() OVER(PARTITION BY ISNULL(A.GroupName, '') ORDER BY A.StartDate ASC) RowNumber");
                sbSQL.AppendLine("      , A.ID, A.Type, A.SendBarcode, CA.Quantity, A.IsGroupSendAdd, A.GroupName");
                sbSQL.AppendLine("   FROM KS2_GoodsHandSendSetting A  ");
                // BuyBarcode > '' excludes settings whose buy barcode is empty or null.
                sbSQL.AppendLine("   INNER JOIN [" + tbRetailOrderGoods + "] CA ON CA.BarCode = A.BuyBarcode AND A.BuyBarcode > ''");
                sbSQL.AppendLine("   WHERE A.KSCustomer_ID = @KSCustomerID");
                sbSQL.AppendLine("   AND A.StartDate <= @OrderDate");
                sbSQL.AppendLine("   AND A.EndDate >= @OrderDate");
                sbSQL.AppendLine("   AND A.Type = '买N送N'");
                sbSQL.AppendLine("   AND CA.Quantity > 0");
                // A null or -1 GroupTotal means unlimited; otherwise the quantity must fit the
                // remainder. For example, GroupTotal 100 with 98 sent leaves 2, so a quantity of 3
                // drops the setting. A GroupTotal of 0 matches neither branch and never qualifies.
                sbSQL.AppendLine("   AND (ISNULL(A.GroupTotal, -1) = -1 OR (ISNULL(A.GroupTotal, 0) > 0 AND CA.Quantity <= ISNULL(A.GroupTotal, 0) - ISNULL(A.GroupSentQuantity, 0)))");
                //买就送
                sbSQL.AppendLine("  UNION ALL");
                // Sends the setting's fixed SendQuantity when any order line carries BuyBarcode,
                // however many units were bought.
                sbSQL.AppendLine("  SELECT ROW_NUMBER() OVER(PARTITION BY ISNULL(A.GroupName, '') ORDER BY A.StartDate ASC) RowNumber");
                sbSQL.AppendLine("      , A.ID, A.Type, A.SendBarcode, A.SendQuantity, A.IsGroupSendAdd, A.GroupName");
                sbSQL.AppendLine("   FROM KS2_GoodsHandSendSetting A");
                sbSQL.AppendLine("   WHERE A.KSCustomer_ID = @KSCustomerID");
                sbSQL.AppendLine("   AND A.StartDate <= @OrderDate");
                sbSQL.AppendLine("   AND A.EndDate >= @OrderDate");
                sbSQL.AppendLine("   AND A.Type = '买就送'");
                sbSQL.AppendLine("   AND A.SendQuantity > 0");
                sbSQL.AppendLine("   AND (ISNULL(A.GroupTotal, -1) = -1 OR (ISNULL(A.GroupTotal, 0) > 0 AND A.SendQuantity <= ISNULL(A.GroupTotal, 0) - ISNULL(A.GroupSentQuantity, 0)))");
                sbSQL.AppendLine("   AND EXISTS(SELECT 1 ");
                sbSQL.AppendLine("               FROM [" + tbRetailOrderGoods + "] CA ");
                sbSQL.AppendLine("               WHERE CA.BarCode = A.BuyBarcode");
                sbSQL.AppendLine("               AND A.BuyBarcode > '' )");
                //满就送
                sbSQL.AppendLine("  UNION ALL");
                // Threshold settings are ranked across all groups by PaymentAmount descending, so
                // rank 1 is the highest threshold the payment reaches. With thresholds 100, 200
                // and 300 and a payment of 250, 200 ranks 1 and 100 ranks 2.
                sbSQL.AppendLine("  SELECT ROW_NUMBER() OVER(ORDER BY A.PaymentAmount DESC) RowNumber");
                sbSQL.AppendLine("      , A.ID, A.Type, A.SendBarcode, A.SendQuantity, A.IsGroupSendAdd, A.GroupName");
                sbSQL.AppendLine("   FROM KS2_GoodsHandSendSetting A");
                sbSQL.AppendLine("   WHERE A.KSCustomer_ID = @KSCustomerID");
                sbSQL.AppendLine("   AND A.StartDate <= @OrderDate");
                sbSQL.AppendLine("   AND A.EndDate >= @OrderDate");
                sbSQL.AppendLine("   AND A.Type = '满就送'");
                sbSQL.AppendLine("   AND A.SendQuantity > 0");
                sbSQL.AppendLine("   AND (ISNULL(A.GroupTotal, -1) = -1 OR (ISNULL(A.GroupTotal, 0) > 0 AND A.SendQuantity <= ISNULL(A.GroupTotal, 0) - ISNULL(A.GroupSentQuantity, 0)))");
                sbSQL.AppendLine("   AND A.PaymentAmount <= @PaymentAmount");
                //全店买就送
                sbSQL.AppendLine("  UNION ALL");
                // These settings need no purchased barcode: any order of the customer inside the
                // window qualifies.
                sbSQL.AppendLine("  SELECT ROW_NUMBER() OVER(PARTITION BY ISNULL(A.GroupName, '') ORDER BY A.StartDate ASC) RowNumber, A.ID, A.Type, A.SendBarcode, A.SendQuantity, A.IsGroupSendAdd, A.GroupName");
                sbSQL.AppendLine("   FROM KS2_GoodsHandSendSetting A");
                sbSQL.AppendLine("   WHERE A.KSCustomer_ID = @KSCustomerID");
                sbSQL.AppendLine("   AND A.StartDate <= @OrderDate");
                sbSQL.AppendLine("   AND A.EndDate >= @OrderDate");
                sbSQL.AppendLine("   AND (ISNULL(A.GroupTotal, -1) = -1 OR (ISNULL(A.GroupTotal, 0) > 0 AND A.SendQuantity <= ISNULL(A.GroupTotal, 0) - ISNULL(A.GroupSentQuantity, 0)))");
                sbSQL.AppendLine("   AND A.Type = '全店买就送'");
                sbSQL.AppendLine("   AND A.SendQuantity > 0");
                // With no candidates the batch ends before any SELECT returns rows, so the C# side
                // sees no table and adds nothing.
                sbSQL.AppendLine("   SELECT @SendCount = COUNT(1) FROM " + tbGoodsHandSendSetting + " WHERE 1 = 1");
                sbSQL.AppendLine("   IF @SendCount = 0");
                sbSQL.AppendLine("   BEGIN");
                sbSQL.AppendLine("     RETURN");
                sbSQL.AppendLine("   END");
                //同一客户同一赠送设置只赠送一次
                if (!isRepeatGift && !new int[] { 29, 23, 36 }.Contains(platformID))
                {
                    sbSQL.AppendLine("SELECT A.ID");
                    sbSQL.AppendLine("INTO [" + tbSentGoodsHandSendSetting + "]");
                    sbSQL.AppendLine("FROM KS2_GoodsHandSendSetting a");
                    // A log row counts as the same setting when type, buy and send barcodes,
                    // customer, dates, group and threshold all match. The log stores copies of
                    // these fields, not the setting ID.
                    sbSQL.AppendLine("INNER JOIN KS2_GoodsHandSendLog B ON A.[Type] = B.[Type] AND ISNULL(A.BuyBarcode,'') = ISNULL(B.BuyBarcode,'')");
                    sbSQL.AppendLine("AND A.SendBarcode = B.SendBarcode AND A.KSCustomer_ID = B.KSCustomer_ID");
                    sbSQL.AppendLine("AND A.StartDate = B.StartDate AND A.EndDate = B.EndDate AND ISNULL(A.GroupName,'') = ISNULL(B.GroupName,'')");
                    sbSQL.AppendLine("AND ISNULL(A.PaymentAmount,0) = ISNULL(B.PaymentAmount,0)");
                    // The earlier order is looked up by EOrderID, with KS2_RetailOrder values
                    // taking precedence over KS2_RetailOrderTemp.
                    sbSQL.AppendLine("LEFT JOIN KS2_RetailOrder C ON B.EOrderID = C.EOrderID");
                    sbSQL.AppendLine("LEFT JOIN KS2_RetailOrderTemp D ON B.EOrderID = D.EOrderID");
                    // A past order matches this buyer on BuyerNo or BuyerNoStringIndex only when
                    // it had no open id, and on BuyerOpenId when it had one. A past order on
                    // platform 29, 23 or 36 can match with an empty BuyerNo.
                    sbSQL.AppendLine("WHERE (((ISNULL(ISNULL(C.BuyerNo,D.BuyerNo),'') <> '' OR ISNULL(C.PlatformID,D.PlatformID) IN (29,23,36)) AND ISNULL(ISNULL(C.BuyerNo,D.BuyerNo),'') = @BuyerNo AND ISNULL(ISNULL(C.BuyerOpenId,D.BuyerOpenId),'')='')");
                    sbSQL.AppendLine("  OR (ISNULL(ISNULL(C.BuyerNoStringIndex,D.BuyerNoStringIndex),'') <> '' AND ISNULL(ISNULL(C.BuyerNoStringIndex,D.BuyerNoStringIndex),'') = @BuyerNoStringIndex AND ISNULL(ISNULL(C.BuyerOpenId,D.BuyerOpenId),'')='')");
                    sbSQL.AppendLine(" OR (ISNULL(ISNULL(C.BuyerOpenId,D.BuyerOpenId),'')<>'' AND  ISNULL(ISNULL(C.BuyerOpenId,D.BuyerOpenId),'') = @BuyerOpenId)   )");
                    sbSQL.AppendLine("GROUP BY A.ID");
                    // Settings found in the history are removed from the candidates, and the
                    // helper table is dropped.
                    sbSQL.AppendLine(" DELETE A FROM  [" + tbGoodsHandSendSetting + "] A ");
                    sbSQL.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tbSentGoodsHandSendSetting + "] CA WHERE A.ID = CA.ID)");
                    sbSQL.AppendLine(" DROP TABLE [" + tbSentGoodsHandSendSetting + "]");
                }

                //买N送N 一个商品只交易一次
                sbSQL.AppendLine("  DELETE A FROM  " + tbGoodsHandSendSetting + " A ");
                // Deletes each 买N送N row whose group name differs from the group of any rank-1 买N送N
                // row; when only one group is present, nothing is deleted.
                sbSQL.AppendLine("  ,(SELECT * FROM  " + tbGoodsHandSendSetting + " WHERE RowNumber=1 AND Type = '买N送N') B");
                sbSQL.AppendLine("  WHERE ISNULL(A.GroupName,'')<>ISNULL(B.GroupName,'') AND A.Type = '买N送N' ");
                //买就送
                sbSQL.AppendLine("  DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] = '买就送' AND RowNumber > 1");
                //满就送
                sbSQL.AppendLine("  DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] = '满就送' AND RowNumber > 1 AND ISNULL(IsGroupSendAdd, 0) = 0");
                //全店买就送
                sbSQL.AppendLine("  DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] = '全店买就送' AND RowNumber > 1");
                // The deletes above keep rank 1 per group for 买就送 and 全店买就送. For 满就送 they keep
                // only the highest threshold reached, unless IsGroupSendAdd lets lower thresholds
                // stack. This block then keeps a single type: the configured level if present,
                // otherwise the next type in its chain.
                sbSQL.AppendLine("  IF @SendGoodsLevel = '买N送N'");
                sbSQL.AppendLine("  BEGIN");
                sbSQL.AppendLine("    IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '买N送N')");
                sbSQL.AppendLine("    BEGIN");
                // For example, level 买N送N with only 满就送 and 全店买就送 candidates keeps 满就送. 全店买就送
                // survives only when none of the listed types are present.
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '买N送N'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("    ELSE IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '买就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '买就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("    ELSE IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '满就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '满就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("  END");
                // At this level, 买N送N candidates are deleted if 买就送 or 满就送 exists. When neither
                // exists, they remain alongside any 全店买就送 rows.
                sbSQL.AppendLine("  ELSE IF @SendGoodsLevel = '买就送'");
                sbSQL.AppendLine("  BEGIN");
                sbSQL.AppendLine("    IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '买就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '买就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("    ELSE IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '满就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '满就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("  END");
                // Same pattern, with 满就送 first and 买就送 as the fallback.
                sbSQL.AppendLine("  ELSE IF @SendGoodsLevel = '满就送'");
                sbSQL.AppendLine("  BEGIN");
                sbSQL.AppendLine("    IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '满就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '满就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("    ELSE IF EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " A WHERE A.Type = '买就送')");
                sbSQL.AppendLine("    BEGIN");
                sbSQL.AppendLine("      DELETE FROM " + tbGoodsHandSendSetting + " WHERE [Type] <> '买就送'");
                sbSQL.AppendLine("    END");
                sbSQL.AppendLine("  END");
                if (useStock)
                {
                    sbSQL.AppendLine();
                    // Caps each gift at the stock on hand for its barcode: stock 2 and
                    // SendQuantity 5 give 2.
                    sbSQL.AppendLine("UPDATE A SET SendQuantity= CASE WHEN B.Quantity>A.SendQuantity THEN A.SendQuantity ELSE B.Quantity END");
                    sbSQL.AppendLine("FROM " + tbGoodsHandSendSetting + " A");
                    sbSQL.AppendLine("INNER JOIN " + tbUseStock + " B");
                    sbSQL.AppendLine("ON B.Barcode=A.SendBarcode");
                    sbSQL.AppendLine();
                    // Gifts with no stock row for their barcode, or with a capped quantity of zero
                    // or less, are dropped.
                    sbSQL.AppendLine("DELETE A FROM " + tbGoodsHandSendSetting + " A");
                    sbSQL.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM "+ tbUseStock+ " WHERE Barcode=A.SendBarcode)");
                    sbSQL.AppendLine();
                    sbSQL.AppendLine("DELETE  FROM " + tbGoodsHandSendSetting);
                    sbSQL.AppendLine("WHERE SendQuantity< = 0");
                    sbSQL.AppendLine();
                    // Stock is reduced by what will be given, so tbUseStock holds the remainder
                    // after this order.
                    sbSQL.AppendLine("UPDATE A SET Quantity=A.Quantity-B.SendQuantity");
                    sbSQL.AppendLine("FROM " + tbUseStock + " A");
                    sbSQL.AppendLine("INNER JOIN "+ tbGoodsHandSendSetting + " B");
                    sbSQL.AppendLine("ON A.Barcode=B.SendBarcode");
                }
                // If trimming empties the candidate table, the batch ends again with no result set
                // and makes no count or log changes.
                sbSQL.AppendLine("   SELECT @SendCount = COUNT(1) FROM " + tbGoodsHandSendSetting + " WHERE 1 = 1");
                sbSQL.AppendLine("   IF @SendCount = 0");
                sbSQL.AppendLine("   BEGIN");
                sbSQL.AppendLine("     RETURN");
                sbSQL.AppendLine("   END");
                //获取要赠送的记录
                sbSQL.AppendLine("  SELECT C.Goods_Name ");
                sbSQL.AppendLine("      , A.SendBarcode ");
                sbSQL.AppendLine("      , A.SendQuantity ");
                sbSQL.AppendLine("      , C.UnitPrice");
                sbSQL.AppendLine("      , 0 AS DiscountPrice");
                sbSQL.AppendLine("      , 0 AS Discount");
                sbSQL.AppendLine("      , 0 AS TotalFee");
                sbSQL.AppendLine("      , 0 AS RefundID");
                sbSQL.AppendLine("      , B.Goods_No");
                sbSQL.AppendLine("      , B.ColorID");
                sbSQL.AppendLine("      , B.Long");
                sbSQL.AppendLine("      , B.Size");
                sbSQL.AppendLine("   FROM " + tbGoodsHandSendSetting + " A");
                sbSQL.AppendLine("   INNER JOIN BarCode B ON A.SendBarCode = B.BarCode ");
                sbSQL.AppendLine("   INNER JOIN Goods C ON B.Goods_No = C.Goods_No");
                sbSQL.AppendLine("   WHERE 1 = 1");
                //修改GoodsHandSend的已赠送数量
                sbSQL.AppendLine("  IF NOT EXISTS(SELECT 1 FROM KS2_GoodsHandSendLog A WHERE A.EOrderID = @EOrderID)");
                sbSQL.AppendLine("  BEGIN    ");
                // For 买就送, every setting with the same group and send barcode is updated, not just
                // the candidate's ID, and each adds its own stored SendQuantity.
                sbSQL.AppendLine("    UPDATE KS2_GoodsHandSendSetting");
                sbSQL.AppendLine("     SET GroupSentQuantity = ISNULL(GroupSentQuantity, 0) + SendQuantity");
                sbSQL.AppendLine("     WHERE KS2_GoodsHandSendSetting.[Type] = '买就送'");
                sbSQL.AppendLine("     AND EXISTS(SELECT 1 ");
                sbSQL.AppendLine("                 FROM " + tbGoodsHandSendSetting + " CA ");
                sbSQL.AppendLine("                 WHERE ISNULL(KS2_GoodsHandSendSetting.GroupName, '') = ISNULL(CA.GroupName, '')");
                sbSQL.AppendLine("                 AND KS2_GoodsHandSendSetting.SendBarcode = CA.SendBarcode)");
                // This statement adds the setting's own SendQuantity to the other types. Buy N
                // get N rows are left to the next statement, which adds the order-derived
                // quantity.
                sbSQL.AppendLine("    UPDATE KS2_GoodsHandSendSetting");
                sbSQL.AppendLine("     SET GroupSentQuantity = ISNULL(GroupSentQuantity, 0) + SendQuantity");
                sbSQL.AppendLine("     WHERE KS2_GoodsHandSendSetting.[Type] NOT IN ('买就送', '买N送N')");
                sbSQL.AppendLine("     AND EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " CA WHERE KS2_GoodsHandSendSetting.ID = CA.ID)");
                // 买N送N adds the candidate's order-derived quantity, so buying 3 raises
                // GroupSentQuantity by 3.
                sbSQL.AppendLine("    UPDATE KS2_GoodsHandSendSetting");
                sbSQL.AppendLine("     SET GroupSentQuantity = ISNULL(GroupSentQuantity, 0) + CA.SendQuantity");
                sbSQL.AppendLine("     FROM  KS2_GoodsHandSendSetting ");
                sbSQL.AppendLine("     INNER JOIN " + tbGoodsHandSendSetting + " CA ON KS2_GoodsHandSendSetting.ID = CA.ID");
                sbSQL.AppendLine("     WHERE  KS2_GoodsHandSendSetting.[Type] = '买N送N'");
                sbSQL.AppendLine("  END");
                //插入KS2_GoodsHandSendLog
                sbSQL.AppendLine("  INSERT INTO KS2_GoodsHandSendLog");
                sbSQL.AppendLine("  ( ");
                sbSQL.AppendLine("    EOrderID");
                sbSQL.AppendLine("	, [Type]");
                sbSQL.AppendLine("	, [BuyBarcode]");
                sbSQL.AppendLine("	, [PaymentAmount]");
                sbSQL.AppendLine("	, [SendQuantity]");
                sbSQL.AppendLine("	, [SendBarcode]");
                sbSQL.AppendLine("	, [KSCustomer_ID]");
                sbSQL.AppendLine("	, [StartDate]");
                sbSQL.AppendLine("	, [EndDate]");
                sbSQL.AppendLine("	, [GroupName]");
                sbSQL.AppendLine("	, [GroupTotal]");
                sbSQL.AppendLine("	, [GroupSentQuantity]");
                sbSQL.AppendLine("	, [IsGroupSendAdd]");
                sbSQL.AppendLine("  )");
                sbSQL.AppendLine("  SELECT @EOrderID AS EOrderID");
                sbSQL.AppendLine("    , [Type]");
                sbSQL.AppendLine("	, [BuyBarcode]");
                sbSQL.AppendLine("	, [PaymentAmount]");
                sbSQL.AppendLine("	, [SendQuantity]");
                sbSQL.AppendLine("	, [SendBarcode]");
                sbSQL.AppendLine("	, [KSCustomer_ID]");
                sbSQL.AppendLine("	, [StartDate]");
                sbSQL.AppendLine("	, [EndDate]");
                sbSQL.AppendLine("	, [GroupName]");
                sbSQL.AppendLine("	, [GroupTotal]");
                sbSQL.AppendLine("	, [GroupSentQuantity]");
                sbSQL.AppendLine("	, [IsGroupSendAdd]");
                sbSQL.AppendLine("   FROM KS2_GoodsHandSendSetting A");
                sbSQL.AppendLine("   WHERE EXISTS(SELECT 1 FROM " + tbGoodsHandSendSetting + " CA WHERE A.ID = CA.ID)");

                // Every statement in the batch shares these parameters: @PaymentAmount feeds the
                // threshold check, and the buyer fields feed the history check.
                using (DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    db.AddInParameter(cmd, "KSCustomerID", DbType.AnsiString, KSCustomer_ID);
                    db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, eOrderID);
                    db.AddInParameter(cmd, "BuyerNo", DbType.AnsiString, buyerNo);
                    db.AddInParameter(cmd, "BuyerNoStringIndex", DbType.AnsiString, buyerNoStringIndex);
                    db.AddInParameter(cmd, "BuyerOpenId", DbType.AnsiString, buyerOpenId);
                    db.AddInParameter(cmd, "PaymentAmount", DbType.Decimal, PaymentAmount);
                    DataSet ds = db.ExecuteDataSet(cmd, trans);
                    if (ds != null && ds.Tables.Count > 0)
                    {
                        // Each gift becomes a new row in the caller's order-goods table, with a
                        // fresh AutoID and IsGiftGoods = 1. The rows are only added to the
                        // DataTable, not saved here.
                        foreach (DataRow drGoodsHandSend in ds.Tables[0].Rows)
                        {
                            DataRow drRetailOrderGoods = dtRetailOrderGoods.NewRow();
                            drRetailOrderGoods["AutoID"] = Guid.NewGuid();
                            drRetailOrderGoods[FIELD_RETAILORDERID] = retailOrderID;
                            drRetailOrderGoods["WebGoodsName"] = drGoodsHandSend["Goods_Name"];
                            drRetailOrderGoods["BarCode"] = drGoodsHandSend["SendBarcode"];
                            drRetailOrderGoods["Quantity"] = drGoodsHandSend["SendQuantity"];
                            drRetailOrderGoods["Price"] = drGoodsHandSend["UnitPrice"];
                            drRetailOrderGoods["DiscountPrice"] = drGoodsHandSend["DiscountPrice"];
                            drRetailOrderGoods["Discount"] = drGoodsHandSend["Discount"];
                            drRetailOrderGoods["TotalFee"] = drGoodsHandSend["TotalFee"];
                            drRetailOrderGoods["RefundID"] = drGoodsHandSend["RefundID"];
                            drRetailOrderGoods["Goods_No"] = drGoodsHandSend["Goods_No"];
                            drRetailOrderGoods["ColorID"] = drGoodsHandSend["ColorID"];
                            drRetailOrderGoods["Long"] = drGoodsHandSend["Long"];
                            drRetailOrderGoods["Size"] = drGoodsHandSend["Size"];
                            drRetailOrderGoods["IsGiftGoods"] = 1;
                            dtRetailOrderGoods.Rows.Add(drRetailOrderGoods);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Logs the batch text with the error and rethrows; rolling back trans is left to
                // the caller.
                Log.Instance.SaveLog("KS2_RetailOrder(RetailOrderGoodsAddGifts)", ex, sbSQL.ToString());
                throw ex;
            }
        }
    }
}
