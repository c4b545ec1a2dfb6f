/*
 * Builds SharePoint client contexts and gets Azure AD app-only tokens. Login url, tenant, client
 * id and secret all come from app settings. Each call creates new objects, so callers own and
 * dispose the contexts they get.
 */
using System;
using Briretro.BLL.Managers;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public class SharepointContextFactory : ISharepointContextFactory
    {
        private const string DefaultLoginUrl = "https://login.windows.net";
        private readonly IAppSettingsManager _appSettingsManager;

        public SharepointContextFactory(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public ClientContext GetAppOnlyClientContext(string url)
        {
            return new ClientContext(url);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            // Builds the same plain context for the url as GetAppOnlyClientContext.
            return new ClientContext(url);
        }

        /// <summary>
        /// An app-only token of the app principal for the SharePoint tenant that the url belongs to.
        /// </summary>
        public string GetAppOnlyAccessToken(string url)
        {
            // When the setting is absent, the public Azure AD login url is used.
            var loginUrl = _appSettingsManager.GetAppSetting("AzureADLoginUrl") ?? DefaultLoginUrl;
            // The authority is the login url plus the tenant name. Its authority is validated only
            // when the default login url is in use.
            var context = new AuthenticationContext(loginUrl + "/" + _appSettingsManager.GetAppSetting("AzureTenantName"), loginUrl == DefaultLoginUrl);
            var credential = new ClientCredential(_appSettingsManager.GetAppSetting("ClientId"), _appSettingsManager.GetAppSetting("ClientSecret"));
            return context.AcquireTokenAsync(new Uri(url).GetLeftPart(UriPartial.Authority), credential).Result.AccessToken;
        }
    }
}
