using Briretro.BLL.Managers;

namespace Noticeboard.BLL.Managers
{
    public class SettingsManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public SettingsManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// The Noticeboard view whose channels users can follow in notifications.
        /// </summary>
        public int NotificationViewId => int.Parse(_appSettingsManager.GetAppSetting("NotificationViewId"));
    }
}
