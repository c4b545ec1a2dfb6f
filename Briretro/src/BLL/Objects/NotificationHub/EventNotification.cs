using System.Collections.Generic;

namespace Briretro.BLL.Objects.NotificationHub
{
    /// <summary>
    /// An event for the notification hub: its name (e.g. NB_ItemCreated) and its named values (e.g. ChannelId), from which
    /// the hub builds the tags that users follow.
    /// </summary>
    public class EventNotification
    {
        public string TenantName { get; set; }

        public string EventName { get; set; }

        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }
}
