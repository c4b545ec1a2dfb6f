/*
 * Mirrors one Noticeboard news item as Reach news over HTTP, one per Reach group that the item's
 * channel ids map to in an XML configuration file. Updating PUTs to ids recorded per group, POSTs
 * for newly mapped groups and DELETEs ids whose group no longer matches, while deleting removes
 * every recorded id. Recorded ids come from the item's ExternalId, which this code only reads. The
 * configuration is reread on each public call, and every request builds a new HttpClient from app
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Briretro.BLL.Managers;
using Newtonsoft.Json;
using NoticeboardReachSyncEngine.Model;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;
using NoticeboardReachSyncEngine.Model.ReachModel;
using Channel = NoticeboardReachSyncEngine.Model.ReachModel.Channel;
using ReachConfig = NoticeboardReachSyncEngine.Model.ReachIntegrationConfig.ReachIntegrationConfig;
using ReachMappings = NoticeboardReachSyncEngine.Model.ReachIntegrationConfig.Mappings;

namespace NoticeboardReachSyncEngine.Managers
{
    /// <summary>
    /// Keeps Noticeboard news in Reach: one Reach news per Reach group that the item's channels map to, as the Reach
    /// integration configuration (the file named by the app setting ReachIntegrationConfigFile) says.
    /// </summary>
    public class NewsSyncManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public NewsSyncManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// Posts one at a time and returns the replies in group order; a missing or disabled
        /// configuration, or unmapped channels, send nothing, and a failure throws, leaving earlier
        /// posts at Reach.
        /// </summary>
        public async Task<List<ReachNews>> PostNoticeboardItemWithReach(NoticeboardNews newsItem)
        {
            var result = new List<ReachNews>();
            foreach (var news in BuildReachNews(LoadConfig(), newsItem))
            {
                result.Add(await SendAsync(HttpMethod.Post, "news", news));
            }
            return result;
        }

        /// <summary>
        /// Changes the item's news at Reach (their ids are in the item's ExternalId); a newly mapped group gets a new news,
        /// and the news of a group that the item's channels no longer map to is deleted.
        /// </summary>
        public async Task<List<ReachNews>> UpdateNoticeboardItemWithReach(NoticeboardNews newsItem)
        {
            // Keys are group ids as text and must equal the configured group id's ToString to
            // match.
            var ids = ExternalIds(newsItem);
            var config = LoadConfig();
            var reachNews = BuildReachNews(config, newsItem);
            var result = new List<ReachNews>();
            foreach (var news in reachNews)
            {
                // Example: ExternalId {"5":"a1"} with groups 5 and 7 mapped sends PUT news/a1 for
                // group 5 and POST news for group 7.
                result.Add(ids.TryGetValue(news.GroupId, out var id)
                    ? await SendAsync(HttpMethod.Put, "news/" + id, news)
                    : await SendAsync(HttpMethod.Post, "news", news));
            }
            // Without the enabled check, a disabled integration, which yields no reachNews, would
            // delete every recorded news; when enabled, {"5":"a1","9":"b2"} with groups 5 and 7
            // deletes only b2.
            foreach (var id in ids.Where(i => IsEnabled(config) && reachNews.All(n => n.GroupId != i.Key)).Select(i => i.Value))
            {
                await SendAsync(HttpMethod.Delete, "news/" + id, null);
            }
            return result;
        }

        /// <summary>
        /// Ignores the configuration, so it deletes even when the integration is disabled; the
        /// first failed DELETE throws and skips the rest.
        /// </summary>
        public async Task DeleteNoticeboardItemWithReach(NoticeboardNews newsItem)
        {
            foreach (var id in ExternalIds(newsItem).Values)
            {
                await SendAsync(HttpMethod.Delete, "news/" + id, null);
            }
        }

        /// <summary>
        /// The Reach groups that the channels map to, each with its Reach channels; none when the integration is disabled.
        /// </summary>
        public List<ReachNewsConfigurationOutput> GetReachNewsConfiguration(IEnumerable<int> channels)
        {
            return GetReachNewsConfiguration(LoadConfig(), channels);
        }

        /// <summary>
        /// Mappings are grouped by Reach group with Reach channel ids deduplicated: channels {1,2}
        /// with mappings 1→(group 5, channel 10) and 2→(group 5, channel 10) give group "5" with
        /// channel 10 once.
        /// </summary>
        private static List<ReachNewsConfigurationOutput> GetReachNewsConfiguration(ReachConfig config, IEnumerable<int> channels)
        {
            if (!IsEnabled(config) || channels == null)
            {
                return new List<ReachNewsConfigurationOutput>();
            }
            return (config.Mappings ?? new ReachMappings[0])
                .Where(m => channels.Contains(m.MeldeviaMapping.ChannelId))
                .GroupBy(m => m.ReachMapping.GroupId)
                .Select(g => new ReachNewsConfigurationOutput
                {
                    ReachGroupId = g.Key.ToString(),
                    ReachChannels = g.Select(m => m.ReachMapping.ChannelId).Distinct().Select(id => new Channel { Id = id }).ToList()
                })
                .ToList();
        }

        private static bool IsEnabled(ReachConfig config)
        {
            // Only the text "true", in any letter case, enables; a null configuration or a missing
            // Enabled means disabled.
            return string.Equals(config?.Enabled, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static List<ReachNews> BuildReachNews(ReachConfig config, NoticeboardNews newsItem)
        {
            // {0} in DisplayURL takes the item's Id, so "item?id={0}" with Id 42 gives
            // "item?id=42"; no DisplayURL gives an empty url.
            var displayUrl = config?.DisplayURL ?? "";
            // Built news differ only in GroupId and Channels; dates go out in UTC, and a null
            // Author gives no Owner.
            return GetReachNewsConfiguration(config, newsItem.Channels).Select(c => new ReachNews
            {
                Source = "Meldevia",
                GroupId = c.ReachGroupId,
                Channels = c.ReachChannels,
                Contents = new Dictionary<string, Content> { ["default"] = new Content { Active = true, Title = newsItem.Heading, ExternalUrl = string.Format(displayUrl, newsItem.Id) } },
                Owner = newsItem.Author == null ? null : new Owner { DisplayName = newsItem.Author.DisplayName, UserPrincipalName = newsItem.Author.LoginName },
                Status = "Published",
                UseExternalContent = true,
                PublishingDate = newsItem.Start.UtcDateTime,
                ExpiryDate = newsItem.End.UtcDateTime
            }).ToList();
        }

        private ReachConfig LoadConfig()
        {
            var file = _appSettingsManager.GetAppSetting("ReachIntegrationConfigFile");
            // An empty or missing setting gives a null configuration, which the callers treat as
            // disabled.
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            using (var reader = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)))
            {
                return (ReachConfig)new XmlSerializer(typeof(ReachConfig)).Deserialize(reader);
            }
        }

        private static Dictionary<string, string> ExternalIds(NoticeboardNews newsItem)
        {
            // A non-empty ExternalId must be a JSON object of strings, such as {"5":"a1"}.
            return string.IsNullOrEmpty(newsItem.ExternalId) ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(newsItem.ExternalId);
        }

        private async Task<ReachNews> SendAsync(HttpMethod method, string path, ReachNews news)
        {
            // TrimEnd drops every trailing slash, so the base and the path join with exactly one.
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(method, _appSettingsManager.GetAppSetting("ReachApiUrl").TrimEnd('/') + "/" + path))
            {
                request.Headers.Add("X-Api-Key", _appSettingsManager.GetAppSetting("ReachApiKey"));
                if (news != null)
                {
                    request.Content = new ObjectContent<ReachNews>(news, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                }
                var response = await client.SendAsync(request);
                // A non-success status throws here; a DELETE, having no news, sends no body and
                // returns null.
                response.EnsureSuccessStatusCode();
                return news == null ? null : await response.Content.ReadAsAsync<ReachNews>();
            }
        }
    }
}
