using System;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// One promotion of a retail order; the element type of KS2_RetailOrderInfo.PromotionDetails.
    /// The values are kept as text because they are only passed on as AnsiString parameters.
    /// </summary>
    public class KS2_RetailOrderPromotion
    {
        public string DiscountAmount { get; set; }
        public string GiftItemName { get; set; }
        public string GiftItemQuantity { get; set; }
        public string PromotionName { get; set; }
    }
}
