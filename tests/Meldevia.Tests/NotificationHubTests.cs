/*
 * Checks the notification hub manager against a local endpoint that records the events posted to
 * it, and a query that intersects the channels a view offers with those a principal selected.
 * Events reads the recorded list, so the first test compares counts before and after. A real event
 * adds one entry with a token, while a null event and a post to a bad URL add none. The bad URL
 * also leaves an error line in the trace output.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Briretro.BLL.Objects.NotificationHub;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.SqlImplementations;
using NotificationHub.BLL.Managers;
using Xunit;

namespace Meldevia.Tests
{
    public class NotificationHubTests : IClassFixture<MeldeviaFixture>
    {
        private readonly MeldeviaFixture _fixture;

        public NotificationHubTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
        }

        private static JArray Events()
        {
            using (var client = new WebClient())
            {
                // Returns the endpoint's full list; the tests compare its length, so nothing else
                // may post events meanwhile.
                return JArray.Parse(client.DownloadString("https://localhost:44301/api/events"));
            }
        }

        [Fact]
        public void PostsEventsToTheHubWithAnAppOnlyToken()
        {
            var before = Events().Count;
            var hub = _fixture.Resolve<INotificationHubManager>();
            hub.AddEventAsync(new EventNotification { TenantName = "meldevia.onmicrosoft.com", EventName = "NB_ItemCreated", Values = { ["ChannelId"] = "2" } }).Wait();
            // A null event is sent too, and the count check below expects it to add nothing.
            hub.AddEventAsync(null).Wait();
            var events = Events();
            Assert.Equal(before + 1, events.Count);
            Assert.Equal(("NB_ItemCreated", "2"), ((string)events.Last()["event"]["EventName"], (string)events.Last()["event"]["Values"]["ChannelId"]));
            Assert.False(string.IsNullOrEmpty((string)events.Last()["token"]));

            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The listener captures trace output only for the failing call and is removed
            // afterwards.
            Trace.Listeners.Add(listener);
            // Pointing the add-event URL at a path the endpoint does not serve makes the post
            // fail. The awaited task still completes, and the failure is written to Trace.
            using (MeldeviaFixture.Setting("NotificationHubAddEventUrl", "https://localhost:44301/api/Missing"))
            {
                _fixture.Resolve<INotificationHubManager>().AddEventAsync(new EventNotification { EventName = "NB_ItemLiked" }).Wait();
            }
            Trace.Listeners.Remove(listener);
            Assert.Contains("ERROR [Notification Hub]", log.ToString());
            Assert.Equal(before + 1, Events().Count);
        }

        [Fact]
        public void FindsTheChannelsAViewOffersAndAPrincipalSelected()
        {
            using (var db = new MeldeviaContainer())
            {
                // View 1 offers channels 1, 2 and 3, and view 2 offers 4. Principal 7 selected 3,
                // 1 and 4, and principal 8 selected 2.
                db.Database.ExecuteSqlCommand("insert into Principal (PrincipalID, LoginName) values (7, 'x'), (8, 'y'); insert into NB_Channel values (1, 'a'), (2, 'b'), (3, 'c'), (4, 'd');" +
                    "insert into NB_View values (1, 'v1'), (2, 'v2'); insert into NB_ViewChannel values (1, 1), (1, 2), (1, 3), (2, 4);" +
                    "insert into NB_PrincipalChannel values (7, 3), (7, 1), (7, 4), (8, 2);");
            }
            var query = _fixture.Resolve<GetAllowedSelectedChannels>();
            // For principal 7 in view 1, the selected {3, 1, 4} intersected with the offered {1,
            // 2, 3} gives {1, 3}. The assertion expects 1 before 3, although 3 was inserted first.
            Assert.Equal(new[] { 1, 3 }, query.Get(new GetAllowedSelectedChannels.Query { PrincipalID = 7, ViewId = 1 }).Result.ChannelIds);
            Assert.Equal(new[] { 4 }, query.Get(new GetAllowedSelectedChannels.Query { PrincipalID = 7, ViewId = 2 }).Result.ChannelIds);
            // Principal 8 selected only channel 2, which view 2 does not offer, so the result is
            // empty.
            Assert.Empty(query.Get(new GetAllowedSelectedChannels.Query { PrincipalID = 8, ViewId = 2 }).Result.ChannelIds);
        }
    }
}
