/*
 * Pairs an origin string with one ClientTelemetryData record.
 */
namespace MitaVel.OAuth2
{
    public class StateData
    {
        public string Origin { get; set; }
        public ClientTelemetryData ClientTelemetryData { get; set; }
    }
}
