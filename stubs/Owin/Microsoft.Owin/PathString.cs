// Stands in for Katana's Microsoft.Owin.PathString: a request path relative to the application root.
using System;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        private readonly string _value;

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
                throw new ArgumentException("The path in 'value' must start with '/'.", "value");
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrEmpty(_value); } }

        // Paths compare as URL paths do in IIS/ASP.NET: case-insensitively.
        public bool Equals(PathString other)
        {
            return string.Equals(_value ?? string.Empty, other._value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString && Equals((PathString)obj);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_value ?? string.Empty);
        }

        public override string ToString()
        {
            // Gives the value as it is, unlike Katana, whose ToString returns the escaped
            // ToUriComponent form.
            return _value ?? string.Empty;
        }
    }
}
