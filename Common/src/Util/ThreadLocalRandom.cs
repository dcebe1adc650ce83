namespace Common.Util
{
    using System;

    /// <summary>
    /// A random number generator that any thread may use at any time.
    /// </summary>
    public static class ThreadLocalRandom
    {
        public static Random Instance => Random.Shared;
    }
}
