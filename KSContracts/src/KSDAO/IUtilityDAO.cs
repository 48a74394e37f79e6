namespace KSContracts.KSDAO
{
    /// <summary>
    /// Utility data access (KSDAO.UtilityDAO).
    /// </summary>
    public interface IUtilityDAO
    {
        void EnableModule(int moduleID);
    }
}
