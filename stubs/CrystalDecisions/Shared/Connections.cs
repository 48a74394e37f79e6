// Stand-in for the connection types of CrystalDecisions.Shared (Crystal Reports runtime, not served):
// plain holders for the logon data KSCrystalReportExecutor sets on a report's tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CrystalDecisions.Shared
{
    public class NameValuePair2
    {
        public NameValuePair2(object name, object value)
        {
            Name = name;
            Value = value;
        }

        public object Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Driver attributes of a connection, looked up by name.</summary>
    public class NameValuePairs2 : IEnumerable<NameValuePair2>
    {
        private readonly List<NameValuePair2> _pairs = new List<NameValuePair2>();

        public int Count { get { return _pairs.Count; } }

        public bool ContainsKey(object name)
        {
            return LookupNameValuePair(name) != null;
        }

        public NameValuePair2 LookupNameValuePair(object name)
        {
            return _pairs.FirstOrDefault(p => string.Equals(Convert.ToString(p.Name), Convert.ToString(name), StringComparison.OrdinalIgnoreCase));
        }

        public void Set(object name, object value)
        {
            NameValuePair2 pair = LookupNameValuePair(name);
            if (pair == null)
            {
                _pairs.Add(new NameValuePair2(name, value));
            }
            else
            {
                pair.Value = value;
            }
        }

        public void Clear()
        {
            _pairs.Clear();
        }

        public IEnumerator<NameValuePair2> GetEnumerator() { return _pairs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DbConnectionAttributes
    {
        public NameValuePairs2 Collection { get; set; } = new NameValuePairs2();
    }

    public interface IConnectionInfo
    {
        string ServerName { get; }
        string DatabaseName { get; }
    }

    public class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public bool IntegratedSecurity { get; set; }
        public DbConnectionAttributes Attributes { get; set; } = new DbConnectionAttributes();
    }

    public class TableLogOnInfo
    {
        /// <summary>
        /// Only the connection data is held here, while the Crystal Reports TableLogOnInfo also
        /// carries the table and report names.
        /// </summary>
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
    }
}
