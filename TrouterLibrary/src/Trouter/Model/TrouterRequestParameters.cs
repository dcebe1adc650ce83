/*
 * Gathers the string keys under which request parameters are read or written, so every part of the
 * library names each key through one shared constant.
 */
namespace TrouterLibrary.Trouter.Model
{
    public static class TrouterRequestParameters
    {
        /// <summary>
        /// Being const, each value is copied into calling assemblies at compile time, so changing a
        /// key means rebuilding every assembly that uses it, or their keys will differ.
        /// </summary>
        public const string TROUTER_CLIENT_CORRELATION_ID = "cor_id";
        public const string TROUTER_CLIENT_CONNECTION_ATTEMPTS = "con_num";
        public const string TROUTER_CCID = "ccid";
        public const string TROUTER_DOMAIN = "dom";
        public const string TROUTER_CLIENT = "trouter-client";
        public const string TROUTER_CLIENT_ABBREV = "tc";
        public const string TROUTER_SIGNATURE = "sig";
        public const string TROUTER_SIGNED_RESOURCE = "sr";
        public const string TROUTER_SIGNED_START = "st";
        public const string TROUTER_SIGNED_EXPIRY = "se";
        public const string TROUTER_ISSUER = "issuer";
        public const string TROUTER_SIGNED_PERMISSIONS = "sp";
        public const string TROUTER_SIGNED_CAE = "scae";
        public const string TROUTER_VERSION = "v";
        public const string TROUTER_EPID = "epid";
        public const string TROUTER_USER_ACTIVITY = "userActivity";
    }
}
