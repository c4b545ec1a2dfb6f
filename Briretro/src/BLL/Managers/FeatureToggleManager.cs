namespace Briretro.BLL.Managers
{
    /// <summary>
    /// A feature is active when the app setting of its name is "true".
    /// </summary>
    public class FeatureToggleManager : IFeatureToggleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FeatureToggleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool IsActive(string featureName)
        {
            bool.TryParse(_appSettingsManager.GetAppSetting(featureName), out var active);
            return active;
        }
    }
}
