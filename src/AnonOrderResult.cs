namespace TalsaDex
{
    /// <summary>
    /// discountCalcResult is a reference and stays null until assigned; check before reading lines.
    /// </summary>
    public class AnonOrderResult
    {
        public DiscountCalcResult discountCalcResult { get; set; }
        public decimal total { get; set; }
        public decimal totalBeforeCalc { get; set; }
    }
}
