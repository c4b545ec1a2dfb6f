/*
 * A site type of one instance, with its metadata associations; BusinessAppContainer makes deleting
 * a site type delete its associations.
 */
using System.Collections.Generic;

namespace BusinessApp.Model
{
    public class BA_SiteType
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int InstanceId { get; set; }

        public virtual ICollection<BA_SiteTypeMetadataDefinition> MetadataDefinitionAssociations { get; set; } = new List<BA_SiteTypeMetadataDefinition>();
    }
}
