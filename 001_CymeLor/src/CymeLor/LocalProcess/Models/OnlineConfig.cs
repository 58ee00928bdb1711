/*
 * XML-serialized configuration holding a list of app strings, a shared file store setting and the
 * share server's address and port.
 */
using System;
using System.Xml.Serialization;

namespace CymeLor.Models
{
    [Serializable]
    [XmlRoot("DALTETECUpdaterConfig")]
    public class OnlineConfig
    {
        /// <summary>
        /// Each string is written as an UpdateApp element inside an UpdateApps wrapper.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "UpdateApp")]
        public string[] UpdateApps { get; set; }

        public string SharedFileStore { get; set; }

        public UpdateShareServerConfig UpdateShareServer { get; set; }
    }
}
