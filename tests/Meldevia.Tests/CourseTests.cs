/*
 * Covers the course-management mail generator, the metadata and role helpers, the participant CSV
 * feature and the signup exception filter. The constructor resolves MailGenerator, makes sure
 * instance 1 has a Courses_InstanceConfiguration row naming one template per mail kind, and writes
 * two custom templates into the web project's template folder. Course() builds a fully populated
 * CourseData, so each test changes only the template paths or fields it needs. The last test hosts
 * SignupTestController in an in-memory HttpServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;
using CourseManagement.BLL.Attributes;
using CourseManagement.BLL.Features;
using CourseManagement.BLL.Managers;
using CourseManagement.BLL.Objects;
using Xunit;

namespace Meldevia.Tests
{
    public class CourseTests : IClassFixture<MeldeviaFixture>
    {
        /// <summary>
        /// Resolved from the parent of the working directory, so tests must run from a folder
        /// beside the GUI.Web project.
        /// </summary>
        private static readonly string Templates = Path.Combine(Directory.GetParent(Directory.GetCurrentDirectory()).FullName, "GUI.Web/Modules/CourseManagement/Templates/EmailTemplates");
        private readonly MailGenerator _mails;

        public CourseTests(MeldeviaFixture fixture)
        {
            _mails = fixture.Resolve<MailGenerator>();
            using (var db = new MeldeviaContainer())
            {
                var names = new[] { "Signup", "Deregister", "MessageToTeacher", "CourseCanceled", "Share", "RegisterColleague", "AddedToWaitingList", "NoLongerOnWaitingList", "MetadataChanged", "PrintParticipants", "CalendarInvite", "CalendarCancel", "UserMovedFromWaitingList" };
                // "insert or ignore" lets the constructor run before every test without failing on
                // existing rows. The row is inserted without a column list, so the 13 template
                // paths must follow the table's column order in the same order as names.
                db.Database.ExecuteSqlCommand("insert or ignore into BA_Instance (Id) values (1); insert or ignore into Courses_InstanceConfiguration values (1, " + string.Join(", ", names.Select(n => "'/Modules/CourseManagement/Templates/EmailTemplates/" + n + ".xml'")) + ")");
            }
            // Every placeholder is joined by '|', so the expected body lines up one value per
            // placeholder. After "::", date placeholders take a format and then a time zone.
            File.WriteAllText(Path.Combine(Templates, "AllVariables.xml"), "<EmailTemplate><Subject>[[Course.Name]]</Subject><Body>" +
                "[[Course.Url]]|[[Course.GUID]]|[[Course.CatalogUrl]]|[[Course.Location]]|[[Course.Room]]|[[Course.Level]]|[[Course.W365CM_Startdate::yyyy-MM-dd HH:mm::utc]]|" +
                "[[Course.W365CM_Startdate::HH:mm::Europe/Copenhagen]]|[[Course.Exam::dd.MM.yyyy::utc]]|[[Participant.Name]]|[[Participant.Email]]|[[Teacher.Name]]|[[Teacher.Email]]|" +
                "[[Organizor.Name]]|[[Organizor.Email]]|[[Message]]|[[Calendar.SignupUrl]]|[[Calendar.CancelUrl]]|[[CurrentUser.Name]]|[[CurrentUser.Email]]|[[DateTime.UtcNow::yyyy]]</Body></EmailTemplate>");
            File.WriteAllText(Path.Combine(Templates, "Calendar.xml"), "<EmailTemplate><Subject>Calendar: [[Course.Name]]</Subject><Body>[[Course.Location]]</Body></EmailTemplate>");
        }

        /// <summary>
        /// Only the definition's Name and Type are set; the helpers find metadata by Name.
        /// </summary>
        private static MetadataDto Metadata(string name, string type, string value) => new MetadataDto { Value = value, MetadataDefinition = new MetadataDefinitionDto { Name = name, Type = type } };

        /// <summary>
        /// Principal is the participant and CurrentPrincipal the acting user, who has no email.
        /// Level holds a JSON object whose "value" is read, and the start date is 08:30 UTC.
        /// </summary>
        private static CourseData Course(string customTemplate = null, string calendarTemplate = null) => new CourseData
        {
            Instance = new BA_Instance { Id = 1 },
            CustomEmailTemplatePath = customTemplate,
            CustomCalendarTemplatePath = calendarTemplate,
            SiteMetadata = new[] { Metadata("W365CM_Startdate", "datetime", "2026-12-24T08:30:00Z"), Metadata("Room", "text", "B12"), Metadata("Level", "select", "{\"value\":\"Advanced\"}"), Metadata("Exam", "datetime", "2027-01-15T10:00:00Z") },
            Principal = new PrincipalDto { DisplayName = "Alice", Email = "alice@meldevia.com" },
            CurrentPrincipal = new PrincipalDto { DisplayName = "Bob" },
            Teachers = new[] { new PrincipalDto { DisplayName = "Tina", Email = "tina@meldevia.com" } },
            Organizors = new[] { new PrincipalDto { DisplayName = "Olaf", Email = "olaf@meldevia.com" } },
            DetailPageUrl = "https://meldevia.sharepoint.com/courses?id=7",
            SiteName = "First aid",
            SiteUrl = "https://meldevia.sharepoint.com/courses",
            SharePointWebId = new Guid("aaaaaaaa-0000-0000-0000-000000000007"),
            Location = "Room 1",
            Address = "Main Street 1"
        };

        [Fact]
        public void GeneratesEveryKindOfCourseMail()
        {
            var course = Course();
            var mails = new[]
            {
                _mails.GetSignUp(course), _mails.GetDegister(course), _mails.GetMessageToTeacher(course, "Hi"), _mails.GetCanceled(course, "Sorry"), _mails.GetMetadataChanged(course),
                _mails.GetShare(course, "Look"), _mails.GetRegisterColleague(course), _mails.GetAddedToWaitingList(course, "Wait"), _mails.GetNoLongerOnWaitingList(course, "Go"),
                _mails.GetGeneratedEmail("CalendarInvite", course), _mails.GetGeneratedEmail("CalendarCancel", course), _mails.GetGeneratedEmail("movedFromWaitingList", course),
                _mails.GetGeneratedEmail("PrintParticipants", course)
            };
            // Each mail kind has its own subject, filled with the site name. The calendar invite's
            // subject is just the name.
            Assert.Equal(new[] { "Signed up: First aid", "Signed off: First aid", "Message about First aid", "Canceled: First aid", "Changed: First aid", "Have a look at First aid",
                "You are signed up for First aid", "Waiting list: First aid", "No longer on the waiting list: First aid", "First aid", "Canceled: First aid", "You are signed up for First aid",
                "Participants of First aid" }, mails.Select(m => m.Subject));
            Assert.All(mails, m => Assert.DoesNotContain("[[", m.Body));
            // The start date appears as 24-12-2026 08:30, and the Address is used rather than the
            // Location.
            Assert.Contains("Dear Alice, you are signed up for <a href=\"https://meldevia.sharepoint.com/courses?id=7\">First aid</a>, 24-12-2026 08:30, Main Street 1.", mails[0].Body);
            // The calendar link is the detail page URL with "&action=calinvite" appended.
            Assert.Contains("https://meldevia.sharepoint.com/courses?id=7&action=calinvite", mails[9].Body);
            // An unrecognised template name throws a plain Exception whose message names it.
            Assert.Equal("Unknown template specified: Nonsense", Assert.Throws<Exception>(() => _mails.GetGeneratedEmail("Nonsense", course)).Message);
        }

        [Fact]
        public void ReplacesEveryVariableOfACustomTemplate()
        {
            // Worked values: GUID is SharePointWebId, CatalogUrl is SiteUrl, Location shows
            // Address, and 08:30 UTC prints as 09:30 in Europe/Copenhagen (UTC+1 in December).
            // CurrentUser.Email is empty, which gives "||".
            var mail = _mails.GetGeneratedEmail(MailGenerator.EmailTemplate.Share, Course("/custom/AllVariables.xml"), "Hello");
            Assert.Equal("First aid", mail.Subject);
            Assert.Equal("https://meldevia.sharepoint.com/courses?id=7|aaaaaaaa-0000-0000-0000-000000000007|https://meldevia.sharepoint.com/courses|Main Street 1|B12|Advanced|2026-12-24 08:30|" +
                "09:30|15.01.2027|Alice|alice@meldevia.com|Tina|tina@meldevia.com|Olaf|olaf@meldevia.com|Hello|https://meldevia.sharepoint.com/courses?id=7&action=calinvite|" +
                "https://meldevia.sharepoint.com/courses?id=7&action=cancelcalinvite|Bob||" + DateTime.UtcNow.Year, mail.Body);
            var course = Course("/custom/AllVariables.xml", "/custom/Calendar.xml");
            // With Address null, [[Course.Location]] falls back to the Location field ("Room 1").
            // The calendar invite uses CustomCalendarTemplatePath, while the signup uses the
            // custom mail template.
            course.Address = null;
            Assert.Equal("Room 1", _mails.GetGeneratedEmail(MailGenerator.EmailTemplate.CalendarInvite, course).Body);
            Assert.Equal("First aid", _mails.GetGeneratedEmail(MailGenerator.EmailTemplate.Signup, course).Subject);
            // A custom template path that does not exist makes generation throw.
            Assert.Throws<Exception>(() => _mails.GetSignUp(Course("/custom/Missing.xml")));
        }

        [Fact]
        public void LeavesEditVariablesForEditing()
        {
            var mail = _mails.GetGeneratedEmailForEdit(MailGenerator.EmailTemplate.MessageToTeacher, Course(), "Hi");
            // The edit form fills every variable except [[Message]], which is left for the user.
            // "Bob ()" shows the acting user's empty email.
            Assert.Equal("<p>Dear Tina,</p><p>[[Message]]</p><p>Bob ()</p>", mail.Body);
            Assert.Contains("Dear Alice", _mails.GetGeneratedEmailForEdit(MailGenerator.EmailTemplate.Signup, Course()).Body);
        }

        [Fact]
        public void ReadsMetadataValuesOfEveryType()
        {
            // Mixes valid and unreadable values. One definition name is lower case, showing that
            // lookup ignores case.
            var metadata = new[]
            {
                Metadata("W365CM_MaxParticipants", "number", "12.5"), Metadata("W365CM_MinParticipants", "number", "many"), Metadata("W365CM_Level", "select", "{\"value\":\"Basic\"}"),
                Metadata("W365CM_Description", "textarea", "Learn"), Metadata("W365CM_Startdate", "datetime", "2026-12-24T08:30:00+01:00"), Metadata("W365CM_Deadline", "datetime", "soon"),
                Metadata("W365CM_EnableWaitinglist", "checkbox", "True"), Metadata("W365CM_AllowExternalUsers", "checkbox", "yes"), Metadata("w365cm_imageurl", "imagepicker", "/pic.png")
            };
            Assert.Equal(12.5m, MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.MaxParticipants).DecimalValue);
            // An unreadable number gives 0, not an exception.
            Assert.Equal(0m, MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.MinParticipants).DecimalValue);
            Assert.Equal("Basic", MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.Level).Value);
            Assert.Equal("Learn", MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.Description).Value);
            // The +01:00 offset is kept, so 08:30+01:00 equals 07:30 UTC.
            Assert.Equal(new DateTimeOffset(2026, 12, 24, 7, 30, 0, TimeSpan.Zero), MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.Startdate).DateValue);
            // An unreadable date gives DateTimeOffset.MinValue.
            Assert.Equal(DateTimeOffset.MinValue, MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.Deadline).DateValue);
            Assert.True(MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.EnableWaitinglist).BoolValue);
            // Only "True" reads as true, not "yes".
            Assert.False(MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.AllowExternalUsers).BoolValue);
            Assert.Equal("/pic.png", MetadataHelper.FindMetadata(metadata, MetadataHelper.DefaultMetadata.ImageUrl).Value);
            // Metadata with no matching definition gives a null Value rather than an exception.
            Assert.Null(MetadataHelper.GetMetadataValue(metadata, MetadataHelper.DefaultMetadata.Address).Value);
        }

        [Fact]
        public void ReadsSiteRolesAndWritesTheirPrincipalsAsCsv()
        {
            var roles = new[]
            {
                new SiteRoleDto { InternalName = "W365CM_Teacher", Principals = new[] { new SiteRolePrincipalDto { Id = 4, DisplayName = "Tina", Email = "tina@meldevia.com" } } },
                new SiteRoleDto { InternalName = "w365cm_participants", Principals = new[] { new SiteRolePrincipalDto { Id = 5, DisplayName = "Olsen, \"Ole\"", Email = "ole@meldevia.com" }, new SiteRolePrincipalDto { Id = 6, DisplayName = "Alice" } } }
            };
            // Membership is checked by principal id within the named role; role names match
            // regardless of case.
            Assert.True(RoleHelper.IsInSiteRole(4, roles, RoleHelper.DefaultRole.Teacher));
            Assert.False(RoleHelper.IsInSiteRole(5, roles, RoleHelper.DefaultRole.Teacher));
            Assert.False(RoleHelper.IsInSiteRole(4, roles, RoleHelper.DefaultRole.Organizer));
            Assert.Equal(new[] { 5, 6 }, RoleHelper.GetSiteRolePrincipals(roles, RoleHelper.DefaultRole.Participants).Select(p => p.Id));
            // A role that is absent gives null, not an empty list.
            Assert.Null(RoleHelper.GetSiteRolePrincipals(roles, RoleHelper.DefaultRole.WaitingList));
            IGetRolePrincipalsAsCsv feature = new GetRolePrincipalsAsCsv();
            // A field with a comma or quotes is enclosed in quotes, with inner quotes doubled. A
            // missing email gives an empty field, and every line ends with Environment.NewLine.
            Assert.Equal("Name,Email\r\n\"Olsen, \"\"Ole\"\"\",ole@meldevia.com\r\nAlice,\r\n".Replace("\r\n", Environment.NewLine),
                feature.Get(new GetRolePrincipalsAsCsv.Query { SiteRoles = roles, Role = RoleHelper.DefaultRole.Participants }).Csv);
            // A role with no entry yields only the header line.
            Assert.Equal("Name,Email" + Environment.NewLine, feature.Get(new GetRolePrincipalsAsCsv.Query { SiteRoles = roles, Role = RoleHelper.DefaultRole.Attended }).Csv);
        }

        [Fact]
        public void SignupErrorsReachTheCallerWithTheirMessage()
        {
            var config = new HttpConfiguration();
            // The route takes the action from the URL and always sends it to SignupTestController.
            config.Routes.MapHttpRoute("signup", "signup/{action}", new { controller = "SignupTest" });
            var client = new HttpClient(new HttpServer(config));
            var response = client.GetAsync("http://localhost/signup/full").Result;
            // A SignupException comes back as a 500 whose body is its message. Any other exception
            // gets Web API's generic error message.
            Assert.Equal((HttpStatusCode.InternalServerError, "The course is full"), (response.StatusCode, response.Content.ReadAsStringAsync().Result));
            response = client.GetAsync("http://localhost/signup/broken").Result;
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("\"Message\":\"An error has occurred.\"", response.Content.ReadAsStringAsync().Result);
        }
    }

    /// <summary>
    /// Applied to the whole controller, so both actions pass through the signup exception handling.
    /// </summary>
    [SignupExceptionHandling]
    public class SignupTestController : ApiController
    {
        [HttpGet]
        public string Full() => throw new SignupException("The course is full");

        [HttpGet]
        public string Broken() => throw new InvalidOperationException("Not a signup error");
    }
}
