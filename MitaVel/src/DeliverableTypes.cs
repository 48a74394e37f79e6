/*
 * Numbers the deliverable kinds from 1 to 12. The later members are aliases that share those
 * values, so ToString on a value may return either name, and parsing either name gives the same
 * value.
 */
namespace MitaVel
{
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
        SynDocument,
        // Names the DAOs and generators use for the same types.
        Sms = SMS,
        FILE = File,
        Action_File = CreateFile,
        Action_Run_Basic_Script = RunBasicScript,
        Action_Run_Program = RunProgram,
        Action_Submit_SQL = SubmitSQL,
        WebApi = WebAPI,
        /// <summary>
        /// Two aliases, WebApi and Action_Call_Web_API, both resolve to WebAPI, which is 10.
        /// </summary>
        Action_Call_Web_API = WebAPI,
        Synergy_WorkFlow = SynWorkFlow,
        SynDoc = SynDocument,
        Synergy_Document = SynDocument
    }
}
