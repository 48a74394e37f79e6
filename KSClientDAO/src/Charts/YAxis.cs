using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// The value axis; only its title is set.
    /// </summary>
    public class YAxis
    {
        [JsonProperty("title")]
        public Title Title { get; set; } = new Title();
    }
}
