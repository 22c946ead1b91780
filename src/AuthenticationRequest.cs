namespace TalsaDex
{
    /// <summary>
    /// All fields are strings, including versions and ids; unset ones remain null.
    /// </summary>
    public class AuthenticationRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public string StoreId { get; set; }
        public string CashId { get; set; }
        public string CashVersion { get; set; }
        public string PluginVersion { get; set; }
        public string CashType { get; set; }
    }

}
