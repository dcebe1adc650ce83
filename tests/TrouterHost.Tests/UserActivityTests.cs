using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class UserActivityTests
    {
        private readonly TrouterFixture _trouter;

        public UserActivityTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        [Fact]
        public async Task ClientActivityReachesTheActivityServiceThroughTheForwarder()
        {
            var (client, _) = await _trouter.ConnectAsync("live:busy-user", epid: "busy-ep");
            await using (client)
            {
                await client.SendAsync("5:4+::" + new JObject { ["name"] = "user.activity", ["args"] = new JArray(new JObject { ["state"] = "active" }) }.ToString(Newtonsoft.Json.Formatting.None));
                client.WaitFor("6:::4", TimeSpan.FromSeconds(10));

                (string Method, string Path, string Body) report;
                do
                {
                    Assert.True(_trouter.ActivityService.Requests.TryTake(out report, TimeSpan.FromSeconds(10)));
                }
                while (!report.Path.Contains("/endpoints/busy-ep/"));
                Assert.Equal("PUT", report.Method);
                Assert.EndsWith("/activity", report.Path);
                Assert.Equal("active", (string)JObject.Parse(report.Body)["state"]);
            }
        }
    }
}
