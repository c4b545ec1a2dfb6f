/*
 * Declares a class with no members, so instances hold no data.
 */
namespace NoticeboardReachSyncEngine.Model.NoticeboardModel
{
    public class ExtendedProperties
    {
    }
}
