using System;
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Common.Pooling;
using Common.Text;
using Common.Util;

using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Common.DataStructures;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Core
{
    /// <summary>
    /// HMAC token signing and verification.
    /// Tokens have time validity.
    /// </summary>
    public class TokenManager : ITokenManager, IDisposable
    {
        #region For unittests

        protected readonly TokenManagerConfig _config;
        protected readonly byte[] _secret;

        /// <summary>
        /// Runs on the rollover timer's thread. Tomorrow's key is added before old ones are dropped
        /// so that tokens issued just after midnight UTC always find a key; the cleared day is the
        /// one just older than the accepted window.
        /// </summary>
        protected void RollKeys(int daysFromEpoch)
        {
            //order matters here - keep 'adding' and 'removing' together
            GenerateKeys(daysFromEpoch + 1);
            _hmacSpecificForDate.Clear(daysFromEpoch - _config.NumberOfPastDaysAccepted - 1);

            _logger.LogTrace("Rolled token generation keys to {daysFromEpoch}", daysFromEpoch);
        }


        /// <summary>
        /// Returns null when no key is held for the day, which callers treat as an expired or
        /// forged token. The HMAC input is day (4 bytes), instance id (2), id (id.Count) and,
        /// optionally, a 32-byte username hash.
        /// </summary>
        protected byte[] GenerateDigest(bool withUsernameHash, int daysFromEpoch, ushort instanceId, ArraySegment<byte> id, byte[] usernameHash)
        {
            if (!_hmacSpecificForDate.ContainsKey(daysFromEpoch))
            {
                _logger.LogTrace("Wrong 'daysFromEpoch' in GenerateDigest {daysFromEpoch}", daysFromEpoch);
                return null;
            }

            // we take the HMAC and put it back to the 'pool' when hash generation is ready
            // this allows us to not regenerate the HMAC in repeated calls (and not lock the bag for too long)
            // in worst case the bag is empty and we create a new HMAC; in the worst case scenario we GC
            // a bag instance at the correct key rollover
            HMAC hmac;
            // A day that is still in the bag can be missing an idle HMAC when several calls run at
            // once. In that case a fresh one is derived from the same day key, so the digest is
            // identical.
            if (!_hmacSpecificForDate.TryTake(daysFromEpoch, out hmac))
                hmac = CreateHmac(CreateDerivativeSecret(daysFromEpoch));

            byte[] digest;

            // When the flag is set, the username hash must be exactly 32 bytes. A null hash with
            // the flag set fails here with an exception.
            if (withUsernameHash && usernameHash.Length != _sha256Size)
                throw new Exception("Username is not specified");

            using (var temp = _bufferSlab.TakeSegment())
            {
                var buffer = temp.Array;

                // generate signature
                var offset = temp.Offset;
                // BitConverter uses machine byte order, so tokens only verify on nodes with the
                // same endianness.
                Buffer.BlockCopy(BitConverter.GetBytes(daysFromEpoch), 0, buffer, offset, _intSize);
                offset += _intSize;
                Buffer.BlockCopy(BitConverter.GetBytes(instanceId), 0, buffer, offset, _ushortSize);
                offset += _ushortSize;
                Buffer.BlockCopy(id.Array, id.Offset, buffer, offset, id.Count);
                offset += id.Count;
                if (withUsernameHash)
                {
                    Buffer.BlockCopy(usernameHash, 0, buffer, offset, usernameHash.Length);
                    offset += usernameHash.Length;
                }

                // Only the bytes written into the slab segment are hashed, from its offset up to
                // the current write position.
                digest = hmac.ComputeHash(buffer, temp.Offset, offset - temp.Offset);

                // The HMAC goes back into the bag only after a successful hash. If ComputeHash
                // throws, the instance is dropped rather than reused.
                _hmacSpecificForDate.Add(daysFromEpoch, hmac);
            }

            return digest;
        }
        #endregion

        #region Private members - security-sensitive, do not expose

        /// <summary>
        /// Pooled 64-byte buffers hold the unprotected master key only briefly; they are cleared
        /// when returned.
        /// </summary>
        private static readonly ArrayPool<byte> _arrayPool = ArrayPool<byte>.Create(64, 32);
        private const int _bufferSlabSize = 128;
        private const int _secondsPerDay = 60 * 60 * 24;
        private const int _idSize = 16;
        private const int _intSize = sizeof(Int32);
        private const int _ushortSize = sizeof(UInt16);
        private const int _sha256Size = 32;
        private const int _digestSize = _sha256Size;
        /// <summary>
        /// 4 + 2 + 16 + 32 = 54 bytes, which Base64Url-encodes to 72 characters. With the username
        /// hash it is 54 + 32 = 86 bytes.
        /// </summary>
        private const int _signatureSize = _intSize + _ushortSize + _idSize + _digestSize;
        private const int _signatureWithUsernameHashSize = _signatureSize + _sha256Size;
        private const int _signatureKeyLength = 64;


        // specific key/hmac generation is done by adding daysFromEpoch (no-padding) while
        // stored as an unsigned blob
        private readonly ConcurrentKeyedBag<int, HMAC> _hmacSpecificForDate = new ConcurrentKeyedBag<int, HMAC>();

        #endregion

        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly BufferSlab<byte> _bufferSlab;

        // used to separate the generation of secret by omission to another purpose
        private static readonly byte[] _derivativeKeyPurpose = Encoding.UTF8.GetBytes("Trouter-SessionId-Sign");

        /// <summary>
        /// The key must be Base64 that decodes to exactly 64 bytes, or construction throws. Keys
        /// are created for tomorrow and for today back through NumberOfPastDaysAccepted; with the
        /// default of 30 that is 32 keys.
        /// </summary>
        public TokenManager(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, string connectionIdSignatureKey, ushort instanceId, TokenManagerConfig config = null)
        {
            _logger = loggerFactory.CreateLogger("TokenMgr");
            _config = config ?? new TokenManagerConfig();
            _secret = GenerateSecret(connectionIdSignatureKey);
            _instanceId = instanceId;
            _bufferSlab = new BufferSlab<byte>(_bufferSlabSize, 512);
            _logger.LogTrace("TokenManager initialized {_config}", Newtonsoft.Json.JsonConvert.SerializeObject(_config));

            // Day number is Unix seconds divided by 86400, so days change at midnight UTC.
            var daysFromEpoch = (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds()/_secondsPerDay;
            GenerateKeys(daysFromEpoch + 1);
            for (int i = 0; i <= _config.NumberOfPastDaysAccepted; i++)
            {
                var currentDayKeyToGenerate = daysFromEpoch - i;
                GenerateKeys(currentDayKeyToGenerate);
            }

            // Rollover is in milliseconds; the default of 12 h means tomorrow's key exists well
            // before midnight.
            _rolloverTimer = new Timer(_ =>
            {
                var t = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() / _secondsPerDay;
                RollKeys(t);
            }, null, _config.Rollover, _config.Rollover);
        }

        #region Secret and digest generation

        /// <summary>
        /// secret is the 64-byte decoded connectionIdSignatureKey, kept protected in memory
        /// </summary>
        private byte[] GenerateSecret(string connectionIdSignatureKey)
        {
            var secret = Convert.FromBase64String(connectionIdSignatureKey);
            if (secret.Length != _signatureKeyLength)
            {
                throw new Exception($"Wrong length of ConnectionIdSignatureKey = {secret.Length}");
            }
            // The secret stays encrypted in process memory and is only unprotected in a temporary
            // copy inside CreateDerivativeSecret.
            ProtectedMemory.Protect(secret, MemoryProtectionScope.SameProcess);
            return secret;
        }


        /// <summary>
        /// generate all the current keys
        /// </summary>
        private void GenerateKeys(int daysFromEpoch)
        {
            _hmacSpecificForDate.Add(daysFromEpoch, CreateHmac(CreateDerivativeSecret(daysFromEpoch)));
        }

        /// <summary>
        /// given the date (days from epoch) generate a derivative secret from the master key
        /// the same is generated when verifying tokens
        /// </summary>
        private byte[] CreateDerivativeSecret(int daysFromEpoch)
        {
            using (var temp = _bufferSlab.TakeSegment())
            {
                var buffer = temp.Array;
                var offset = temp.Offset;

                // 1
                buffer[offset] = 0x01;
                offset += 1;

                // Trouter-SessionId-Sign
                Buffer.BlockCopy(_derivativeKeyPurpose, 0, buffer, offset, _derivativeKeyPurpose.Length);
                offset += _derivativeKeyPurpose.Length;

                // 0x00
                buffer[offset] = 0x00;
                offset += 1;

                // DayKey bytes
                Buffer.BlockCopy(BitConverter.GetBytes(daysFromEpoch), 0, buffer, offset, _intSize);
                offset += _intSize;

                // 0x20 = 256 bits / 8 bits = 32 bytes
                buffer[offset] = 0x20;
                offset += 1;

                var secretUnprotected = _arrayPool.Rent(_signatureKeyLength);

                try
                {

                    // A copy is unprotected so that _secret itself stays protected; the rented
                    // array is cleared on return in the finally block.
                    Array.Copy(_secret, secretUnprotected, _signatureKeyLength);
                    ProtectedMemory.Unprotect(secretUnprotected, MemoryProtectionScope.SameProcess);

                    using (HMAC hmac = CreateHmac(secretUnprotected))
                    {
                        return hmac.ComputeHash(buffer, temp.Offset, offset - temp.Offset);
                    }
                }
                finally
                {
                    _arrayPool.Return(secretUnprotected, true);
                }
            }
        }

        private HMAC CreateHmac(byte[] secret)
        {
            // HMAC.Create returns null for an unknown algorithm name, which then fails on the Key
            // assignment.
            var hmac = HMAC.Create(_config.Hmac);
            hmac.Key = secret;
            return hmac;
        }

        #endregion

        public string GenerateId()
        {
            // The id is the 16 bytes of a new GUID encoded as Base64Url, 22 characters.
            return Base64Url.Encode(Guid.NewGuid().ToByteArray(), 0, _idSize);
        }

        /// <summary>
        /// Returns null for a null or empty id. A FormatException from a malformed id is rethrown
        /// to the caller. A username hash is signed only when one is given and config allows it.
        /// </summary>
        public string GenerateToken(string inputId, byte[] usernameHash)
        {
            if (string.IsNullOrEmpty(inputId))
            {
                return null;
            }

            // the digest is in form:
            //
            // days since Epoch: int + instanceId: short + id: array + <userNameHash:array> + hmac(days since epoch + id + instanceId + [userNameHash])
            // generate signatureObj string:
            // days since Epoch: int + instanceId: short + id: array + signature: array
            // we need initial buffer to generate the hmac code on signatureObj

            var addUsernameHashToDigest = usernameHash != null && _config.AddUsernameHashToSignedResource;
            using (var temp = _bufferSlab.TakeSegment())
            {
                var buffer = temp.Array;
                try
                {
                    // Only the first 16 decoded bytes are used; fewer than 16 makes BlockCopy
                    // throw.
                    Buffer.BlockCopy(Base64Url.Decode(inputId), 0, buffer, temp.Offset, _idSize);
                }
                catch (FormatException)
                {
                    _logger.LogTrace("GenerateToken with invalid inputId {inputId}", inputId);
                    throw;
                }

                var daysFromEpoch = (int) DateTimeOffset.UtcNow.ToUnixTimeSeconds()/_secondsPerDay;
                var digest = GenerateDigest(addUsernameHashToDigest, daysFromEpoch, _instanceId, new ArraySegment<byte>(buffer, temp.Offset, _idSize), usernameHash);
                if (digest == null)
                {
                    throw new Exception($"Fatal error - TokenManager doesn't contain HMAC for today ({daysFromEpoch})");
                }

                using (var signatureTemp = _bufferSlab.TakeSegment())
                {
                    var signatureBuffer = signatureTemp.Array;

                    var offset = signatureTemp.Offset;
                    Buffer.BlockCopy(BitConverter.GetBytes(daysFromEpoch), 0, signatureBuffer, offset, _intSize);
                    offset += _intSize;
                    Buffer.BlockCopy(BitConverter.GetBytes(_instanceId), 0, signatureBuffer, offset, _ushortSize);
                    offset += _ushortSize;

                    Buffer.BlockCopy(buffer, temp.Offset, signatureBuffer, offset, _idSize);
                    offset += _idSize;

                    if (addUsernameHashToDigest)
                    {
                        Buffer.BlockCopy(usernameHash, 0, signatureBuffer, offset, usernameHash.Length);
                        offset += usernameHash.Length;
                    }

                    Buffer.BlockCopy(digest, 0, signatureBuffer, offset, digest.Length);
                    // The length covers the header, id and optional hash (offset minus start) plus
                    // the 32-byte digest.
                    return Base64Url.Encode(signatureBuffer, signatureTemp.Offset, offset - signatureTemp.Offset + digest.Length);
                }
            }
        }

        /// <summary>
        /// given token verify hash and extract client id
        /// </summary>
        /// <returns>id part of the token, username hash if included, isWrongNode flag</returns>
        public (string inputId, byte[] usernameHash, bool isWrongNode) ExtractId(string token)
        {
            if (token == null)
            {
                return (null, null, false);
            }

            byte[] signature;
            try
            {
                signature = Base64Url.Decode(token);
            }
            catch (FormatException ex)
            {
                _logger.LogTrace("ExtractId invalid token {token}. {Message}", token, ex.Message);
                return (null, null, false);
            }

            // Only the two exact lengths, 54 and 86 bytes, are accepted. The length alone decides
            // whether a username hash is present.
            if (signature.Length != _signatureSize && signature.Length != _signatureWithUsernameHashSize)
            {
                _logger.LogTrace("ExtractId invalid token length {token}", token);
                return (null, null, false);
            }

            // now validate the token

            var hasUsernameHash = signature.Length == _signatureWithUsernameHashSize;
            var usernameHashSize = hasUsernameHash ? _sha256Size : 0;
            bool wrongNode = false;

            // the digest is in form:
            //
            // days since Epoch: int + instanceId: short + id: array + <userNameHash:array> + hmac(days since epoch + id + instanceId + [userNameHash])
            // validate signature - reverse order of generation
            var epochDay = BitConverter.ToInt32(signature, 0);

            // make sure the ccid instance ID is the same as the node that is trying to handle the connect for it
            var instanceId = BitConverter.ToUInt16(signature, _intSize);
            if (instanceId != _instanceId)
            {
                _logger.LogDebug("ConnectionId {token} is from different node {instance}", token, instanceId);
                wrongNode = true;
            }

            // build signature
            var id = new ArraySegment<byte>(signature, _intSize + _ushortSize, _idSize);

            byte[] usernameHash = null;
            if (hasUsernameHash)
            {
                usernameHash = new byte[_sha256Size];
                Array.Copy(signature, _intSize + _ushortSize + _idSize, usernameHash, 0, _sha256Size);
            }
            var signatureToVerify = new ArraySegment<byte>(signature, _intSize + _ushortSize + _idSize + usernameHashSize, signature.Length - (_intSize + _ushortSize + _idSize + usernameHashSize));

            // generate and validate digest
            var signatureHash = GenerateDigest(hasUsernameHash, epochDay, instanceId, id, usernameHash);
            // A constant-time compare avoids leaking how many leading bytes matched.
            if (signatureHash != null && signatureHash.SequenceConstTimeEqual(signatureToVerify))
            {
                return (Base64Url.Encode(id.Array, id.Offset, id.Count), usernameHash, wrongNode);
            }

            _logger.LogTrace("Provided hash does not match calculated for token {token}", token);

            return (null, null, wrongNode);
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing only stops key rollover; the held HMACs are not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _rolloverTimer.Dispose();
                }
            }
            _disposed = true;
        }

        private bool _disposed;
        private readonly Timer _rolloverTimer;
        private readonly ushort _instanceId;

        #endregion

    }
}
