using System.Collections.Generic;

namespace TalsaDex
{
    /// <summary>
    /// discount and discountOriginal are decimal; lines is null until assigned.
    /// </summary>
    public class DiscountCalcResult
    {
        public decimal discount { get; set; }
        public decimal discountOriginal { get; set; }
        public List<Line> lines { get; set; }
    }
}
