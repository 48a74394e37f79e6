namespace KSEnum
{
    /// <summary>
    /// Stored connection type ids.
    /// </summary>
    public enum ConnectionType
    {
        ODBC = 1,
        MSSQLServer = 2,
        Access = 3
    }
}
