namespace TalsaDex
{
    public class Line
    {
        public string description { get; set; }
        public decimal discount { get; set; }
        /// <summary>
        /// programId is a non-nullable int, so a missing value reads as zero.
        /// </summary>
        public int programId { get; set; }

    }
}
