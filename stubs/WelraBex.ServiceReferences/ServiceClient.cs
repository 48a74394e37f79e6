// Stand-in for the ERP (Exact Synergy) server's WCF service proxies: the shared client base and the
// query and fault types every entity service uses. No ERP server can be had here: a call is refused
// the way WCF refuses a call to a server that does not answer.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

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
    /// What the proxies share: client credentials, the endpoint address, Open/Close. A service
    /// operation fails with EndpointNotFoundException, as a call to an unreachable server does.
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

        protected T Call<T>(string operation)
        {
            if (_state != CommunicationState.Opened) Open();
            throw new EndpointNotFoundException("There was no endpoint listening at " + Endpoint.Address.Uri +
                " that could accept the message (" + Endpoint.Contract.Name + "." + operation + ").");
        }
    }
}
