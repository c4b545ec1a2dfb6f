/*
 * A metadata field definition with a name, a type, a definition string and its visibility on each
 * form. CanBeModified and CanBeDeleted just read the IsModifiable and IsDeletable flags.
 */
namespace BusinessApp.Model
{
    public class BA_MetadataDefinition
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

        /// <summary>
        /// Both flags default to true for new definitions, and the BusinessAppProfile DTO mapping
        /// never overwrites them.
        /// </summary>
        public bool IsDeletable { get; set; } = true;

        public bool IsModifiable { get; set; } = true;

        public bool CanBeModified()
        {
            return IsModifiable;
        }

        public bool CanBeDeleted()
        {
            return IsDeletable;
        }

        public void SetDisplayName(string displayName)
        {
            DisplayName = displayName;
        }
    }
}
