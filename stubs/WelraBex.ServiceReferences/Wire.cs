// Stand-in for the ERP server's WCF service proxies: what travels between the proxies and the ERP
// stand-in (stubs/SynergyServer) instead of SOAP. Each call is one JSON POST to the service's
// address; entity property values keep their CLR type (as xsi:type does in the SOAP messages).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace WelraBex.StandIn
{
    public static class WireJson
    {
        /// <summary>Texts stay texts (no date recognition), so every value arrives as it was sent.</summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
    }

    /// <summary>A call: the operation and, as the operation needs, a criteria, an entity or a name.</summary>
    public class WireRequest
    {
        public string Operation { get; set; }
        public WireCriteria Criteria { get; set; }
        public WireEntity Entity { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The answer: one entity, a set of entities, or a fault (the EntityFault's message).</summary>
    public class WireResponse
    {
        public WireEntity Entity { get; set; }
        public List<WireEntity> Entities { get; set; }
        public string Fault { get; set; }
    }

    public class WireCriteria
    {
        public string EntityName { get; set; }
        public int BatchSize { get; set; }
        public int SessionId { get; set; }
        public List<WireFilter> Filter { get; set; }
    }

    public class WireFilter
    {
        public string Name { get; set; }
        public string Operation { get; set; }
        public WireValue Value { get; set; }
    }

    public class WireEntity
    {
        public string EntityName { get; set; }
        public List<WireProperty> Properties { get; set; }
    }

    public class WireProperty
    {
        public string Name { get; set; }
        public WireValue Value { get; set; }
    }

    /// <summary>A value as its type name and its invariant text (Base64 for bytes).</summary>
    public class WireValue
    {
        public string Type { get; set; }
        public string Text { get; set; }

        public static WireValue From(object value)
        {
            if (value == null) return null;
            if (value is int) return new WireValue { Type = "int", Text = ((int)value).ToString(CultureInfo.InvariantCulture) };
            if (value is long) return new WireValue { Type = "long", Text = ((long)value).ToString(CultureInfo.InvariantCulture) };
            if (value is short || value is byte) return new WireValue { Type = "int", Text = Convert.ToString(value, CultureInfo.InvariantCulture) };
            if (value is bool) return new WireValue { Type = "bool", Text = (bool)value ? "true" : "false" };
            if (value is double || value is float) return new WireValue { Type = "double", Text = Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture) };
            if (value is decimal) return new WireValue { Type = "decimal", Text = ((decimal)value).ToString(CultureInfo.InvariantCulture) };
            if (value is DateTime) return new WireValue { Type = "datetime", Text = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) };
            if (value is Guid) return new WireValue { Type = "guid", Text = value.ToString() };
            if (value is byte[]) return new WireValue { Type = "bytes", Text = Convert.ToBase64String((byte[])value) };
            return new WireValue { Type = "string", Text = Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        public static object ToObject(WireValue value)
        {
            if (value == null) return null;
            switch (value.Type)
            {
                case "int": return int.Parse(value.Text, CultureInfo.InvariantCulture);
                case "long": return long.Parse(value.Text, CultureInfo.InvariantCulture);
                case "bool": return value.Text == "true";
                case "double": return double.Parse(value.Text, CultureInfo.InvariantCulture);
                case "decimal": return decimal.Parse(value.Text, CultureInfo.InvariantCulture);
                case "datetime": return DateTime.Parse(value.Text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "guid": return Guid.Parse(value.Text);
                case "bytes": return Convert.FromBase64String(value.Text);
                default: return value.Text;
            }
        }
    }

    /// <summary>
    /// Turns the typed entity data of the typed services (properties of type DataProperty&lt;T&gt;)
    /// into generic entities and back; a property the entity lacks reads as IsNothing.
    /// </summary>
    public static class TypedData
    {
        public static WireEntity ToWire(object data, string entityName)
        {
            var entity = new WireEntity { EntityName = entityName, Properties = new List<WireProperty>() };
            foreach (PropertyInfo property in data.GetType().GetProperties())
            {
                object holder = property.GetValue(data);
                if (holder == null || (bool)holder.GetType().GetProperty("IsNothing").GetValue(holder)) continue;
                entity.Properties.Add(new WireProperty { Name = property.Name, Value = WireValue.From(holder.GetType().GetProperty("Value").GetValue(holder)) });
            }
            return entity;
        }

        public static T FromWire<T>(WireEntity entity) where T : new()
        {
            var data = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                Type valueType = property.PropertyType.GetGenericArguments().Single();
                object holder = Activator.CreateInstance(property.PropertyType);
                WireProperty sent = entity.Properties.FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase));
                object value = sent == null ? null : WireValue.ToObject(sent.Value);
                if (value == null)
                    property.PropertyType.GetProperty("IsNothing").SetValue(holder, true);
                else
                    property.PropertyType.GetProperty("Value").SetValue(holder, ConvertTo(value, valueType));
                property.SetValue(data, holder);
            }
            return data;
        }

        /// <summary>A value as the type the typed service declares (1/0 for a flag, text for a Guid).</summary>
        public static object ConvertTo(object value, Type type)
        {
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(Guid)) return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(byte[])) return Convert.FromBase64String(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(bool) && value is string) return (string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
