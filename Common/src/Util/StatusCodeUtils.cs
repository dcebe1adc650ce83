namespace Common.Util
{
    /// <summary>
    /// Container for HTTP status codes utils.
    /// </summary>
    public static class StatusCodeUtils
    {
        /// <summary>
        /// Checks response status code to be one of success response codes.
        /// </summary>
        /// <param name="statusCode">Status code to check.</param>
        /// <returns>True if the status code is in the 2xx range, false otherwise.</returns>
        public static bool IsSuccessStatusCode(int statusCode)
        {
            // Bounds are inclusive, so 200 and 299 both count as success while 300 does not.
            return statusCode is >= 200 and <= 299;
        }
    }
}
