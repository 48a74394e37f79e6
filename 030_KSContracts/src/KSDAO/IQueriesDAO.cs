namespace KSContracts.KSDAO
{
    /// <summary>
    /// Query definitions (KSDAO.QueriesDAO).
    /// </summary>
    public interface IQueriesDAO
    {
    }
}
