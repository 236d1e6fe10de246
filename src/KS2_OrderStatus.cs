/*
 * Reads order-status data through the Enterprise Library Database abstraction: the whole status
 * table, the view rows for one platform, and refund statuses joined with their per-platform
 * mappings. Each method gets a new Database from DatabaseService, builds SQL text in a
 * StringBuilder, and runs it. On any exception it logs the method name, the exception and the SQL
 * built so far, then rethrows. No state is kept between calls, so the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_OrderStatus
    {
        #region ฐ๚ฤฃ
        /// <summary>
        /// ฐ๚ฤฃ
        /// </summary>
        /// <returns></returns>
        public DataSet Select()
        {
            // The builder is declared before the try so the catch block can log the SQL. If the
            // failure comes before any AppendLine, the logged text is empty.
            StringBuilder sbSQL = new StringBuilder();
            Database sd = DatabaseService.NewDatabase();
            try
            {
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT *");
                sbSQL.AppendLine(" FROM KS2_OrderStatus");
                using (DbCommand cmd = sd.GetSqlStringCommand(sbSQL.ToString()))
                {
                    DataSet ds = sd.ExecuteDataSet(cmd);
                    // Renames the first result table from the adapter's default name, so callers
                    // can find it by name.
                    ds.Tables[0].TableName = "KS2_OrderStatus";
                    return ds;
                }
            }
            catch (Exception se)
            {
                // Logs under this method's label with the query text, then rethrows so the caller
                // still sees the failure.
                Common.Dal.Log.Instance.SaveLog("KS2_OrderStatus(Select)", se, sbSQL.ToString());
                throw se;
            }
        }
        #endregion


        #region ฺฝฬจฮช่ถจTabTypeะ๒ม๐
        /// <summary>
        /// ฺฝฬจฮช่ถจTabTypeะ๒ม๐
        /// </summary>
        /// <param name="platformID">ฦฝฬจ๏ฟฝ๏ฟฝ๏ฟฝ</param>
        /// <returns></returns>
        public DataSet SelectByPlatformID(int platformID)
        {
            Database sd = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            try
            {
                sbSQL.Length = 0;
                sbSQL.AppendLine("SELECT *");
                sbSQL.AppendLine(" FROM vKS2_OrderStatus");
                // The platform is passed as a parameter value, not joined into the SQL text. Rows
                // come sorted by platform, then ID.
                sbSQL.AppendLine(" WHERE PlatformID = @PlatformID");
                sbSQL.AppendLine(" ORDER BY PlatFormID, ID");
                using (DbCommand cmd = sd.GetSqlStringCommand(sbSQL.ToString()))
                {
                    sd.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);

                    DataSet ds = sd.ExecuteDataSet(cmd);
                    // The table takes the view's name, not the base table's, so callers of the two
                    // methods look up different table names.
                    ds.Tables[0].TableName = "vKS2_OrderStatus";
                    return ds;
                }
            }
            catch (Exception se)
            {
                Common.Dal.Log.Instance.SaveLog("KS2_OrderStatus(SelectByPlatformID)", se, sbSQL.ToString());
                throw se;
            }
        }
        #endregion

        #region ฺฝฬจฮช่ถจTabTypeะ๒ม๐
        /// <summary>
        /// ฺฝฬจฮช่ถจTabTypeะ๒ม๐
        /// </summary>
        /// <param name="platformID">ฦฝฬจ๏ฟฝ๏ฟฝ๏ฟฝ</param>
        /// <returns></returns>
        public List<KS_OrderGoodsRefundStatusEx> GetKS2_OrderGoodsRefundStatus(int platformID)
        {
            Database dbUnity = DatabaseService.NewDatabase();
            StringBuilder sbSQL = new StringBuilder();
            // Created before the query runs, so a platform with no matching rows gives an empty
            // list, never null.
            List<KS_OrderGoodsRefundStatusEx> lstStatus = new List<KS_OrderGoodsRefundStatusEx>();
            try
            {
                using (DbConnection conn = dbUnity.CreateConnection())
                {
                    conn.Open();
                    sbSQL.Length = 0;
                    // The aliases rename A's columns to ID and Status. This lets the reader expose
                    // both the refund status and B's mapping columns, side by side, to the entity
                    // constructor.
                    sbSQL.AppendLine("SELECT A.MappingID ID");
                    sbSQL.AppendLine(", A.MappingData Status");
                    sbSQL.AppendLine(", B.PlatformID");
                    sbSQL.AppendLine(", B.MappingID");
                    sbSQL.AppendLine(", B.MappingData");
                    sbSQL.AppendLine("FROM KS2_OrderGoodsRefundStatus A");
                    // The inner join keeps only statuses that have a mapping row for the platform.
                    // A status with several such rows appears once per row.
                    sbSQL.AppendLine("INNER JOIN KS2_OrderGoodsRefundStatusAdd B ON A.MappingID = B.StatusID");
                    sbSQL.AppendLine("WHERE B.PlatformID = @PlatformID");
                    using (DbCommand cmd = dbUnity.GetSqlStringCommand(sbSQL.ToString()))
                    {
                        dbUnity.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);
                        // Binds the command to the connection opened above, which the outer using
                        // disposes once reading is finished.
                        cmd.Connection = conn;
                        using (IDataReader idr = dbUnity.ExecuteReader(cmd))
                        {
                            // Each reader row becomes one entity. The query has no ORDER BY, so
                            // the list order is whatever the database returns.
                            while (idr.Read())
                            {
                                KS_OrderGoodsRefundStatusEx status = new KS_OrderGoodsRefundStatusEx(idr);
                                lstStatus.Add(status);
                            }
                        }
                    }
                }
            }
            catch (Exception se)
            {
                Common.Dal.Log.Instance.SaveLog("KS2_OrderStatus(GetKS2_OrderGoodsRefundStatus)", se, sbSQL.ToString());
                throw se;
            }
            return lstStatus;
        }
        #endregion
    }
}
