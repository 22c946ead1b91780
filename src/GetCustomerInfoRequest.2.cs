namespace TalsaDex
{
    class GetCustomerInfoRequest
    {
        public string phone { get; set; }
        /// <summary>
        /// Nullable so a request may omit the passcode; null means none was supplied, distinct from
        /// zero.
        /// </summary>
        public long? pass { get; set; }
    }
}
