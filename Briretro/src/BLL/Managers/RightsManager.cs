using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class RightsManager : IRightsManager
    {
        private readonly IPrincipalManager _principalManager;

        public RightsManager(IPrincipalManager principalManager)
        {
            _principalManager = principalManager;
        }

        /// <summary>
        /// True when the signed-in user is one of the administrators or a member of the Meldevia Administrator role.
        /// </summary>
        public bool IsAdministrator(IEnumerable<int> administratorPrincipalIds)
        {
            var principal = _principalManager.GetCurrentPrincipal();
            return principal != null && (administratorPrincipalIds.Contains(principal.PrincipalID) || MeldeviaRoleMembersOnlyAttribute.IsMember(principal.LoginName, MeldeviaRole.Administrator));
        }
    }
}
