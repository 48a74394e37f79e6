namespace KSEnum
{
    /// <summary>
    /// Module ids, as stored in the module status rows and passed to enableModule.
    /// </summary>
    public enum ModuleType
    {
        Scheduler = 1,
        ERS = 2,
        DB = 3,
        Email = 4,
        SMS = 5,
        Fax = 6,
        FTP = 7,
        Engine = 8,
        Webcast = 9,
        Report = 10,
        Action = 11
    }
}
