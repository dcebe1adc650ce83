using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class EndpointTests
    {
        private readonly TrouterFixture _trouter;

        public EndpointTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        [Fact]
        public async Task RootProbeStatusAndStatsAnswer()
        {
            Assert.Equal("Trouter", await _trouter.Http.GetStringAsync(_trouter.TrouterUrl + "/"));
            foreach (string url in new[] { _trouter.TrouterUrl, _trouter.ForwarderUrl })
            {
                Assert.Equal(HttpStatusCode.OK, (await _trouter.Http.GetAsync(url + "/probe")).StatusCode);
                Assert.Equal("\"ok\"", await _trouter.Http.GetStringAsync(url + "/status"));
            }

            HttpResponseMessage stats = await _trouter.Backend.GetAsync(_trouter.MtlsUrl + "/411");
            Assert.Equal(HttpStatusCode.OK, stats.StatusCode);
            Assert.NotNull(JObject.Parse(await stats.Content.ReadAsStringAsync()));
            Assert.NotEqual(HttpStatusCode.OK, (await _trouter.Http.GetAsync(_trouter.TrouterUrl + "/411")).StatusCode);
        }
    }
}
