/*
 * Stores what is needed to reach one server as a KSEntity: URL, user name and password, server and
 * database names, notes, an Active flag and a PopulateEntityFieldValues flag.
 */
using Newtonsoft.Json;

namespace MitaVel.Synergy
{
    public class SynServer : KSEntity
    {
        public string Description { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string Notes { get; set; }
        public bool Active { get; set; }
        public bool PopulateEntityFieldValues { get; set; }
    }
}
