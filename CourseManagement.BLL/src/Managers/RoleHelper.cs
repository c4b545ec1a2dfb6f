/*
 * Answers role questions against a site's role list. A DefaultRole becomes an internal name by
 * adding MetadataHelper.AppPrefix, the role with that name is found without regard to case, and
 * membership means finding the principal id in that role's principals. A missing role or principal
 * list means not a member. GetSiteRolePrincipals instead returns null for a missing role, so
 * callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BusinessApp.BLL.Objects;

namespace CourseManagement.BLL.Managers
{
    public class RoleHelper
    {
        public enum DefaultRole
        {
            RelevantFor,
            Mandatory,
            Organizer,
            Teacher,
            Participants,
            VisibleFor,
            WaitingList,
            Attended
        }

        public enum PermissionMask : ulong
        {
            fullControl = 4611688150861814783,
            designer = 1856438737919,
            contributer = 1856436900591,
            limitedRead = 196641
        }

        /// <summary>
        /// Example: Teacher becomes W365CM_Teacher.
        /// </summary>
        public static string GetInternalRoleName(DefaultRole role)
        {
            return string.Format("{0}{1}", MetadataHelper.AppPrefix, role.ToString());
        }

        public static bool IsInSiteRole(int principalId, IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string internalName = GetInternalRoleName(role);

            // The first role whose name matches wins.
            SiteRoleDto siteRole = siteRoles.FirstOrDefault(r => r.InternalName.Equals(internalName, StringComparison.InvariantCultureIgnoreCase));

            return IsInSiteRole(principalId, siteRole);
        }

        public static bool IsInSiteRole(int principalId, SiteRoleDto siteRole)
        {
            bool result = false;
            if (siteRole != null && siteRole.Principals != null)
            {
                foreach (var p in siteRole.Principals)
                {
                    if (p.Id == principalId)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        public static IEnumerable<SiteRolePrincipalDto> GetSiteRolePrincipals(IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string internalName = GetInternalRoleName(role);

            SiteRoleDto siteRole = siteRoles.FirstOrDefault(r => r.InternalName.Equals(internalName, StringComparison.InvariantCultureIgnoreCase));

            if (siteRole != null)
            {
                // The result can itself be null when the role has no principal list.
                return siteRole.Principals;
            }

            return null;
        }
    }
}
