/*
 * Contract for searching directory users and groups, and for listing the users of groups.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IADManager
    {
        IEnumerable<ADUser> SearchUsers(string searchTerm);

        IEnumerable<ADGroup> SearchGroups(string searchTerm);

        IEnumerable<ADGroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds);
    }
}
