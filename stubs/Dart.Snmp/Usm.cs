// Stands in for Dart.Snmp's SNMPv3 security (User, protocol enums, the agent's authoritative engine):
// the User-based Security Model of RFC 3414 (discovery, time window, HMAC-MD5-96 / HMAC-SHA-96,
// password-to-key localisation, DES-CBC) and AES-128-CFB of RFC 3826, in the message format of RFC 3412.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dart.Snmp
{
    // Values as stored in the settings: None 0, MD5 1, SHA 2.
    public enum AuthenticationProtocolType
    {
        None = 0,
        MD5 = 1,
        SHA = 2
    }

    // Values as stored in the settings: None 0, DES 1, AES-128 3.
    public enum PrivateProtocolType
    {
        None = 0,
        DES = 1,
        AES128 = 3
    }

    public class User
    {
        private readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>();

        public User(string name, string authenticationPassword, AuthenticationProtocolType authenticationProtocol,
            string privacyPassword, PrivateProtocolType privacyProtocol)
        {
            if (!Enum.IsDefined(authenticationProtocol) || !Enum.IsDefined(privacyProtocol))
            {
                throw new ArgumentOutOfRangeException(nameof(privacyProtocol), "unsupported SNMPv3 protocol");
            }
            Name = name ?? "";
            AuthenticationPassword = authenticationPassword;
            AuthenticationProtocol = authenticationProtocol;
            PrivacyPassword = privacyPassword;
            PrivacyProtocol = privacyProtocol;
        }

        public string Name { get; }
        public AuthenticationProtocolType AuthenticationProtocol { get; }
        public PrivateProtocolType PrivacyProtocol { get; }
        internal string AuthenticationPassword { get; }
        internal string PrivacyPassword { get; }

        // msgFlags of this user's security level (privacy needs authentication).
        internal byte Level => (byte)(AuthenticationProtocol == AuthenticationProtocolType.None ? 0
            : PrivacyProtocol == PrivateProtocolType.None ? 1 : 3);

        // Localised key (RFC 3414 A.2) of the authentication or privacy password for an engine.
        internal byte[] Key(bool privacy, byte[] engineId)
        {
            string cacheKey = (privacy ? "p" : "a") + Convert.ToHexString(engineId);
            lock (_keys)
            {
                if (!_keys.TryGetValue(cacheKey, out byte[] key))
                {
                    key = Usm.LocalizeKey(privacy ? PrivacyPassword : AuthenticationPassword, AuthenticationProtocol, engineId);
                    _keys[cacheKey] = key;
                }
                return key;
            }
        }
    }

    public class Engine
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public byte[] Id { get; set; } = RandomNumberGenerator.GetBytes(12);
        public Dictionary<string, User> Users { get; } = new Dictionary<string, User>();
        internal int Boots => 1;
        internal int Time => (int)_clock.Elapsed.TotalSeconds;
        // usmStats counters 1..6 (unsupportedSecLevels ... decryptionErrors).
        internal long[] Stats { get; } = new long[7];

        internal User FindUser(string name)
        {
            lock (Users)
            {
                return Users.TryGetValue(name, out User user) ? user : null;
            }
        }
    }

    public class AgentSecurity
    {
        public Engine AuthoritativeEngine { get; } = new Engine();
    }

    internal static class Usm
    {
        private const int UnsupportedSecLevels = 1, NotInTimeWindows = 2, UnknownUserNames = 3,
            UnknownEngineIds = 4, WrongDigests = 5, DecryptionErrors = 6;
        private static long _salt = RandomNumberGenerator.GetInt32(int.MaxValue);

        internal static byte[] LocalizeKey(string password, AuthenticationProtocolType protocol, byte[] engineId)
        {
            byte[] pw = Encoding.UTF8.GetBytes(password ?? "");
            if (pw.Length == 0)
            {
                throw new ArgumentException("SNMPv3 password is empty");
            }
            var name = protocol == AuthenticationProtocolType.SHA ? HashAlgorithmName.SHA1 : HashAlgorithmName.MD5;
            using (IncrementalHash hash = IncrementalHash.CreateHash(name))
            {
                var block = new byte[64];
                int index = 0;
                for (int count = 0; count < 1048576; count += 64)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        block[i] = pw[index++ % pw.Length];
                    }
                    hash.AppendData(block);
                }
                byte[] ku = hash.GetHashAndReset();
                hash.AppendData(ku);
                hash.AppendData(engineId);
                hash.AppendData(ku);
                return hash.GetHashAndReset();
            }
        }

        private static byte[] Mac(User user, byte[] engineId, byte[] data)
        {
            byte[] key = user.Key(false, engineId);
            byte[] mac = user.AuthenticationProtocol == AuthenticationProtocolType.SHA
                ? HMACSHA1.HashData(key, data) : HMACMD5.HashData(key, data);
            return mac.Take(12).ToArray();
        }

        private static byte[] Crypt(bool encrypt, User user, byte[] engineId, int boots, int time, byte[] salt, byte[] input)
        {
            byte[] key = user.Key(true, engineId);
            if (user.PrivacyProtocol == PrivateProtocolType.DES)
            {
                using (DES des = DES.Create())
                {
                    des.Key = key.Take(8).ToArray();
                    byte[] iv = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
                    if (encrypt)
                    {
                        Array.Resize(ref input, (input.Length + 7) / 8 * 8);
                        return des.EncryptCbc(input, iv, PaddingMode.None);
                    }
                    return des.DecryptCbc(input, iv, PaddingMode.None);
                }
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = key.Take(16).ToArray();
                byte[] feedback = BigEndian(boots).Concat(BigEndian(time)).Concat(salt).ToArray();
                var output = new byte[input.Length];
                for (int off = 0; off < input.Length; off += 16)
                {
                    byte[] stream = aes.EncryptEcb(feedback, PaddingMode.None);
                    int n = Math.Min(16, input.Length - off);
                    for (int i = 0; i < n; i++)
                    {
                        output[off + i] = (byte)(input[off + i] ^ stream[i]);
                    }
                    feedback = (encrypt ? output : input).Skip(off).Take(16).ToArray();
                }
                return output;
            }
        }

        private static byte[] BigEndian(long v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        // SNMPv3 message of the authoritative engine: { 3, globalData, usmParameters, scopedPDU }.
        internal static byte[] Encode(Message m, Engine engine)
        {
            User user = m.Security.User;
            byte flags = (byte)((m.Security.Flags ?? (user != null ? user.Level : 0)) & 3);
            bool auth = (flags & 1) != 0, priv = (flags & 2) != 0;
            byte[] engineId = engine.Id;
            int boots = engine.Boots, time = engine.Time;
            byte[] msgData = Ber.Seq(Ber.Sequence, Ber.Octets(m.Security.ContextEngineId ?? engineId),
                Ber.Octets(m.Security.ContextName), m.EncodePdu());
            byte[] salt = Array.Empty<byte>();
            if (priv)
            {
                long n = Interlocked.Increment(ref _salt);
                salt = user.PrivacyProtocol == PrivateProtocolType.DES
                    ? BigEndian(boots).Concat(BigEndian(n)).ToArray()
                    : BigEndian(n >> 32).Concat(BigEndian(n)).ToArray();
                msgData = Ber.Octets(Crypt(true, user, engineId, boots, time, salt, msgData));
            }
            byte[][] usmParts =
            {
                Ber.Octets(engineId), Ber.Int(boots), Ber.Int(time),
                Ber.Octets(Encoding.UTF8.GetBytes(user != null ? user.Name : "")),
                Ber.Octets(auth ? new byte[12] : null), Ber.Octets(salt)
            };
            byte[] usm = Ber.Seq(Ber.Sequence, usmParts);
            byte[] version = Ber.Int((int)SnmpVersion.Three);
            int msgId = m.Security.MsgId != 0 ? m.Security.MsgId : m.RequestId & 0x7FFFFFFF;
            byte[] global = Ber.Seq(Ber.Sequence, Ber.Int(msgId), Ber.Int(65507), Ber.Octets(new[] { flags }), Ber.Int(3));
            byte[] usmOctets = Ber.Octets(usm);
            byte[] whole = Ber.Seq(Ber.Sequence, version, global, usmOctets, msgData);
            if (auth)
            {
                int bodyLength = version.Length + global.Length + usmOctets.Length + msgData.Length;
                int offset = Ber.HeaderLength(bodyLength) + version.Length + global.Length + Ber.HeaderLength(usm.Length)
                    + Ber.HeaderLength(usmParts.Sum(p => p.Length)) + usmParts.Take(4).Sum(p => p.Length) + 2;
                Array.Copy(Mac(user, engineId, whole), 0, whole, offset, 12);
            }
            return whole;
        }

        // Processes an incoming SNMPv3 message (RFC 3414 3.2). Returns the request, or null with a
        // Report to send back (when reportable) if the security checks fail.
        internal static RequestMessage Decode(BerReader msg, int msgStart, int msgEnd, Engine engine, out Message report)
        {
            report = null;
            byte[] data = msg.Buffer;
            BerReader global = msg.Enter(Ber.Sequence);
            int msgId = (int)global.ReadInt();
            global.ReadInt();
            byte[] flagBytes = global.Read(Ber.OctetString);
            if (global.ReadInt() != 3 || flagBytes.Length != 1)
            {
                return null;
            }
            byte flags = flagBytes[0];
            if (msg.Next(out int usmStart, out int usmLength) != Ber.OctetString)
            {
                return null;
            }
            BerReader usm = new BerReader(data, usmStart, usmStart + usmLength).Enter(Ber.Sequence);
            byte[] engineId = usm.Read(Ber.OctetString);
            int boots = (int)usm.ReadInt();
            int time = (int)usm.ReadInt();
            string userName = Encoding.UTF8.GetString(usm.Read(Ber.OctetString));
            usm.Next(out int authStart, out int authLength);
            byte[] salt = usm.Read(Ber.OctetString);
            byte dataTag = msg.Next(out int dataStart, out int dataLength);
            bool auth = (flags & 1) != 0, priv = (flags & 2) != 0;

            int requestId = 0;
            if (dataTag == Ber.Sequence)
            {
                try
                {
                    requestId = ReadScoped(data, dataStart, dataLength)?.RequestId ?? 0;
                }
                catch (FormatException)
                {
                }
            }
            User user = null;
            Message Fail(int stat, bool authenticated)
            {
                long count = Interlocked.Increment(ref engine.Stats[stat]);
                if ((flags & 4) == 0)
                {
                    return null;
                }
                var r = new ReportMessage { Version = SnmpVersion.Three, RequestId = requestId };
                r.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1." + stat + ".0", new SimpleType.Counter(count)));
                r.Security.MsgId = msgId;
                r.Security.Flags = (byte)(authenticated ? 1 : 0);
                r.Security.User = authenticated ? user : new User(userName, null, 0, null, 0);
                r.Security.ContextEngineId = engine.Id;
                return r;
            }

            if (engineId.Length == 0 || !engineId.SequenceEqual(engine.Id))
            {
                report = Fail(UnknownEngineIds, false);
                return null;
            }
            user = engine.FindUser(userName);
            if (user == null)
            {
                report = Fail(UnknownUserNames, false);
                return null;
            }
            if ((flags & 3) != user.Level)
            {
                report = Fail(UnsupportedSecLevels, false);
                return null;
            }
            if (auth)
            {
                byte[] copy = data.Skip(msgStart).Take(msgEnd - msgStart).ToArray();
                byte[] received = data.Skip(authStart).Take(authLength).ToArray();
                Array.Clear(copy, authStart - msgStart, authLength);
                if (authLength != 12 || !CryptographicOperations.FixedTimeEquals(Mac(user, engine.Id, copy), received))
                {
                    report = Fail(WrongDigests, false);
                    return null;
                }
                if (boots != engine.Boots || Math.Abs(time - engine.Time) > 150)
                {
                    report = Fail(NotInTimeWindows, true);
                    return null;
                }
            }
            RequestMessage request;
            try
            {
                if (priv)
                {
                    byte[] cipher = data.Skip(dataStart).Take(dataLength).ToArray();
                    if (dataTag != Ber.OctetString || salt.Length != 8 || (user.PrivacyProtocol == PrivateProtocolType.DES && cipher.Length % 8 != 0))
                    {
                        report = Fail(DecryptionErrors, false);
                        return null;
                    }
                    byte[] plain = Crypt(false, user, engine.Id, boots, time, salt, cipher);
                    if (new BerReader(plain, 0, plain.Length).Next(out int s, out int l) != Ber.Sequence)
                    {
                        report = Fail(DecryptionErrors, false);
                        return null;
                    }
                    request = ReadScoped(plain, s, l);
                }
                else
                {
                    request = ReadScoped(data, dataStart, dataLength);
                }
            }
            catch (FormatException)
            {
                report = priv ? Fail(DecryptionErrors, false) : null;
                return null;
            }
            if (request != null)
            {
                request.Version = SnmpVersion.Three;
                request.Community = "";
                request.Security.User = user;
                request.Security.Flags = (byte)(flags & 3);
                request.Security.MsgId = msgId;
            }
            return request;
        }

        // ScopedPDU ::= SEQUENCE { contextEngineID, contextName, PDU } (start/length of its content).
        private static RequestMessage ReadScoped(byte[] data, int start, int length)
        {
            var scoped = new BerReader(data, start, start + length);
            byte[] contextEngineId = scoped.Read(Ber.OctetString);
            byte[] contextName = scoped.Read(Ber.OctetString);
            RequestMessage request = Message.DecodeRequestPdu(scoped);
            if (request != null)
            {
                request.Security.ContextEngineId = contextEngineId;
                request.Security.ContextName = contextName;
            }
            return request;
        }
    }
}
