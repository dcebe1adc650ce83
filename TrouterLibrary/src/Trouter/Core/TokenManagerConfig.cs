using System;

namespace TrouterLibrary.Trouter.Core
{
    public class TokenManagerConfig
    {
        /// <summary>
        /// Upper bound enforced by the NumberOfPastDaysAccepted setter.
        /// </summary>
        public const int TokenAcceptedDaysMax = 30;
        /// <summary>
        /// days to accept authentication tokens (and have them in memory)
        /// - valid token time validity is 24 hours
        /// - clients do not generate signatures in advance
        /// - 30 days past is for future-proofing
        /// </summary>
        private int _keyCount;

        private string _hmac;
        private long _rollover;

        public TokenManagerConfig()
        {
            NumberOfPastDaysAccepted = TokenManagerConfig.TokenAcceptedDaysMax;
            // rollover at 12h:
            Rollover = 12*60*60*1000;
            Hmac = "HMACSHA256";
            AddUsernameHashToSignedResource = true;
        }

        public bool AddUsernameHashToSignedResource { get; set; }

        public int NumberOfPastDaysAccepted
        {
            get { return _keyCount; }
            // Clamped to the range 2..30. For example, 0 becomes 2 and 45 becomes 30.
            set { _keyCount = Math.Min(Math.Max(2, value), TokenManagerConfig.TokenAcceptedDaysMax); }
        }

        public string Hmac
        {
            get { return _hmac; }
            // A null or empty value falls back to HMACSHA256.
            set { _hmac = string.IsNullOrEmpty(value) ? "HMACSHA256" : value; }
        }

        public long Rollover
        {
            get { return _rollover; }
            // Milliseconds, at least 1.
            set { _rollover = Math.Max(1, value); }
        }
    }
}
