using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public class AppLifeCycleManager : IAppLifeCycleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public AppLifeCycleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// The site collections that Meldevia is installed on.
        /// </summary>
        public IEnumerable<Version_Sitecollections> GetAllSitecollections()
        {
            using (var db = new MeldeviaContainer())
            {
                return db.Version_Sitecollections.ToList();
            }
        }

        /// <summary>
        /// True when the database records this application (the app principal's client id) or none yet; false when it
        /// records another one, as a database merged in from another installation does.
        /// </summary>
        public bool DatabaseBelongsToCurrentMeldeviaApplication()
        {
            using (var db = new MeldeviaContainer())
            {
                var recorded = db.Version_Application.Select(a => a.ClientId).FirstOrDefault();
                return recorded == null || string.Equals(recorded, _appSettingsManager.GetAppSetting("ClientId"), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
