// Stand-in for the ERP (Exact Synergy) server: its data. Entities (request types, request fields,
// document types, resources, ...) are records of named properties, seeded from a JSON file; lookups
// filter them, and what the services create is added to them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WelraBex.StandIn;

namespace SynergyServer
{
    /// <summary>A call the ERP refuses; sent back as the entity services' EntityFault.</summary>
    public class ErpFault : Exception
    {
        public ErpFault(string message) : base(message) { }
    }

    public class ErpStore
    {
        private readonly Dictionary<string, List<Dictionary<string, object>>> _entities =
            new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        /// <summary>
        /// The file holds "users" (name, password; none: no sign-in asked) and "entities": for each
        /// entity name the list of its records. Whole numbers are read as int, dates as DateTime.
        /// </summary>
        public ErpStore(string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JObject user in (data["users"] as JArray ?? new JArray()))
                _users[(string)user["name"]] = (string)user["password"];
            foreach (JProperty entity in ((JObject)data["entities"]).Properties())
                _entities[entity.Name] = entity.Value.Select(r => ((JObject)r).Properties()
                    .ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase)).ToList();
        }

        private static object Value(JToken token)
        {
            var value = token as JValue;
            if (value == null || value.Value == null) return null;
            if (value.Value is long && (long)value.Value >= int.MinValue && (long)value.Value <= int.MaxValue) return (int)(long)value.Value;
            return value.Value;
        }

        /// <summary>
        /// No credentials stand for the caller's Windows logon, which a WCF client configured without
        /// a user sends (Windows transport security) and a domain ERP accepts; this stand-in has no
        /// domain to check it against. Credentials that are sent must match a user.
        /// </summary>
        public bool Accepts(string user, string password)
        {
            string stored;
            return _users.Count == 0 || user == null || (_users.TryGetValue(user, out stored) && stored == password);
        }

        /// <summary>The entity's name as the ERP spells it; a fault when it has no such entity.</summary>
        public string EntityName(string name)
        {
            string known = name == null ? null : _entities.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (known == null) throw new ErpFault("Entity '" + name + "' does not exist.");
            return known;
        }

        /// <summary>Copies of the entity's records, in the order they were seeded or created.</summary>
        public List<Dictionary<string, object>> Records(string entity)
        {
            lock (_lock)
                return _entities[EntityName(entity)].Select(r => new Dictionary<string, object>(r, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// The records matching every filter term (property, operation, value), at most BatchSize
        /// of them. A "#SELECT" term instead names the properties to return (comma-separated) and
        /// filters nothing.
        /// </summary>
        public List<Dictionary<string, object>> RetrieveSet(string entity, WireCriteria criteria)
        {
            var terms = criteria.Filter ?? new List<WireFilter>();
            WireFilter select = terms.FirstOrDefault(t => t.Name == "#SELECT");
            List<Dictionary<string, object>> found = Records(entity)
                .Where(r => terms.Where(t => t != select).All(t => Matches(r, t.Name, t.Operation, WireValue.ToObject(t.Value)))).ToList();
            if (criteria.BatchSize > 0) found = found.Take(criteria.BatchSize).ToList();
            if (select != null)
            {
                var columns = Convert.ToString(WireValue.ToObject(select.Value), CultureInfo.InvariantCulture).Split(',').Select(c => c.Trim()).ToList();
                found = found.Select(r => r.Where(p => columns.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)).ToList();
            }
            return found;
        }

        /// <summary>The first record whose properties equal all the given ones; a fault when none does.</summary>
        public Dictionary<string, object> Retrieve(string entity, Dictionary<string, object> keys)
        {
            Dictionary<string, object> found = Records(entity).FirstOrDefault(r => keys.All(k => Matches(r, k.Key, "=", k.Value)));
            if (found == null)
                throw new ErpFault("No " + EntityName(entity) + " found with " + string.Join(", ", keys.Select(k => k.Key + " = " + k.Value)) + ".");
            return found;
        }

        /// <summary>
        /// Adds a record. Its key (MessageID for a binary, ID for the others) is a new Guid unless
        /// the caller sent one; the stored record is returned.
        /// </summary>
        public Dictionary<string, object> Create(string entity, Dictionary<string, object> properties)
        {
            string name = EntityName(entity);
            var record = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
            string key = name == "Binary" ? "MessageID" : "ID";
            object sent;
            if (!record.TryGetValue(key, out sent) || sent == null) record[key] = Guid.NewGuid();
            lock (_lock)
                _entities[name].Add(record);
            return new Dictionary<string, object>(record, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A property compared with a value: as numbers when both are numbers (a flag counts as 1
        /// or 0), else as text ignoring case. A record without the property (or with null) matches
        /// no term.
        /// </summary>
        private static bool Matches(Dictionary<string, object> record, string property, string operation, object wanted)
        {
            object actual;
            if (property == null || !record.TryGetValue(property, out actual) || actual == null) return false;
            decimal x, y;
            int c = Number(actual, out x) && Number(wanted, out y) ? x.CompareTo(y)
                : string.Compare(Text(actual), Text(wanted), StringComparison.OrdinalIgnoreCase);
            switch (string.IsNullOrWhiteSpace(operation) ? "=" : operation.Trim())
            {
                case "=": return c == 0;
                case "!=":
                case "<>": return c != 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                default: throw new ErpFault("Operation '" + operation + "' is not supported.");
            }
        }

        private static bool Number(object value, out decimal number)
        {
            number = 0;
            if (value is bool) { number = (bool)value ? 1 : 0; return true; }
            if (value is int || value is long || value is double || value is decimal) { number = Convert.ToDecimal(value); return true; }
            return value is string && decimal.TryParse((string)value, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
        }

        private static string Text(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
