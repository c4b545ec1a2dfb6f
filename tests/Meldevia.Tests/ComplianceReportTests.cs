/*
 * Runs the single registered timer job, which writes a CSV compliance report, against the
 * fixture's tenant and upload folder. The constructor seeds three site collections and one Manual
 * row into an empty database. Execute clears the upload folder, captures Trace output while the
 * job runs, and returns the lines of the one file the job uploaded. The tests read and change the
 * tenant's webs, lists and search index directly to set up cases and check side effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Briretro.BLL;
using Briretro.DAL.EF.DAL;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The handbook compliance report timer, as the start schedules it, on the test tenant and directory.
    /// </summary>
    public class ComplianceReportTests : IClassFixture<MeldeviaFixture>
    {
        /// <summary>
        /// Expected first line of every report, ahead of the data rows.
        /// </summary>
        private const string Header = "Page Name,Page URL,Version,Modified,User Name,User ID,Based on Group";
        private readonly MeldeviaFixture _fixture;
        private readonly string _uploads;

        public ComplianceReportTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
            // The local path repeats the host, site, library and folder the job uploads to, so the
            // report for the handbook site lands here.
            _uploads = Path.Combine(fixture.Tenant.UploadFolder, "meldevia.sharepoint.com/sites/handbook/Documents/Compliance");
            using (var db = new MeldeviaContainer())
            {
                // Seeds only once. The three URLs give one site with a Compliance folder, one
                // without it and one that fails, matching the log lines asserted below.
                if (!db.Version_Sitecollections.Any())
                {
                    foreach (var site in new[] { "handbook", "news", "gone" })
                    {
                        db.Version_Sitecollections.Add(new Version_Sitecollections { Url = "https://meldevia.sharepoint.com/sites/" + site });
                    }
                    db.Manual.Add(new Briretro.DAL.EF.DAL.Manual { Email = "alice@meldevia.com", PageId = "77777777-0000-0000-0000-000000000001" });
                    db.SaveChanges();
                }
            }
        }

        private string[] Execute(out string log)
        {
            // Deleting the folder first lets Single() below find only the file written by this
            // run.
            if (Directory.Exists(_uploads))
            {
                Directory.Delete(_uploads, true);
            }
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // The listener is attached only for this run, so the returned log holds just this
            // run's trace output.
            Trace.Listeners.Add(listener);
            _fixture.Resolve<IEnumerable<IMeldeviaTimerJob>>().Single().Execute();
            Trace.Listeners.Remove(listener);
            log = writer.ToString();
            var file = Directory.GetFiles(_uploads).Single();
            // The file name is built from the web title and the run's date and time, with hyphens
            // in the time.
            Assert.Matches(@"^Handbook \d{4}-\d\d-\d\d \d\d-\d\d\.csv$", Path.GetFileName(file));
            // Checks that no copy of the report was left at the file system root.
            Assert.False(File.Exists("/" + Path.GetFileName(file)));
            return File.ReadAllLines(file);
        }

        [Fact]
        public void ReportsUnreadMustReadPagesToTheComplianceFolder()
        {
            // The data rows are sorted before comparing. A title containing a comma is quoted, and
            // the last column is empty when the user is not matched through a group.
            var lines = Execute(out var log);
            Assert.Equal(new[]
            {
                Header,
                "\"Code of Conduct, 2026\",https://meldevia.sharepoint.com/sites/handbook/Pages/conduct.aspx,3.0,11/02/2026,Carla Guest,carla@partner.org,",
                "\"Code of Conduct, 2026\",https://meldevia.sharepoint.com/sites/handbook/Pages/conduct.aspx,3.0,11/02/2026,Dan Dahl,dan@meldevia.com,Sales",
                "Travel policy,https://meldevia.sharepoint.com/sites/handbook/policies/Pages/travel.aspx,1.0,10/01/2026,Bob O'Brien,bob@meldevia.com,IT"
            }, lines.Take(1).Concat(lines.Skip(1).OrderBy(l => l)));
            // The uploaded report is expected to be approved, at minor version 0, with
            // CheckOutType 2.
            var file = _fixture.Tenant.Sites[0].Webs[0].Lists[1].RootFolder.Folders[0].Files.Single();
            Assert.Equal((2, 0, true), (file.CheckOutType, file.MinorVersion, file.Approved));
            Assert.Contains("Folder 'Compliance' isn't found for web 'https://meldevia.sharepoint.com/sites/news' including its patents", log);
            Assert.Contains("Site collection 'https://meldevia.sharepoint.com/sites/gone' has error", log);
            Assert.Contains("Documents/Compliance/" + file.Name + " successfully generated.", log);
            var web = _fixture.Tenant.Sites[0].Webs[0];
            // A title containing '/' is written with '_' in the file name. RemoveAll returning 1
            // shows exactly one such file was created, and the call also clears it from the shared
            // tenant.
            web.Title = "Health/Safety";
            _fixture.Resolve<IEnumerable<IMeldeviaTimerJob>>().Single().Execute();
            web.Title = "Handbook";
            Assert.Equal(1, web.Lists[1].RootFolder.Folders[0].Files.RemoveAll(f => f.Name.StartsWith("Health_Safety ")));
        }

        [Fact]
        public void ReadsSearchResultsPastTheFirstFiveHundred()
        {
            var items = _fixture.Tenant.Sites[0].Webs[1].Lists[0].Items;
            var rows = Enumerable.Range(2, 600).Select(i => new Dictionary<string, object>
            {
                ["Title"] = "Page " + i, ["Path"] = "https://meldevia.sharepoint.com/sites/handbook/policies/Pages/p" + i + ".aspx", ["UniqueId"] = Guid.NewGuid().ToString(),
                ["WebId"] = "44444444-0000-0000-0000-000000000002", ["ListId"] = "55555555-0000-0000-0000-000000000003", ["ListItemId"] = "1",
                ["ContentTypeId"] = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089"
            }).ToList();
            _fixture.Tenant.SearchIndex.AddRange(rows);
            try
            {
                // 604 = the header, the three rows of the base data and one row for each of the
                // 600 added pages. Getting there requires reading search results past the first
                // 500.
                Assert.Equal(604, Execute(out _).Length);
            }
            finally
            {
                // Removes exactly the added rows by reference, so the shared search index returns
                // to its earlier contents for other tests.
                _fixture.Tenant.SearchIndex.RemoveAll(rows.Contains);
            }
        }
    }
}
