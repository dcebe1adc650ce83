using System.CodeDom.Compiler;
using System.Collections.Concurrent;

namespace Microsoft.Skype.Identity.Skypetoken.Abstractions.Exceptions;

internal static class SkypetokenErrorCodeExtensions
{
    [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    private static readonly string[] __ToInvariantString_LookupArray = new string[12] { "InvalidFormat", "MissingOrInvalidField", "TokenExpired", "KeyCertificateNotFound", "InvalidSignature", "SkypetokenRevoked", "MissingRequiredScope", "AuthenticationPolicyViolation", "NotAllowedSkypeIdNamespace", "NotAllowedRegion", "InvalidAcsResource", "InvalidMimeType" };
    [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    private static ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;
    private static volatile int __ToInvariantString_ApproximateCacheCount;
    [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
    public static string ToInvariantString(this SkypetokenErrorCode value)
    {
        uint ordinal = (uint)(int)value;
        if (ordinal < (ulong)__ToInvariantString_LookupArray.Length)
        {
            return __ToInvariantString_LookupArray[ordinal];
        }

        if (__ToInvariantString_CacheDictionary == null)
        {
            __ToInvariantString_CacheDictionary = new ConcurrentDictionary<int, string>();
        }

        string cached;
        if (__ToInvariantString_CacheDictionary.TryGetValue((int)ordinal, out cached))
        {
            return cached;
        }

        string text = value.ToString();
        if (__ToInvariantString_ApproximateCacheCount < 256)
        {
            global::System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
            __ToInvariantString_CacheDictionary[(int)ordinal] = text;
        }

        return text;
    }
}
