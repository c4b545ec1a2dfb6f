using System.Collections.Generic;
using System.Linq;
using FAQ.BLL.Managers;
using FAQ.BLL.Models.dto;
using Xunit;

namespace Meldevia.Tests
{
    public class FaqTests : IClassFixture<MeldeviaFixture>
    {
        private readonly MeldeviaFixture _fixture;

        public FaqTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void AddsAndListsSets()
        {
            var manager = _fixture.Resolve<IFaqManager>();
            var set = manager.AddOrUpdateSet(new SetDto { Title = "HR", Categories = new List<CategoryDto> { new CategoryDto { Title = "Leave", Questions = new List<QuestionDto> { new QuestionDto { Question = "Q1", Answer = "A1" } } } } });
            var sets = manager.GetSets(false).ToList();
            Assert.Equal("HR", Assert.Single(sets).Title);
            Assert.Equal(new[] { "root", "Leave" }, sets[0].Categories.Select(c => c.Title));
        }
    }
}
