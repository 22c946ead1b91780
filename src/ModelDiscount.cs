/*
 * Data holders for a discount amount stored as a double, and for a card tied to an id and a
 * merchant id.
 */
namespace TalsaDex
{
    public class Discount
    {
        public double Amount { get; set; }
    }

    public  class DiscountCard
    {
        public string Id { get; set; }
        public string MerchantId { get; set; }
        public string CardNumber { get; set; }
    }
}
