using System;
using System.Net;

namespace TalsaDex
{
    /// <summary>
    /// DNS-сбой на Create в POS-сервере до записи тела запроса.
    /// </summary>
    public sealed class PosCreateDnsNotSentException : Exception
    {
        /// <summary>
        /// Internal constructor: only this assembly raises it, always keeping the WebException as
        /// InnerException.
        /// </summary>
        internal PosCreateDnsNotSentException(WebException cause)
            : base(
                "POS create could not resolve the host before writing the request.",
                cause)
        {
        }
    }
}
