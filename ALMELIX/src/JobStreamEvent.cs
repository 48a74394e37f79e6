/*
 * Holds an event with its job stream id and preceding event id.
 */
using KSDAO;
using MitaVel;

namespace ALMELIX
{
    public struct JobStreamEvent
    {
        public int jobStreamId;
        public int previousEventId;
        public Event jobStreamEvent;

    }
}
