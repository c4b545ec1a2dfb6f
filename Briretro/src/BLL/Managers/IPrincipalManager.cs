/*
 * Contract for looking up Meldevia principals by id or by the current user. The Ensure methods
 * also create missing principals by login name.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IPrincipalManager
    {
        PrincipalDto GetCurrentPrincipal();

        PrincipalDto GetPrincipalById(int principalId);

        IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds);

        PrincipalDto EnsurePrincipal(string loginName);

        IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals);
    }
}
