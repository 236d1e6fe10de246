/*
 * Holds one goods line as plain auto-properties with no logic. A new instance has null text, zero
 * numbers and false flags. RefundApplyTime is its only nullable date.
 */
using System;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// One goods line of a retail order; the element type of
    /// KS2_RetailOrderInfo.KS2_RetailOrderGoods.
    /// </summary>
    public class KS2_RetailOrderGoodsInfo
    {
        public string BarCode { get; set; }
        public string ColorID { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountPrice { get; set; }
        public string EOrderGoodsID { get; set; }
        public string Goods_No { get; set; }
        public bool IsGiftGoods { get; set; }
        public string Long { get; set; }
        public string OrderLabel { get; set; }
        public bool PriorityDelivery { get; set; }
        public string ProblemDesc { get; set; }
        public bool QualityCheckFlag { get; set; }
        /// <summary>
        /// Quantity, UnitPrice, Discount, DiscountPrice and TotalFee are set independently; nothing
        /// here keeps TotalFee equal to UnitPrice times Quantity or to any other derived value.
        /// </summary>
        public int Quantity { get; set; }
        public decimal RefundAmount { get; set; }
        public DateTime? RefundApplyTime { get; set; }
        public string RefundID { get; set; }
        public string RefundReason { get; set; }
        public string RefundStatus { get; set; }
        public string Size { get; set; }
        public string SkuPropertiesName { get; set; }
        public decimal TotalFee { get; set; }
        public decimal UnitPrice { get; set; }
        public string WebBarcodeNum { get; set; }
        public string WebGoodsName { get; set; }
        public string WebGoodsNum { get; set; }
    }
}
