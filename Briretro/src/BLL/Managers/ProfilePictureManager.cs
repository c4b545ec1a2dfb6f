using System;

namespace Briretro.BLL.Managers
{
    public class ProfilePictureManager
    {
        /// <summary>
        /// The address of a user's profile picture as SharePoint serves it from the given site.
        /// </summary>
        public string GetProxyUrl(string loginName, string siteUrl)
        {
            var accountName = loginName?.Substring(loginName.LastIndexOf('|') + 1);
            return siteUrl?.TrimEnd('/') + "/_layouts/15/userphoto.aspx?size=M&accountname=" + Uri.EscapeDataString(accountName ?? "");
        }
    }
}
