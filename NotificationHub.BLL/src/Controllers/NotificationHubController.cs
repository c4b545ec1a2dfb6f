/*
 * Exposes one versioned HTTP GET endpoint that returns the calling user's notification tag sets,
 * handing all work to the injected manager.
 */
namespace NotificationHub.BLL.Controllers
{
    using NotificationHub.BLL.Managers;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Briretro.BLL.Attributes;
    using Briretro.BLL.Managers;

    [APIVersion("NotificationHub", "1.0.0.0")]
    [RoutePrefix("api/meldevia/notificationhub/v1")]
    public class NotificationHubController : ApiController
    {
        private NotificationHubManager _notificationHubManager;

        public NotificationHubController(NotificationHubManager notificationHubManager)
        {
            _notificationHubManager = notificationHubManager;
        }

        [Route("GetUserTags")]
        [HttpGet]
        public async Task<IHttpActionResult> GetUserTags()
        {
            // The manager resolves the current principal itself, so the action takes no
            // parameters; its exceptions go on to the Web API pipeline.
            var userTags = await _notificationHubManager.GetUserTagsAsync();
            return Ok(userTags);
        }
    }
}
