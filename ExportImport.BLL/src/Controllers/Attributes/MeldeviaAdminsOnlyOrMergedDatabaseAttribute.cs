/*
 * Authorization filter: when the database does not belong to the current Meldevia application
 * every request is allowed, and otherwise the base check requires membership in the role given to
 * the constructor.
 */
using System.Web.Http.Controllers;
using Briretro.BLL.Attributes;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace ExportImport.BLL.Controllers.Attributes
{
    public class MeldeviaAdminsOnlyOrMergedDatabaseAttribute : MeldeviaRoleMembersOnlyAttribute
    {
        public MeldeviaAdminsOnlyOrMergedDatabaseAttribute(MeldeviaRole role) : base(role) { }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // The base role check runs only when the lifecycle manager, resolved from the
            // container on each call, reports the database as belonging to the current
            // application.
            return
                !Ioc.Resolve<IAppLifeCycleManager>()
                    .DatabaseBelongsToCurrentMeldeviaApplication() ||
                base.IsAuthorized(actionContext);
        }
    }
}
