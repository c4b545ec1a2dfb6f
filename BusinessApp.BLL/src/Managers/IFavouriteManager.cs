/*
 * Lists an instance's favourite sites, and adds or removes one by site id.
 */
using System.Collections.Generic;
using BusinessApp.BLL.Objects;

namespace BusinessApp.BLL.Managers
{
    public interface IFavouriteManager
    {
        IEnumerable<FavouriteSiteDto> GetFavourites(int instanceId);

        FavouriteSiteDto AddFavourite(int siteId);

        void RemoveFavourite(int siteId);
    }
}
