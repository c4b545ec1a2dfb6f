/*
 * Drives noticeboard news through the Reach connection manager, then checks what the local Reach
 * endpoint holds and what each item's ExternalID column stores. Item inserts a bare NB_Item row if
 * absent and builds news carrying that row's current ExternalID, so each call reflects what
 * earlier syncs saved. ExternalIds reads the column back as a map from group id to Reach news id.
 * ReachNews lists the endpoint's news for one item by the item id ending its external URL. Each
 * test uses its own item id, so tests sharing the database and endpoint do not see each other's
 * news.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Noticeboard.IL.Managers;
using NoticeboardReachSyncEngine.Managers;
using NoticeboardReachSyncEngine.Model.NoticeboardModel;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// Noticeboard news to Reach through the sync engine, with the cloud stand-in as Reach. Channels 1 and 2 map to Reach
    /// group ...1, channel 3 to group ...2, channel 4 to group ...3 (Data/ReachIntegration.xml).
    /// </summary>
    public class ReachTests : IClassFixture<MeldeviaFixture>
    {
        private const string Group1 = "90000000-0000-0000-0000-000000000001";
        private const string Group2 = "90000000-0000-0000-0000-000000000002";
        private const string Group3 = "90000000-0000-0000-0000-000000000003";
        private readonly MeldeviaFixture _fixture;

        static ReachTests()
        {
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/");
            // Writes a copy of the integration config with its enabled flag off, relying on the
            // exact text "<enabled>true" appearing in the shipped file. This runs once per test
            // run, before any test in the class.
            File.WriteAllText(data + "ReachDisabled.xml", File.ReadAllText(data + "ReachIntegration.xml").Replace("<enabled>true", "<enabled>false"));
        }

        public ReachTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Resolved on every access, so inside a Setting block it picks up the overridden config
        /// file.
        /// </summary>
        private IReachSyncEngineConnectionManager Manager => _fixture.Resolve<IReachSyncEngineConnectionManager>();

        private static NoticeboardNews Item(int id, params int[] channels)
        {
            using (var db = new MeldeviaContainer())
            {
                // "insert or ignore" lets a test build the same item several times without a
                // duplicate-key failure, and the ExternalID read next is whatever the last sync
                // stored.
                db.Database.ExecuteSqlCommand("insert or ignore into NB_Item (ItemID) values (" + id + ")");
                return new NoticeboardNews
                {
                    Id = id, Heading = "Winter party", Channels = channels, ExternalId = db.NB_Item.Single(i => i.ItemID == id).ExternalID,
                    Author = new NoticeboardReachSyncEngine.Model.NoticeboardModel.Principal { DisplayName = "Alice Andersen", LoginName = "alice@meldevia.com" },
                    Start = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero), End = new DateTimeOffset(2026, 12, 24, 8, 0, 0, TimeSpan.Zero)
                };
            }
        }

        private static Dictionary<string, string> ExternalIds(int id)
        {
            using (var db = new MeldeviaContainer())
            {
                var json = db.NB_Item.Single(i => i.ItemID == id).ExternalID;
                // A null column gives null; otherwise the stored JSON object is read as group id
                // to news id.
                return json == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
        }

        private static List<JObject> ReachNews(int id)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("X-Api-Key", "local-reach-key");
                return JArray.Parse(client.DownloadString("https://localhost:44301/reach/api/news")).Cast<JObject>()
                    .Where(n => ((string)n["Contents"]["default"]["ExternalUrl"]).EndsWith("itemId=" + id)).ToList();
            }
        }

        [Fact]
        public void PostsOneNewsPerReachGroup()
        {
            // Channels 1, 2 and 3 map to groups 1, 1 and 2, so two news are posted: one in group 1
            // carrying both of its channels and one in group 2.
            Manager.PostReachNews(Item(41, 1, 2, 3)).Wait();
            var news = ReachNews(41).OrderBy(n => (string)n["GroupId"]).ToList();
            Assert.Equal(new[] { Group1, Group2 }, news.Select(n => (string)n["GroupId"]));
            Assert.Equal(new[] { "c0000000-0000-0000-0000-000000000001", "c0000000-0000-0000-0000-000000000002" }, news[0]["Channels"].Select(c => (string)c["Id"]));
            Assert.Equal(("Winter party", "alice@meldevia.com", "2026-12-01T08:00:00Z", "2026-12-24T08:00:00Z"),
                ((string)news[0]["Contents"]["default"]["Title"], (string)news[0]["Owner"]["UserPrincipalName"], news[0]["PublishingDate"].ToString(Formatting.None).Trim('"'), news[0]["ExpiryDate"].ToString(Formatting.None).Trim('"')));
            // After the post, ExternalID maps each group to the id Reach assigned the news posted
            // there.
            Assert.Equal(news.ToDictionary(n => (string)n["GroupId"], n => (string)n["Id"]), ExternalIds(41));
        }

        [Fact]
        public void UpdatesTheNewsAndPostsForNewlyMappedGroups()
        {
            Manager.PostReachNews(Item(42, 1, 3)).Wait();
            var posted = ExternalIds(42);
            // Adding channel 4 brings in group 3. The update keeps the news ids for groups 1 and
            // 2, posts a new news for group 3 and retitles all three.
            var item = Item(42, 1, 3, 4);
            item.Heading = "Winter party, moved";
            Manager.UpdateReachNews(item).Wait();
            var updated = ExternalIds(42);
            Assert.Equal(new[] { Group1, Group2, Group3 }, updated.Keys.OrderBy(k => k));
            Assert.Equal((posted[Group1], posted[Group2]), (updated[Group1], updated[Group2]));
            Assert.Equal(3, ReachNews(42).Count);
            Assert.All(ReachNews(42), n => Assert.Equal("Winter party, moved", (string)n["Contents"]["default"]["Title"]));
            item = Item(42, 1);
            using (MeldeviaFixture.Setting("ReachIntegrationConfigFile", "Data/ReachDisabled.xml"))
            {
                // With the disabled config, the update returns an empty result and Reach still
                // holds the three news.
                Assert.Empty(_fixture.Resolve<NewsSyncManager>().UpdateNoticeboardItemWithReach(item).Result);
            }
            Assert.Equal(3, ReachNews(42).Count);
            // Back on the enabled config, an item left with only channel 1 drops groups 2 and 3
            // from Reach and from ExternalID. The group 1 news keeps its original id.
            Manager.UpdateReachNews(item).Wait();
            Assert.Equal(new[] { Group1 }, ExternalIds(42).Keys);
            Assert.Equal(new[] { posted[Group1] }, ReachNews(42).Select(n => (string)n["Id"]));
            Manager.DeleteReachNews(Item(42, 1)).Wait();
            Assert.Empty(ReachNews(42));
        }

        [Fact]
        public void DeletesTheNews()
        {
            Manager.PostReachNews(Item(43, 2, 3)).Wait();
            Assert.Equal(2, ReachNews(43).Count);
            Manager.DeleteReachNews(Item(43, 2, 3)).Wait();
            Assert.Empty(ReachNews(43));
        }

        [Fact]
        public void SendsNothingWhenDisabledOrUnmapped()
        {
            // Channel 9 maps to no Reach group, so nothing is posted.
            Manager.PostReachNews(Item(44, 9)).Wait();
            using (MeldeviaFixture.Setting("ReachIntegrationConfigFile", "Data/ReachDisabled.xml"))
            {
                // While the integration is disabled, even mapped channels send nothing, and no
                // configuration is returned for channel 1.
                Manager.PostReachNews(Item(44, 1, 3)).Wait();
                Assert.Empty(_fixture.Resolve<NewsSyncManager>().GetReachNewsConfiguration(new[] { 1 }));
            }
            Assert.Empty(ReachNews(44));
            Assert.Empty(ExternalIds(44));
        }
    }
}
