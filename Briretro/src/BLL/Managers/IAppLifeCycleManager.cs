/*
 * Contract for listing installed site collections and checking who owns the database.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public interface IAppLifeCycleManager
    {
        IEnumerable<Version_Sitecollections> GetAllSitecollections();

        bool DatabaseBelongsToCurrentMeldeviaApplication();
    }
}
