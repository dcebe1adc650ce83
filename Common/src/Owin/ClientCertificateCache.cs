/*
 * Decides whether the client certificate of an OWIN request is acceptable and can remember a
 * positive answer per HTTP connection. The connection key comes from a private field of
 * HttpListenerRequest read by reflection, so caching works only under HttpListener, and a cache
 * hit skips every certificate check. On a miss, the certificate and TLS error from the environment
 * are checked first, then the caller's validator runs, and only a fully passed check is stored.
 * Any call may also start a background sweep that drops expired entries, at most about once a
 * minute.
 */
using Microsoft.Owin;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.Tasks;
using Microsoft.Extensions.Logging;

namespace Common.Owin
{
    /// <summary>
    /// Easy to use cache just for client certs
    /// </summary>
    public static class ClientCertificateCache
    {
        /// <summary>
        /// Cache entry for one connection. Until is the sliding inactivity deadline, pushed forward
        /// on every hit, and Expires is the fixed deadline set when the entry was stored.
        /// </summary>
        private sealed class CertSlot
        {
            public DateTime Until;
            public DateTime Expires;
            public string CName;
        }

        /// <summary>
        /// Null when HttpListenerRequest has no such field; ConnectionId mode then validates every
        /// request as if caching were off.
        /// </summary>
        private static readonly FieldInfo _connectionIdField = typeof(HttpListenerRequest).GetField("m_ConnectionId", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly ConcurrentDictionary<ulong, CertSlot> _cache = new ConcurrentDictionary<ulong, CertSlot>();

        // poor man's cleanup this way
        private static DateTime _lastCertCleanup = DateTime.UtcNow;
        /// <summary>
        /// 0 when no sweep is running and 1 while one is; the CompareExchange below lets only one
        /// caller start a sweep.
        /// </summary>
        private static int _certCleanupSemaphore;

        /// <summary>
        /// Validates the certificate for the context. Allows to control the timings for the cache and make our own validation
        /// </summary>
        /// <param name="context">Owin Context</param>
        /// <param name="throwingValidator">validator that throws</param>
        /// <param name="cacheMethod">indicates how the cache will try to retrieve the cert. NoCache turns it off</param>
        /// <param name="inactivitySecs">time before the cert is gone if it doesn't get used. About 2 minutes is fine</param>
        /// <param name="ttlSecs">time before the cert is gone regardless of its use. About an hour is fine</param>
        /// <param name="logger">logger used for the sweepers</param>
        public static async Task<CertificateValidationResult> IsClientCertTrusted(this IOwinContext context, Func<X509Certificate2, Task> throwingValidator, ClientCertCacheMethod cacheMethod = ClientCertCacheMethod.NoCache, int inactivitySecs = 120, int ttlSecs = 3600, ILogger? logger = null)
        {
            var result = new CertificateValidationResult();

            ulong? key = null;
            // A key is produced only in ConnectionId mode with both the reflected field and the
            // HttpListener context present. Otherwise key stays null, and the cache is neither
            // read nor written.
            if (cacheMethod == ClientCertCacheMethod.ConnectionId && _connectionIdField != null)
            {
                var listenerContext = context.Get<System.Net.HttpListenerContext>("System.Net.HttpListenerContext");
                if (listenerContext != null)
                {
                    var listenerRequest = listenerContext.Request;
                    key = (ulong)(_connectionIdField.GetValue(listenerRequest));
                }
            }

            // A hit needs both deadlines still in the future. With the defaults, an entry stored
            // at t=0 s and used at t=90 s is served and its inactivity deadline moves to t=210 s,
            // while Expires stays at t=3600 s.
            if (key != null && _cache.TryGetValue(key.Value, out var cert) && cert.Until >= DateTime.UtcNow && cert.Expires >= DateTime.UtcNow)
            {
                cert.Until = DateTime.UtcNow + TimeSpan.FromSeconds(inactivitySecs);
                result.CName = cert.CName;
                // Thumbprint stays null on a hit because the slot keeps only the name.
                result.IsValid = true;
            }
            else
            {
                var clientCertificate = context.Get<X509Certificate2>("ssl.ClientCertificate");
                var err = context.Get<Exception>("ssl.ClientCertificateErrors");

                // Without a certificate the result is invalid, and the TLS error text, if there is
                // one, is appended to the message.
                if (clientCertificate == null)
                {
                    result.ErrorMsg = "ssl.ClientCertificate is null";
                    if (err != null)
                    {
                        result.ErrorMsg += ", ssl.ClientCertificateErrors is set to " + err.Message;
                    }
                    return result;
                }
                // Name and thumbprint are filled in before the remaining checks, so a caller can
                // report them even for a rejected certificate.
                result.CName = clientCertificate.GetNameInfo(X509NameType.SimpleName, false);
                result.Thumbprint = clientCertificate.Thumbprint;

                if (err != null)
                {
                    result.ErrorMsg = "ssl.ClientCertificateErrors is set to " + err.Message;
                    return result;
                }

                // The key usage check runs before the caller's validator, so the validator only
                // ever sees certificates marked for client authentication.
                if (!IsClientCertificate(clientCertificate))
                {
                    result.ErrorMsg = "Client Authentication key usage is not found";
                    return result;
                }

                try
                {
                    // The validator rejects only by throwing. Its message goes into ErrorMsg, and
                    // nothing is cached.
                    await throwingValidator(clientCertificate).ConfigureAwait(false);
                    result.IsValid = true;
                }
                catch (Exception ex)
                {
                    result.ErrorMsg = "Validator threw " + ex.Message;
                    return result;
                }

                // don't bother caching anything unless all the checks above pass
                if (cacheMethod != ClientCertCacheMethod.NoCache)
                {
                    // The slot is built for any caching mode but stored only when a connection key
                    // was found.
                    cert = new CertSlot
                    {
                        Expires = DateTime.UtcNow + TimeSpan.FromSeconds(ttlSecs),
                        Until = DateTime.UtcNow + TimeSpan.FromSeconds(inactivitySecs),
                        CName = result.CName
                    };
                    if (key != null)
                    {
                        _cache.AddOrReplace(key.Value, cert);
                    }
                }
            }

            // poor man's cache cleanup
            if (DateTime.UtcNow - _lastCertCleanup >= TimeSpan.FromMinutes(1))
            {
                // race condition won't matter
                if (Interlocked.CompareExchange(ref _certCleanupSemaphore, 1, 0) == 0)
                {
                    // The sweep runs off the request path and removes entries past either
                    // deadline; ConcurrentDictionary does not throw when entries are removed while
                    // it is being enumerated.
                    Task.Run(() =>
                    {
                        foreach (var kvp in _cache)
                        {
                            if ((DateTime.UtcNow > kvp.Value.Until || DateTime.UtcNow > kvp.Value.Expires))
                            {
                                _cache.TryRemove(kvp.Key, out _);
                            }
                        }
                        // The timestamp and the flag are reset only after the loop, so the next
                        // sweep can start no sooner than a minute after this one ends.
                        _lastCertCleanup = DateTime.UtcNow;
                        _certCleanupSemaphore = 0;
                        // ReSharper disable once ExplicitCallerInfoArgument
                    }).ContinueAsynchronously(logger, nameof(IsClientCertTrusted));
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the first enhanced key usage extension lists the client authentication
        /// usage; a certificate without that extension fails.
        /// </summary>
        private static bool IsClientCertificate(X509Certificate2 cert)
        {
            // Looked up by the OID of "Client Authentication": the friendly name differs between
            // platforms ("TLS Web Client Authentication" with OpenSSL).
            return cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault()?.EnhancedKeyUsages["1.3.6.1.5.5.7.3.2"] != null;
        }
    }
}
