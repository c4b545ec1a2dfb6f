/*
 * Reach news item with string-keyed Contents, an owner, Guid-identified channels, a status and
 * dates.
 */
using System;
using System.Collections.Generic;

namespace NoticeboardReachSyncEngine.Model.ReachModel
{
    public class ReachNews
    {
        public string Id { get; set; }
        public string Source { get; set; }
        public Dictionary<string, Content> Contents { get; set; }
        public string GroupId { get; set; }
        public Owner Owner { get; set; }
        public List<Channel> Channels { get; set; }
        public string Status { get; set; }
        public bool UseExternalContent { get; set; }
        /// <summary>
        /// These dates are DateTime, unlike the DateTimeOffset times on NoticeboardNews, so they
        /// carry no offset.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
        public DateTime PublishingDate { get; set; }
    }
}
