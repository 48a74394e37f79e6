/*
 * Schedule periods numbered 0 to 2. The default value is Monthly.
 */
namespace MitaVel
{
    public enum ScheduleType
    {
        Monthly, 
        Weekly, 
        Annually
    }
}
