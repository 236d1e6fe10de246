using System;
using System.Data;
using System.Globalization;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// A refund status and its mapping for one platform, as read by
    /// KS2_OrderStatus.GetKS2_OrderGoodsRefundStatus.
    /// </summary>
    public class KS_OrderGoodsRefundStatusEx
    {
        /// <summary>
        /// Fills the object from the reader's current row, whose columns are ID, Status, PlatformID,
        /// MappingID and MappingData. A DBNull text column becomes null.
        /// </summary>
        /// <param name="reader">A reader positioned on a row (after Read() returned true).</param>
        public KS_OrderGoodsRefundStatusEx(IDataRecord reader)
        {
            ID = ToText(reader["ID"]);
            Status = ToText(reader["Status"]);
            object platformID = reader["PlatformID"];
            PlatformID = platformID is DBNull ? 0 : Convert.ToInt32(platformID, CultureInfo.InvariantCulture);
            MappingID = ToText(reader["MappingID"]);
            MappingData = ToText(reader["MappingData"]);
        }

        /// <summary>The refund status code (KS2_OrderGoodsRefundStatus.MappingID).</summary>
        public string ID { get; set; }

        /// <summary>The refund status text (KS2_OrderGoodsRefundStatus.MappingData).</summary>
        public string Status { get; set; }

        public int PlatformID { get; set; }

        /// <summary>The platform's own code for the status (KS2_OrderGoodsRefundStatusAdd.MappingID).</summary>
        public string MappingID { get; set; }

        /// <summary>The platform's own text for the status (KS2_OrderGoodsRefundStatusAdd.MappingData).</summary>
        public string MappingData { get; set; }

        private static string ToText(object value)
        {
            return value == null || value is DBNull ? null : value.ToString();
        }
    }
}
