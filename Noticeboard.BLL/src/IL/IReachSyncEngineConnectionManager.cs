/*
 * Asynchronous contract for posting, updating and deleting one NoticeboardNews item at Reach; no
 * method returns a value.
 */
using System.Threading.Tasks;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;

namespace Noticeboard.IL.Managers
{
    public interface IReachSyncEngineConnectionManager
    {
        Task PostReachNews(NoticeboardNews newsItem);

        Task UpdateReachNews(NoticeboardNews newsItem);

        Task DeleteReachNews(NoticeboardNews newsItem);
    }
}
