/*
 * Contract for reading an application setting by its key.
 */
namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string GetAppSetting(string key);
    }
}
