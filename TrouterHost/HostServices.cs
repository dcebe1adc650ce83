using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common.Pooling;
using Microsoft.Applications.Events;
using Microsoft.Extensions.Logging;
using Microsoft.IO;
using Microsoft.R9.Extensions.Data.Classification;
using Microsoft.R9.Extensions.Redaction;
using TrouterLibrary.Interfaces;

namespace TrouterHost
{
    /// <summary>Writes the library's telemetry events to the log; values marked as personal data are left out.</summary>
    public sealed class LogTelemetrySender : ITelemetrySender
    {
        private readonly ILogger _logger;

        public LogTelemetrySender(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Telemetry");
        }

        public void SendEvent(EventProperties eventProperties)
        {
            string properties = string.Join(", ", eventProperties.Properties.Select(p =>
                p.Key + "=" + (p.Value.PiiKind == PiiKind.None ? p.Value.Value : "<" + p.Value.PiiKind + ">")));
            _logger.LogInformation("{EventName}: {Properties}", eventProperties.Name, properties);
        }
    }

    /// <summary>Pooled memory streams of Microsoft.IO.RecyclableMemoryStream.</summary>
    public sealed class RecyclableMemoryStreamFactory : IRecyclableMemoryStreamFactory
    {
        private readonly RecyclableMemoryStreamManager _manager = new RecyclableMemoryStreamManager();

        public MemoryStream GetStream() => _manager.GetStream();

        public MemoryStream GetStream(int capacityNeeded) => _manager.GetStream(null, capacityNeeded);
    }

    /// <summary>Logs personal data as the first 12 hex digits of its SHA-256: equal values stay recognisable, the value is not shown.</summary>
    public sealed class HashingRedactorProvider : IRedactorProvider
    {
        private static readonly Redactor _redactor = new HashingRedactor();

        public Redactor GetRedactor(DataClass dataClass) => _redactor;

        private sealed class HashingRedactor : Redactor
        {
            public override string Redact(ReadOnlySpan<char> source)
            {
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToArray()));
                return Convert.ToHexString(hash, 0, 6);
            }
        }
    }
}
