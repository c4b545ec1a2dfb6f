/*
 * Mirrors the editable fields of BA_MetadataDefinition; NumberOfUsages has no source on the
 * entity, so the profile's mapping leaves it at 0.
 */
namespace BusinessApp.BLL.Objects
{
    public class MetadataDefinitionDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Type { get; set; }

        public string Definition { get; set; }

        public bool Required { get; set; }

        public bool HideOnDisplayForm { get; set; }

        public bool HideOnEditForm { get; set; }

        public bool HideOnNewForm { get; set; }

        public int NumberOfUsages { get; set; }
    }
}
