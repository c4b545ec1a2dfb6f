/*
 * Gives the sites of one instance and status that the user may access.
 */
using System.Collections.Generic;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface ISiteManager
    {
        IEnumerable<SiteDto> GetWhereUserHasAccess(int instanceId, SiteStatus status);
    }
}
