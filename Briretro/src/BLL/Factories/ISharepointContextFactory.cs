/*
 * Creates SharePoint client contexts for a site address and gets app-only access tokens for that
 * site.
 */
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        ClientContext GetAppOnlyClientContext(string url);

        ClientContext GetSearchUserClientContext(string url);

        string GetAppOnlyAccessToken(string url);
    }
}
