/*
 * Links a site type to a metadata definition at a sort position.
 */
namespace BusinessApp.Model
{
    public class BA_SiteTypeMetadataDefinition
    {
        public int Id { get; set; }

        public int SortOrder { get; set; }

        public virtual BA_MetadataDefinition BA_MetadataDefinition { get; set; }
    }
}
