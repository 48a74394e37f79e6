namespace KSEnum
{
    /// <summary>
    /// Module ids by the name the ERS module uses. ERSModule enables "Scheduler" after raising an
    /// event ("Enable the DB Module"): the module that runs pending events, the DB module.
    /// </summary>
    public enum ModuleEnum
    {
        Scheduler = ModuleType.DB
    }
}
