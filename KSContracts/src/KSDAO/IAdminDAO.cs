namespace KSContracts.KSDAO
{
    /// <summary>
    /// Administration data access (KSDAO.AdminDAO).
    /// </summary>
    public interface IAdminDAO
    {
    }
}
