/*
 * Records which FAQ set a web part on a page shows, or whether it uses the global set.
 */
using System;

namespace Briretro.DAL.EF.DAL
{
    public class FAQ_View
    {
        public Guid Id { get; set; }

        public string WebpartId { get; set; }

        public bool UseGlobalSet { get; set; }

        public DateTime LastUpdated { get; set; }

        public string PageUrl { get; set; }

        public virtual FAQ_Set FAQ_Set { get; set; }
    }
}
