// Stand-in for Microsoft.Owin.Hosting.StartOptions (Katana self-host): where and how WebApp.Start serves.
using System.Collections.Generic;

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// Options of <see cref="WebApp"/>.Start: the URLs to serve.
    /// </summary>
    public class StartOptions
    {
        public StartOptions()
        {
            Urls = new List<string>();
        }

        public StartOptions(string url)
            : this()
        {
            Urls.Add(url);
        }

        /// <summary>Katana URL prefixes such as <c>http://+:8863/</c>, <c>https://*:443/</c>, <c>http://localhost:9000/</c>.</summary>
        public IList<string> Urls { get; private set; }
    }
}
