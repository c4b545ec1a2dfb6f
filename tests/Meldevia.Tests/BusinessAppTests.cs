/*
 * Runs the business-app managers against a database shared through the class fixture. The
 * constructor signs in as the instance administrator and seeds the database with raw SQL, but only
 * when BA_Instance is empty: two instances, three site types, four sites, three metadata
 * definitions and their values. Each test then chooses its user through SignIn, which sets
 * Thread.CurrentPrincipal, so managers resolved afterwards act for that user. Because the database
 * is shared, rows one test adds or removes can be visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// Instance 1 (two site types, sites approved and pending) is administered by Alice; instance 2 holds one more site.
    /// </summary>
    public class BusinessAppTests : IClassFixture<MeldeviaFixture>
    {
        /// <summary>
        /// Shared by every test in the class; all managers are resolved through it.
        /// </summary>
        private readonly MeldeviaFixture _fixture;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; the count
        /// check below keeps the seed data from being inserted twice.
        /// </summary>
        public BusinessAppTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
            // The sign-in must come before the insert, because the returned principal id is
            // concatenated into the BA_Principal and BA_InstanceAdministrator rows that make this
            // user administrator of instance 1.
            var alice = SignIn("alice@meldevia.com");
            using (var db = new MeldeviaContainer())
            {
                // The count query yields one row, so Any(n => n > 0) is true only when at least
                // one instance already exists.
                if (!db.Database.SqlQuery<int>("select count(*) from BA_Instance").Any(n => n > 0))
                {
                    // Sites 1 and 2 are approved (status 0) under instance 1, site 3 is pending
                    // (status 1) under instance 1, and site 4 belongs to instance 2 through site
                    // type 3. Definition 1 is used by two sites, definition 2 by one and
                    // definition 3 by none. Definitions 1 and 3 cannot be deleted, and definition
                    // 3 cannot be modified.
                    db.Database.ExecuteSqlCommand(
                        "insert into BA_Instance (Id, Url) values (1, 'https://meldevia.sharepoint.com/sites/handbook'), (2, 'https://meldevia.sharepoint.com/sites/news');" +
                        "insert into BA_Principal values (" + alice + "); insert into BA_InstanceAdministrator values (1, " + alice + ");" +
                        "insert into BA_SiteType (Id, Name, InstanceId) values (1, 'Project', 1), (2, 'Team', 1), (3, 'Other', 2);" +
                        "insert into BA_Site (Id, Name, Url, Status, SiteType_Id) values (1, 'Beta', 'https://meldevia.sharepoint.com/sites/handbook', 0, 1), (2, 'Alpha', 'https://meldevia.sharepoint.com/sites/news', 0, 2), (3, 'Pending', 'https://x/3', 1, 1), (4, 'Elsewhere', 'https://x/4', 0, 3);" +
                        "insert into BA_MetadataDefinition (Id, Name, Type, IsDeletable, IsModifiable, Instance_Id) values (1, 'W365CM_Startdate', 'datetime', 0, 1, 1), (2, 'Budget', 'number', 1, 1, 1), (3, 'Locked', 'text', 0, 0, 1);" +
                        "insert into BA_Metadata (Value, Site_Id, MetadataDefinition_Id) values ('2026-12-24', 1, 1), ('2027-01-02', 2, 1), ('100', 1, 2);");
                }
            }
        }

        /// <summary>
        /// The principal carries no roles, so administrator rights can come only from the seeded
        /// rows or the role setting. The return value is the principal id that the managers assign
        /// to this login name.
        /// </summary>
        private int SignIn(string user)
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user, "SignInStandIn"), new string[0]);
            return _fixture.Resolve<IPrincipalManager>().GetCurrentPrincipal().PrincipalID;
        }

        /// <summary>
        /// Resolved on each access rather than held in a field.
        /// </summary>
        private IAdministratorManager Administrators => _fixture.Resolve<IAdministratorManager>();

        [Fact]
        public void ManagesAdministrators()
        {
            SignIn("alice@meldevia.com");
            // The expected result shows the display name being looked up from the login name and
            // the new administrator being typed as "user".
            var dan = Administrators.AddAdministrator(1, "dan@meldevia.com");
            Assert.Equal(("Dan Dahl", "dan@meldevia.com", "user"), (dan.DisplayName, dan.Email, dan.Type));
            // Adding someone who is already an administrator of the instance returns null instead
            // of a second entry.
            Assert.Null(Administrators.AddAdministrator(1, "dan@meldevia.com"));
            // Giving a GroupId makes the principal a group. Single() requires exactly one
            // principal back for the one DTO passed in.
            var group = _fixture.Resolve<IPrincipalManager>().EnsurePrincipals(new[] { new PrincipalDto { LoginName = "Handbook Readers", GroupId = Guid.NewGuid() } }).Single();
            // Results follow the order of the requested ids: the user comes first with an email,
            // the group second.
            var all = Administrators.GetAllByPrincipalIds(new List<int> { dan.Id, group.PrincipalID }, "https://meldevia.sharepoint.com/sites/handbook").ToList();
            Assert.Equal(new[] { "user", "group" }, all.Select(a => a.Type));
            Assert.Equal("dan@meldevia.com", all[0].Email);
            // When the URL matches no instance, the principal is still returned but its Email is
            // null.
            Assert.Null(Administrators.GetAllByPrincipalIds(new List<int> { dan.Id }, "https://meldevia.sharepoint.com/sites/gone").Single().Email);
            // Removing by login name frees the slot, so the next add succeeds. Removing by id then
            // takes the user off again before the sign-in below.
            Administrators.Remove(1, "dan@meldevia.com");
            Assert.NotNull(Administrators.AddAdministrator(1, "dan@meldevia.com"));
            Administrators.Remove(1, dan.Id);
            SignIn("dan@meldevia.com");
            // A user who is no longer an administrator gets null from GetInstanceById when the
            // second argument is true, and cannot add administrators.
            Assert.Null(_fixture.Resolve<IInstanceManager>().GetInstanceById(1, true));
            Assert.Null(Administrators.AddAdministrator(1, "bob@meldevia.com"));
            // While the MeldeviaRole:Administrator setting names this user, the same lookup
            // succeeds. Rights can therefore come from configuration as well as from
            // BA_InstanceAdministrator rows.
            using (MeldeviaFixture.Setting("MeldeviaRole:Administrator", "dan@meldevia.com"))
            {
                Assert.NotNull(_fixture.Resolve<IInstanceManager>().GetInstanceById(1, true));
            }
        }

        [Fact]
        public void KeepsTheSignedInUsersFavourites()
        {
            SignIn("erin@meldevia.com");
            var favourites = _fixture.Resolve<IFavouriteManager>();
            // Adds every seeded site, including pending site 3 and site 4 of instance 2, so the
            // assertions below show which ones GetFavourites filters out.
            foreach (var site in new[] { 1, 2, 3, 4 })
            {
                favourites.AddFavourite(site);
            }
            // Only approved sites of the requested instance are returned, sorted by name: Alpha
            // (id 2) comes before Beta (id 1), and pending site 3 is missing.
            Assert.Equal(new[] { "Alpha", "Beta" }, favourites.GetFavourites(1).Select(f => f.Name));
            favourites.RemoveFavourite(1);
            Assert.Equal(new[] { "Alpha" }, favourites.GetFavourites(1).Select(f => f.Name));
            // Favourites are listed per instance, so instance 2 shows only its own site.
            Assert.Equal(new[] { "Elsewhere" }, favourites.GetFavourites(2).Select(f => f.Name));
        }

        [Fact]
        public void ManagesMetadataDefinitions()
        {
            var instances = _fixture.Resolve<IInstanceManager>();
            SignIn("dan@meldevia.com");
            // Made as a user who is not an administrator: both the update and the removal are
            // expected to be ignored, leaving all three seeded definitions.
            instances.UpdateMedataDefnitions(1, new[] { new MetadataDefinitionDto { Name = "Ignored", Type = "text" } }, true);
            instances.RemoveMetadata(1, 2);
            Assert.Equal(3, instances.GetMetadataDefinitions(1).Count());

            SignIn("alice@meldevia.com");
            // The DTO without an Id becomes a new definition (id 4, "Room"). For id 1 only
            // DisplayName and Required change, and its Name keeps the seeded value. Id 2 is
            // renamed to Cost. Id 3 is not modifiable, so it keeps Type "text" and Required false,
            // although its DisplayName is still stored.
            instances.UpdateMedataDefnitions(1, new[]
            {
                new MetadataDefinitionDto { Name = "Room", Type = "text", Required = true },
                new MetadataDefinitionDto { Id = 1, Name = "Start", Type = "datetime", Required = true },
                new MetadataDefinitionDto { Id = 2, Name = "Cost", Type = "number" },
                new MetadataDefinitionDto { Id = 3, Name = "Still locked", Type = "number" }
            }, true);
            // Definitions left out of this list are kept, and Room stays Required. Cost loses
            // Required because the DTO leaves it false.
            instances.UpdateMedataDefnitions(1, new[] { new MetadataDefinitionDto { Id = 2, Name = "Cost", Type = "number" } }, true);
            var definitions = instances.GetMetadataDefinitions(1).OrderBy(d => d.Id).ToList();
            Assert.Equal(new[] { "W365CM_Startdate", "Cost", "Locked", "Room" }, definitions.Select(d => d.Name));
            Assert.Equal(new[] { "Start", null, "Still locked", null }, definitions.Select(d => d.DisplayName));
            Assert.Equal(new[] { true, false, false, true }, definitions.Select(d => d.Required));
            Assert.Equal("text", definitions[2].Type);
            // Usage counts come from BA_Metadata: two sites carry definition 1, one carries
            // definition 2, and none carry 3 or 4.
            Assert.Equal(new[] { 2, 1, 0, 0 }, definitions.Select(d => d.NumberOfUsages));
            using (var db = new MeldeviaContainer())
            {
                // 8 = 4 definitions × the 2 site types of instance 1, so every definition is
                // linked to every site type of its instance.
                Assert.Equal(8, db.Database.SqlQuery<int>("select count(*) from BA_SiteTypeMetadataDefinition where SiteType_Id in (1, 2)").Single());
            }
            // Definition 1 is not deletable, so only the removal of definition 2 takes effect,
            // leaving ids 1, 3 and 4.
            instances.RemoveMetadata(1, 1);
            instances.RemoveMetadata(1, 2);
            Assert.Equal(new[] { 1, 3, 4 }, instances.GetMetadataDefinitions(1).Select(d => d.Id).OrderBy(i => i));
        }

        [Fact]
        public void SavesSiteCreationPermissionsAndResyncs()
        {
            SignIn("alice@meldevia.com");
            var instances = _fixture.Resolve<IInstanceManager>();
            // A principal given without a DisplayName gets one looked up from its login name; a
            // supplied DisplayName is kept as is.
            instances.SaveSiteCreationPermissions(1, new[] { new PrincipalDto { LoginName = "bob@meldevia.com" }, new PrincipalDto { LoginName = "frank@meldevia.com", DisplayName = "Frank" } });
            Assert.Equal(new[] { "Bob O'Brien", "Frank" }, instances.GetSiteCreationPermissions(1).Select(p => p.DisplayName));
            // Saving again replaces the whole list rather than adding to it.
            instances.SaveSiteCreationPermissions(1, new[] { new PrincipalDto { LoginName = "frank@meldevia.com" } });
            Assert.Equal(new[] { "frank@meldevia.com" }, instances.GetSiteCreationPermissions(1).Select(p => p.LoginName));
            // An empty string is the expected result of a resync that succeeds.
            Assert.Equal("", instances.ReSyncInstanceRoleAssignments(1, true));
            Assert.Equal(new[] { "Alpha", "Beta" }, _fixture.Resolve<ISiteManager>().GetWhereUserHasAccess(1, SiteStatus.Approved).Select(s => s.Name));
            SignIn("bob@meldevia.com");
            // The removed user has no site creation permission and sees no approved sites of
            // instance 1.
            Assert.Empty(_fixture.Resolve<ISiteManager>().GetWhereUserHasAccess(1, SiteStatus.Approved));
        }
    }
}
