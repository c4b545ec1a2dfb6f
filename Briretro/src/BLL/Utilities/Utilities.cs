/*
 * Static helpers for an ASP.NET app that works with SharePoint through the client object model.
 * They cover running background work with the caller's principal and HttpContext, resolving Azure
 * AD tenant ids (cached in one shared static dictionary), classifying users as external, cleaning
 * strings, a fixed-size slot pool of tasks, and reading and writing managed-metadata terms. The
 * taxonomy methods share one pattern: get the taxonomy session, then a default term store, then a
 * term set, then its terms, loading each object and calling ExecuteQueryRetry before its
 * properties are read. Most of them catch failures and return null; GetTerms and
 * GetTermsHierarchically throw instead. Term and term-set names are often passed through
 * ITranslationManager into the term store's default language before lookup or creation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;
using Newtonsoft.Json;
using Briretro.BLL.Exceptions;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Managers.Contracts;
using Briretro.BLL.Objects;
using System.Xml.Serialization;

namespace Briretro.BLL.Utilities
{
    public static class Utilities
    {


        /// <summary>
        /// Maps a tenant name to its resolved tenant id for the life of the process, with no
        /// eviction. Only successful lookups are stored, so a failed lookup is retried on the next
        /// call.
        /// </summary>
        private static ConcurrentDictionary<string, string> _tenantCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Queues work on the ASP.NET hosting background queue. The action runs on another thread
        /// with the caller's principal and HttpContext restored, and its token is the one the
        /// hosting environment signals when it shuts down.
        /// </summary>
        public static void QueueBackgroundWorkItem(Action<CancellationToken> action)
        {
            // Only a ClaimsPrincipal is copied into a new ClaimsPrincipal; any other kind of
            // principal leaves the background thread with a null principal.
            var principal = Thread.CurrentPrincipal as ClaimsPrincipal != null
                ? new ClaimsPrincipal(Thread.CurrentPrincipal)
                : null;
            // Captured here on the request thread, because HttpContext.Current is empty on the
            // background thread until it is set inside the lambda.
            var currentContext = HttpContext.Current;
            HostingEnvironment.QueueBackgroundWorkItem(cancellationToken =>
                {
                    // Both ambient values must be set before the action runs so that code inside
                    // it sees the same identity and context as the caller.
                    Thread.CurrentPrincipal = principal;
                    HttpContext.Current = currentContext;
                    action(cancellationToken);
                }
            );
        }


        /// <summary>
        /// Resolves a tenant name to its id by reading the tenant's OpenID discovery document. An
        /// empty or null name returns "" and makes no request.
        /// </summary>
        public static string GetTenantID(string azureTenantname)
        {
            if (string.IsNullOrEmpty(azureTenantname))
                return "";

            // A cache hit skips the HTTP request entirely.
            if (_tenantCache.ContainsKey(azureTenantname))
            {
                return _tenantCache[azureTenantname];
            }

            var tenantId = "";
            try
            {
                using (var client = new WebClient())
                {
                    // The base login URL comes from the AzureADLoginUrl app setting, with the
                    // public Azure AD login host used when the setting is null.
                    var jsonData = client.DownloadString((Ioc.Resolve<IAppSettingsManager>().GetAppSetting("AzureADLoginUrl") ?? "https://login.windows.net") + "/" + azureTenantname + "/.well-known/openid-configuration");
                    var openIdConfiguration = JsonConvert.DeserializeAnonymousType(jsonData, new { issuer = "" });
                    // The id is the last path segment of the issuer. For an issuer ending in
                    // "/abc/", the trimmed copy locates the slash before "abc", Substring yields
                    // "/abc/", and Trim leaves "abc".
                    tenantId = openIdConfiguration.issuer.Substring(openIdConfiguration.issuer.TrimEnd("/".ToCharArray()).LastIndexOf("/")).Trim("/".ToCharArray());
                    _tenantCache[azureTenantname] = tenantId;

                }
            }
            catch (Exception) { }

            // Any failure in the download, the JSON parse or the substring step leaves "" as the
            // result, and "" is not cached.
            return tenantId;
        }

        /// <summary>
        /// Decides whether an address belongs to an external user. Addresses carrying the guest
        /// "#ext#" marker, in any letter case, are always external. With the
        /// UseInternalUsersDomainWhitelist toggle off, every other address counts as internal.
        /// </summary>
        public static bool IsExternal(string email, IAppSettingsManager appSettingsManager, IFeatureToggleManager featureToggleManager)
        {
            if (email.ToLower().Contains("#ext#"))
                return true;


            if (featureToggleManager.IsActive("UseInternalUsersDomainWhitelist"))
            {
                // The whitelist is a semicolon-separated app setting with empty entries dropped. A
                // missing setting gives an empty list, which makes every address external while
                // the toggle is on.
                var whitelistedDomains = appSettingsManager.GetAppSetting("InternalUsersDomainWhitelist")?.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
                foreach (var domain in whitelistedDomains)
                {
                    if (email.ToLower().EndsWith("@" + domain.ToLower()))
                        return false;
                }
                // No whitelisted domain matched, so the user is external.
                return true;
            }

            return false;
        }



        /// <summary>
        /// Turns an HTML fragment into plain text on one line. Null or empty input returns "".
        /// </summary>
        public static string StripHTML(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            else
            {
                // Paragraph ends and br tags first become spaces, then remaining tags and &nbsp;
                // are removed, runs of whitespace collapse, and entities are decoded last.
                // "<p>Hi</p><br/>there&nbsp;&amp;" becomes "<p>Hi  there&nbsp;&amp;", then "Hi
                // there&amp;", then "Hi there&", then "Hi there&".
                return WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(
                        System.Text.RegularExpressions.Regex.Replace(s, @"<\/p>|<br?[^>]+>", " ").Trim(),
                        @"<[^>]+>|&nbsp;", "").Trim(), @"\s{2,}", " ")).Trim();
            }
        }

        /// <summary>
        /// Builds a pool of the requested size whose slots all start as finished no-op tasks, so
        /// GetEmptySlot reports every slot free at first.
        /// </summary>
        public static Task[] InitTaskQueue(int numberOfSiteCollectionsToUpgradeSimultaneous)
        {
            Task[] tasks = new Task[numberOfSiteCollectionsToUpgradeSimultaneous];
            for (int i = 0; i < tasks.Length; i++)
            {
                tasks[i] = Task.Run(() => { });
            }
            // Waiting guarantees every slot is already completed when the array is returned.
            Task.WaitAll(tasks);
            return tasks;
        }

        /// <summary>
        /// Returns the index of the first slot that is null or holds a completed task, or -1 when
        /// every slot is still running.
        /// </summary>
        public static int GetEmptySlot(Task[] queue)
        {
            for (int i = 0; i < queue.Length; i++)
            {
                if (queue[i] == null || queue[i].IsCompleted)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Turns text into a URL segment made only of ASCII letters, digits, "-" and "_".
        /// </summary>
        public static string MakeValidSharePointUrlPart(string urlPart)
        {
            // Danish/Norwegian letters are transliterated first so they are not collapsed to "_"
            // by the regex below.
            string result = urlPart
                            .Replace("Æ", "Ae")
                            .Replace("æ", "ae")
                            .Replace("Ø", "O")
                            .Replace("ø", "o")
                            .Replace("Å", "Aa")
                            .Replace("å", "aa");
            // Only underscores present before the replacement are stripped, so "__Blåbær 2"
            // becomes "Blaabaer 2", while "!x" still ends up as "_x".
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^_*", "");
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^A-Za-z0-9-]", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // Each remaining disallowed character becomes "_", so "Blaabaer 2" becomes
            // "Blaabaer_2".
            return rgx.Replace(result, "_");
        }

        /// <summary>
        /// Takes a "|"-separated list of "id;#name" pairs and returns the part of each pair before
        /// ";#". For example, "0x0101;#Document|0x0120;#Folder" gives ["0x0101", "0x0120"].
        /// </summary>
        public static List<string> SplitContentTypes(string contentTypes)
        {
            var result = new List<string>();

            List<string> contentTypeList = new List<string>();

            // Without a "|", the whole string is treated as one entry, and an empty string is not
            // dropped.
            if (contentTypes.IndexOf("|") >= 0)
            {
                contentTypeList = contentTypes.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            else
            {
                contentTypeList.Add(contentTypes);
            }

            foreach (var item in contentTypeList)
            {
                // Every entry must contain ";#"; otherwise IndexOf returns -1 and Substring
                // throws.
                result.Add(item.Substring(0, item.IndexOf(";#")));
            }

            return result;
        }

        /// <summary>
        /// Builds a MeldeviaUser from a site user id using two round trips. The first loads the
        /// user to learn its login name, and the second reads that login's profile properties
        /// through PeopleManager.
        /// </summary>
        public static MeldeviaUser GetWizdomuser(int id, ClientContext clientContext, ProfilePictureManager profilePictureManager)
        {
            var meldeviaUser = new MeldeviaUser();
            // The login name is only available after this load has executed, and the profile query
            // below depends on it.
            var user = clientContext.Web.GetUserById(id);
            clientContext.Load(user);
            clientContext.ExecuteQueryRetry();
            var peopleManager = new PeopleManager(clientContext);
            // Only the four listed profile fields are requested. IsPropertyAvailable below then
            // tells whether the profile actually returned each one.
            var personProperties = peopleManager.GetPropertiesFor(user.LoginName);
            clientContext.Load(personProperties,
                                    p => p.DisplayName,
                                    p => p.PictureUrl,
                                    p => p.Email,
                                    p => p.UserUrl);
            clientContext.ExecuteQueryRetry();


            meldeviaUser.AccountName = user.LoginName;
            // Falls back to the site user's title when the profile has no display name.
            meldeviaUser.Name = personProperties.IsPropertyAvailable("DisplayName") ? personProperties.DisplayName : user.Title;
            // The picture goes through the proxy manager; a null manager gives an empty URL.
            meldeviaUser.PictureURL = profilePictureManager?.GetProxyUrl(user.LoginName, clientContext.Url) ?? "";
            meldeviaUser.Email = personProperties.IsPropertyAvailable("Email") ? personProperties.Email : "";
            meldeviaUser.PublicUrl = personProperties.IsPropertyAvailable("UserUrl") ? personProperties.UserUrl : "";


            return meldeviaUser;
        }


        /// <summary>
        /// Returns the custom properties of a term, found by name anywhere in the term set. Any
        /// failure, including a term-set id that is not a GUID or a term that does not exist,
        /// returns null.
        /// </summary>
        public static IDictionary<string, string> GetTermCustomProperties(ClientContext clientContext, string termSetId, string termName)
        {
            try
            {
                var session = TaxonomySession.GetTaxonomySession(clientContext);
                clientContext.Load(session);
                clientContext.ExecuteQueryRetry();
                TermStore termStore = session.GetDefaultKeywordsTermStore();
                clientContext.ExecuteQueryRetry();
                // The term-set id must be a GUID string; new Guid throws on anything else, and
                // that is caught below.
                TermSet set = termStore.GetTermSet(new Guid(termSetId));
                clientContext.Load(set);
                clientContext.ExecuteQueryRetry();
                TermCollection allTerms = set.GetAllTerms();
                clientContext.Load(allTerms);
                clientContext.ExecuteQueryRetry();
                // The term store keeps "&" in term names as the full-width "＆", so the name is
                // converted before the lookup; GetTermsNames converts it back.
                Term term = allTerms.GetByName(termName.Replace("&", "＆"));
                clientContext.Load(term);
                clientContext.ExecuteQueryRetry();

                return term.CustomProperties;
            }
            catch (Exception e)
            {
                return null;
            }
        }


        /// <summary>
        /// Loads a term by id from the default keywords term store, searching across all its term
        /// sets. Any failure returns null.
        /// </summary>
        public static Term GetTermById(ClientContext clientContext, Guid termId)
        {
            try
            {
                var session = TaxonomySession.GetTaxonomySession(clientContext);
                clientContext.Load(session);
                clientContext.ExecuteQueryRetry();
                var termStore = session.GetDefaultKeywordsTermStore();
                clientContext.ExecuteQueryRetry();
                Term term = termStore.GetTerm(termId);
                clientContext.Load(term);
                clientContext.ExecuteQueryRetry();
                return term;
            }

            catch (Exception e)
            {
                return null;
            }
        }



        /// <summary>
        /// Adds a term, translated into the store's default language, to a named term set in the
        /// site collection's own term group. Every failure is swallowed and nothing is returned, so
        /// callers cannot tell whether the term was created.
        /// </summary>
        public static void CreateTerm(ClientContext context, string termSetName, string term)
        {
            var translationManager = Ioc.Resolve<ITranslationManager>();

            try
            {
                TaxonomySession session = TaxonomySession.GetTaxonomySession(context);
                TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                // Only Id and DefaultLanguage are loaded; DefaultLanguage is needed for both the
                // translation and the new term's language.
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                // Passing true makes the term store create the site collection group if it does
                // not yet exist.
                TermGroup group = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(group);
                TermSet termSet = group.TermSets.GetByName(termSetName);
                context.Load(termSet);
                context.ExecuteQueryRetry();

                // DefaultLanguage can only be read here because the ExecuteQueryRetry just above
                // has loaded it.
                var translatedTerm = translationManager.Translate(term, (uint)termStore.DefaultLanguage, true);

                termSet.CreateTerm(translatedTerm, termStore.DefaultLanguage, Guid.NewGuid());
                // A failure in the create round trip, for example a term name that already exists,
                // is caught here, so it does not reach the outer handler.
                try
                {
                    context.ExecuteQueryRetry();
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {

            }

        }


        /// <summary>
        /// Returns the id and name of every term in the set that is available for tagging and not
        /// deprecated. Unlike the sibling lookups, it throws when the term set cannot be found.
        /// </summary>
        public static IDictionary<Guid, string> GetTerms(ClientContext clientContext, string termSetId)
        {

            TaxonomySession session = TaxonomySession.GetTaxonomySession(clientContext);
            clientContext.Load(session);
            clientContext.ExecuteQueryRetry();
            var termStore = session.GetDefaultKeywordsTermStore();
            clientContext.ExecuteQueryRetry();
            TermSet set = termStore.GetTermSet(new Guid(termSetId));
            clientContext.Load(set);
            clientContext.ExecuteQueryRetry();

            // A missing term set still loads without error but is flagged through
            // ServerObjectIsNull, which is why that flag is checked here.
            if (set.ServerObjectIsNull != null && set.ServerObjectIsNull.Value)
            {
                throw new Exception("Termset '" + termSetId + "' not found in DefaultKeywordsTermStore");
            }

            TermCollection allTerms = set.GetAllTerms();
            // The Where filter is applied on the server, so terms that are not available for
            // tagging are never sent.
            clientContext.Load(allTerms, ts => ts.Where(term => term.IsAvailableForTagging));
            clientContext.ExecuteQueryRetry();

            var termsDictionary = new Dictionary<Guid, string>();
            foreach (Term term in allTerms)
            {
                // Deprecated terms are still returned by the server, so they are dropped here.
                if (term.IsAvailableForTagging && !term.IsDeprecated)
                {
                    termsDictionary[term.Id] = term.Name;
                }
            }

            return termsDictionary;
        }

        /// <summary>
        /// Returns the term set as a forest of SPTerm nodes built from each term's path. A failure
        /// while loading the terms is rethrown as InvalidTermSetException, while failures in the
        /// earlier steps are thrown as they are.
        /// </summary>
        public static List<SPTerm> GetTermsHierarchically(ClientContext clientContext, string termSetId)
        {

            var spTerms = new List<SPTerm>();
            TaxonomySession session = TaxonomySession.GetTaxonomySession(clientContext);
            clientContext.Load(session);
            clientContext.ExecuteQueryRetry();
            var termStore = session.GetDefaultKeywordsTermStore();
            clientContext.ExecuteQueryRetry();
            TermSet taxonomyTermSet = termStore.GetTermSet(new Guid(termSetId));
            clientContext.Load(taxonomyTermSet);
            clientContext.ExecuteQueryRetry();
            TermCollection allTerms = taxonomyTermSet.GetAllTerms();
            try
            {
                clientContext.Load(allTerms);
                clientContext.ExecuteQueryRetry();
            }
            catch (Exception ex)
            {
                throw new InvalidTermSetException(termSetId);
            }

            return TransformTermsAsTree(spTerms, allTerms);
        }

        /// <summary>
        /// Places each non-deprecated term in the tree by walking its semicolon-separated
        /// PathOfTerm from the root, reusing nodes whose name matches at the same level and
        /// creating the ones that are missing. The terms can arrive in any order: for "A;B" before
        /// "A", node A is first created with only a name, and A's Id is filled in when term "A"
        /// itself is reached.
        /// </summary>
        private static List<SPTerm> TransformTermsAsTree(List<SPTerm> spTerms, TermCollection allTerms)
        {
            foreach (Term term in allTerms)
            {
                if (!term.IsDeprecated)
                {
                    // Each path element is a term name. Two siblings with the same name therefore
                    // end up merged into one node.
                    string[] paths = term.PathOfTerm.Split(';');
                    var currentList = spTerms;
                    for (int i = 0; i < paths.Length; i++)
                    {
                        bool found = false;
                        int index = 0;
                        // A linear search by name among the nodes at the current level; index
                        // stays at the match when found is true.
                        for (index = 0; index < currentList.Count; index++)
                        {
                            if (currentList[index].Name == paths[i])
                            {
                                found = true;
                                break;
                            }
                        }
                        // An ancestor node that is created here but never reached as a term of its
                        // own (for example, because that term is deprecated) gets no Id or tagging
                        // flag assigned here.
                        var spTerm = found ? currentList[index] : new SPTerm { Name = paths[i] };
                        // Add the node properties if it is the last item in the path
                        if (i == paths.Length - 1)
                        {
                            // Id and tagging state are set only on the node for the term itself,
                            // never on ancestors created along the way.
                            spTerm.Id = term.Id;
                            spTerm.IsAvailableForTagging = term.IsAvailableForTagging && !term.IsDeprecated;
                        }
                        // An existing node is reused and the walk descends into its children.
                        if (found)
                            currentList = spTerm.Children;
                        else
                        {
                            // New nodes are appended at the current level, and the walk descends
                            // into them only when more path elements follow.
                            currentList.Add(spTerm);
                            if (i != paths.Length - 1)
                                currentList = spTerm.Children;
                        }

                    }
                }
            }

            return spTerms;
        }



        /// <summary>
        /// Returns the names of taggable, non-deprecated terms in the set, with the stored "＆"
        /// turned back into "&amp;". Any failure returns null.
        /// </summary>
        public static List<string> GetTermsNames(ClientContext clientContext, string termSetId)
        {
            try
            {
                var session = TaxonomySession.GetTaxonomySession(clientContext);
                clientContext.Load(session);
                clientContext.ExecuteQueryRetry();
                var termStore = session.GetDefaultKeywordsTermStore();
                clientContext.ExecuteQueryRetry();
                var set = termStore.GetTermSet(new Guid(termSetId));
                clientContext.Load(set);
                clientContext.ExecuteQueryRetry();
                TermCollection allTerms = set.GetAllTerms();
                clientContext.Load(allTerms);
                clientContext.ExecuteQueryRetry();

                var termsList = new List<string>();
                foreach (Term term in allTerms)
                {
                    if (term.IsAvailableForTagging && !term.IsDeprecated)
                    {
                        termsList.Add(term.Name.Replace("＆", "&"));
                    }
                }

                return termsList;
            }
            catch (Exception e)
            {
                return null;
            }
        }


        /// <summary>
        /// Finds a term by translated name among the top-level terms (Terms, not GetAllTerms) of a
        /// named term set in the site collection group. The term-set name is used as given, without
        /// translation. Any failure, including a missing term, returns null.
        /// </summary>
        public static Term GetSiteCollectionTermByName(ClientContext context, string termSetName, string termName)
        {
            var translationManager = Ioc.Resolve<ITranslationManager>();

            try
            {
                TaxonomySession session = TaxonomySession.GetTaxonomySession(context);
                TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                TermGroup group = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(group);
                TermSet termSet = group.TermSets.GetByName(termSetName);
                context.Load(termSet);
                // This round trip is needed before the next line, because the translation reads
                // termStore.DefaultLanguage.
                context.ExecuteQueryRetry();
                Term term = termSet.Terms.GetByName(translationManager.Translate(termName, (uint)termStore.DefaultLanguage, true));
                context.Load(term);
                context.ExecuteQueryRetry();
                return term;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Finds a term set in the site collection group by its name translated into the store's
        /// default language. Any failure returns null.
        /// </summary>
        public static TermSet GetSiteCollectionTermSetByName(ClientContext context, string termSetName)
        {
            var translationManager = Ioc.Resolve<ITranslationManager>();

            try
            {
                TaxonomySession session = TaxonomySession.GetTaxonomySession(context);
                TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                TermGroup group = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(group);
                // This must execute before the next line can read DefaultLanguage for the
                // translation.
                context.ExecuteQueryRetry();
                TermSet termSet = group.TermSets.GetByName(translationManager.Translate(termSetName, (uint)termStore.DefaultLanguage, true));
                context.Load(termSet);
                context.ExecuteQueryRetry();

                return termSet;
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// Picks a cache lifetime from a page version string; pageVersion must not be null. The
        /// literal "null" gives 20 seconds.
        /// </summary>
        public static CacheDuration.CacheTimeSpan GetCacheTimespan(string pageVersion, TimeSpan ts)
        {
            if (pageVersion == "null") return CacheDuration.Custom(new TimeSpan(0, 0, 20));
            // Commas and underscores are treated as dot separators, so "1,3" and "1_3" both become
            // "1.3".
            var version = pageVersion.Replace(",", ".").Replace("_", ".").Trim();
            // A dotted version not ending in ".0" gives 1 second, and everything else gives the
            // supplied span. "1.0" and "2" use ts, while "1.3" gives 1 second.
            return CacheDuration.Custom((version.Contains(".") && !version.EndsWith(".0")) ? new TimeSpan(0, 0, 1) : ts);
        }


        /// <summary>
        /// Returns the web's language id, loading only that property. The value is cached
        /// persistently under a key built from the context URL, so later calls for that URL do not
        /// reach the server.
        /// </summary>
        public static uint GetWebLanguage(Web web)
        {
            var cacheManager = Ioc.ResolveLazy<ICacheManager>();
            return cacheManager.Value.ExecuteCached(() =>
            {
                web.Context.Load(web, w => w.Language);
                web.Context.ExecuteQueryRetry();
                return web.Language;
            }, CacheDuration.Persist, CacheDuration.Persist, "WebLanguage:" + web.Context.Url);
        }

        /// <summary>
        /// Converts a culture id to its culture name; 1033 gives "en-US". An unknown id throws
        /// CultureNotFoundException.
        /// </summary>
        public static string CultureToLocale(uint lang)
        {
            CultureInfo culture = new CultureInfo((int)lang);
            return culture.Name;
        }

        /// <summary>
        /// The inverse of CultureToLocale: "en-US" gives 1033, and an unknown name throws
        /// CultureNotFoundException.
        /// </summary>
        public static uint LocaleToCulture(string lang)
        {
            var culture = new CultureInfo(lang);
            return (uint)culture.LCID;
        }


        /// <summary>
        /// A matching pair: 1033 is the culture id of en-US.
        /// </summary>
        private const string DefaultLocale = "en-us";
        private const uint DefaultCulture = 1033;

        /// <summary>
        /// Returns nullValue for null or database null values, and otherwise converts the value to
        /// T. For example, IsNull&lt;int&gt;("42", 0) gives 42, while DBNull.Value gives 0.
        /// </summary>
        public static T IsNull<T>(object obj, T nullValue)
        {
            if (obj == null || obj == Convert.DBNull || obj == DBNull.Value)
                return nullValue;

            // Convert.ChangeType throws when obj cannot be converted to T, for example an int read
            // from "abc".
            return (T)Convert.ChangeType(obj, typeof(T));
        }

        /// <summary>
        /// The group is found by this name or by the fixed id below, and created with both when
        /// neither matches.
        /// </summary>
        public const string MeldeviaGlobalTermGroupName = "Meldevia Global";
        public const string MeldeviaGlobalTermGroupId = "10000001-1001-1001-1001-100000000001";

        /// <summary>
        /// Returns the shared global term group, creating it if it does not exist. When store is
        /// null, the site collection's default term store is used. Any failure, including a failed
        /// creation, returns null.
        /// </summary>
        public static TermGroup GetMeldeviaGlobalTermGroup(ClientContext context, TermStore store = null)
        {
            TermGroup group = null;
            try
            {
                if (store == null)
                {
                    var session =
                        TaxonomySession.GetTaxonomySession(context);
                    store = session.GetDefaultSiteCollectionTermStore();
                }

                // Groups is loaded together with the store so that the search below runs in memory
                // without another round trip.
                context.Load(store, s => s.Id, s => s.DefaultLanguage, s => s.Groups);
                context.ExecuteQueryRetry();

                // The name comparison ignores case, and a group with the fixed id matches even if
                // it has been renamed.
                group = store.Groups.FirstOrDefault(g => g.Name.ToLower() == MeldeviaGlobalTermGroupName.ToLower() || g.Id == new Guid(MeldeviaGlobalTermGroupId));

                // When neither the name nor the id matches, the group is created.
                if (group == null)
                {
                    // Try to create the managed metadata group
                    try
                    {
                        // Creation failures are swallowed by the catch below, so group stays null
                        // and null is returned.
                        var newGroup = store.CreateGroup(MeldeviaGlobalTermGroupName, new Guid(MeldeviaGlobalTermGroupId));
                        context.Load(newGroup);
                        context.ExecuteQueryRetry();
                        if (newGroup != null)
                        {
                            if (!newGroup.ServerObjectIsNull.Value)
                            {
                                group = newGroup;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Failures while loading the store or its groups also return null.
                return null;
            }

            return group;
        }

        /// <summary>
        /// Resolves the term set bound to a managed-metadata site column on the root web, looked up
        /// by internal name or title. Null is returned when the field is missing, is not a taxonomy
        /// field, or points to a term set that does not exist in the default site collection store,
        /// and also on any exception.
        /// </summary>
        public static TermSet GetFieldTermSet(ClientContext context, string fieldName)
        {
            TermSet ts = null;

            try
            {
                // A field that does not exist usually makes the following ExecuteQueryRetry throw,
                // which is caught and returned as null.
                Field field = context.Site.RootWeb.Fields.GetByInternalNameOrTitle(fieldName);
                context.Load(field);
                context.ExecuteQueryRetry();

                if (field != null)
                {
                    if (!field.ServerObjectIsNull.Value)
                    {
                        // Casting on the client side lets TermSetId be loaded; the server reports
                        // whether the field really is a taxonomy field.
                        TaxonomyField taxField = context.CastTo<TaxonomyField>(field);
                        context.Load(taxField, f => f.TermSetId);
                        context.ExecuteQueryRetry();

                        if (taxField != null)
                        {
                            if (!taxField.ServerObjectIsNull.Value)
                            {
                                // Only the id is taken from the field. The term set itself is then
                                // looked up in the site collection's default term store.
                                Guid termSetId = taxField.TermSetId;

                                var session =
                                    TaxonomySession.GetTaxonomySession(context);
                                var termStore = session.GetDefaultSiteCollectionTermStore();
                                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                                context.ExecuteQueryRetry();


                                ts = termStore.GetTermSet(termSetId);
                                context.Load(ts);
                                context.ExecuteQueryRetry();
                                // A missing term set is reported through ServerObjectIsNull rather
                                // than an exception, so it is mapped to null here.
                                if (ts != null)
                                {
                                    if (ts.ServerObjectIsNull.Value)
                                    {
                                        ts = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }

            return ts;
        }

        /// <summary>
        /// Finds a term by translated name among the top-level terms of the term set bound to a
        /// field. Null is returned when the field has no usable term set, the term is missing, or
        /// any step fails.
        /// </summary>
        public static Term GetTermInFieldTermSet(ClientContext context, string fieldName, string termName)
        {
            Term term = null;
            var translationManager = Ioc.Resolve<ITranslationManager>();

            try
            {
                var session =
                    TaxonomySession.GetTaxonomySession(context);
                TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                context.ExecuteQueryRetry();

                // GetFieldTermSet runs its own round trips on the same context, and it returns
                // null instead of throwing.
                TermSet ts = GetFieldTermSet(context, fieldName);
                if (ts != null)
                {
                    // DefaultLanguage was loaded by the ExecuteQueryRetry above, before
                    // GetFieldTermSet was called.
                    term = ts.Terms.GetByName(translationManager.Translate(termName, (uint)termStore.DefaultLanguage, true));

                    context.Load(term);
                    context.ExecuteQueryRetry();

                    if (term != null)
                    {
                        if (term.ServerObjectIsNull.Value)
                        {
                            term = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }

            return term;
        }

        /// <summary>
        /// Get-or-create: returns the top-level term with the translated name from the field's term
        /// set, creating it when it is not found. Null is returned when the field has no term set
        /// or both the lookup and the creation fail.
        /// </summary>
        public static Term CreateTermInFieldTermSet(ClientContext context, string fieldName, string termName)
        {
            Term term = null;
            var translationManager = Ioc.Resolve<ITranslationManager>();

            try
            {
                var session =
                    TaxonomySession.GetTaxonomySession(context);
                TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                context.ExecuteQueryRetry();

                // The translation is done once the store's default language has been loaded by the
                // round trip above.
                var translatedTerm = translationManager.Translate(termName, (uint)termStore.DefaultLanguage, true);

                TermSet ts = GetFieldTermSet(context, fieldName);

                if (ts == null)
                {
                    return null;
                }

                try
                {
                    // A name that does not exist makes this round trip throw. The empty catch
                    // below turns that into term staying null, so the code falls through to
                    // creation.
                    var checkTerm = ts.Terms.GetByName(translatedTerm);
                    context.Load(checkTerm);
                    context.ExecuteQueryRetry();
                    if (checkTerm != null)
                    {
                        if (!checkTerm.ServerObjectIsNull.Value)
                        {
                            term = checkTerm;
                        }
                    }
                }
                catch (Exception ex) { }


                // The term is created only when the lookup found nothing.
                if (term == null)
                {
                    try
                    {
                        // The new term uses the store's default language and a fresh id. If
                        // creation fails, the exception is swallowed and null is returned.
                        var newTerm = ts.CreateTerm(translationManager.Translate(termName, (uint)termStore.DefaultLanguage, true), termStore.DefaultLanguage, Guid.NewGuid());
                        context.Load(newTerm);
                        context.ExecuteQueryRetry();
                        if (newTerm != null)
                        {
                            if (!newTerm.ServerObjectIsNull.Value)
                            {
                                term = newTerm;
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
            }
            catch (Exception ex)
            {
                return null;
            }

            return term;
        }
    }
}
