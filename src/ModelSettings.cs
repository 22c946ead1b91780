/*
 * Plain data holders for a setting name and value pair, and for a wrapper around a list of calls,
 * each with an enabled flag, URL, user name and password.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TalsaDex
{
    public class SettingsRequest {
        public String settingName { get; set; }
        public String settingValue { get; set; }
    }

    public class Calls
    {
        public List<Call> calls { get; set; }
    }


    public class Call
    { 
        /// <summary>
        /// XmlSerializer writes these four properties as attributes of each Call element, not as
        /// child elements.
        /// </summary>
        [XmlAttribute]
        public Boolean stpEnabled { get; set; }
        [XmlAttribute]
        public String stpURL { get; set; }
        [XmlAttribute]
        public String stpUserName { get; set; }
        [XmlAttribute]
        public String stpPassword { get; set; }
    }
}
