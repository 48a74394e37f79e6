namespace KSLogger
{
    /// <summary>
    /// Logger names by category; the name (ToString) is the logger name.
    /// </summary>
    public enum Category
    {
        Service,
        ClientDAO
    }
}
