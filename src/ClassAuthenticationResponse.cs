namespace TalsaDex
{
    public class AuthenticationResponse
    {
        public string Token { get; set; }
        public string refreshToken { get; set; }

        /// <summary>
        /// refreshPeriod is a plain int, so an absent value reads as zero.
        /// </summary>
        public int refreshPeriod { get; set; }
    }
    internal class BindRequest
    {
        public string phone { get; set; }
        public long? passId { get; set; }
        public string parentOrderRef { get; set; }
    }
}
