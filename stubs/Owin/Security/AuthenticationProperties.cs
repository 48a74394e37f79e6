// Stands in for Katana's Microsoft.Owin.Security.AuthenticationProperties: string properties of a ticket,
// issued/expiry times kept among them as ".issued" / ".expires" (RFC 1123).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        internal const string IssuedKey = ".issued";
        internal const string ExpiresKey = ".expires";

        public AuthenticationProperties()
            : this(null)
        {
        }

        /// <summary>Starts with a copy of <paramref name="dictionary"/>.</summary>
        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            // Copies the given dictionary, so later changes to it don't reach these properties;
            // Katana keeps and uses the given dictionary itself.
            Dictionary = dictionary == null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(dictionary, StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedKey); }
            set { SetDate(IssuedKey, value); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresKey); }
            set { SetDate(ExpiresKey, value); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            string text;
            DateTimeOffset value;
            if (Dictionary.TryGetValue(key, out text)
                && DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value))
                return value;
            return null;
        }

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
                Dictionary[key] = value.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
            else
                Dictionary.Remove(key);
        }
    }
}
