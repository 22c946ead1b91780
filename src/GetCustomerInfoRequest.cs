/*
 * Request data holding a phone string and a nullable numeric pass.
 */
namespace TalsaDex
{
    internal class GetCustomerInfoRequest
    {
        public string phone { get; set; }
        public long? pass { get; set; }
    }
}
