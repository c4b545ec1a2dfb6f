/*
 * Wraps the Azure AD service. It searches users and groups and lists the users of groups, mapping
 * the service's records into ADUser, ADGroup and ADGroupWithUsers. Every method materialises its
 * results with ToList, so the directory is queried once, when the method is called, and not each
 * time the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Objects;
using Briretro.IL;

namespace Briretro.BLL.Managers
{
    public class ADManager : IADManager
    {
        private readonly IAzureAD _azureAD;

        public ADManager(IAzureAD azureAD)
        {
            _azureAD = azureAD;
        }

        public IEnumerable<ADUser> SearchUsers(string searchTerm)
        {
            return _azureAD.SearchForUsers(searchTerm).Select(ToADUser).ToList();
        }

        public IEnumerable<ADGroup> SearchGroups(string searchTerm)
        {
            // A group's id comes from the service record's GetId, and its name from displayName.
            return _azureAD.SearchForGroups(searchTerm).Select(g => new ADGroup { Id = g.GetId, Name = g.displayName }).ToList();
        }

        /// <summary>
        /// The groups with their users, members of subgroups included.
        /// </summary>
        public IEnumerable<ADGroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            // Passing true asks the service to include the members of subgroups, as the summary
            // states.
            return _azureAD.GetGroupUsers(groupIds, true).Select(g => new ADGroupWithUsers { Id = g.Id, Name = g.Name, Users = g.Users.Select(ToADUser).ToList() }).ToList();
        }

        /// <summary>
        /// Maps the user's principal name, display name, mail and department.
        /// </summary>
        private static ADUser ToADUser(UserDetails user)
        {
            return new ADUser { PrincipalName = user.userPrincipalName, DisplayName = user.displayName, Email = user.mail, Department = user.department };
        }
    }
}
