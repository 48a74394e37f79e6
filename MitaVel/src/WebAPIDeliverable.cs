/*
 * Deliverable that calls one web API definition. The constructor makes WebApi non-null until it is
 * replaced.
 */
using Newtonsoft.Json;

namespace MitaVel
{
    public class WebAPIDeliverable : KSEntity, IDeliverable
    {
        public DeliverableTypes DeliverableType => DeliverableTypes.WebAPI;
        public int DeliverableOrder { get; set; } = -1;

        private WebAPIDefinition _webApi;
        public WebAPIDeliverable()
        {
            _webApi = new WebAPIDefinition();
        }

        /// <summary>
        /// Has no JSON name attribute, so it serializes as KSAction_Id.
        /// </summary>
        public int KSAction_Id { get; set; }

        [JsonProperty(PropertyName = "WebApi")]
        public WebAPIDefinition WebApi
        {
            get { return _webApi; }
            set { _webApi = value; }
        }
    }
}
