/*
 * Contract for finding a site's users by their login names.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface ISearchManager
    {
        IEnumerable<MeldeviaUser> GetUsers(string[] loginNames, string url);
    }
}
