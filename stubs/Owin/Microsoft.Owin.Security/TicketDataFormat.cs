// Stand-in for Microsoft.Owin.Security.ISecureDataFormat and Microsoft.Owin.Security.DataHandler.TicketDataFormat (Katana):
// a ticket written with a BinaryWriter, protected by an IDataProtector, as base64url text.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    /// <summary>Turns data into protected text and back.</summary>
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        /// <summary>The data, or default when the text is not something this format protected.</summary>
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>
    /// Protects tickets: version byte, identity (authentication type, name and role claim types, claims with
    /// type, value, value type, issuer and original issuer) and the property entries, then the protector's
    /// encryption, then base64url.
    /// </summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const byte FormatVersion = 1;
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        }

        public string Protect(AuthenticationTicket data)
        {
            if (data?.Identity == null)
            {
                throw new ArgumentException("A ticket with an identity is needed.", nameof(data));
            }
            return Base64Url.EncodeToString(_protector.Protect(Serialize(data)));
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
            {
                return null;
            }
            try
            {
                return Deserialize(_protector.Unprotect(Base64Url.DecodeFromChars(protectedText)));
            }
            catch (Exception)
            {
                // Foreign, changed or truncated text: not a ticket of ours.
                return null;
            }
        }

        private static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var buffer = new MemoryStream())
            {
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    ClaimsIdentity identity = ticket.Identity;
                    writer.Write(FormatVersion);
                    WriteString(writer, identity.AuthenticationType);
                    WriteString(writer, identity.NameClaimType);
                    WriteString(writer, identity.RoleClaimType);
                    List<Claim> claims = identity.Claims.ToList();
                    writer.Write(claims.Count);
                    foreach (Claim claim in claims)
                    {
                        WriteString(writer, claim.Type);
                        WriteString(writer, claim.Value);
                        // Defaults are written as null to keep tokens short.
                        WriteString(writer, claim.ValueType == ClaimValueTypes.String ? null : claim.ValueType);
                        WriteString(writer, claim.Issuer == ClaimsIdentity.DefaultIssuer ? null : claim.Issuer);
                        WriteString(writer, claim.OriginalIssuer == claim.Issuer ? null : claim.OriginalIssuer);
                    }
                    writer.Write(ticket.Properties.Dictionary.Count);
                    foreach (KeyValuePair<string, string> entry in ticket.Properties.Dictionary)
                    {
                        WriteString(writer, entry.Key);
                        WriteString(writer, entry.Value);
                    }
                }
                return buffer.ToArray();
            }
        }

        private static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                if (reader.ReadByte() != FormatVersion)
                {
                    return null;
                }
                string authenticationType = ReadString(reader);
                string nameClaimType = ReadString(reader);
                string roleClaimType = ReadString(reader);
                var identity = new ClaimsIdentity(authenticationType, nameClaimType, roleClaimType);
                int claimCount = reader.ReadInt32();
                for (int i = 0; i < claimCount; i++)
                {
                    string type = ReadString(reader);
                    string value = ReadString(reader);
                    string valueType = ReadString(reader) ?? ClaimValueTypes.String;
                    string issuer = ReadString(reader) ?? ClaimsIdentity.DefaultIssuer;
                    identity.AddClaim(new Claim(type, value, valueType, issuer, ReadString(reader) ?? issuer, identity));
                }
                var properties = new AuthenticationProperties();
                int entryCount = reader.ReadInt32();
                for (int i = 0; i < entryCount; i++)
                {
                    properties.Dictionary[ReadString(reader)] = ReadString(reader);
                }
                return new AuthenticationTicket(identity, properties);
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
