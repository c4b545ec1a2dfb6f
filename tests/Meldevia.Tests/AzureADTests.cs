using System;
using System.Linq;
using System.Net;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using Briretro.IL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The directory jobs through the container against the cloud stand-in (started by the test command with Data/directory.json).
    /// </summary>
    public class AzureADTests : IClassFixture<MeldeviaFixture>
    {
        private const string StandIn = "https://localhost:44301";
        /// <summary>
        /// The guest's principal name in external-user form: its mail address with the at sign
        /// turned into an underscore, then #EXT# and the tenant domain. The whitelist tests look
        /// the guest up by that mail address.
        /// </summary>
        private const string Guest = "carla_partner.org#EXT#@meldevia.onmicrosoft.com";
        private static readonly Guid Readers = new Guid("22222222-0000-0000-0000-000000000001");
        private readonly MeldeviaFixture _fixture;

        public AzureADTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
        }

        private IAzureAD AzureAD => _fixture.Resolve<IAzureAD>();

        private static JObject StoredUser(string upn)
        {
            using (var client = new WebClient())
            {
                return (JObject)JObject.Parse(client.DownloadString(StandIn + "/_standin/directory"))["users"].FirstOrDefault(u => (string)u["userPrincipalName"] == upn);
            }
        }

        [Fact]
        public void ReadsTenantDetailsAndTenantId()
        {
            Assert.Equal("Company", AzureAD.GetTenantDetails().value.Single().objectType);
            Assert.Equal("3c1e5f2a-7b44-4d0e-9a6c-1f2e3d4c5b6a", Utilities.GetTenantID("meldevia.onmicrosoft.com"));
            // With the login endpoint unreachable, GetTenantID gives an empty string rather than
            // throwing. The later call for the same domain still gets the id, so a failed lookup
            // is not kept as the answer.
            using (MeldeviaFixture.Setting("AzureADLoginUrl", "https://localhost:1"))
            {
                Assert.Equal("", Utilities.GetTenantID("retry.onmicrosoft.com"));
            }
            Assert.Equal("3c1e5f2a-7b44-4d0e-9a6c-1f2e3d4c5b6a", Utilities.GetTenantID("retry.onmicrosoft.com"));
        }

        [Fact]
        public void ReadsUsers()
        {
            // Counting distinct principal names means that a user returned twice would not raise
            // the count above five.
            Assert.Equal(5, AzureAD.GetAllUsers().Select(u => u.userPrincipalName).Distinct().Count());
            Assert.Equal("Alice Andersen", AzureAD.GetUser("alice@meldevia.com").displayName);
            Assert.Equal("Carla Guest", AzureAD.GetUser(Guest).displayName);
            // An unknown name gives null, not an exception.
            Assert.Null(AzureAD.GetUser("nobody@meldevia.com"));
            Assert.Equal(new[] { "alice@meldevia.com", Guest }, AzureAD.GetUsers(new[] { "alice@meldevia.com", Guest }).Select(u => u.userPrincipalName).OrderBy(n => n));
            // Checks that a quote in the search text still finds the user.
            Assert.Equal("bob@meldevia.com", AzureAD.SearchForUsers("Bob O'B").Single().userPrincipalName);
            Assert.Equal(Guest, AzureAD.SearchForUsers("carla").Single().userPrincipalName);
            // The search matches a name that does not appear in the principal name, so it is not
            // limited to that field.
            Assert.Equal("bob@meldevia.com", AzureAD.SearchForUsers("robert").Single().userPrincipalName);
            // With ADUserDomainSuffix set, only users whose principal names end in that suffix are
            // found: the guest drops out while the internal user is still matched.
            using (MeldeviaFixture.Setting("ADUserDomainSuffix", "meldevia.com"))
            {
                Assert.Empty(AzureAD.SearchForUsers("carla"));
                Assert.Equal("alice@meldevia.com", AzureAD.SearchForUsers("ali").Single().userPrincipalName);
            }
        }

        [Fact]
        public void GuestsAreFoundByTheirAddressWhenTheWhitelistIsOn()
        {
            // Without the whitelist, a guest cannot be found by its own mail address.
            Assert.Null(AzureAD.GetUser("carla@partner.org"));
            using (MeldeviaFixture.Setting("UseInternalUsersDomainWhitelist", "true"))
            {
                Assert.Equal(Guest, AzureAD.GetUser("carla@partner.org").userPrincipalName);
                // With the whitelist on, the guest's address also resolves for group lookups, and
                // the ids come back with Readers last.
                Assert.Equal(new[] { Guid.Parse("22222222-0000-0000-0000-000000000002"), Readers }, AzureAD.GetUsersGroupIDs("carla@partner.org"));
            }
        }

        [Fact]
        public void CreatesUpdatesAndDeletesUsers()
        {
            // Creating a user whose principal name already exists updates that user instead: the
            // second call replaces the display name and the stored password.
            AzureAD.CreateUser("Erik Eriksen", "erik@meldevia.com", "Sales", "Secret-1", "erik@meldevia.com");
            Assert.Equal("Sales", AzureAD.GetUser("erik@meldevia.com").department);
            AzureAD.CreateUser("Erik E. Eriksen", "erik@meldevia.com", "Finance", "Secret-2", "erik@meldevia.com");
            Assert.Equal("Erik E. Eriksen", AzureAD.GetUser("erik@meldevia.com").displayName);
            Assert.Equal("Secret-2", (string)StoredUser("erik@meldevia.com")["passwordProfile"]["password"]);
            // A null password leaves the stored one as it was, as the check two lines on shows.
            AzureAD.UpdateUser("Erik", "erik@meldevia.com", "IT", null, "erik@meldevia.com");
            Assert.Equal("IT", AzureAD.GetUser("erik@meldevia.com").department);
            Assert.Equal("Secret-2", (string)StoredUser("erik@meldevia.com")["passwordProfile"]["password"]);
            AzureAD.DeleteUser("erik@meldevia.com");
            Assert.Null(AzureAD.GetUser("erik@meldevia.com"));
        }

        [Fact]
        public void ReadsGroups()
        {
            Assert.Equal(4, AzureAD.GetGroups().Count());
            Assert.Equal("Sales Team", AzureAD.SearchForGroups("Sales").Single().displayName);
            Assert.Empty(AzureAD.SearchForGroups("News"));
            // With ADGroupPrefix set, only groups whose names start with the prefix are found. Fin
            // finds the prefixed finance group, while Sales, found above without the prefix, now
            // finds nothing.
            using (MeldeviaFixture.Setting("ADGroupPrefix", "MLD-"))
            {
                Assert.Equal("MLD-Finance", AzureAD.SearchForGroups("Fin").Single().displayName);
                Assert.Empty(AzureAD.SearchForGroups("Sales"));
            }
            Assert.Equal(new[] { "Sales Team", "Handbook Readers" }, AzureAD.GetUsersGroupDisplayName("dan@meldevia.com"));
            // For an unknown user the id lookup gives null while the display-name lookup gives an
            // empty list, so callers must handle both.
            Assert.Null(AzureAD.GetUsersGroupIDs("ghost@meldevia.com"));
            Assert.Empty(AzureAD.GetUsersGroupDisplayName("ghost@meldevia.com"));
            // The unknown group id adds no entry, so a single result comes back, and without the
            // second argument only one member is listed.
            Assert.Equal(new[] { "alice@meldevia.com" }, AzureAD.GetGroupUsers(new[] { Readers, Guid.NewGuid() }).Single().Users.Select(u => u.userPrincipalName));
            // Passing true lists two more members for the same group, the guest among them.
            Assert.Equal(new[] { "alice@meldevia.com", "dan@meldevia.com", Guest }, AzureAD.GetGroupUsers(new[] { Readers }, true).Single().Users.Select(u => u.userPrincipalName));
            Assert.Throws<NotSupportedException>(() => AzureAD.GetGroup("Sales Team"));
            Assert.Throws<NotSupportedException>(() => AzureAD.CreateGroup("x", "x"));
        }

        [Fact]
        public void FixesGuestNamesOfGroupMembersWhenTheWhitelistIsOn()
        {
            using (MeldeviaFixture.Setting("UseInternalUsersDomainWhitelist", "true"))
            {
                var users = AzureAD.GetGroupUsers(new[] { Guid.Parse("22222222-0000-0000-0000-000000000002") }).Single().Users;
                // With the whitelist on, one member is listed under its external mail address, and
                // the expected order puts it first, ahead of the internal member and the #EXT#
                // name.
                Assert.Equal(new[] { "carla@partner.org", "dan@meldevia.com", Guest }, users.Select(u => u.userPrincipalName));
            }
        }

        [Fact]
        public void CachesTheTokenAndRenewsItAfterAFailingCall()
        {
            const string key = "Authenticate:" + StandIn + ":meldevia.onmicrosoft.com:6f1c2a7e-3b7d-4c55-9a41-2f0d6c1e8b90";
            var cache = _fixture.Resolve<ICacheManager>();
            AzureAD.GetGroups();
            // The factory throws, so this passes only if the first GetGroups call has already
            // cached a token, and it returns that token.
            var token = cache.ExecuteCached<string>(() => throw new InvalidOperationException(), CacheDuration.Long, key);
            AzureAD.GetGroups();
            // The null factory is not run while the key holds a value, so this reads the current
            // entry.
            Assert.Equal(token, cache.ExecuteCached<string>(() => null, CacheDuration.Long, key));
            cache.Remove(key);
            // An expired token is planted under the key. GetGroups still returns all four groups,
            // and afterwards the key holds the first token again, so the service recovered from
            // the rejected call by fetching and caching a token.
            cache.ExecuteCached(() => "{\"AccessTokenType\":\"Bearer\",\"AccessToken\":\"expired\"}", CacheDuration.Long, key);
            Assert.Equal(4, AzureAD.GetGroups().Count());
            Assert.Equal(token, cache.ExecuteCached<string>(() => null, CacheDuration.Long, key));
            cache.Remove(key);
            // The same recovery is checked for a user lookup.
            cache.ExecuteCached(() => "{\"AccessTokenType\":\"Bearer\",\"AccessToken\":\"expired\"}", CacheDuration.Long, key);
            Assert.Equal("Alice Andersen", AzureAD.GetUsers(new[] { "alice@meldevia.com" }).Single().displayName);
            Assert.ThrowsAny<Exception>(() => new AzureAD("meldevia.onmicrosoft.com", "unknown-client", "x").GetGroups());
        }

        [Fact]
        public void ADManagerAnswersFromTheDirectory()
        {
            // The manager maps directory users to its own model, taking principal name, display
            // name, mail and department from the matching directory fields.
            var manager = _fixture.Resolve<IADManager>();
            var alice = manager.SearchUsers("Alice").Single();
            Assert.Equal(("alice@meldevia.com", "Alice Andersen", "alice@meldevia.com", "HR"), (alice.PrincipalName, alice.DisplayName, alice.Email, alice.Department));
            Assert.Equal(Readers, manager.SearchGroups("Handbook").Single().Id);
            // Gives, by display name, the same three members as GetGroupUsers with true above.
            Assert.Equal(new[] { "Alice Andersen", "Dan Dahl", "Carla Guest" }, manager.GetGroupUsers(new[] { Readers }).Single().Users.Select(u => u.DisplayName));
        }
    }
}
