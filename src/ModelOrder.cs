using System;
using System.Collections.Generic;

namespace TalsaDex
{
    public class Order
    {

        /// <summary>
        /// System-side discount, kept apart from merchantDiscount so the two sources can be told
        /// apart.
        /// </summary>
        public decimal selnorenDiscount { get; set; }
        public string discountCard { get; set; }
        public string otp { get; set; }

        public decimal paid { get; set; }

        /// <summary>
        /// Purchases starts as an empty list, so a new order can be iterated without a null check;
        /// the setter can still assign null.
        /// </summary>
        public Order()
        {
            Purchases = new List<Purchase>();
        }

        public string Id { get; set; }

        /// <summary>
        /// Номер сессии на стороне SELNOREN
        /// </summary>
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
        /// Nullable, so an unset sale date stays distinct from zero.
        /// </summary>
        public long? SaleDate { get; set; }

        /// <summary>
        /// Сумма заказа к оплате системой (расчетная по всем скидкам, сертификатам и программам лояльности)
        /// Используется для проведения оплат.
        /// </summary>
        public decimal Total { get; set; }

        /// <summary>
        /// Сумма чека с учетом скидок мерчанта, но не системных скидок selnoren, дисконтных карт и т.п.
        /// </summary>
        public decimal TotalOriginal { get; set; }

        /// <summary>
        /// A double, while the other amounts here are decimal; mixing them in arithmetic needs an
        /// explicit cast.
        /// </summary>
        public double CashBack { get; set; }
        public List<Purchase> Purchases { get; set; }

        public OrderStatus OrderStatus { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        /// <summary>
        /// The merchant's own discount, already reflected in TotalOriginal.
        /// </summary>
        public decimal merchantDiscount { get; set; }

        public String MerchantWaiterId { get; set; }
        public String MerchantWaiter { get; set; }

        public decimal merchantPoints { get; set; }

        public LoyaltyAction loyaltyAction { get; set; }

        public Boolean cash { get; set; }
        public decimal closeAmount { get; set; }

        /// <summary>
        /// Null means no table; zero is a different value.
        /// </summary>
        public int? TableNumber { get; set; }

        public String paymentProvider { get; set; }

        /// <summary>
        /// Показывать ли фиск.чек до оплаты по СБП в UNIPOS
        /// </summary>
        public Boolean FiscalCheckBeforePayment { get; set; }

        /// <summary>
        /// Separate from Id and MerchantOrderId; the three are not interchangeable.
        /// </summary>
        public String orderId { get; set; }
        public String parentOrderRef { get; set; }
    }

    public class LoyaltyAction
    {
        public  Form form { get; set; }
    }

    public class DiscountCalcResult
    {
        /// <summary>
        /// Расчитанная скидка
        /// </summary>
        public decimal discount { get; set; }

        /// <summary>
        /// Discount before rounding; discount may differ from it.
        /// </summary>
        public decimal discountOriginal { get; set; }

        public List<Line> lines { get; set; }
    }

    public class Line
    {
        public string description{ get; set; }
        public decimal discount { get; set; }
        /// <summary>
        /// Identifies the loyalty program that gave this line's discount.
        /// </summary>
        public int programId { get; set; }
    }

    public class AnonOrderResult
    {
        //Результат расчета системных скидок и бонусов
        public DiscountCalcResult discountCalcResult { get; set; }

        /// <summary>
        /// Сумма заказа для метода expandOrder, включающая расчитанную скидку из discountCalcResult, округленную до копейки 
        /// Используется для проведения оплат.
        /// </summary>
        public decimal total { get; set; }

        /// <summary>
        /// Сумма заказа для метода expandOrder БЕЗ расчетных скидок и округления 
        /// </summary>
        public decimal totalBeforeCalc { get; set; }
    }

    public class Form
    {
        public string title { get; set; }
        public string description { get; set; }
        public string button1 { get; set; }
        public string button2 { get; set; }
    }

    public class Purchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string Name { get; set; }

        public decimal Quantity { get; set; }

        /// <summary>
        /// The default unit applies when the serialized data omits one; an explicit null still
        /// overwrites it.
        /// </summary>
        private string _unit = "шт.";


        /// <summary>
        /// Единица измерения
        /// </summary>
        public string unit { get => _unit; set => _unit = value; }


        public decimal Price { get; set; }
        /// <summary>
        /// Not checked against Price times Quantity here; for example, 2 × 15.50 need not equal
        /// Amount when discounts apply.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Links a modifier or sub-item to the Id of another purchase in the same order.
        /// </summary>
        public string parentId { get; set; }
    }


    public class Qr
    {
        public string value { get; set; }
    }
}
