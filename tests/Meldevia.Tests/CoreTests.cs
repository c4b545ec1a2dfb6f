/*
 * Tests the static Utilities helpers and the cache manager. It covers text, locale and task-queue
 * helpers, the external-user check under a settings toggle, and taxonomy lookups and term creation
 * on the fixture's tenant term store. It also covers user and web lookups through a ClientContext
 * on the handbook site, and ExecuteCached keys, expiry and stale fallback. Taxonomy tests create
 * terms and a term group in the shared tenant, so these persist for later tests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.Exceptions;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The Briretro core: Utilities on the SharePoint stand-in's test tenant, and the cache they rest on.
    /// </summary>
    public class CoreTests : IClassFixture<MeldeviaFixture>
    {
        /// <summary>
        /// Term set id read by the taxonomy tests: Sales with child Nordic, R＆D, and a term hidden
        /// from tagging.
        /// </summary>
        private const string Departments = "66666666-0000-0000-0000-000000000001";
        private readonly MeldeviaFixture _fixture;

        public CoreTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Returns a new context each call; callers dispose it with using.
        /// </summary>
        private static ClientContext Handbook() => new ClientContext("https://meldevia.sharepoint.com/sites/handbook");

        [Fact]
        public void TextAndValueHelpers()
        {
            // The expected result shows the block break becoming a single space, &nbsp; dropping
            // out, &amp; turning into '&' and all tags removed.
            Assert.Equal("Hello world& more", Utilities.StripHTML("<p>Hello</p><br/>world&nbsp;&amp; <b>more</b>"));
            // Leading underscores are trimmed, Æ becomes Ae, ø and Ø lose their stroke, and spaces
            // become underscores.
            Assert.Equal("Aero_og_Ol", Utilities.MakeValidSharePointUrlPart("__Ærø og Øl"));
            // Entries are split on '|', and only the part before ";#" is kept.
            Assert.Equal(new[] { "0x0101", "0x0120" }, Utilities.SplitContentTypes("0x0101;#Document|0x0120;#Folder"));
            // The value comes back converted to the fallback's type (5L → 5), and DBNull yields
            // the fallback.
            Assert.Equal(5, Utilities.IsNull(5L, 0));
            Assert.Equal(7, Utilities.IsNull(DBNull.Value, 7));
            Assert.Equal("da-DK", Utilities.CultureToLocale(1030));
            Assert.Equal(1033u, Utilities.LocaleToCulture("en-US"));
            // "null" gives 20 seconds, "2,1" gives 1 second, and a string read as neither ("2_0")
            // falls back to the supplied default of one hour.
            Assert.Equal(TimeSpan.FromSeconds(20), Utilities.GetCacheTimespan("null", TimeSpan.FromHours(1)).TimeSpan);
            Assert.Equal(TimeSpan.FromSeconds(1), Utilities.GetCacheTimespan("2,1", TimeSpan.FromHours(1)).TimeSpan);
            Assert.Equal(TimeSpan.FromHours(1), Utilities.GetCacheTimespan("2_0", TimeSpan.FromHours(1)).TimeSpan);
            // Slot 0 holds an unfinished 5-second delay, so GetEmptySlot returns 1. Once all three
            // slots hold that task, it returns -1.
            var queue = Utilities.InitTaskQueue(3);
            queue[0] = Task.Delay(5000);
            Assert.Equal(1, Utilities.GetEmptySlot(queue));
            queue[1] = queue[2] = queue[0];
            Assert.Equal(-1, Utilities.GetEmptySlot(queue));
        }

        [Fact]
        public void IsExternalFollowsTheWhitelistToggle()
        {
            var settings = _fixture.Resolve<IAppSettingsManager>();
            var toggles = _fixture.Resolve<IFeatureToggleManager>();
            // A guest account name with #EXT# counts as external. A plain address counts as
            // internal while the domain whitelist is off.
            Assert.True(Utilities.IsExternal("carla_partner.org#EXT#@meldevia.onmicrosoft.com", settings, toggles));
            Assert.False(Utilities.IsExternal("carla@partner.org", settings, toggles));
            using (MeldeviaFixture.Setting("UseInternalUsersDomainWhitelist", "true"))
            {
                // Resolved again inside the block so the managers read the changed setting.
                settings = _fixture.Resolve<IAppSettingsManager>();
                toggles = _fixture.Resolve<IFeatureToggleManager>();
                // With the whitelist on, an address outside the whitelisted domain is external,
                // and the domain check ignores letter case.
                Assert.True(Utilities.IsExternal("carla@partner.org", settings, toggles));
                Assert.False(Utilities.IsExternal("Alice@Meldevia.com", settings, toggles));
            }
        }

        [Fact]
        public void TaxonomyHelpers()
        {
            using (var context = Handbook())
            {
                // SharePoint stores '&' in term labels as the full-width '＆'. GetTerms keeps that
                // form while GetTermsNames turns it back into '&', and both list the child Nordic
                // and leave out the hidden term.
                Assert.Equal(new[] { "Sales", "Nordic", "R＆D" }, Utilities.GetTerms(context, Departments).Values);
                Assert.Equal(new[] { "Sales", "Nordic", "R&D" }, Utilities.GetTermsNames(context, Departments));
                var tree = Utilities.GetTermsHierarchically(context, Departments);
                // The hierarchical form keeps the hidden term but marks it unavailable for
                // tagging, and it nests Nordic under Sales.
                Assert.Equal(new[] { "Sales", "R＆D", "Hidden" }, tree.Select(t => t.Name));
                Assert.Equal("Nordic", tree[0].Children.Single().Name);
                Assert.False(tree[2].IsAvailableForTagging);
                Assert.Equal("Nordic", Utilities.GetTermById(context, new Guid("99999999-0000-0000-0000-000000000002")).Name);
                Assert.Equal("S1", Utilities.GetTermCustomProperties(context, Departments, "Sales")["Code"]);
                // A lookup with a plain '&' finds the term stored with '＆'.
                Assert.NotNull(Utilities.GetTermCustomProperties(context, Departments, "R&D"));
                Assert.Equal("Safety", Utilities.GetSiteCollectionTermByName(context, "Topics", "Safety").Name);
                Assert.Equal("Topics", Utilities.GetSiteCollectionTermSetByName(context, "Topics").Name);
                // The new term stays in the shared term store, so the lookup right after finds it.
                Utilities.CreateTerm(context, "Topics", "Quality");
                Assert.Equal("Quality", Utilities.GetSiteCollectionTermByName(context, "Topics", "Quality").Name);
                Assert.Equal("Departments", Utilities.GetFieldTermSet(context, "Department").Name);
                Assert.Null(Utilities.GetFieldTermSet(context, "Missing"));
                Assert.Equal("Sales", Utilities.GetTermInFieldTermSet(context, "Department", "Sales").Name);
                Assert.Null(Utilities.GetTermInFieldTermSet(context, "Department", "Finance"));
                // Creating a term that already exists returns the existing term, as the matching
                // ids show.
                var finance = Utilities.CreateTermInFieldTermSet(context, "Department", "Finance");
                Assert.Equal(finance.Id, Utilities.CreateTermInFieldTermSet(context, "Department", "Finance").Id);
                Assert.Equal(finance.Id, Utilities.GetTermInFieldTermSet(context, "Department", "Finance").Id);
            }
        }

        [Fact]
        public void UnreadableTermSetIsRefused()
        {
            using (var context = Handbook())
            {
                // An unknown term set id gives three different outcomes: InvalidTermSetException,
                // a plain Exception (Assert.Throws checks the exact type) and a null result.
                Assert.Throws<InvalidTermSetException>(() => Utilities.GetTermsHierarchically(context, Guid.NewGuid().ToString()));
                Assert.Throws<Exception>(() => Utilities.GetTerms(context, Guid.NewGuid().ToString()));
                Assert.Null(Utilities.GetTermsNames(context, Guid.NewGuid().ToString()));
            }
        }

        [Fact]
        public void MeldeviaGlobalTermGroupIsCreatedWhenMissingThenFound()
        {
            using (var context = Handbook())
            {
                // The first call creates the group under the fixed id, and the second finds the
                // same group. Single checks that only one group carries the name.
                var created = Utilities.GetMeldeviaGlobalTermGroup(context);
                Assert.Equal(new Guid(Utilities.MeldeviaGlobalTermGroupId), created.Id);
                Assert.Equal(created.Id, Utilities.GetMeldeviaGlobalTermGroup(context).Id);
                Assert.Single(_fixture.Tenant.TermStore.Groups, g => g.Name == Utilities.MeldeviaGlobalTermGroupName);
            }
        }

        [Fact]
        public void TranslatesNamesThroughTheTranslationManager()
        {
            using (MeldeviaFixture.Setting("TranslationsFile", "Data/translations.json"))
            using (var context = Handbook())
            {
                // With the translations file configured, a translated label resolves to the stored
                // term.
                Assert.Equal("Safety", Utilities.GetSiteCollectionTermByName(context, "Topics", "Sikkerhed").Name);
            }
        }

        [Fact]
        public void UserAndWebHelpers()
        {
            using (var context = Handbook())
            {
                // The user is read by list id 7. The picture URL holds the account name
                // URL-encoded ('@' as %40) at size M.
                var user = Utilities.GetWizdomuser(7, context, new ProfilePictureManager());
                Assert.Equal("Alice A. Andersen", user.Name);
                Assert.Equal("alice@meldevia.com", user.Email);
                Assert.Equal("https://meldevia-my.sharepoint.com/person.aspx?user=alice", user.PublicUrl);
                Assert.Equal("https://meldevia.sharepoint.com/sites/handbook/_layouts/15/userphoto.aspx?size=M&accountname=alice%40meldevia.com", user.PictureURL);
                // Passing null for the picture manager still resolves the user.
                Assert.Equal("Bob O'Brien", Utilities.GetWizdomuser(8, context, null).Name);
                Assert.Equal(1030u, Utilities.GetWebLanguage(context.Web));
                _fixture.Tenant.Sites[0].Webs[0].Language = 1033;
                // After the tenant web's language changes, the second read still returns 1030: the
                // first value is kept rather than read again.
                Assert.Equal(1030u, Utilities.GetWebLanguage(context.Web));
            }
        }

        [Fact]
        public void CacheKeysExpiryAndRemove()
        {
            var cache = _fixture.Resolve<ICacheManager>();
            var calls = 0;
            Func<int> count = () => ++calls;
            // Arguments after the prefix are part of the cache key, so the same arguments return
            // the cached 1, and a different argument calls the function again.
            Assert.Equal(1, cache.ExecuteCached(count, CacheDuration.Long, "Test", 1));
            Assert.Equal(1, cache.ExecuteCached(count, CacheDuration.Long, "Test", 1));
            Assert.Equal(2, cache.ExecuteCached(count, CacheDuration.Long, "Test", 2));
            // Keys are the prefix and the arguments joined by ':', as removing "Test:1" forces the
            // next call with argument 1 to recompute.
            cache.Remove("Test:1");
            Assert.Equal(3, cache.ExecuteCached(count, CacheDuration.Long, "Test", 1));
            // A 50 ms lifetime has expired after the 100 ms sleep, so the function runs again (5).
            Assert.Equal(4, cache.ExecuteCached(count, CacheDuration.Custom(TimeSpan.FromMilliseconds(50)), "Short"));
            Thread.Sleep(100);
            Assert.Equal(5, cache.ExecuteCached(count, CacheDuration.Custom(TimeSpan.FromMilliseconds(50)), "Short"));
            // With two durations and a zero second one, the value is recomputed here. When the
            // later call's function throws, the stored 6 is returned instead of the exception.
            Assert.Equal(6, cache.ExecuteCached(count, CacheDuration.Long, CacheDuration.Custom(TimeSpan.Zero), "Stale"));
            Assert.Equal(6, cache.ExecuteCached<int>(() => throw new InvalidOperationException(), CacheDuration.Long, CacheDuration.Custom(TimeSpan.Zero), "Stale"));
        }
    }
}
