/*
 * Returns a site's metadata values together with the definitions forming its schema, plus its
 * name, type id, status and whether the current user may edit them.
 */
using System.Collections.Generic;
using BusinessApp.Model;

namespace BusinessApp.BLL.Objects.SiteMetadata
{
    public class SiteMetadataResponse
    {
        public bool CurrentUserCanEditMetadata { get; set; }

        public IEnumerable<MetadataDto> SiteMetadata { get; set; }

        public IEnumerable<MetadataDefinitionDto> SiteMetadataSchema { get; set; }

        public string SiteName { get; set; }

        public int SiteTypeID { get; set; }

        public SiteStatus Status { get; set; }
    }
}
