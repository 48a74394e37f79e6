/*
 * Converts between DataTable objects and JSON with Newtonsoft.Json, and packs several named tables
 * into one JSON object keyed by name.
 */
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MitaVel
{
    public class Serializer
    {
        public string GetDataJsonOfTable(DataTable dataTable)
        {
            string dataTableInJsonFormat = JsonConvert.SerializeObject(dataTable, Formatting.Indented);
            return dataTableInJsonFormat;
        }

        /// <summary>
        /// The Substring covers the whole string, so the input is parsed unchanged; null input
        /// throws.
        /// </summary>
        public DataTable GetDataTableOfJson(string dataTableInJson)
        {
            var dataTable = JsonConvert.DeserializeObject<DataTable>(dataTableInJson.Substring(0, dataTableInJson.Length));
            return dataTable;
        }

        /// <summary>
        /// Each value must be JSON array text, such as the output of GetDataJsonOfTable; anything
        /// else makes JArray.Parse throw.
        /// </summary>
        public string GetJsonOfTables(Dictionary<string, string> tables)
        {
            JObject js = new JObject();
            foreach (KeyValuePair<string, string> entry in tables)
            {
                js.Add(entry.Key, JArray.Parse(entry.Value));
            }
            return js.ToString();

        }

        /// <summary>
        /// The values come back as JToken objects such as JArray, not as DataTable instances.
        /// </summary>
        public Dictionary<string, object> GetTablesOfJson(string tablesInJson)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(tablesInJson);
        }
    }
}
