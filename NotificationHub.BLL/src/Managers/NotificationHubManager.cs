/*
 * Builds the tag lists that a notification client subscribes to, and forwards event notifications
 * to a remote hub over HTTP. Both operations share the tenant site, tenant name and event URL,
 * which are read once in the constructor. The app-only bearer token is fetched lazily, on the
 * first posted event. GetUserTagsAsync combines the current principal, the configured notification
 * view and the channels allowed for that pair into followed and excluded tag strings.
 */
namespace NotificationHub.BLL.Managers
{
    using Noticeboard.BLL.Managers;
    using Noticeboard.BLL.SqlImplementations;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Briretro.BLL.Factories;
    using Briretro.BLL.Managers;
    using Briretro.BLL.Objects.NotificationHub;
    using static Noticeboard.BLL.SqlImplementations.GetAllowedSelectedChannels;
    using static NotificationHub.BLL.Utilities.Constants;

    public class NotificationHubManager : INotificationHubManager
    {
        private const string AppSettingsKeyTenantSiteUrl = "TenantSiteUrl";
        private const string AppSettingsKeyAzureTenantName = "AzureTenantName";
        /// <summary>
        /// Default event endpoint, used only when the NotificationHubAddEventUrl setting comes back
        /// null.
        /// </summary>
        private readonly string _meldeviaNotificationHubAddEventApiUrl = "https://notificationhubapi.example/api/AddEvent";
        private readonly string _tenantSiteUrl;
        private readonly string _azureTenantName;
        private SettingsManager _settingsManager;
        private GetAllowedSelectedChannels _getAllowedSelectedChannels;
        private PrincipalManager _principalManager;
        private ILogger _logger;

        /// <summary>
        /// Deferred so that the token request happens only when an event is posted; after that it
        /// stays cached for the lifetime of this instance.
        /// </summary>
        private Lazy<string> _accessToken;

        public NotificationHubManager(
            IAppSettingsManager appSettingsManager, 
            ISharepointContextFactory factory,
            SettingsManager settingsManager,
            GetAllowedSelectedChannels getAllowedSelectedChannels,
            PrincipalManager principalManager,
            ILogger logger)
        {
            _tenantSiteUrl = appSettingsManager.GetAppSetting(AppSettingsKeyTenantSiteUrl);
            _azureTenantName = appSettingsManager.GetAppSetting(AppSettingsKeyAzureTenantName);
            // The ?? replaces only null, so an empty configured value is kept as the URL.
            _meldeviaNotificationHubAddEventApiUrl = appSettingsManager.GetAppSetting("NotificationHubAddEventUrl") ?? _meldeviaNotificationHubAddEventApiUrl;

            _accessToken = new Lazy<string>(() => factory.GetAppOnlyAccessToken(_tenantSiteUrl));

            _settingsManager = settingsManager;
            _getAllowedSelectedChannels = getAllowedSelectedChannels;
            _principalManager = principalManager;
            _logger = logger;
        }

        public async Task AddEventAsync(EventNotification eventNotification)
        {
            // A null notification is silently ignored: nothing is sent and nothing is logged.
            if (eventNotification == null)
                return;

            // The lazy token is read here, outside the try, so a token failure goes to the caller
            // instead of being logged.
            using var client = new HttpClient
            {
                DefaultRequestHeaders = {
                        Authorization = new AuthenticationHeaderValue("Bearer", _accessToken.Value)
                }
            };

            // EnsureSuccessStatusCode turns non-success responses into exceptions, so they reach
            // the same catch as transport errors; all are logged under the module name and
            // swallowed, and the caller sees no failure.
            try
            {
                (await client.PostAsJsonAsync(_meldeviaNotificationHubAddEventApiUrl, eventNotification))
                .EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex, ModuleName);
            }
        }

        public async Task<UserTags> GetUserTagsAsync()
        {
            var notificationViewId = _settingsManager.NotificationViewId;
            var currentPrincipalId = _principalManager.GetCurrentPrincipal().PrincipalID;
            // Looks up the channels allowed for the current principal within the configured
            // notification view; each returned channel ID becomes one followed tag.
            Result allowedSelectedChannels = await _getAllowedSelectedChannels.Get(new Query { PrincipalID = currentPrincipalId, ViewId = notificationViewId });

            var followedTags = new List<string>();

            // For tenant name T and channel 7 this gives T_NB_ItemCreated_ChannelId_7; with no
            // channels, only the four principal-keyed followed tags below remain.
            foreach (var channelId in allowedSelectedChannels.ChannelIds)
            {
                followedTags.Add(string.Format("{0}_NB_ItemCreated_ChannelId_{1}", _azureTenantName, channelId));
            }

            // These tags target reactions aimed at the current principal or their content, keyed
            // by principal ID, e.g. T_NB_ItemCommented_iEventTargetPrincipal_42 for principal 42.
            followedTags.Add(string.Format("{0}_NB_ItemCommented_iEventTargetPrincipal_{1}", _azureTenantName, currentPrincipalId));
            followedTags.Add(string.Format("{0}_NB_ItemLiked_iEventTargetAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            followedTags.Add(string.Format("{0}_NB_CommentLiked_iEventTargetAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            followedTags.Add(string.Format("{0}_NB_CommentCommented_iEventTargetAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));

            // One tag per event type for events the principal authored, including ItemCreated, so
            // all five followed event kinds have a matching excluded tag.
            var excludedTags = new List<string>();
            excludedTags.Add(string.Format("{0}_NB_ItemCreated_iEventAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            excludedTags.Add(string.Format("{0}_NB_ItemCommented_iEventAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            excludedTags.Add(string.Format("{0}_NB_ItemLiked_iEventAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            excludedTags.Add(string.Format("{0}_NB_CommentLiked_iEventAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));
            excludedTags.Add(string.Format("{0}_NB_CommentCommented_iEventAuthorPrincipal_{1}", _azureTenantName, currentPrincipalId));

            return new UserTags
            {
                FollowedTags = followedTags,
                ExcludedTags = excludedTags
            };
        }
    }
}
