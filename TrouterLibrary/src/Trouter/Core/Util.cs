/*
 * Static helpers used before and during connection handling: id validation, assembly metadata
 * reads, host address lookup, client-type naming for throttling, redirect decisions and failure
 * reporting. The one piece of shared state is a static SSL-throttle flag. ThrottleSslHandshakes
 * compares and sets that flag, and ApplySslThrottling reads its last set value to choose the netsh
 * setting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SocketIO.Sockets;
using TrouterLibrary.Trouter.BigData;
using Common.Sys;
using Common.Text;
using Common.Util;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.Core
{
    /// <summary>
    ///     Util utility for properties that are available before startup and are needed in constructors
    ///     of other singletons
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Allows 1 to 64 letters, digits, hyphens or underscores; \z anchors at the true end, so a
        /// trailing newline cannot pass as it could with $.
        /// </summary>
        private static readonly Regex _ccidRegex = new Regex(@"^[A-Za-z0-9\-_]{1,64}\z", RegexOptions.Compiled);

        public static string ValidateCcid(string rawCcid)
        {
            // A null id and any id failing the pattern both yield null, so callers need one null
            // check for absent or malformed ids.
            if (rawCcid == null)
                return null;
            // check that ccid is not malformed (could be used for log injection)
            return _ccidRegex.IsMatch(rawCcid) ? rawCcid : null;
        }

        /// <summary>
        ///     Gets the id portion of the guid attribute
        /// </summary>
        public static string ApplicationID
        {
            get
            {
                object[] attributes = typeof (Util).Assembly.GetCustomAttributes(typeof (GuidAttribute), true);
                // Takes the first GuidAttribute found; an assembly with none makes this index
                // throw.
                var attribute = (GuidAttribute) attributes[0];
                return attribute.Value;
            }
        }

        /// <summary>
        /// Reads the linker timestamp from the PE header of the calling assembly
        /// </summary>
        public static DateTime RetrieveLinkerTimestamp()
        {
            string filePath = Assembly.GetCallingAssembly().Location;
            // In a PE file, offset 60 holds the position of the PE header, and the linker
            // timestamp lies 8 bytes past it as seconds since 1970 UTC.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            var b = new byte[2048];
            using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // Only the first 2048 bytes are read, so the header position found at offset 60
                // must fall within them.
                s.Read(b, 0, 2048);
            }
            var linkerOffset = BitConverter.ToInt32(b, c_PeHeaderOffset);
            var secondsSince1970 = BitConverter.ToInt32(b, linkerOffset + c_LinkerTimestampOffset);
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds(secondsSince1970);
            // Adds only the whole hours of the local UTC offset; e.g. an offset of +5:30 adds 5
            // hours.
            dateTime = dateTime.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dateTime).Hours);
            return dateTime;
        }

        public static IPAddress LocalIPAddress()
        {
            return LookupHostAddress(Dns.GetHostName());
        }

        public static IPAddress LookupHostAddress(string hostname)
        {
            // Returns null when there is no network, when the lookup throws, or when the host has
            // no IPv4 address; otherwise the first IPv4 entry in lookup order wins.
            if (!NetworkInterface.GetIsNetworkAvailable())
                return null;

            try
            {
                var host = Dns.GetHostEntry(hostname);
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Derives the Trouter Client's type (e.g. "Skype_For_Business_Client") from the clients application and platform values.
        /// Used for throttling clients by channelId/Route (ccid or messagingEndpointId)
        /// </summary>
        public static string GetTrouterClientType(string application, string buildPlatform)
        {
            if (application == "SkyLib")
            {
                // SkyLib clients are split by platform; e.g. platform Android gives
                // SkyLib_Android, and a blank platform gives SkyLib_MissingPlatform.
                return "SkyLib_" + (!string.IsNullOrWhiteSpace(buildPlatform) ? buildPlatform : "MissingPlatform");
            }

            return !string.IsNullOrWhiteSpace(application) ? application : "MissingApplication";
        }

        public static string GetTrouterClientType(TrouterClientHeader header)
        {
            return header != null ? Util.GetTrouterClientType(header.UserApplication, header.Platform) : "Unknown";
        }

        public static bool IsRedirectNeeded(long drainConnectedBeforeTimestampMsec, string drainAllConnectionsHost, ref string redirectHost, Regex redirectRegex, string userAgentHeader)
        {
            // A redirect host plus a user agent matching the regex is checked first; a null user
            // agent is matched as an empty string.
            var isRedirectNeeded = !string.IsNullOrWhiteSpace(redirectHost) && redirectRegex != null &&
                                   redirectRegex.IsMatch(userAgentHeader ?? string.Empty);

            if (!isRedirectNeeded)
            {
                if (drainConnectedBeforeTimestampMsec > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
                    !string.IsNullOrEmpty(drainAllConnectionsHost))
                {
                    isRedirectNeeded = true;
                    redirectHost = $"https://{drainAllConnectionsHost}";
                }
            }

            return isRedirectNeeded;
        }

        private static bool _sslThrottleEnabled = false;
        public static void ThrottleSslHandshakes(int minSslThrottle, int maxSslThrottle, bool enabled = true)
        {
            // Asking for the current state does nothing, so netsh runs only on a change; the flag
            // starts false.
            if (Util._sslThrottleEnabled == enabled)
                return;

            Util._sslThrottleEnabled = enabled;
            Util.ApplySslThrottling(minSslThrottle, maxSslThrottle);
        }

        public static void ApplySslThrottling(int minSslThrottle, int maxSslThrottle)
        {
            // Enabled picks the min value and disabled the max; a value of zero or less deletes
            // the setting instead of adding one.
            var value = _sslThrottleEnabled ? minSslThrottle : maxSslThrottle;

            string output, error;

            Shell.Execute("netsh", (value > 0) ? $"http add setting settingtype=sslthrottle value={value}" :
                                                 "http delete setting settingtype=sslthrottle", out output, out error);
        }

        /// <summary>
        /// Send Failed Connection Attempt metric and log for BigData table as failed request
        /// This event is used for looking for any client going into a reconnect loop
        /// </summary>
        internal static void SendFailedConnectionAttempt(FailedConnectionAttemptMetric failedConnectionAttemptMetric, IBigDataClient bigDataClient, 
            IHandshakeRequest request, string ccid, string apiVersion, System.Net.HttpStatusCode statusCode, string info, 
            TrouterClientHeader clientHeader = null, string detail = null, string failConnectReason = "handshake", string username = null)
        {
            // The status code is sent as its number, e.g. 410 for Gone, and the address family as
            // IPv4, IPv6 or unknown.
            failedConnectionAttemptMetric.Add(1, info, ((int) statusCode).ToString(), apiVersion,
                GetAddressFamily(request.IsRemoteIpV6));
             
            // The correlation id and attempt count come from headers first, falling back to the
            // cor_id and con_num query values.
            bigDataClient.SendFailedHandshakeAttemptEvent(request.Header("X-ClientCorrelationId") ?? request.Query("cor_id"),
                                                          request.Header("X-ConnectionAttempts") ?? request.Query("con_num"),
                                                          ccid, apiVersion, request.RemoteIpAddress, request.IsRemoteIpV6, failConnectReason, statusCode,
                                                          info, detail, 
                                                          clientHeader,
                                                          request.UnverifiedTenantId(),
                                                          username,
                                                          request.Query("epid"));
        }

        private static string GetAddressFamily(bool? ipv6)
        {
            return ipv6 == null ? "unknown" : (ipv6.Value ? "IPv6" : "IPv4");
        }
    }
}
