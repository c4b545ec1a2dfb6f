/*
 * Keeps the current user's favourite sites. Every operation resolves the current principal through
 * the principal manager and loads or creates that principal's local row. It then reads or changes
 * the row's FavouriteSites collection and saves through the unit of work.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace BusinessApp.BLL.Managers
{
    public class FavouriteManager : IFavouriteManager
    {
        private readonly IBusinessAppUnitOfWork unitOfWork;
        private readonly IPrincipalManager principalManager;

        public FavouriteManager(IBusinessAppUnitOfWork unitOfWork, IPrincipalManager principalManager)
        {
            this.unitOfWork = unitOfWork;
            this.principalManager = principalManager;
        }

        public IEnumerable<FavouriteSiteDto> GetFavourites(int instanceId)
        {
            // Only approved sites of the given instance are returned, ordered by name; ToList
            // materializes them before mapping.
            return
                Mapper.Map<IEnumerable<FavouriteSiteDto>>(
                    GetCurrentPrincipal().FavouriteSites.Where(x => x.SiteType.InstanceId == instanceId && x.Status == SiteStatus.Approved).OrderBy(x => x.Name).ToList());
        }

        public FavouriteSiteDto AddFavourite(int siteId)
        {
            var site = unitOfWork.GetRepository<BA_Site>().GetByKey(siteId);

            // Any site id is accepted here. Filtering by status and instance happens only when
            // reading, in GetFavourites.
            GetCurrentPrincipal().FavouriteSites.Add(site);
            unitOfWork.SaveChanges();

            return Mapper.Map<FavouriteSiteDto>(site);
        }

        public void RemoveFavourite(int siteId)
        {
            var principal = GetCurrentPrincipal();
            if (principal != null)
            {
                // A site that is not a favourite leaves the data unchanged and skips SaveChanges.
                var site = principal.FavouriteSites.FirstOrDefault(x => x.Id == siteId);
                if (site != null)
                {
                    principal.FavouriteSites.Remove(site);
                    unitOfWork.SaveChanges();
                }
            }
        }

        private BA_Principal GetCurrentPrincipal()
        {
            return GetOrAddPrincipal(GetCurrentPrincipalId());
        }

        private int GetCurrentPrincipalId()
        {
            var principal = principalManager.GetCurrentPrincipal();
            if (principal == null) return 0;
            return principal.PrincipalID;
        }

        /// <summary>
        /// The row is created and saved at once on first use, so the favourite change that follows
        /// is made on a stored principal.
        /// </summary>
        private BA_Principal GetOrAddPrincipal(int principalId)
        {
            var repository = unitOfWork.GetRepository<BA_Principal>();
            var principal = repository.GetByKey(principalId);

            if (principal == null)
            {
                principal = new BA_Principal { PrincipalId = principalId };
                repository.Add(principal);
                unitOfWork.SaveChanges();
            }

            return principal;
        }
    }
}
