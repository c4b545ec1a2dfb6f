/*
 * An instance with its URL, administrators, site creators and metadata definitions. The
 * collections start empty, so adding to them needs no null check, and because they are virtual EF
 * can load them lazily.
 */
using System.Collections.Generic;

namespace BusinessApp.Model
{
    public class BA_Instance
    {
        public int Id { get; set; }

        public string Url { get; set; }

        public virtual ICollection<BA_Principal> Administrators { get; set; } = new List<BA_Principal>();

        public virtual ICollection<BA_Principal> SiteCreators { get; set; } = new List<BA_Principal>();

        public virtual ICollection<BA_MetadataDefinition> MetadataDefinitions { get; set; } = new List<BA_MetadataDefinition>();
    }
}
