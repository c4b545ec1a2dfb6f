/*
 * Lists an instance's sites of one status, for a user who passes the administrator check in
 * IInstanceManager.GetInstanceById.
 */
using System.Collections.Generic;
using System.Linq;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public class SiteManager : ISiteManager
    {
        private readonly IBusinessAppUnitOfWork _unitOfWork;
        private readonly IInstanceManager _instanceManager;

        public SiteManager(IBusinessAppUnitOfWork unitOfWork, IInstanceManager instanceManager)
        {
            _unitOfWork = unitOfWork;
            _instanceManager = instanceManager;
        }

        /// <summary>
        /// The instance's sites in the status, for a user who may administer the instance; none otherwise.
        /// </summary>
        public IEnumerable<SiteDto> GetWhereUserHasAccess(int instanceId, SiteStatus status)
        {
            // Null means either that the instance is missing or that the user may not administer
            // it; both cases give an empty array.
            if (_instanceManager.GetInstanceById(instanceId, true) == null)
            {
                return new SiteDto[0];
            }
            // Filtering and sorting by name run in SQL; ToList then ends the query, so the DTO
            // projection and Status.ToString run in memory, turning SiteStatus.Pending into
            // "Pending".
            return _unitOfWork.GetRepository<BA_Site>().Query().Where(s => s.SiteType.InstanceId == instanceId && s.Status == status).OrderBy(s => s.Name).ToList()
                .Select(s => new SiteDto { Id = s.Id, Name = s.Name, Url = s.Url, Status = s.Status.ToString() }).ToList();
        }
    }
}
