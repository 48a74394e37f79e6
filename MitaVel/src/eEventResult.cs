namespace MitaVel
{
    /// <summary>
    /// Status of an event row after a run.
    /// </summary>
    public enum eEventResult
    {
        EXCEPTION_OCCURRED = -1
    }

    /// <summary>
    /// Triggered value of an event row.
    /// </summary>
    public enum eEventTriggered
    {
        NOT_TRIGGERED = 0
    }
}
