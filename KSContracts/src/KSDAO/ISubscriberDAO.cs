namespace KSContracts.KSDAO
{
    /// <summary>
    /// Subscribers (KSDAO.SubscriberDAO).
    /// </summary>
    public interface ISubscriberDAO
    {
    }
}
