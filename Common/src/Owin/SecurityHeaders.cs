using Microsoft.Owin;

namespace Common.Owin
{
    /// <summary>
    /// Headers that tell browsers to use HTTPS only, not to guess content types and not to frame
    /// the responses.
    /// </summary>
    public static class SecurityHeaders
    {
        public static void AddSecurityHeaders(IOwinContext context)
        {
            IHeaderDictionary headers = context.Response.Headers;
            headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"] = "DENY";
        }
    }
}
