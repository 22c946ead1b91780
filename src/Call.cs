using System.Xml.Serialization;

namespace TalsaDex
{
    /// <summary>
    /// XmlSerializer writes every property here as an attribute, not a child element.
    /// </summary>
    public class Call
    {

        [XmlAttribute()]
        public bool stpEnabled { get; set; }

        [XmlAttribute()]
        public string stpURL { get; set; }

        [XmlAttribute()]
        public string stpUserName { get; set; }

        [XmlAttribute()]
        public string stpPassword { get; set; }
    }
}
