/*
 * Builds parameterized SQL Server commands that insert, update and delete rows in two per-order
 * log tables, a quantity log and a remark log. Each parameter is bound to a DataRow source column
 * and row version, so a command can take its values from each changed row in a DataSet update.
 * Insert commands stamp ModifyTime on the server, while update commands take it from the row.
 * Tolerant converters turn loose values into int, decimal, DateTime or string, using a fallback
 * instead of throwing. A last method creates an empty renotice table through the caller's
 * connection and passes its name on for a size row-to-column conversion.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_RetailOrder
    {
        /// <summary>
        /// Builds the quantity-log insert. ModifyTime has no parameter because the database fills
        /// it with GETDATE(), so any ModifyTime set on the row is ignored on insert.
        /// </summary>
        internal DbCommand GetInsertCommand_RetailOrderQuantityLog()
        {
            StringBuilder sb = new StringBuilder();


            sb.Length = 0;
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
            sb.AppendLine("                                 VALUES (@AutoID");
            sb.AppendLine("                                       , @RetailOrderID");
            sb.AppendLine("                                       , @Goods_No");
            sb.AppendLine("                                       , @WebGoodsName");
            sb.AppendLine("                                       , @ColorID");
            sb.AppendLine("                                       , @Long");
            sb.AppendLine("                                       , @Size");
            sb.AppendLine("                                       , @Barcode");
            sb.AppendLine("                                       , @Quantity");
            sb.AppendLine("                                       , @Remark");
            sb.AppendLine("                                       , @Operator");
            sb.AppendLine("                                       , GETDATE())");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                // Each parameter names a source column with DataRowVersion.Current, so its value
                // is read from the row being saved, not set here. AutoID must already hold a Guid
                // on the row, because nothing in this SQL generates one.
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                // FIELD_RETAILORDERID serves as both parameter name and source column, so its
                // value must match the @RetailOrderID placeholder in the SQL text for the insert
                // to bind.
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Goods_No", DbType.AnsiString, "Goods_No", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "WebGoodsName", DbType.AnsiString, "WebGoodsName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ColorID", DbType.AnsiString, "ColorID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Long", DbType.AnsiString, "Long", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Size", DbType.AnsiString, "Size", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Barcode", DbType.AnsiString, "Barcode", DataRowVersion.Current);
                // Quantity is sent as Int16, so row values must fit in -32768 to 32767.
                db.AddInParameter(dbCommand, "Quantity", DbType.Int16, "Quantity", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, "Remark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);

                return dbCommand;
            }
        }


        /// <summary>
        /// Builds the quantity-log update. Every listed column is overwritten from the row's
        /// current values, and the row is located by its key as it was first loaded.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrderQuantityLog()
        {
            StringBuilder sb = new StringBuilder();


            sb.Length = 0;
            sb.AppendLine("UPDATE [KS2_RetailOrderQuantityLog] SET [Goods_No]      = @Goods_No");
            sb.AppendLine("                                     , [WebGoodsName] = @WebGoodsName");
            sb.AppendLine("                                     , [ColorID]       = @ColorID");
            sb.AppendLine("                                     , [Long]          = @Long");
            sb.AppendLine("                                     , [Size]          = @Size");
            sb.AppendLine("                                     , [Barcode]       = @Barcode");
            sb.AppendLine("                                     , [Quantity]      = @Quantity");
            sb.AppendLine("                                     , [Remark]        = @Remark");
            sb.AppendLine("                                     , [Operator]      = @Operator");
            sb.AppendLine("                                     , [ModifyTime]    = @ModifyTime");
            sb.AppendLine(" WHERE [AutoID] = @OldAutoID");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                // OldAutoID reads the Original version of AutoID, so the WHERE clause still
                // matches the stored row when AutoID has been edited in memory.
                db.AddInParameter(dbCommand, "OldAutoID", DbType.Guid, "AutoID", DataRowVersion.Original);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Goods_No", DbType.AnsiString, "Goods_No", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "WebGoodsName", DbType.AnsiString, "WebGoodsName", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ColorID", DbType.AnsiString, "ColorID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Long", DbType.AnsiString, "Long", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Size", DbType.AnsiString, "Size", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Barcode", DbType.AnsiString, "Barcode", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Quantity", DbType.Int16, "Quantity", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, "Remark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                // Unlike the insert, ModifyTime comes from the row here, so the caller must set it
                // before saving or the stored time is replaced by whatever the row holds.
                db.AddInParameter(dbCommand, "ModifyTime", DbType.DateTime, "ModifyTime", DataRowVersion.Current);

                return dbCommand;
            }
        }

        /// <summary>
        /// Builds the quantity-log delete, which removes at most the rows whose AutoID equals the
        /// bound value.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrderQuantityLog()
        {
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            sb.AppendLine("DELETE FROM [KS2_RetailOrderQuantityLog]");
            sb.AppendLine(" WHERE [AutoID] = @AutoID");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);

                return dbCommand;
            }
        }


        /// <summary>
        /// Builds the remark-log insert, following the quantity-log insert with only the order ID,
        /// remark and operator taken from the row and ModifyTime set by GETDATE().
        /// </summary>
        internal DbCommand GetInsertCommand_RetailOrderRemarkLog()
        {
            StringBuilder sb = new StringBuilder();


            sb.Length = 0;
            sb.AppendLine("INSERT INTO [KS2_RetailOrderRemarkLog] ([AutoID]");
            sb.AppendLine("                                     , [RetailOrderID]");
            sb.AppendLine("                                     , [Remark]");
            sb.AppendLine("                                     , [Operator]");
            sb.AppendLine("                                     , [ModifyTime])");
            sb.AppendLine("                               VALUES (@AutoID");
            sb.AppendLine("                                     , @RetailOrderID");
            sb.AppendLine("                                     , @Remark");
            sb.AppendLine("                                     , @Operator");
            sb.AppendLine("                                     , GETDATE())");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, "Remark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);

                return dbCommand;
            }
        }


        /// <summary>
        /// Builds the remark-log update, which rewrites Remark, Operator and ModifyTime of the row
        /// found by its original AutoID.
        /// </summary>
        private DbCommand GetUpdateCommand_RetailOrderRemarkLog()
        {
            StringBuilder sb = new StringBuilder();


            sb.Length = 0;
            sb.AppendLine("UPDATE [KS2_RetailOrderRemarkLog] SET [Remark]        = @Remark");
            sb.AppendLine("                                     , [Operator]      = @Operator");
            sb.AppendLine("                                     , [ModifyTime]    = @ModifyTime");
            sb.AppendLine(" WHERE [AutoID] = @OldAutoID");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                // Original version again, for the same reason as the quantity-log update: the key
                // used to find the stored row must be the loaded one.
                db.AddInParameter(dbCommand, "OldAutoID", DbType.Guid, "AutoID", DataRowVersion.Original);
                db.AddInParameter(dbCommand, FIELD_RETAILORDERID, DbType.AnsiString, FIELD_RETAILORDERID, DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Remark", DbType.AnsiString, "Remark", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "Operator", DbType.AnsiString, "Operator", DataRowVersion.Current);
                db.AddInParameter(dbCommand, "ModifyTime", DbType.DateTime, "ModifyTime", DataRowVersion.Current);

                return dbCommand;
            }
        }

        /// <summary>
        /// Builds the remark-log delete, keyed only on AutoID.
        /// </summary>
        private DbCommand GetDeleteCommand_RetailOrderRemarkLog()
        {
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            sb.AppendLine("DELETE FROM [KS2_RetailOrderRemarkLog]");
            sb.AppendLine(" WHERE [AutoID] = @AutoID");

            using (DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString()))
            {
                db.AddInParameter(dbCommand, "AutoID", DbType.Guid, "AutoID", DataRowVersion.Current);

                return dbCommand;
            }
        }
        /// <summary>
        /// Returns 0 whenever the conversion throws. For example, "abc" raises a FormatException,
        /// 40000 is outside the Int16 range, and DBNull.Value raises an InvalidCastException, so
        /// each of these yields 0. A null reference converts to 0 without an exception.
        /// </summary>
        private int ConvertToInt(object value)
        {
            int result = 0;
            try
            {
                // The conversion goes through Int16 before widening to int, so the usable range is
                // -32768 to 32767, not the full int range.
                result = System.Convert.ToInt16(value);
            }
            catch
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// A null reference gives 0 directly. DBNull or an unparsable string throws and is caught,
        /// so it also gives 0.
        /// </summary>
        private decimal ConvertToDecimal(object value)
        {
            decimal result = 0;
            try
            {
                result = System.Convert.ToDecimal(value);
            }
            catch
            {
                result = 0;
            }

            return result;
        }


        /// <summary>
        /// Unparsable input or DBNull yields 1900-01-01. A null reference does not throw and yields
        /// DateTime.MinValue instead.
        /// </summary>
        private DateTime ConvertToDateTime(object value)
        {
            DateTime result;
            try
            {
                result = System.Convert.ToDateTime(value);
            }
            catch
            {
                // The fallback is parsed from a fixed ISO-style string, giving midnight on
                // 1900-01-01.
                result = System.Convert.ToDateTime("1900-01-01");
            }

            return result;
        }

        /// <summary>
        /// Convert.ToString returns an empty string for null, and DBNull also prints as empty, so
        /// the catch is seldom reached. Surrounding whitespace is trimmed, so "  A12 " becomes
        /// "A12".
        /// </summary>
        private string ConvertToString(object value)
        {
            string result = "";
            try
            {
                result = System.Convert.ToString(value).Trim();
            }
            catch
            {
                result = "";
            }

            return result;
        }

        /// <summary>
        /// TbretailOrderID is the name of a table holding RetailOrderID values, not an order ID
        /// itself. The method creates a new table through the given connection and returns the name
        /// produced by the size conversion.
        /// </summary>
        public string GetRenoticeTableOptimize(Database db, DbConnection conn, string TbretailOrderID)
        {
            StringBuilder SQL=new StringBuilder();
            try
            {
                // The size column list is requested with the "C." prefix, so its columns resolve
                // against the RenoticeDetail alias C in the query below.
                var str_goods_size_col_str = Torvoza.Common.Dal.Commons.GetListSizeString(0, "C.", false);

                string renoticeTable = Torvoza.Core.DatabaseService.NewTempTableName();
                SQL.Length = 0;
                // SELECT TOP 0 ... INTO creates the new table with the shape of these columns but
                // inserts no rows, so the joins, the WHERE filter and the ORDER BY shape only the
                // column types, not the content.
                SQL.AppendLine("SELECT TOP 0 A.RetailOrderID,A.RenoticeID, A.Esti_Date, A.Remark, B.Goods_No, E.Goods_Name, C.ColorID, C.Long, " + str_goods_size_col_str);
                SQL.AppendLine("     , E.UnitPrice, B.Discount, B.BalancePrice");
                SQL.AppendLine("     , D.Warehouse_No, F.Warehouse_Na, D.Receipt_Date, D.PuReceiptID");
                SQL.AppendLine(" INTO [" + renoticeTable + "]");
                SQL.AppendLine(" FROM Renotice A INNER JOIN RenoticeGoods B ON A.RenoticeID = B.RenoticeID");
                SQL.AppendLine("                 INNER JOIN RenoticeDetail C ON B.RenoticeGoodsID = C.RenoticeGoodsID");
                // PuReceipt and Warehouse are LEFT joins, so a renotice without a receipt would
                // keep its row with null receipt and warehouse columns. Goods and RenoticeDetail
                // are inner joins and require a match.
                SQL.AppendLine("                 LEFT JOIN PuReceipt D ON A.RenoticeID = D.RenoticeID");
                SQL.AppendLine("                 INNER JOIN Goods E ON B.Goods_No = E.Goods_No");
                SQL.AppendLine("                 LEFT JOIN Warehouse F ON D.Warehouse_No = F.Warehouse_No");

                // The caller's table name is bracket-quoted with each "]" doubled, so "a]b"
                // becomes [a]]b]. A null name becomes the empty name []. The EXISTS subquery is
                // correlated on A.RetailOrderID.
                SQL.AppendLine(" WHERE EXISTS (SELECT RetailOrderID FROM [" + (TbretailOrderID ?? "").Replace("]", "]]") + "] WHERE A.RetailOrderID = RetailOrderID) ");
                SQL.AppendLine(" ORDER BY A.Esti_Date DESC, A.RenoticeID;");

                using (DbCommand cmd = db.GetSqlStringCommand(SQL.ToString()))
                {
                    // The command runs on the caller's open connection, so the new table and the
                    // conversion below share that connection, and any transaction on it is the
                    // caller's concern.
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

                // The result is the table name returned here, not renoticeTable, so callers must
                // read from this name.
                return Torvoza.Common.Dal.Commons.ConvertSizeRowToCol(db, conn, renoticeTable);
            }
            catch (Exception ex)
            {
                // Logs under a fixed tag together with the SQL built so far, which may be partial
                // if the failure came before or during building, and then rethrows to the caller.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_RetailOrder(GetRenoticeTable)", ex, SQL.ToString());
                throw ex;
            }
        }

    }
}
