namespace MitaVel
{
    /// <summary>
    /// These numbers select the JSON subtype in IDeliverable. Renumbering breaks JSON that is
    /// already stored.
    /// </summary>
    public enum DeliverableTypes
    {
        Email = 1,
        Webcast,
        SMS,
        File,
        Report,
        CreateFile,
        RunBasicScript,
        RunProgram,
        SubmitSQL,
        WebAPI,
        SynWorkFlow,
        SynDocument
    }
}
