// Stand-in for the ERP (Exact Synergy) server's WCF service proxies: the shared client base and the
// query and fault types every entity service uses. The ERP itself is stubs/SynergyServer: a call goes
// to the address the client was given (the server definition's URL plus the service path) as one
// HTTP POST (see Wire.cs), and fails the way WCF fails: EndpointNotFoundException when nothing
// answers there, MessageSecurityException when the ERP refuses the credentials, FaultException with
// the EntityFault when the ERP refuses the call.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Text;
using Newtonsoft.Json;
using WelraBex.StandIn;

namespace WelraBex
{
    /// <summary>A value of an entity property; IsNothing when the server sent none.</summary>
    public class DataProperty<T>
    {
        public T Value { get; set; }
        public bool IsNothing { get; set; }
    }

    /// <summary>Which entities a RetrieveSet returns: entity name, filter, batch size and paging session.</summary>
    public class RetrieveCriteria
    {
        public string EntityName { get; set; }
        public FilterQuery FilterQuery { get; set; }
        public int BatchSize { get; set; }
        public int SessionId { get; set; }
    }

    public class FilterQuery
    {
        public Entities.QueryProperty[] Properties { get; set; }
    }

    /// <summary>Fault detail the entity services declare.</summary>
    public class EntityFault
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// What the proxies share: client credentials, the endpoint address (from the configuration when
    /// the client's contract has an entry there), Open/Close, and the call to
    /// the ERP at the endpoint address (Windows credentials, when set, are sent as Basic credentials).
    /// </summary>
    public abstract class ServiceClient
    {
        public class ClientChannelFactory
        {
            internal ClientChannelFactory(ClientCredentials credentials) { Credentials = credentials; }
            public ClientCredentials Credentials { get; private set; }
        }

        private CommunicationState _state = CommunicationState.Created;

        protected ServiceClient(string contractName)
        {
            ClientCredentials = new ClientCredentials();
            ChannelFactory = new ClientChannelFactory(ClientCredentials);
            Endpoint = new ServiceEndpoint(new ContractDescription(contractName, "http://www.exactsoftware.com/services/entities/"));
            // As a WCF client made without an address: the configuration's client endpoint for the
            // contract (its ConfigurationName: the reference's namespace and the contract's name).
            string configurationName = GetType().Namespace.Substring(GetType().Namespace.IndexOf('.') + 1) + "." + contractName;
            var section = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;
            if (section != null)
                foreach (ChannelEndpointElement entry in section.Endpoints)
                    if (entry.Contract == configurationName) Endpoint.Address = new EndpointAddress(entry.Address);
        }

        public ClientCredentials ClientCredentials { get; private set; }
        public ClientChannelFactory ChannelFactory { get; private set; }
        public ServiceEndpoint Endpoint { get; private set; }
        public CommunicationState State { get { return _state; } }

        public void Open()
        {
            if (Endpoint.Address == null) throw new InvalidOperationException("The client has no endpoint address.");
            _state = CommunicationState.Opened;
        }

        public void Close()
        {
            _state = CommunicationState.Closed;
        }

        protected WireResponse Call(string operation, WireRequest request)
        {
            if (_state != CommunicationState.Opened) Open();
            Uri address = Endpoint.Address.Uri;
            string noEndpoint = "There was no endpoint listening at " + address + " that could accept the message (" + Endpoint.Contract.Name + "." + operation + ").";
            request.Operation = operation;
            HttpWebRequest http;
            try
            {
                http = (HttpWebRequest)WebRequest.Create(address);
            }
            catch (NotSupportedException ex)
            {
                throw new ArgumentException("The provided URI scheme '" + address.Scheme + "' is invalid; expected 'http'.", "via", ex);
            }
            http.Method = "POST";
            http.ContentType = "application/json; charset=utf-8";
            http.Headers["SOAPAction"] = Endpoint.Contract.Namespace + Endpoint.Contract.Name + "/" + operation;
            NetworkCredential credential = ClientCredentials.Windows.ClientCredential;
            if (credential != null && !string.IsNullOrEmpty(credential.UserName))
                http.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, WireJson.Settings));
            try
            {
                using (Stream stream = http.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)http.GetResponse())
                    return Read(response);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout) throw new TimeoutException("The request to " + address + " timed out.", ex);
                var response = ex.Response as HttpWebResponse;
                if (response == null) throw new EndpointNotFoundException(noEndpoint, ex);
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound) throw new EndpointNotFoundException(noEndpoint, ex);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        throw new MessageSecurityException("The HTTP request is unauthorized with client authentication scheme 'Basic'.", ex);
                    WireResponse fault = null;
                    try { fault = Read(response); } catch (Exception) { }
                    if (fault != null && fault.Fault != null)
                        throw new FaultException<EntityFault>(new EntityFault { Message = fault.Fault }, new FaultReason(fault.Fault));
                    throw new ProtocolException("The remote server returned an unexpected response: (" + (int)response.StatusCode + ") " + response.StatusDescription + ".", ex);
                }
            }
        }

        private static WireResponse Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return JsonConvert.DeserializeObject<WireResponse>(reader.ReadToEnd(), WireJson.Settings);
        }

        /// <summary>A RetrieveSet's criteria as sent: entity, filter terms, batch size, session.</summary>
        protected static WireRequest Criteria(RetrieveCriteria data)
        {
            var criteria = new WireCriteria { EntityName = data.EntityName, BatchSize = data.BatchSize, SessionId = data.SessionId, Filter = new System.Collections.Generic.List<WireFilter>() };
            if (data.FilterQuery != null && data.FilterQuery.Properties != null)
                foreach (Entities.QueryProperty term in data.FilterQuery.Properties)
                    criteria.Filter.Add(new WireFilter { Name = term.PropertyName, Operation = term.Operation, Value = WireValue.From(term.PropertyValue) });
            return new WireRequest { Criteria = criteria };
        }
    }
}
