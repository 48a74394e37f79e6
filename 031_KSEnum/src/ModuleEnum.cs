namespace KSEnum
{
    /// <summary>
    /// Module ids by the name the ERS module uses (same values as ModuleType).
    /// </summary>
    public enum ModuleEnum
    {
        Scheduler = ModuleType.Scheduler
    }
}
