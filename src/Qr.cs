namespace TalsaDex
{
    public class Qr
    {
        /// <summary>
        /// value is the only field; it stays null until assigned.
        /// </summary>
        public string value { get; set; }
    }
}
