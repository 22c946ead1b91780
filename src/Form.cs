namespace TalsaDex
{
    /// <summary>
    /// button1 and button2 are plain strings and stay null when unset.
    /// </summary>
    public class Form
    {
        public string title { get; set; }
        public string description { get; set; }
        public string button1 { get; set; }
        public string button2 { get; set; }
    }
}
