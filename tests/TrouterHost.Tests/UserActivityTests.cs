using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs.UserActivity;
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
        public async Task ClientActivityAndItsDisconnectionReachTheActivityServiceThroughTheForwarder()
        {
            var (client, _) = await _trouter.ConnectAsync("live:busy-user", epid: "busy-ep");
            EndpointActivity kept;
            await using (client)
            {
                await client.SendAsync("5:4+::" + new JObject { ["name"] = "user.activity", ["args"] = new JArray(new JObject { ["state"] = "active" }) }.ToString(Newtonsoft.Json.Formatting.None));
                client.WaitFor("6:::4", TimeSpan.FromSeconds(10));

                kept = await Eventually(() => _trouter.ActivityService.Endpoint("live:busy-user", "busy-ep"));
                Assert.NotNull(kept);
                Assert.Equal("active", kept.Activity["state"].GetValue<string>());
                Assert.Null(kept.DisconnectionHint);
            }

            // The disconnect is hinted for the state it had.
            JsonObject hint = await Eventually(() => kept.DisconnectionHint);
            Assert.NotNull(hint);
            Assert.Equal(kept.Activity["stateTimestamp"].GetValue<long>(), hint["stateTimestamp"].GetValue<long>());
        }

        /// <summary>
        /// What read gives once it is not null, waiting up to 20 s for it.
        /// </summary>
        private static async Task<T> Eventually<T>(Func<T> read) where T : class
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (read() == null && DateTime.UtcNow < end)
            {
                await Task.Delay(100);
            }
            return read();
        }
    }
}
