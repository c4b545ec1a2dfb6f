using System.Configuration;

namespace Briretro.BLL.Managers
{
    public class AppSettingsManager : IAppSettingsManager
    {
        public string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
