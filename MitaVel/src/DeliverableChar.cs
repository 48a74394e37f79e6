/*
 * Gives each deliverable kind a one-letter code, stored as the character's integer value. Chart
 * and Copy have no counterpart in DeliverableTypes.
 */
namespace MitaVel
{
    public enum DeliverableChar
    {
        Email = 'E',
        Webcast = 'W',
        SMS = 'S',
        File = 'F',
        Report = 'R',
        CreateFile='C',
        RunBasicScript='B',
        RunProgram='P',
        SubmitSQL='Q',
        WebAPI='A',
        Chart= 'G',
        Copy='O'

    }
}
