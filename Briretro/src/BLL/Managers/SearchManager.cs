/*
 * Finds a site's users by login name through SharePoint's client object model. It uses an app-only
 * context from the factory and retries the query while SharePoint throttles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class SearchManager : ISearchManager
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public SearchManager(ISharepointContextFactory sharepointContextFactory)
        {
            _sharepointContextFactory = sharepointContextFactory;
        }

        /// <summary>
        /// The users of the web at the url whose login names (claims or plain) are among the given ones.
        /// </summary>
        public IEnumerable<MeldeviaUser> GetUsers(string[] loginNames, string url)
        {
            using (var context = _sharepointContextFactory.GetAppOnlyClientContext(url))
            {
                // All site users are loaded in one round trip and filtered in memory afterwards.
                var users = context.Web.SiteUsers;
                context.Load(users);
                context.ExecuteQueryRetry();
                return users.Where(u => loginNames.Any(n => string.Equals(u.LoginName.Substring(u.LoginName.LastIndexOf('|') + 1), n, StringComparison.OrdinalIgnoreCase)))
                    .Select(u => new MeldeviaUser { AccountName = u.LoginName, Name = u.Title, Email = u.Email })
                    .ToList();
            }
        }
    }
}
