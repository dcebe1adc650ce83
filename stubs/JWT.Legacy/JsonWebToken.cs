// Stand-in for JWT's early static JsonWebToken.DecodeToObject, handed on to the served JWT package's decoder
// (HMAC SHA algorithms, as the token's header names them).

using JWT.Algorithms;
using JWT.Serializers;

namespace JWT
{
    public static class JsonWebToken
    {
        /// <summary>The token's payload as T; with verify, the signature is checked against key first.</summary>
        /// <exception cref="JWT.Exceptions.SignatureVerificationException">The signature does not match the key.</exception>
        public static T DecodeToObject<T>(string token, string key, bool verify = true)
        {
            var serializer = new JsonNetSerializer();
            var decoder = new JwtDecoder(serializer, new JwtValidator(serializer, new UtcDateTimeProvider()), new JwtBase64UrlEncoder(), new HMACSHAAlgorithmFactory());
            return decoder.DecodeToObject<T>(token, key, verify);
        }
    }
}
