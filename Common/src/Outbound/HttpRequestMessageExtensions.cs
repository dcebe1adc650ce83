/*
 * Joins the request's MS-CV header values with ", " into one string, or returns an empty string
 * when the header is absent.
 */
using System.Net.Http;

namespace Common.Outbound
{
    internal static class HttpRequestMessageExtensions
    {
        public static string GetCorrelationVector(this HttpRequestMessage message)
        {
            if (!message.Headers.TryGetValues("MS-CV", out var values))
            {
                return string.Empty;
            }

            return string.Join(", ", values);
        }
    }
}
