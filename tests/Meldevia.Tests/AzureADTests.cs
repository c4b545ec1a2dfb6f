using System;
using System.Linq;
using System.Net;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using Briretro.IL;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The directory jobs through the container against the cloud stand-in (started by the test command with Data/directory.json).
    /// </summary>
    public class AzureADTests : IClassFixture<MeldeviaFixture>
    {
        private readonly MeldeviaFixture _fixture;
        private readonly IAzureAD _azureAD;

        public AzureADTests(MeldeviaFixture fixture)
        {
            _fixture = fixture;
            _azureAD = fixture.Resolve<IAzureAD>();
        }

        [Fact]
        public void ReadsTenantDetailsAndTenantId()
        {
            Assert.Equal("Company", _azureAD.GetTenantDetails().value.Single().objectType);
            Assert.Equal("3c1e5f2a-7b44-4d0e-9a6c-1f2e3d4c5b6a", Utilities.GetTenantID("meldevia.onmicrosoft.com"));
        }
    }
}
