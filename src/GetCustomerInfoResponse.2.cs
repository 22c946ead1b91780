namespace TalsaDex
{
    public class GetCustomerInfoResponse
    {
        public string name { get; set; }
        /// <summary>
        /// Decimal keeps the balance exact in base ten, avoiding binary floating-point rounding.
        /// </summary>
        public decimal balance { get; set; }
        public string phone { get; set; }
    }
}
