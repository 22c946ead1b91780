namespace TalsaDex
{
    /// <summary>
    /// status and description are free strings; no enum limits their values.
    /// </summary>
    public class RefunResponse
    {
        public string status { get; set; }
        public string description { get; set; }
    }
}
