/*
 * Contract for checking whether the current user is an administrator.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IRightsManager
    {
        bool IsAdministrator(IEnumerable<int> administratorPrincipalIds);
    }
}
