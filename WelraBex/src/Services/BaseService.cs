using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using MitaVel.Synergy;
using WelraBex.EntityEngine;
using WelraBex.Metamodel;

namespace WelraBex.Services
{
    /// <summary>
    /// Opens the Synergy entity services for a server: the metadata service and the generic
    /// entity service, signed in with the server's user when one is given.
    /// </summary>
    public abstract class BaseService
    {
        protected entitiesClient InitMetadata(SynServer synergyServer)
        {
            var client = new entitiesClient();
            Configure(client, synergyServer, "services/Exact.Metadata.svc");
            client.Open();
            return client;
        }

        protected entityClient InitEntity(SynServer synergyServer)
        {
            var client = new entityClient();
            Configure(client, synergyServer, "services/Exact.Entity.svc");
            client.Open();
            return client;
        }

        /// <summary>
        /// Credentials are set only when a username or password is present; the service path is
        /// appended to Url, which must end with '/'.
        /// </summary>
        protected static void Configure(ServiceClient client, SynServer synergyServer, string servicePath)
        {
            if (!string.IsNullOrWhiteSpace(synergyServer.Username) || !string.IsNullOrWhiteSpace(synergyServer.Password))
            {
                client.ChannelFactory.Credentials.Windows.ClientCredential = new NetworkCredential(synergyServer.Username, synergyServer.Password);
            }
            client.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            client.Endpoint.Address = new EndpointAddress(synergyServer.Url + servicePath);
        }

        protected PropertyData GetProperty(string name, object value)
        {
            return new PropertyData { Name = name, Value = value };
        }
    }
}
