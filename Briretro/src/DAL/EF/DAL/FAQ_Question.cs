/*
 * An FAQ question row with its answer, order, icons and top-FAQ flag. It belongs to one required
 * category and is deleted with it.
 */
using System;

namespace Briretro.DAL.EF.DAL
{
    public class FAQ_Question
    {
        public Guid Id { get; set; }

        public string Question { get; set; }

        public string Answer { get; set; }

        public bool IsTopFAQ { get; set; }

        public int Order { get; set; }

        public string Icon { get; set; }

        public string ModernIcon { get; set; }

        public virtual FAQ_Category FAQ_Category { get; set; }
    }
}
