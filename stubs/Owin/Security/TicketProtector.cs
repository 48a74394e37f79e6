// Stands in for Katana's ticket data format (TicketDataFormat over the host's data protection): an
// AuthenticationTicket written to bytes (own layout), protected with System.Web's MachineKey
// (encrypted and signed with the machine key of the application) and sent base64url-encoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Web.Security;

namespace Microsoft.Owin.Security
{
    internal sealed class TicketProtector
    {
        /// <summary>
        /// Katana's TicketSerializer writes format version 3 and gzip-compresses its bytes, so
        /// tokens from it and from this class cannot be read by each other.
        /// </summary>
        private const int FormatVersion = 1;
        private readonly string[] _purposes;

        public TicketProtector(params string[] purposes)
        {
            _purposes = purposes;
        }

        /// <summary>Access tokens: made by the token endpoint, read by the bearer middleware.</summary>
        public static readonly TicketProtector AccessToken = new TicketProtector("Microsoft.Owin.Security.OAuth", "Access_Token", "v1");

        public string Protect(AuthenticationTicket ticket)
        {
            byte[] protectedBytes = MachineKey.Protect(Serialize(ticket), _purposes);
            return Convert.ToBase64String(protectedBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The ticket, or null when the text was not made by <see cref="Protect"/> with this key and purpose.</summary>
        public AuthenticationTicket Unprotect(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                string base64 = text.Replace('-', '+').Replace('_', '/');
                base64 += new string('=', (4 - base64.Length % 4) % 4);
                byte[] data = MachineKey.Unprotect(Convert.FromBase64String(base64), _purposes);
                return data == null ? null : Deserialize(data);
            }
            catch (Exception)
            {
                // bad base64, wrong key/purpose, tampered data (Mono throws various exceptions here)
                return null;
            }
        }

        internal static byte[] Serialize(AuthenticationTicket ticket)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    ClaimsIdentity identity = ticket.Identity;
                    writer.Write(FormatVersion);
                    WriteText(writer, identity.AuthenticationType);
                    WriteText(writer, identity.NameClaimType);
                    WriteText(writer, identity.RoleClaimType);
                    var claims = new List<Claim>(identity.Claims);
                    writer.Write(claims.Count);
                    foreach (Claim claim in claims)
                    {
                        WriteText(writer, claim.Type);
                        WriteText(writer, claim.Value);
                        WriteText(writer, claim.ValueType);
                        WriteText(writer, claim.Issuer);
                        WriteText(writer, claim.OriginalIssuer);
                    }
                    writer.Write(ticket.Properties.Dictionary.Count);
                    foreach (KeyValuePair<string, string> pair in ticket.Properties.Dictionary)
                    {
                        WriteText(writer, pair.Key);
                        WriteText(writer, pair.Value);
                    }
                }
                return stream.ToArray();
            }
        }

        internal static AuthenticationTicket Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                if (reader.ReadInt32() != FormatVersion) return null;
                string authenticationType = ReadText(reader);
                string nameType = ReadText(reader);
                string roleType = ReadText(reader);
                int claimCount = reader.ReadInt32();
                var claims = new List<Claim>(claimCount);
                for (int i = 0; i < claimCount; i++)
                {
                    string type = ReadText(reader), value = ReadText(reader), valueType = ReadText(reader);
                    string issuer = ReadText(reader), originalIssuer = ReadText(reader);
                    claims.Add(new Claim(type, value, valueType, issuer, originalIssuer));
                }
                var identity = new ClaimsIdentity(claims, authenticationType, nameType, roleType);
                int propertyCount = reader.ReadInt32();
                var properties = new AuthenticationProperties();
                for (int i = 0; i < propertyCount; i++)
                {
                    string key = ReadText(reader);
                    properties.Dictionary[key] = ReadText(reader);
                }
                return new AuthenticationTicket(identity, properties);
            }
        }

        private static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null) writer.Write(text);
        }

        private static string ReadText(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
