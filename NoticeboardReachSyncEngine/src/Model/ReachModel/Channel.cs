/*
 * Reach-side channel, identified by a Guid instead of an int Id.
 */
using System;

namespace NoticeboardReachSyncEngine.Model.ReachModel
{
    public class Channel
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
    }
}
