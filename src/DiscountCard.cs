namespace TalsaDex
{
    /// <summary>
    /// Identifiers are strings, so CardNumber keeps any leading zeros as text.
    /// </summary>
    public class DiscountCard
    {
        public string Id { get; set; }
        public string MerchantId { get; set; }
        public string CardNumber { get; set; }
    }
}
