using System.Collections.Generic;

namespace TalsaDex
{
    /// <summary>
    /// Totals are decimal, but loyaltyCalcStats and pointCalcResult use int and double; convert
    /// when comparing.
    /// </summary>
    public class SetWriteoffResponse
    {
        public string id { get; set; }
        public string externalId { get; set; }
        public List<Purchase> purchases { get; set; }
        public string posType { get; set; }
        public decimal total { get; set; }
        public decimal totalOriginal { get; set; }
        public LoyaltyCalcStats loyaltyCalcStats { get; set; }
        public PointCalcResult pointCalcResult { get; set; }
    }
}
