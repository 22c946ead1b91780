using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalsaDex
{
    /// <summary>
    /// calls starts null; nothing here creates the list, unlike Order.Purchases.
    /// </summary>
    public class Calls
    {
        public List<Call> calls { get; set; }
    }
}
