/*
 * XmlSerializer attributes map an XML document rooted at ReachMobileApp onto these classes. Each
 * mappings element becomes one Mappings entry, which pairs a reach channel Guid and group Guid
 * with a meldevia integer channel id.
 */
using System;
using System.Xml.Serialization;

namespace NoticeboardReachSyncEngine.Model.ReachIntegrationConfig
{
    [Serializable]
    [XmlRoot(ElementName = "reach")]
    public class ReachMapping
    {
        [XmlElement(ElementName = "channelId")]
        public Guid ChannelId { get; set; }
        [XmlElement(ElementName = "groupId")]
        public Guid GroupId { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "meldevia")]
    public class MeldeviaMapping
    {
        [XmlElement(ElementName = "channelId")]
        public int ChannelId { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "mappings")]
    public class Mappings
    {
        [XmlElement(ElementName = "reach")]
        public ReachMapping ReachMapping { get; set; }
        [XmlElement(ElementName = "meldevia")]
        public MeldeviaMapping MeldeviaMapping { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "ReachMobileApp")]
    public class ReachIntegrationConfig
    {
        /// <summary>
        /// Stored as the raw element text, not converted to a bool.
        /// </summary>
        [XmlElement(ElementName = "enabled")]
        public string Enabled { get; set; }
        [XmlElement(ElementName = "displayURL")]
        public string DisplayURL { get; set; }
        /// <summary>
        /// Being an array marked XmlElement, repeated mappings elements sit directly under the root
        /// with no wrapper element.
        /// </summary>
        [XmlElement(ElementName = "mappings")]
        public Mappings[] Mappings { get; set; }
    }
}
