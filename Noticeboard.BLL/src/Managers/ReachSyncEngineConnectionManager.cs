/*
 * Forwards noticeboard news posts, updates and deletions to Reach through the injected
 * NewsSyncManager. After a post or update, it stores the returned Reach items' ids on the matching
 * NB_Item row. The ids are saved as one JSON object keyed by each Reach item's GroupId, so a
 * single noticeboard item can map to several Reach items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Noticeboard.IL.Managers;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;
using NoticeboardReachSyncEngine.Model.ReachModel;
using NoticeboardReachSyncEngine.Managers;
using Newtonsoft.Json;

namespace Noticeboard.BLL.Managers
{
    public class ReachSyncEngineConnectionManager : IReachSyncEngineConnectionManager
    {
        private readonly NewsSyncManager _newsSyncManager;
        private readonly ILogger _logger;
        public ReachSyncEngineConnectionManager(NewsSyncManager newsSyncManager, ILogger logger)
        {
            _newsSyncManager = newsSyncManager;
            _logger = logger;
        }

        #region Public Methods


        #region Post/Update News


        public async Task PostReachNews(NoticeboardNews newsItem)
        {
            var externalNewsitems = await _newsSyncManager.PostNoticeboardItemWithReach(newsItem);
            await UpdateExternalId(externalNewsitems, newsItem);

        }

        public async Task UpdateReachNews(NoticeboardNews newsItem)
        {
            var externalNewsitems = await _newsSyncManager.UpdateNoticeboardItemWithReach(newsItem);
            await UpdateExternalId(externalNewsitems, newsItem);
        }

        public async Task DeleteReachNews(NoticeboardNews newsItem)
        {
            // Deletion only passes the item on to Reach and leaves the stored ExternalID as it is.
            await _newsSyncManager.DeleteNoticeboardItemWithReach(newsItem);
        }
        #endregion

        #endregion

        #region private method
        private async Task UpdateExternalId(List<ReachNews> externalNewsitems, NoticeboardNews noticeboardNews)

        {
            // Maps each returned item's GroupId to its Id. For example, items (group 3, id 10) and
            // (group 5, id 12) become a JSON object whose keys 3 and 5 hold 10 and 12. Two items
            // with the same GroupId make ToDictionary throw before anything is logged or saved.
            var externalIds = externalNewsitems.ToDictionary(r => r.GroupId, r => r.Id);
            var externalIdJson = JsonConvert.SerializeObject(externalIds);
            _logger.Info($"External Ids can be updated for post {noticeboardNews.Id} to {externalIdJson}");
            using (var db = new MeldeviaContainer())
            {
                var item = db.NB_Item.FirstOrDefault(i => i.ItemID == noticeboardNews.Id);
                // With no matching row, the ids are only logged and nothing is written.
                if (item != null)
                {
                    item.ExternalID = externalIdJson;
                    await db.SaveChangesAsync();
                    _logger.Info($"External Ids were updated for post {noticeboardNews.Id} to {externalIdJson} and changes were saved");
                }
            }
        }
        #endregion
    }
}
