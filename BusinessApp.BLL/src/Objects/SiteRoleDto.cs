/*
 * A site role with internal and display names and its principals; GetRolePrincipalsAsCsv reads a
 * list of these.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects
{
    public class SiteRoleDto
    {
        public string InternalName { get; set; }

        public string Name { get; set; }

        public IEnumerable<SiteRolePrincipalDto> Principals { get; set; }
    }
}
