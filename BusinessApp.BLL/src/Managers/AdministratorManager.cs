/*
 * Manages the principals that administer an instance. Administrator lists are built from principal
 * ids through the principal manager, then given e-mail addresses from a user search against a url.
 * Adding and removing check the instance through the instance manager, reload it from the unit of
 * work, change its Administrators collection and save. AddAdministrator returns its new entry
 * through GetAllByPrincipalIds, so that entry gets the same e-mail lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BA_Principal = BusinessApp.Model.BA_Principal;

namespace BusinessApp.BLL.Managers
{
    public class AdministratorManager : IAdministratorManager
    {
        private readonly IPrincipalManager _principalManager;
        private readonly IInstanceManager _instanceManager;
        private readonly Briretro.DAL.UnitOfWork.IUnitOfWork _unitOfWork;
        private readonly ISearchManager _searchManager;
        private readonly ILogger _logger;

        public AdministratorManager(IBusinessAppUnitOfWork unitOfWork, IPrincipalManager principalManager, IInstanceManager instanceManager, ISearchManager searchManager, ILogger logger)
        {
            _principalManager = principalManager;
            _instanceManager = instanceManager;
            _unitOfWork = unitOfWork;
            _searchManager = searchManager;
            _logger = logger;
        }

        /// <summary>
        /// Ids with no principal are skipped, so the result may be shorter than the input.
        /// </summary>
        public IEnumerable<AdministratorDto> GetAllByPrincipalIds(List<int> principalIds, string url)
        {
            var administrators = new List<AdministratorDto>();
            
            foreach (var principalId in principalIds)
            {
                var principal = _principalManager.GetPrincipalById(principalId);
                // A principal with a GroupId is a "group" and any other is a "user"; only users
                // are sent to the search.
                if(principal != null) administrators.Add(new AdministratorDto {Id = principal.PrincipalID, DisplayName = principal.DisplayName, LoginName = principal.LoginName, GroupId = principal.GroupId, Type = principal.GroupId != null ? "group" : "user"});
            }

            var users = administrators.Where(x => x.Type == "user").Select(x => x.LoginName);

            // A failing search is logged and swallowed, so the list is still returned, only
            // without e-mail addresses.
            try
            {
                foreach (var user in _searchManager.GetUsers(users.ToArray(), url))
                {
                    // Matches when the account name ends in a pipe plus the login name, e.g.
                    // "x|jdoe" for LoginName "jdoe"; the first such entry gets the e-mail.
                    var administrator = administrators.FirstOrDefault(x => user.AccountName.EndsWith("|" + x.LoginName));
                    if (administrator != null)
                    {
                        administrator.Email = user.Email;
                    }
                }
            }
            catch (Exception e)
            {
                // might fail
                _logger.Error("Search threw exception: " + e.Message, e.StackTrace);
            }

            return administrators;
        }

        public AdministratorDto AddAdministrator(int instanceId, string loginName)
        {
            var instance = _instanceManager.GetInstanceById(instanceId, true);

            var principal = _principalManager.EnsurePrincipal(loginName);

            // Returns null, saving nothing, when the login or the instance cannot be found or the
            // principal already administers the instance.
            if (principal == null || instance == null || instance.Administrators.Any(x => x.PrincipalId == principal.PrincipalID)) return null;

            // The instance is reloaded from this unit of work so that the collection change is
            // made on the entity SaveChanges works with.
            instance = _unitOfWork.GetRepository<BA_Instance>().GetByKey(instanceId);
            
            // The local principal row is keyed by principal id and created on first use, so every
            // instance the principal administers shares it.
            var admin = _unitOfWork.GetRepository<Model.BA_Principal>().GetByKey(principal.PrincipalID);
            if (admin == null)
            {
                admin = new Model.BA_Principal
                {
                    PrincipalId = principal.PrincipalID
                };

                _unitOfWork.GetRepository<Model.BA_Principal>().Add(admin);
            }

            instance.Administrators.Add(admin);

            _unitOfWork.SaveChanges();

            return GetAllByPrincipalIds(new List<int> {principal.PrincipalID}, instance.Url).First();
        }

        public void Remove(int instanceId, string loginName)
        {
            // A login name that cannot be resolved is ignored.
            var principal = _principalManager.EnsurePrincipal(loginName);
            if (principal == null) return;

            Remove(instanceId, principal.PrincipalID);
        }

        public void Remove(int instanceId, int principalId)
        {
            var instance = _instanceManager.GetInstanceById(instanceId, true);

            if (instance != null)
            {
                instance = _unitOfWork.GetRepository<BA_Instance>().GetByKey(instanceId);

                var admin = instance.Administrators.FirstOrDefault(x => x.PrincipalId == principalId);
                if (admin != null)
                {
                    instance.Administrators.Remove(admin);
                }

                _unitOfWork.SaveChanges();
            }
        }
    }
}
