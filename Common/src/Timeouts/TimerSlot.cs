namespace Common.Timeouts
{
    /// <summary>
    /// Represents a timer object to be stored in the MassTimer's heap
    /// </summary>
    /// <typeparam name="T">The type of the timed object</typeparam>
    internal sealed class TimerSlot<T>
    {
        /// <summary>
        /// The timed object
        /// </summary>
        public T Item;

        /// <summary>
        /// Ticks of the timed object's expiration time
        /// </summary>
        public long When;
    }
}
