namespace KSContracts.KSDAO
{
    /// <summary>
    /// Module settings (KSDAO.ModuleDAO).
    /// </summary>
    public interface IModuleDAO
    {
        string GetAppSettingByKey(string key);
    }
}
