using System;
using System.Collections.Generic;

namespace TalsaDex
{
    /// <summary>
    /// Purchases is the only collection created up front; other references stay null.
    /// </summary>
    public class Order
    {
        public decimal selnorenDiscount { get; set; }
        public string discountCard { get; set; }
        public string otp { get; set; }
        public decimal paid { get; set; }
        public string Id { get; set; }
        public string SessionCode { get; set; }
        public string shortCode { get; set; }
        public string CustomerId { get; set; }
        public string MerchantId { get; set; }
        public string MerchantName { get; set; }
        public string MerchantDescription { get; set; }
        public string MerchantOrderNumber { get; set; }
        public string MerchantOrderId { get; set; }
        public string MerchantStore { get; set; }
        public string MerchantCash { get; set; }
        public string MerchantCashier { get; set; }
        public string MerchantCashierId { get; set; }
        /// <summary>
        /// Nullable Int64, so an unset sale date stays distinct from zero.
        /// </summary>
        public Int64? SaleDate { get; set; }
        public decimal Total { get; set; }
        public decimal TotalOriginal { get; set; }
        /// <summary>
        /// CashBack is a double while the other money fields are decimal; convert explicitly when
        /// combining them.
        /// </summary>
        public double CashBack { get; set; }
        public List<Purchase> Purchases { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public decimal merchantDiscount { get; set; }
        public string MerchantWaiterId { get; set; }
        public string MerchantWaiter { get; set; }
        public decimal merchantPoints { get; set; }
        public LoyaltyAction loyaltyAction { get; set; }
        public bool cash { get; set; }
        public decimal closeAmount { get; set; }
        public int? TableNumber { get; set; }
        public string paymentProvider { get; set; }
        public bool FiscalCheckBeforePayment { get; set; }
        public string orderId { get; set; }
        public string parentOrderRef { get; set; }

        public Order()
        {
            // Created here so callers can add purchases without a null check; an explicit null
            // assignment still replaces it.
            Purchases = new List<Purchase>();
        }
    }
}
