using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;

namespace Manual.Managers
{
    public class ManualPagesManager
    {
        /// <summary>
        /// The recorded "user has read page" rows.
        /// </summary>
        public List<Briretro.DAL.EF.DAL.Manual> GetReadPages()
        {
            using (var db = new MeldeviaContainer())
            {
                return db.Manual.ToList();
            }
        }
    }
}
