/*
 * Looks up, adds and removes an instance's administrators; removal works either by login name or
 * by principal id.
 */
using System.Collections.Generic;
using BusinessApp.BLL.Objects;

namespace BusinessApp.BLL.Managers
{
    public interface IAdministratorManager
    {
        IEnumerable<AdministratorDto> GetAllByPrincipalIds(List<int> principalIds, string url);

        AdministratorDto AddAdministrator(int instanceId, string loginName);

        void Remove(int instanceId, string loginName);

        void Remove(int instanceId, int principalId);
    }
}
