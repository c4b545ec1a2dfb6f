/*
 * Exercises the FAQ manager against a real database: sets are created, listed, renamed, made
 * global and deleted, and views tie a webpart either to a set of its own or to a global set. View
 * reads are also checked for caching. Each test builds its input with Set and checks results both
 * through the manager and by counting rows in a fresh MeldeviaContainer, so it sees what was
 * stored and not just what the manager returned. All tests in the class share one database, so
 * they filter by the ids they created instead of assuming empty tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using FAQ.BLL.Managers;
using FAQ.BLL.Models.dto;
using Xunit;

namespace Meldevia.Tests
{
    public class FaqTests : IClassFixture<MeldeviaFixture>
    {
        private readonly IFaqManager _manager;

        public FaqTests(MeldeviaFixture fixture)
        {
            // xUnit constructs the class once per test, so the manager is resolved anew for each
            // test from whatever Ioc.Container holds at that moment.
            _manager = fixture.Resolve<IFaqManager>();
        }

        /// <summary>
        /// Builds a set with two categories. "Leave" has two top questions, the first with a modern
        /// icon. "Pay" has one non-top question with a plain icon. The withRoot flag marks "Pay" as
        /// root, which changes how the set is listed (see the listing assertions).
        /// </summary>
        private static SetDto Set(string title, bool global = false, bool withRoot = false)
        {
            return new SetDto
            {
                Title = title,
                IsGlobal = global,
                Categories = new List<CategoryDto>
                {
                    new CategoryDto { Title = "Leave", Questions = new List<QuestionDto> { new QuestionDto { Question = "Holidays?", Answer = "25 days", IsTopFAQ = true, ModernIcon = new IconDto { Icon = "Calendar", Color = "#fff", backgroundColor = "#000" } }, new QuestionDto { Question = "Sick?", Answer = "Call", IsTopFAQ = true } } },
                    new CategoryDto { Title = "Pay", IsRoot = withRoot, Questions = new List<QuestionDto> { new QuestionDto { Question = "When?", Answer = "Monthly", Icon = "money" } } }
                }
            };
        }

        /// <summary>
        /// Counts through a context of its own that is disposed at once, so the count reflects
        /// committed rows rather than anything the manager keeps in memory.
        /// </summary>
        private static int Count<T>(Func<MeldeviaContainer, IQueryable<T>> rows)
        {
            using (var db = new MeldeviaContainer())
            {
                return rows(db).Count();
            }
        }

        [Fact]
        public void AddsListsUpdatesAndDeletesSets()
        {
            // The returned set carries a fresh non-empty Guid, and later steps use it to pick this
            // set out from those other tests leave behind.
            var hr = _manager.AddOrUpdateSet(Set("HR"));
            Assert.NotEqual(Guid.Empty, hr.Id);
            var global = _manager.AddOrUpdateSet(Set("Company", true, true));
            // Filtering to the two ids keeps other tests' sets out of the ordered comparisons
            // below; listed[0] is expected to be Company and listed[1] HR.
            var listed = _manager.GetSets(false).Where(s => s.Id == hr.Id || s.Id == global.Id).ToList();
            Assert.Equal(new[] { "Company", "HR" }, listed.Select(s => s.Title));
            // HR, built without a root flag, is listed with an extra "root" category in front.
            // Company, whose "Pay" carries IsRoot, is listed with only its own two categories,
            // ordered 0 and 1.
            Assert.Equal(new[] { "root", "Leave", "Pay" }, listed[1].Categories.Select(c => c.Title));
            Assert.Equal(new[] { "Leave", "Pay" }, listed[0].Categories.Select(c => c.Title));
            Assert.Equal(new[] { 0, 1 }, listed[0].Categories.Select(c => c.Order));
            // Index 1 in HR's list is "Leave" because the added "root" shifts the built categories
            // by one; index 2 is "Pay".
            Assert.Equal(new[] { "Holidays?", "Sick?" }, listed[1].Categories[1].Questions.Select(q => q.Question));
            Assert.Equal("Calendar", listed[1].Categories[1].Questions[0].ModernIcon.Icon);
            Assert.Null(listed[1].Categories[2].Questions[0].ModernIcon);
            // The button flag is expected false for "Leave", whose two questions are both top
            // FAQs, and true for "Pay", whose single question is not.
            Assert.False(listed[1].Categories[1].ShowShowAllButton);
            Assert.True(listed[1].Categories[2].ShowShowAllButton);
            // GetSets(true) returns the global sets here: HR, not global, is absent, and Company
            // is present.
            Assert.DoesNotContain(_manager.GetSets(true), s => s.Id == hr.Id);
            Assert.Contains(_manager.GetSets(true), s => s.Id == global.Id);

            // The update reuses HR's id and drops "Pay". The row count afterwards shows the
            // dropped category is deleted from the database, leaving "root" and "Leave" as two
            // rows.
            var update = Set("Human Resources");
            update.Id = hr.Id;
            update.Categories.RemoveAt(1);
            _manager.AddOrUpdateSet(update);
            var updated = _manager.GetSets(false).Single(s => s.Id == hr.Id);
            Assert.Equal("Human Resources", updated.Title);
            Assert.Equal(new[] { "root", "Leave" }, updated.Categories.Select(c => c.Title));
            Assert.Equal(2, Count(db => db.FAQ_Category.Where(c => c.FAQ_Set.Id == hr.Id)));

            update.IsGlobal = true;
            // Changing IsGlobal through AddOrUpdateSet on an existing id throws with this exact
            // message, so the test turns HR global through SetFAQSetAsGlobal instead.
            Assert.Equal("IsGlobal cannot be changed with update", Assert.Throws<Exception>(() => _manager.AddOrUpdateSet(update)).Message);

            _manager.SetFAQSetAsGlobal(hr.Id);
            Assert.Contains(_manager.GetSets(true), s => s.Id == hr.Id);
            _manager.DeleteSet(hr.Id);
            Assert.DoesNotContain(_manager.GetSets(false), s => s.Id == hr.Id);
        }

        [Fact]
        public void AddsUpdatesAndGetsViews()
        {
            // A view given a full set gets that set as its own, with UseGlobalSet left false.
            var own = _manager.AddOrUpdateView(new ViewDto { WebpartId = "wp-1", PageUrl = "/faq.aspx", FaqSet = Set("Own") });
            var view = _manager.GetView("wp-1");
            Assert.Equal(("wp-1", false, "Own"), (view.WebpartId, view.UseGlobalSet, view.FaqSet.Title));
            var oldSet = view.FaqSet.Id;

            var global = _manager.AddOrUpdateSet(Set("Global", true));
            // With UseGlobalSet, a set carrying only an id is enough, and the view then points at
            // the existing global set.
            _manager.AddOrUpdateView(new ViewDto { WebpartId = "wp-2", UseGlobalSet = true, FaqSet = new SetDto { Id = global.Id } });
            Assert.Equal(global.Id, _manager.GetView("wp-2").FaqSet.Id);

            // Saving a view for the same webpart again replaces it. One view row remains, holding
            // the new own set, and the previous own set's row is gone.
            _manager.AddOrUpdateView(new ViewDto { WebpartId = "wp-1", PageUrl = "/faq.aspx", FaqSet = Set("Own, second") });
            view = _manager.GetView("wp-1");
            Assert.Equal("Own, second", view.FaqSet.Title);
            Assert.Equal(0, Count(db => db.FAQ_Set.Where(s => s.Id == oldSet)));
            Assert.Equal(1, Count(db => db.FAQ_View.Where(v => v.WebpartId == "wp-1")));

            // Switching wp-1 to the global set also removes the own set it held, as the count by
            // title shows.
            _manager.AddOrUpdateView(new ViewDto { WebpartId = "wp-1", UseGlobalSet = true, FaqSet = new SetDto { Id = global.Id } });
            Assert.Equal("Global", _manager.GetView("wp-1").FaqSet.Title);
            Assert.Equal(0, Count(db => db.FAQ_Set.Where(s => s.Title == "Own, second")));
        }

        [Fact]
        public void ViewsAreCachedUntilTheirSetChanges()
        {
            _manager.AddOrUpdateView(new ViewDto { WebpartId = "wp-3", FaqSet = Set("Cached") });
            // The first read fills the view cache that the next steps check against.
            var view = _manager.GetView("wp-3");
            using (var db = new MeldeviaContainer())
            {
                // The title is changed straight in the database, bypassing the manager, so the
                // following GetView still returns the cached title.
                db.FAQ_Set.Single(s => s.Id == view.FaqSet.Id).Title = "Changed behind the cache";
                db.SaveChanges();
            }
            Assert.Equal("Cached", _manager.GetView("wp-3").FaqSet.Title);
            var update = Set("Updated");
            update.Id = view.FaqSet.Id;
            // Saving the same set id through the manager makes the next GetView show the new
            // title.
            _manager.AddOrUpdateSet(update);
            Assert.Equal("Updated", _manager.GetView("wp-3").FaqSet.Title);
            // Making the set global shows in the returned view, where both flags are true, and in
            // the stored FAQ_View row, which now has UseGlobalSet set.
            _manager.SetFAQSetAsGlobal(view.FaqSet.Id);
            var global = _manager.GetView("wp-3");
            Assert.Equal((true, true), (global.UseGlobalSet, global.FaqSet.IsGlobal));
            using (var db = new MeldeviaContainer())
            {
                Assert.True(db.FAQ_View.Single(v => v.WebpartId == "wp-3").UseGlobalSet);
            }
            // Deleting the set also removes the view that used it and every question under it.
            // GetView then returns null.
            _manager.DeleteSet(view.FaqSet.Id);
            Assert.Null(_manager.GetView("wp-3"));
            Assert.Equal(0, Count(db => db.FAQ_View.Where(v => v.WebpartId == "wp-3")));
            Assert.Equal(0, Count(db => db.FAQ_Question.Where(q => q.FAQ_Category.FAQ_Set.Id == view.FaqSet.Id)));
        }
    }
}
