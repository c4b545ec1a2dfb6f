/*
 * An FAQ category row. It belongs to one required FAQ set and holds its questions. Deleting the
 * set deletes its categories.
 */
using System;
using System.Collections.Generic;

namespace Briretro.DAL.EF.DAL
{
    public class FAQ_Category
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string PictureUrl { get; set; }

        public bool IsRoot { get; set; }

        public int Order { get; set; }

        public virtual FAQ_Set FAQ_Set { get; set; }

        public virtual ICollection<FAQ_Question> FAQ_Question { get; set; } = new List<FAQ_Question>();
    }
}
