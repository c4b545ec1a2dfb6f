/*
 * Plain data holder pairing a channel name with an integer Id.
 */
namespace NoticeboardReachSyncEngine.Model.NoticeboardModel
{
    public class Channel
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }
}
