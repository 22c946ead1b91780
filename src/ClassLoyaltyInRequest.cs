namespace TalsaDex
{
    public class LoyaltyAction
    {
        public Form form { get; set; }
    }

    /// <summary>
    /// Counters are int while discounts are double, unlike the decimal totals elsewhere.
    /// </summary>
    public class LoyaltyCalcStats
    {
        public int collectedTotal { get; set; }
        public int awardsTotal { get; set; }
        public double favoriteDiscount { get; set; }
        public double discount { get; set; }
    }

}
