namespace KSEnum
{
    /// <summary>
    /// States a module reports; passed by name (ToString) to the module status procedure.
    /// </summary>
    public enum KSModuleStatusEnum
    {
        NONE,
        UNKNOWN,
        STOPPED,
        RUNNING,
        INPROGRESS,
        Started,
        JustStarted,
        Invoked,
        Running,
        Processing,
        Idle,
        Shutdown,
        UNKNOW,
        INITIATED,
        READY
    }
}
