using Newtonsoft.Json;

namespace KSClientDAO.Charts
{
    /// <summary>
    /// A chart or axis title, emitted as {"text": ...}.
    /// </summary>
    public class Title
    {
        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
