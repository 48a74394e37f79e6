/*
 * Holds one configurable connection setting as a plain key and value string pair.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class ConfigConnectionProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
