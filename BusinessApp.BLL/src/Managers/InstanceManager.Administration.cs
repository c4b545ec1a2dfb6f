using System.Linq;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public partial class InstanceManager
    {
        /// <summary>
        /// The instance; null when it is missing, or when onlyIfAdministrator is set and the signed-in user may not administer it.
        /// </summary>
        public BA_Instance GetInstanceById(int instanceId, bool onlyIfAdministrator)
        {
            var instance = _unitOfWork.GetRepository<BA_Instance>().GetByKey(instanceId);
            return instance == null || (onlyIfAdministrator && !_rightsManager.IsAdministrator(instance.Administrators.Select(a => a.PrincipalId))) ? null : instance;
        }
    }
}
