/*
 * Maps login names to rows of the Principal table, creating rows that are missing. For users,
 * EnsurePrincipals asks the directory through IADManager for a display name and e-mail. A failed
 * lookup is only logged, so creation still goes ahead with the values the caller supplied. The
 * current principal and both lookups by login name end in EnsurePrincipals. Lookups by id only
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Meldevia's principals: users and groups by login name, each with a row in the Principal table.
    /// </summary>
    public class PrincipalManager : IPrincipalManager
    {
        private readonly IADManager _adManager;
        private readonly ILogger _logger;

        public PrincipalManager(IADManager adManager, ILogger logger)
        {
            _adManager = adManager;
            _logger = logger;
        }

        public PrincipalDto GetCurrentPrincipal()
        {
            // The web request's user comes first. The thread principal covers code running outside
            // a request.
            var identity = (HttpContext.Current?.User ?? Thread.CurrentPrincipal)?.Identity;
            // Anonymous or missing identities give null. A signed-in user without a row gets one
            // created here.
            return identity != null && identity.IsAuthenticated ? EnsurePrincipal(identity.Name) : null;
        }

        public PrincipalDto GetPrincipalById(int principalId)
        {
            // Gives null when no row has that id.
            return GetPrincipalByIds(new[] { principalId }).FirstOrDefault();
        }

        public IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds)
        {
            // The ids are materialised so Entity Framework can turn Contains into an IN query.
            var ids = principalIds.ToList();
            using (var db = new MeldeviaContainer())
            {
                // Rows are loaded before ToDto runs, because ToDto cannot be translated into SQL.
                return db.Principal.Where(p => ids.Contains(p.PrincipalID)).ToList().Select(ToDto).ToList();
            }
        }

        public PrincipalDto EnsurePrincipal(string loginName)
        {
            return EnsurePrincipals(new[] { new PrincipalDto { LoginName = loginName } }).FirstOrDefault();
        }

        /// <summary>
        /// The principals of the login names, created when missing: a user's display name and e-mail come from the directory when it knows the user.
        /// </summary>
        public IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals)
        {
            var result = new List<PrincipalDto>();
            // One context serves the whole batch, and each new row is saved on its own.
            using (var db = new MeldeviaContainer())
            {
                // Entries with a null or empty login name are skipped, so the result can be
                // shorter than the input. Otherwise it follows the input order.
                foreach (var principal in principals.Where(p => !string.IsNullOrEmpty(p.LoginName)))
                {
                    var loginName = principal.LoginName.ToLower();
                    var row = db.Principal.FirstOrDefault(p => p.LoginName.ToLower() == loginName);
                    if (row == null)
                    {
                        // Only entries without a GroupId count as users. Groups skip the directory
                        // search.
                        var user = principal.GroupId == null ? FindUser(principal.LoginName) : null;
                        // The display name falls back from the directory to the caller's value and
                        // then to the login name. A user unknown to the directory and supplied
                        // without a display name gets the login name.
                        row = new Principal
                        {
                            LoginName = principal.LoginName,
                            DisplayName = user?.DisplayName ?? principal.DisplayName ?? principal.LoginName,
                            Email = user?.Email ?? principal.Email,
                            GroupId = principal.GroupId
                        };
                        db.Principal.Add(row);
                        // Saving at once assigns PrincipalID. It also lets a repeated login name
                        // later in the same batch find this row instead of adding a second one.
                        db.SaveChanges();
                    }
                    result.Add(ToDto(row));
                }
            }
            return result;
        }

        private ADUser FindUser(string loginName)
        {
            try
            {
                // The search can return partial matches, so only an exact, case-insensitive
                // principal-name match is used.
                return _adManager.SearchUsers(loginName).FirstOrDefault(u => string.Equals(u.PrincipalName, loginName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                // A failing directory is logged as a warning and treated as "user not found".
                _logger.Warn("The directory could not be searched for " + loginName + ": " + e.Message);
                return null;
            }
        }

        private static PrincipalDto ToDto(Principal principal)
        {
            return new PrincipalDto { PrincipalID = principal.PrincipalID, LoginName = principal.LoginName, DisplayName = principal.DisplayName, Email = principal.Email, GroupId = principal.GroupId };
        }
    }
}
