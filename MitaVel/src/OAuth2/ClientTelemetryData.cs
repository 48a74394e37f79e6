/*
 * Holds license and installation details: version, license owner and code, server, type,
 * expiration date, and counts of connections and users; StateData wraps one with an origin.
 */
using System;

namespace MitaVel.OAuth2
{
    public class ClientTelemetryData
    {
        public string Version { get; set; }
        public string LicenseOwner { get; set; }
        public string Server { get; set; }
        public string Type { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int NumberOfConnections { get; set; }
        public int NumberOfUsers { get; set; }
        public string LicenseCode { get; set; }
    }
}
