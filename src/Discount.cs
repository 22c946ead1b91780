namespace TalsaDex
{
    /// <summary>
    /// Amount is a double, unlike the decimal amounts used on orders.
    /// </summary>
    public class Discount
    {
        public double Amount { get; set; }
    }
}
