/*
 * Aggregates version, system and server statistics into one object that serializes to JSON through
 * its data-contract members, named "server", "version" and "system" in that order. The constructor
 * builds all three parts from the configuration and environment info. GetStartTime reads from the
 * system part, and disposal releases only the system part.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using Common.Config;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Stats
{
    [DataContract]
    public class AllStats : IDisposable, IAllStats
    {
        private bool _disposed;

        public AllStats(ITrouterConfiguration config, IEnvironmentInfo environmentInfo)
        {
            VersionStats = new VersionStats(config);
            SystemStats = new SystemStats();
            ServerStats = new ServerStats(config, environmentInfo);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Follows the standard dispose pattern, guarded by _disposed so that repeated calls do
        /// nothing; SystemStats is the only member disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                SystemStats.Dispose();
            }

            _disposed = true;
        }

        public DateTime GetStartTime() => SystemStats.StartTime;

        public string ToIndentedJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        [DataMember(Name = "server", Order = 2)]
        public ServerStats ServerStats { get; private set; }

        [DataMember(Name = "version", Order = 3)]
        public VersionStats VersionStats { get; private set; }

        [DataMember(Name = "system", Order = 4)]
        public SystemStats SystemStats { get; private set; }
    }
}
