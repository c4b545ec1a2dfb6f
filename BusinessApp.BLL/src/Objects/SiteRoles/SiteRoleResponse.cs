/*
 * Returns a site's role assignments and whether the current user may edit them.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects.SiteRoles
{
    public class SiteRoleResponse
    {
        public bool CurrentUserCanEditRoles { get; set; }

        public IEnumerable<SiteRoleDto> SiteRoles { get; set; }
    }
}
