using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Schedules and event rows (KSDAO.SchedulerDAO).
    /// </summary>
    public interface ISchedulerDAO
    {
        int InsertEventDetails(Event sqlobj);
    }
}
