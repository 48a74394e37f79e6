using System.Text;
using MitaVel.Synergy;
using WelraBex.EntityBinary;

namespace WelraBex.Services
{
    /// <summary>Stores texts (request remarks) as Synergy binaries.</summary>
    public class BinaryService : BaseService
    {
        private readonly BinaryClient _client;

        public BinaryService(SynServer synergyServer)
        {
            _client = new BinaryClient();
            Configure(_client, synergyServer, "services/Exact.Entity.Binary.svc");
        }

        /// <summary>
        /// Stores the text and returns the new binary's MessageID in braces, e.g.
        /// "{0f8fad5b-d9cb-469f-a165-70867728950e}".
        /// </summary>
        public string CreateRemarks(string remarks)
        {
            var data = new BinaryData { Data = new DataProperty<byte[]> { Value = Encoding.UTF8.GetBytes(remarks ?? string.Empty) } };
            var created = _client.Create(data);
            return created.MessageID.Value.ToString("B");
        }
    }
}
