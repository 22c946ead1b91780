/*
 * Response data holding a customer's name, decimal balance and phone.
 */
namespace TalsaDex
{
    public class GetCustomerInfoResponse
    {
        public string name { get; set; }

        public decimal balance { get; set; }

        public string phone { get; set; }
    }
}
