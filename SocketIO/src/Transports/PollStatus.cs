namespace SocketIO.Transports
{
    /// <summary>
    /// How the wait of a long poll ended.
    /// </summary>
    public enum PollStatus
    {
        /// <summary>Data was queued for the client.</summary>
        SendingData,

        /// <summary>LongPollDuration passed with nothing to send.</summary>
        TimedOut,

        /// <summary>The client went away.</summary>
        CallCancelled,

        /// <summary>Another poll was already waiting.</summary>
        OverlappingPoll,

        /// <summary>The transport was disconnected.</summary>
        Disconnected,
    }
}
