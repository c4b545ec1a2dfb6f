using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Attributes
{
    /// <summary>
    /// Lets a request through when the signed-in user is a member of one of the roles. The members of a role are the
    /// login names in the app setting "MeldeviaRole:{role}", separated by ';'.
    /// </summary>
    public class MeldeviaRoleMembersOnlyAttribute : AuthorizeAttribute
    {
        private readonly MeldeviaRole[] _roles;

        public MeldeviaRoleMembersOnlyAttribute(params MeldeviaRole[] roles)
        {
            _roles = roles;
        }

        public static bool IsMember(string loginName, MeldeviaRole role)
        {
            var members = Ioc.Resolve<IAppSettingsManager>().GetAppSetting("MeldeviaRole:" + role) ?? "";
            return !string.IsNullOrEmpty(loginName) && members.Split(';').Any(m => string.Equals(m.Trim(), loginName, StringComparison.OrdinalIgnoreCase));
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var identity = actionContext.ControllerContext.RequestContext.Principal?.Identity;
            return identity != null && identity.IsAuthenticated && _roles.Any(role => IsMember(identity.Name, role));
        }
    }
}
