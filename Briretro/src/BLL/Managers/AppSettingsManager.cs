using System.Collections.Specialized;
using System.Configuration;

namespace Briretro.BLL.Managers
{
    public class AppSettingsManager : IAppSettingsManager
    {
        // Read once: under Mono, System.Web used outside a web host hides the application's configuration in a second AppDomain.
        private static readonly NameValueCollection Settings = new NameValueCollection(ConfigurationManager.AppSettings);

        public string GetAppSetting(string key)
        {
            return Settings[key];
        }
    }
}
