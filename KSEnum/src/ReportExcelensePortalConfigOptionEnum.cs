namespace KSEnum
{
    /// <summary>
    /// Setting keys of the settings table; each name is the key (ToString).
    /// </summary>
    public enum ReportExcelensePortalConfigOptionEnum
    {
        ERSTimer,
        ERSMailBeeTimeout,
        refreshTokenTime,
        LogMaxSizeRollBackupsPortal,
        LogMaxSizeRollBackupsService,
        LogMaximumFileSizePortal,
        LogMaximumFileSizeService,
        ScheduledTime,
        KeepRecords,
        ScheduleCheck
    }
}
