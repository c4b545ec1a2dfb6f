/*
 * Plain data holder for a noticeboard news item: a start and end time as DateTimeOffset values,
 * heading, summary and content text, the channel ids, and an author as a Principal, which pairs a
 * display name with a login name.
 */
using System;
using System.Collections.Generic;

namespace NoticeboardReachSyncEngine.Model.NoticeboardModel
{
    public class NoticeboardNews
    {
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public string Content { get; set; }
        public string Heading { get; set; }
        /// <summary>
        /// Channels are plain int values, the same type as the noticeboard Channel Id, not Channel
        /// objects.
        /// </summary>
        public IEnumerable<int> Channels { get; set; }
        public int Id { get; set; }
        public ExtendedProperties ExtendedProperties { get; set; }
        public object AlternateAuthor { get; set; }
        public Principal Author { get; set; }
        public string Summary { get; set; }
        public List<object> Translations { get; set; }
        public string ExternalId { get; set; }
    }

    public class Principal
    {
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
    }
}
