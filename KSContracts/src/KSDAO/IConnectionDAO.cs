using MitaVel;

namespace KSContracts.KSDAO
{
    /// <summary>
    /// Client connections (KSDAO.ConnectionDAO).
    /// </summary>
    public interface IConnectionDAO
    {
        ClientConnection GetConnectionDetails(ClientConnection conn);
    }
}
