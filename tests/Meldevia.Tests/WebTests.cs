/*
 * Runs requests through an in-memory HttpServer configured by the application's own Register with
 * the fixture's container, so routing, filters and controllers run without a network. A SignIn
 * handler turns the X-MS-CLIENT-PRINCIPAL-NAME header into the request's principal, and Send
 * builds requests carrying that header and an optional JSON body. The tests cover the
 * administrator role check, principal creation on first sign-in, the notification tags a user
 * follows and is excluded from, and timer scheduling. They also cover storing and replacing
 * mappings, including access being opened when the stored client id differs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using ExportImport.BLL.V1.Objects;
using GUI.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The site's jobs through the start's container and its Web API configuration, signed in as the sign-in stand-in does.
    /// </summary>
    public class WebTests : IClassFixture<MeldeviaFixture>
    {
        private readonly MeldeviaFixture _fixture;
        private readonly HttpServer _server;

        public WebTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
            var config = new HttpConfiguration();
            // Register wires routes and dependency resolution from the fixture's container. The
            // SignIn handler is added before EnsureInitialized, so it is part of the configuration
            // the server starts with.
            WebApiApplication.Register(config, fixture.Container);
            config.MessageHandlers.Add(new SignIn());
            config.EnsureInitialized();
            _server = new HttpServer(config);
        }

        /// <summary>
        /// With no user the header is left out, and SignIn then sets an anonymous principal. The
        /// call blocks on Result until the whole pipeline has answered.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string path, string user, object body = null)
        {
            var request = new HttpRequestMessage(method, "http://localhost/api/meldevia/" + path);
            if (user != null)
            {
                request.Headers.Add("X-MS-CLIENT-PRINCIPAL-NAME", user);
            }
            if (body != null)
            {
                // The body is serialized as JSON using its runtime type, so anonymous or derived
                // objects are written in full.
                request.Content = new ObjectContent(body.GetType(), body, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            return new HttpClient(_server).SendAsync(request).Result;
        }

        [Fact]
        public void DownloadsTheTeamsAppAsAnAdministratorOnly()
        {
            var response = Send(HttpMethod.Get, "powerpanel/v1/teams/apps/download", "admin@meldevia.com");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("attachment; filename=BrasaLioEverywhereTeamsApp.zip", response.Content.Headers.ContentDisposition.ToString());
            // The expected content is the project's ZipContent folder, reached by climbing five
            // folders from the test output. Entry names must match the folder's files as a set,
            // and each entry must match byte for byte.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../GUI.Web/Modules/Powerpanel/Teams/ZipContent");
            using (var zip = new ZipArchive(response.Content.ReadAsStreamAsync().Result))
            {
                Assert.Equal(Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n), zip.Entries.Select(e => e.Name).OrderBy(n => n));
                foreach (var entry in zip.Entries)
                {
                    var content = new MemoryStream();
                    entry.Open().CopyTo(content);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(folder, entry.Name)), content.ToArray());
                }
            }
            // A signed-in non-administrator and an anonymous request are both refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "powerpanel/v1/teams/apps/download", "bob@meldevia.com").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "powerpanel/v1/teams/apps/download", null).StatusCode);
        }

        [Fact]
        public void RoleMembersComeFromSettings()
        {
            // The configured list has spaces around its entries and mixed case. The assertions
            // show membership trims entries and ignores case, and a null user is not a member.
            using (MeldeviaFixture.Setting("MeldeviaRole:Administrator", " admin@meldevia.com; Boss@Meldevia.com "))
            {
                Assert.True(MeldeviaRoleMembersOnlyAttribute.IsMember("boss@meldevia.com", MeldeviaRole.Administrator));
                Assert.True(MeldeviaRoleMembersOnlyAttribute.IsMember("admin@meldevia.com", MeldeviaRole.Administrator));
                Assert.False(MeldeviaRoleMembersOnlyAttribute.IsMember("bob@meldevia.com", MeldeviaRole.Administrator));
                Assert.False(MeldeviaRoleMembersOnlyAttribute.IsMember(null, MeldeviaRole.Administrator));
            }
        }

        [Fact]
        public void TheSignedInUserBecomesAPrincipalOnce()
        {
            // Two sign-ins differ only in letter case. Single below throws if a second principal
            // row had been made, and it finds the row under the lower-case login name.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "notificationhub/v1/GetUserTags", "dan@meldevia.com").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "notificationhub/v1/GetUserTags", "Dan@Meldevia.com").StatusCode);
            using (var db = new MeldeviaContainer())
            {
                var dan = db.Principal.Single(p => p.LoginName == "dan@meldevia.com");
                Assert.Equal(("Dan Dahl", "dan@meldevia.com"), (dan.DisplayName, dan.Email));
            }
        }

        [Fact]
        public void TellsTheTagsTheSignedInUserFollows()
        {
            // The principal is created first so its id can go into the channel selection rows.
            var erin = _fixture.Resolve<Briretro.BLL.Managers.IPrincipalManager>().EnsurePrincipal("erin@meldevia.com").PrincipalID;
            using (var db = new MeldeviaContainer())
            {
                // View 1 offers channels 1 and 2. The user selected 2 and 3, and channel 3 is
                // offered only by view 2.
                db.Database.ExecuteSqlCommand("insert into NB_Channel values (1, 'News'), (2, 'HR'), (3, 'IT'); insert into NB_View values (1, 'Notifications'), (2, 'Other');" +
                    "insert into NB_ViewChannel values (1, 1), (1, 2), (2, 3); insert into NB_PrincipalChannel values (" + erin + ", 2), (" + erin + ", 3);");
            }
            var tags = JObject.Parse(Send(HttpMethod.Get, "notificationhub/v1/GetUserTags", "erin@meldevia.com").Content.ReadAsStringAsync().Result);
            var t = "meldevia.onmicrosoft.com_NB_";
            // Tags are the tenant prefix plus event and target. Channel 2 yields an ItemCreated
            // tag, but channel 3 yields none. The other four tags target the user's own principal
            // id.
            Assert.Equal(new[] { t + "ItemCreated_ChannelId_2", t + "ItemCommented_iEventTargetPrincipal_" + erin, t + "ItemLiked_iEventTargetAuthorPrincipal_" + erin,
                t + "CommentLiked_iEventTargetAuthorPrincipal_" + erin, t + "CommentCommented_iEventTargetAuthorPrincipal_" + erin }, tags["FollowedTags"].Select(x => (string)x));
            // Excluded tags are one per event type, for events the user authored themselves.
            Assert.Equal(new[] { "ItemCreated", "ItemCommented", "ItemLiked", "CommentLiked", "CommentCommented" }.Select(e => t + e + "_iEventAuthorPrincipal_" + erin), tags["ExcludedTags"].Select(x => (string)x));
            // A user with no selections follows four tags, none of them ItemCreated for a channel.
            Assert.Equal(4, JObject.Parse(Send(HttpMethod.Get, "notificationhub/v1/GetUserTags", "frank@meldevia.com").Content.ReadAsStringAsync().Result)["FollowedTags"].Count());
        }

        [Fact]
        public void StartsEveryTimerJob()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            // StartTimers writes one scheduling line per job to Trace, and the listener captures
            // it for the assertion below.
            WebApiApplication.StartTimers(_fixture.Container);
            Trace.Listeners.Remove(listener);
            Assert.Contains("Timer job 'Handbook Compliance Report Timer' scheduled every 1440 minutes", log.ToString());
        }

        [Fact]
        public void StoresAndReplacesMappings()
        {
            // The list starts empty in this class's database, because the other mapping test's
            // posts are refused.
            Assert.Empty(Send(HttpMethod.Get, "exportimport/v1/mappings", "admin@meldevia.com").Content.ReadAsAsync<MappingCollectionDto>().Result.Mappings);
            var first = new MappingCollectionDto { Mappings = { new MappingDto { From = "https://old.sharepoint.com", To = "https://meldevia.sharepoint.com" }, new MappingDto { From = "a", To = "b" } } };
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "exportimport/v1/mappings", "admin@meldevia.com", first).StatusCode);
            Assert.Equal(new[] { "https://old.sharepoint.com", "a" }, Send(HttpMethod.Get, "exportimport/v1/mappings", "admin@meldevia.com").Content.ReadAsAsync<MappingCollectionDto>().Result.Mappings.Select(m => m.From));
            // A second post replaces the whole list rather than adding to it, so one mapping
            // remains.
            Send(HttpMethod.Post, "exportimport/v1/mappings", "admin@meldevia.com", new MappingCollectionDto { Mappings = { new MappingDto { From = "c", To = "d" } } });
            Assert.Equal("d", Send(HttpMethod.Get, "exportimport/v1/mappings", "admin@meldevia.com").Content.ReadAsAsync<MappingCollectionDto>().Result.Mappings.Single().To);
        }

        [Fact]
        public void MappingsAreForAdministratorsUnlessTheDatabaseIsMerged()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "exportimport/v1/mappings", "bob@meldevia.com").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "exportimport/v1/mappings", "bob@meldevia.com", new MappingCollectionDto()).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "exportimport/v1/mappings", null).StatusCode);
            using (var db = new MeldeviaContainer())
            {
                // A stored client id different from the expected one opens the mappings to
                // non-administrators and anonymous callers. With no row at all, access is refused
                // again.
                db.Version_Application.Single().ClientId = "another-installation";
                db.SaveChanges();
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "exportimport/v1/mappings", "bob@meldevia.com").StatusCode);
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "exportimport/v1/mappings", null).StatusCode);
                db.Version_Application.RemoveRange(db.Version_Application);
                db.SaveChanges();
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "exportimport/v1/mappings", "bob@meldevia.com").StatusCode);
                // Puts one row back with the client id the other assertions rely on, so the table
                // again holds exactly one row.
                db.Version_Application.Add(new Version_Application { ClientId = "6f1c2a7e-3b7d-4c55-9a41-2f0d6c1e8b90" });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Signs in the user named by X-MS-CLIENT-PRINCIPAL-NAME, as the sign-in stand-in does in the site.
        /// </summary>
        private class SignIn : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only the first header value is used. Without the header, the identity gets an
                // empty name, which .NET treats as not authenticated.
                var user = request.Headers.Contains("X-MS-CLIENT-PRINCIPAL-NAME") ? request.Headers.GetValues("X-MS-CLIENT-PRINCIPAL-NAME").First() : null;
                var principal = new GenericPrincipal(user == null ? new GenericIdentity("") : new GenericIdentity(user, "SignInStandIn"), new string[0]);
                // The principal is set on both the request context and the thread, so code reading
                // either one sees the same user.
                request.GetRequestContext().Principal = principal;
                Thread.CurrentPrincipal = principal;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
