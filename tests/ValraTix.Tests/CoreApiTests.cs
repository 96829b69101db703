using System;
using System.Threading.Tasks;
using Xunit;
namespace ValraTix.Tests
{
    public class CoreApiTests
    {
        [Fact]
        public async Task SettingsAreCheckedBeforeAnyTraffic()
        {
            foreach (var appId in new[] { "", "   " })
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => new CoreApi(appId, new Credentials("user", "pass")).GetDevices());
                Assert.Equal("AppId cannot be null.", ex.Message);
            }

            var noCredentials = await Assert.ThrowsAsync<Exception>(() => new CoreApi("app", null).GetDevices());
            Assert.Equal("Credentials cannot be null.", noCredentials.Message);
        }
    }
}
