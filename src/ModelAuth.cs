/*
 * Plain data carriers for authentication: a request with credentials plus store, cash register,
 * version and cash type identifiers, a response with a token, refresh token and integer refresh
 * period, and a separate status and description pair.
 */
using System;

namespace TalsaDex
{
    public class AuthenticationRequest
    {
        public String Username { get; set; }
        public String Password { get; set; }
        public String StoreId { get; set; }
        public String CashId { get; set; }
        public String CashVersion { get; set; }
        public String PluginVersion { get; set; }
        public String CashType { get; set; }
    }

    public class AuthenticationResponse
    {
        public String Token { get; set; }
        public String refreshToken { get; set; }
        public int refreshPeriod { get; set; }
    }

    public class RefunResponse
    {
        public String status { get; set; }
        public String description { get; set; }

    }
}
