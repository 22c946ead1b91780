using System.Collections.Generic;

namespace TalsaDex
{
    public class PointCalcResult
    {
        public int total { get; set; }
        public int availablePoints { get; set; }
        public double pointsAsDiscount { get; set; }
        public double pointRate { get; set; }
        /// <summary>
        /// lines is List&lt;object&gt;, so items carry no type; cast before use.
        /// </summary>
        public List<object> lines { get; set; }
    }
}
