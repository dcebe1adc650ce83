/*
 * Bit flags for upsert outcomes that can be combined with |, plus an IsSet helper for testing
 * them.
 */
using System;

namespace TrouterLibrary.Forwarder.UserActivity
{
    [Flags]
    public enum UserActivityUpsertResults
    {
        None = 0,
        VersionOutOfSync = 1,
        StateChange = 2,
        TrouterChange = 4,
        ConnectionReestablished = 8,
        SendingDue = 16
    }

    public static class UserActivityUpsertResultsExtensions
    {
        /// <summary>
        /// True only when every bit of flag is set: StateChange|SendingDue (18) contains SendingDue
        /// (16), and IsSet with None always returns true.
        /// </summary>
        public static bool IsSet(this UserActivityUpsertResults @enum, UserActivityUpsertResults flag) => (@enum & flag) == flag;
    }
}
