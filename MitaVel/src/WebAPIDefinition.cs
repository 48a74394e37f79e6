/*
 * Describes one configured web API call as a KSEntity: URI and resource, a method and format
 * string, credentials, a JSON body and flags such as Active, CombineJsonRequestBody,
 * IgnoreResponseCode and UseJsonTemplate. It also holds lists of WebAPIParameter,
 * WebAPIAuthorization and WebAPIResponseItem entries. The constructor gives a new instance empty
 * lists and a new KS_Application, so callers can add to them without null checks until a setter
 * replaces them.
 */
using KSEnum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace MitaVel
{
    public class WebAPIDefinition : KSEntity
    {
        [JsonProperty(propertyName: "isNew")]
        public bool isNew { get; set; }
        [JsonProperty(propertyName: "epak_id")]
        public int EPAK_ID { get; set; }
        /// <summary>
        /// JSON keys mix casings: Description, Parameters and Authorizations use capitalized keys
        /// while the rest are lower or snake case, so changing a key here changes the wire format.
        /// </summary>
        [JsonProperty(propertyName: "Description")]
        public string Description { get; set; }
        [JsonProperty(propertyName: "application")]
        public KS_Application Application { get; set; }
        [JsonProperty(propertyName: "active")]
        public bool Active { get; set; }
        [JsonProperty(propertyName: "uri")]
        public string URI { get; set; }
        [JsonProperty(propertyName: "resource")]
        public string Resource { get; set; }

        [JsonProperty(propertyName: "method")]
        public string Method { get; set; }
        [JsonProperty(propertyName: "format")]
        public string Format { get; set; }
        [JsonProperty(propertyName: "notes")]
        public string Notes { get; set; }
        [JsonProperty(propertyName: "Parameters")]
        public List<WebAPIParameter> Parameters { get { return _webAPIParameters; } set { _webAPIParameters = value; } }
        [JsonProperty(propertyName: "Authorizations")]
        public List<WebAPIAuthorization> Authorizations { get; set; }
        [JsonProperty(propertyName: "responseList")]
        public List<WebAPIResponseItem> ResponseList { get { return _webAPIResponses; } set { _webAPIResponses = value; } }

        [JsonProperty(propertyName: "username")]
        public string Username { get; set; }
        [JsonProperty(propertyName: "password")]
        public string Password { get; set; }

        [JsonProperty(propertyName: "json_body")]
        public string JsonBody { get; set; }

        [JsonProperty(propertyName: "combine_json_request_body")]
        public bool CombineJsonRequestBody { get; set; }

        /// <summary>
        /// The constructor does not create these two arrays, so they stay null unless set.
        /// </summary>
        [JsonProperty(propertyName: "parameterIdsToDelete")]
        public Int32[] ParameterIdsToDelete { get; set; }
        [JsonProperty(propertyName: "responseIdsToDelete")]
        public Int32[] ResponseIdsToDelete { get; set; }
        [JsonProperty(propertyName: "uniqueColumn")]
        public string Unique { get; set; }
        [JsonProperty(propertyName: "authorizationType")]
        public AuthorizationTypeEnum AuthorizationType { get; set; }

        [JsonProperty(propertyName: "ignore_response_code")]
        public bool IgnoreResponseCode { get; set; }

        [JsonProperty(propertyName: "useJsonTemplate")]
        public bool UseJsonTemplate { get; set; }

        /// <summary>
        /// Backing lists for Parameters and ResponseList; Authorizations uses an automatic backing
        /// field, with the same get and set behaviour.
        /// </summary>
        List<WebAPIParameter> _webAPIParameters;
        List<WebAPIResponseItem> _webAPIResponses;

        public WebAPIDefinition()
        {
            Parameters = new List<WebAPIParameter>();
            Authorizations = new List<WebAPIAuthorization>();
            ResponseList = new List<WebAPIResponseItem>();
            Application = new KS_Application();
        }
    }
}
