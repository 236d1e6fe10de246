/*
 * Holds an order header as plain auto-properties with no logic or checks. A new instance has null
 * text, zero numbers, false flags, null dates and null lists. Its goods lines and promotions hang
 * off it as two lists, KS2_RetailOrderGoods and PromotionDetails.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// One retail order header, as built when an order is split and as written by
    /// KS2_RetailOrderProcess.InsertByEntityForTransaction. A list of these is also serialized with
    /// Json.NET into Result.Message, so the property names (including the lower-case
    /// remoteServiceType) are part of a wire format and must not be renamed.
    /// </summary>
    public class KS2_RetailOrderInfo
    {
        public string AlipayTradeNo { get; set; }
        public decimal Bouns_Money { get; set; }
        public string BusiManID { get; set; }
        /// <summary>
        /// BuyerAlipayNo, BuyerEmail, BuyerNo and ReceiverAddress, ReceiverMobile, ReceiverName and
        /// ReceiverPhone each come with an Encrypt and a StringIndex companion. These are
        /// independent properties, so setting one never updates the others; code that changes a
        /// value must set its companions itself.
        /// </summary>
        public string BuyerAlipayNo { get; set; }
        public string BuyerAlipayNoEncrypt { get; set; }
        public string BuyerAlipayNoStringIndex { get; set; }
        public string BuyerEmail { get; set; }
        public string BuyerEmailEncrypt { get; set; }
        public string BuyerEmailStringIndex { get; set; }
        public string BuyerNo { get; set; }
        public string BuyerNoEncrypt { get; set; }
        public string BuyerNoStringIndex { get; set; }
        public string BuyerOpenId { get; set; }
        public string BuyerRemark { get; set; }
        public string CheckCustomer_ID { get; set; }
        /// <summary>
        /// The DateTime? properties are null until set, which is distinct from DateTime.MinValue.
        /// ConfimTime keeps this spelling because it is part of the serialized names.
        /// </summary>
        public DateTime? ConfimTime { get; set; }
        public string Customer_id { get; set; }
        public string DefaultCheckCustomer_ID { get; set; }
        public DateTime? DeliveryKPITime { get; set; }
        /// <summary>
        /// DeliveryMode is the only nullable integer here, so null and 0 are different values for
        /// it. Every other int property reads 0 when it is unset.
        /// </summary>
        public int? DeliveryMode { get; set; }
        public bool DeliveryToDoor { get; set; }
        public int EExpressType { get; set; }
        public string Entrance { get; set; }
        public string EOrderID { get; set; }
        public string FenXiaoMan { get; set; }
        public int ForbiddingDelivery { get; set; }
        public string FxSellerNick { get; set; }
        public decimal Integral_Money { get; set; }
        public string InvoiceContent { get; set; }
        public string InvoiceTitle { get; set; }
        public int InvoiceTypeID { get; set; }
        public bool IsAutoPosted { get; set; }
        public bool IsFx { get; set; }
        public bool IsLock { get; set; }
        public bool IsManual { get; set; }
        public bool IsMerge { get; set; }
        public bool IsPaymentReceived { get; set; }
        public bool IsRestore { get; set; }
        /// <summary>
        /// This list is not created with the object, so it is null until assigned. A caller must
        /// assign a list before adding goods. Json.NET writes an unassigned list as null, not as an
        /// empty array.
        /// </summary>
        public List<KS2_RetailOrderGoodsInfo> KS2_RetailOrderGoods { get; set; }
        public string KSCustomer_ID { get; set; }
        public string LastSortingStockID { get; set; }
        public string LogisticsID { get; set; }
        public string MaiBusinessPerson { get; set; }
        public string Manual_ID { get; set; }
        public DateTime? Modi_Date { get; set; }
        public int NoteTypeID { get; set; }
        public string OAID { get; set; }
        public string OnlineArea_ID { get; set; }
        public string Operator { get; set; }
        public string OperatorRemark { get; set; }
        public int OperatorStatusID { get; set; }
        public string OrderDownCustomer { get; set; }
        public int OrderStatusID { get; set; }
        public int OrderType { get; set; }
        public string OutAppId { get; set; }
        public string OutOrderNo { get; set; }
        public string OutWaybillOrderCode { get; set; }
        public string PackingRequirement { get; set; }
        public string ParentEOrderID { get; set; }
        /// <summary>
        /// Nothing here computes PaymentAmount from the goods lines, PostFee, Bouns_Money or
        /// Integral_Money; each amount holds whatever the caller set, 0 by default.
        /// </summary>
        public decimal PaymentAmount { get; set; }
        public int PaymentTypeID { get; set; }
        public DateTime? PayTime { get; set; }
        public int PlatformID { get; set; }
        public decimal PostFee { get; set; }
        public string PrintOperator { get; set; }
        public bool PriorityDelivery { get; set; }
        /// <summary>
        /// Like KS2_RetailOrderGoods, this list is null until assigned, so a caller must check for
        /// null before iterating it.
        /// </summary>
        public List<KS2_RetailOrderPromotion> PromotionDetails { get; set; }
        public bool QualityCheckFlag { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverAddressEncrypt { get; set; }
        public string ReceiverAddressStringIndex { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverDistrict { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverMobileEncrypt { get; set; }
        public string ReceiverMobileStringIndex { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverNameEncrypt { get; set; }
        public string ReceiverNameStringIndex { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverPhoneEncrypt { get; set; }
        public string ReceiverPhoneStringIndex { get; set; }
        public string ReceiverState { get; set; }
        public string ReceiverStreet { get; set; }
        public string ReceiverZip { get; set; }
        public string remoteServiceType { get; set; }
        public DateTime? RetailOrderDate { get; set; }
        public string RetailOrderID { get; set; }
        public int SaleTypeID { get; set; }
        public string SecondFenXiaoMan { get; set; }
        public string SellerAlipayNo { get; set; }
        public int SellerFlag { get; set; }
        public string SellerRemark { get; set; }
        public string SellerWarehouseAddress { get; set; }
        public DateTime? SendLimitDate { get; set; }
        public DateTime? SendTime { get; set; }
        public string SplitRetailOrderID { get; set; }
        public string TCOrderID { get; set; }
        public string ThirdParty_WarehouseCode { get; set; }
        public string VerificationCode { get; set; }
        public string Vip { get; set; }
        public string Warehouse_No { get; set; }
    }
}
