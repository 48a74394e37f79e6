// Stands in for Katana's Microsoft.Owin.IReadableStringCollection / ReadableStringCollection (query and form values).
using System.Collections.Specialized;

namespace Microsoft.Owin
{
    public interface IReadableStringCollection
    {
        /// <summary>The value(s) of <paramref name="key"/>, several joined with ',' ; null when absent.</summary>
        string Get(string key);

        string this[string key] { get; }
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        private readonly NameValueCollection _values;

        public ReadableStringCollection(NameValueCollection values)
        {
            _values = values ?? new NameValueCollection();
        }

        public string Get(string key)
        {
            return _values[key];
        }

        public string this[string key] { get { return Get(key); } }
    }
}
