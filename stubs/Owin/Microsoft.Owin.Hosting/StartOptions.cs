// Stand-in for Microsoft.Owin.Hosting.StartOptions (Katana self-host): where and how WebApp.Start serves.
using System;
using System.Collections.Generic;

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// Options of <see cref="WebApp"/>.Start. With no <see cref="Urls"/>,
    /// <c>http://+:{Port}/</c> is used (port 5000 when <see cref="Port"/> is not set). For HTTPS,
    /// <see cref="Settings"/> may hold "certificatePath" (PFX or PEM) and "certificatePassword".
    /// </summary>
    public class StartOptions
    {
        public StartOptions()
        {
            Urls = new List<string>();
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public StartOptions(string url)
            : this()
        {
            Urls.Add(url);
        }

        /// <summary>Katana URL prefixes such as <c>http://+:8863/</c>, <c>https://*:443/</c>, <c>http://localhost:9000/</c>.</summary>
        public IList<string> Urls { get; private set; }

        public int? Port { get; set; }

        /// <summary>Accepted for compatibility; the startup is given to WebApp.Start directly.</summary>
        public string AppStartup { get; set; }

        /// <summary>Accepted for compatibility; the server is always Kestrel.</summary>
        public string ServerFactory { get; set; }

        public IDictionary<string, string> Settings { get; private set; }
    }
}
