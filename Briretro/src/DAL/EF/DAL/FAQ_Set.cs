using System;
using System.Collections.Generic;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>
    /// A set of FAQ categories, optionally global, with the views that show it. Deleting a set
    /// cascades to both.
    /// </summary>
    public class FAQ_Set
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public bool IsGlobal { get; set; }

        public virtual ICollection<FAQ_Category> FAQ_Category { get; set; } = new List<FAQ_Category>();

        public virtual ICollection<FAQ_View> FAQ_View { get; set; } = new List<FAQ_View>();
    }
}
