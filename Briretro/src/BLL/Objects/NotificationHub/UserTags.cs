/*
 * The notification tags a user follows and the tags excluded for them.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Objects.NotificationHub
{
    public class UserTags
    {
        public List<string> FollowedTags { get; set; }

        public List<string> ExcludedTags { get; set; }
    }
}
