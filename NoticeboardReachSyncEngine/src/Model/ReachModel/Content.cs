/*
 * Per-language content entry holding an active flag, language, title and external URL.
 */
namespace NoticeboardReachSyncEngine.Model.ReachModel
{
    public class Content
    {
        public bool Active { get; set; }
        public string Language { get; set; }
        public string Title { get; set; }
        public string ExternalUrl { get; set; }
    }
}
