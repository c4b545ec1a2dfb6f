/*
 * Wraps the Azure AD Graph REST API (version 1.6) for one tenant: it reads tenant details, lists,
 * searches, creates, updates and deletes users, and reads groups and their members. Every public
 * operation runs inside ExecuteWithCachedAuthentication. That wrapper runs the work once and, on
 * any exception, drops the cached token and runs the work a second time. Each request uses a new
 * WebClient or HttpClient whose Authorization header comes from AuthenticateSPAddIn, which gets an
 * app-only token and caches it as JSON under CacheKey. Bulk user lookups and group reads send
 * OData $batch requests of up to five parts and parse the multipart reply. Search terms and ids
 * are escaped by FilterLiteral or PathSegment before being formatted into the URL templates.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Briretro.BLL;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;
using System.Diagnostics;
using System.Threading;
using MoreLinq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Briretro.IL
{
    /// <summary>
    /// Holds only the tenant and app credential given to the constructor. The URL properties and
    /// the cache key are recomputed on every access, so a change to the AzureADLoginUrl or
    /// AzureADGraphUrl settings applies from the next call on.
    /// </summary>
    public class AzureAD : IAzureAD
    {
        /// <summary>
        /// Forms the path segment after both the login and the Graph base URLs, and is part of the
        /// token cache key.
        /// </summary>
        private string tenantName;
        private string appPrincipalId;
        /// <summary>
        /// Client secret that is paired with appPrincipalId in the ClientCredential when a token is
        /// acquired.
        /// </summary>
        private string password;

        private string AzureADSTSURL =>
           $"{LoginUrl}/{this.tenantName}";
        private string AzureADGetTenantDetailsURL =>
           $"{GraphUrl}/{this.tenantName}/tenantDetails?$select=objectType&api-version=1.6";
        /// <summary>
        /// The doubled braces survive interpolation as a literal {0}, which string.Format later
        /// fills with a user id or principal name escaped by PathSegment.
        /// </summary>
        private string AzureADGetMemberGroupsURL =>
           $"{GraphUrl}/{this.tenantName}/users/{{0}}/getMemberGroups?api-version=1.6";
        private string AzureADGetGroupInfoURL =>
           $"{GraphUrl}/{this.tenantName}/groups/{{0}}?$select=objectId,displayName&api-version=1.6";
        private string AzureADUserURL =>
           $"{GraphUrl}/{this.tenantName}/users/{{0}}?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&api-version=1.6";
        /// <summary>
        /// The {0} slot takes a complete OData filter expression, not a single value; GetUsers
        /// supplies up to ten clauses joined with "or".
        /// </summary>
        private string AzureADUsersWithFilterURL =>
           $"{GraphUrl}/{this.tenantName}/users?$filter={{0}}&$format=json&$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&api-version=1.6";
        private string AzureADUserCreateURL =>
          $"{GraphUrl}/{this.tenantName}/users?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&api-version=1.6";
        /// <summary>
        /// $top=999 sets the page size; GetAllUsers fetches any further pages by appending the skip
        /// token from the reply.
        /// </summary>
        private string AzureADGetUsersURL =>
           $"{GraphUrl}/{this.tenantName}/users?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&$top=999&api-version=1.6";
        /// <summary>
        /// All four {0} slots receive the same escaped term, so a user matches on display name,
        /// mail, principal name or an SMTP proxy address, with at most 99 results.
        /// </summary>
        private string AzureADSearchForUsersUrl =>
          $"{GraphUrl}/{this.tenantName}/users?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&$top=99&$filter=startswith(displayName,'{{0}}') or startswith(mail,'{{0}}') or startswith(userPrincipalName,'{{0}}') or proxyAddresses/any(x:startswith(x, 'smtp:{{0}}'))&api-version=1.6";
        /// <summary>
        /// Used when a domain suffix setting exists. It omits the proxyAddresses clause and allows
        /// up to 199 results, because SearchForUsers then drops users outside the configured
        /// domains.
        /// </summary>
        private string AzureADSearchForUsersWithDomainUrl =>
          $"{GraphUrl}/{this.tenantName}/users?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&$top=199&$filter=startswith(displayName,'{{0}}') or startswith(mail,'{{0}}') or startswith(userPrincipalName,'{{0}}')&api-version=1.6";
        /// <summary>
        /// Prefix match on userPrincipalName only; used to find external users, whose principal
        /// name differs from their email.
        /// </summary>
        private string AzureADSearchForExternalUsersUrl =>
          $"{GraphUrl}/{this.tenantName}/users?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&api-version=1.6&$filter=startswith(userPrincipalName,'{{0}}')";
        private string AzureADGroupsUrl =>
          $"{GraphUrl}/{this.tenantName}/groups?$select=objectId,displayName&api-version=1.6";
        /// <summary>
        /// Restricts matches to security-enabled groups whose display name or mail starts with the
        /// term.
        /// </summary>
        private string AzureADSearchForGroupsUrl =>
          $"{GraphUrl}/{this.tenantName}/groups?$select=objectId,displayName&$top=99&$filter=securityEnabled eq true and (startswith(displayName,'{{0}}') or startswith(mail,'{{0}}'))&api-version=1.6";
        /// <summary>
        /// {0} receives the OR of the configured-prefix clauses, {1} the plain term clauses and {2}
        /// the prefix-plus-term clauses, all built in SearchForGroups.
        /// </summary>
        private string AzureADSearchForGroupsWithPrefixUrl =>
          $"{GraphUrl}/{this.tenantName}/groups?$select=objectId,displayName&$top=99&$filter=({{0}}) and securityEnabled eq true and ({{1}} or {{2}})&api-version=1.6";

        /// <summary>
        /// Besides being the fallback, this value is compared with LoginUrl to decide whether the
        /// authority is validated.
        /// </summary>
        private const string DefaultLoginUrl = "https://login.windows.net";
        /// <summary>
        /// A missing setting (null) falls back to the public login host; an empty string does not
        /// fall back.
        /// </summary>
        private string LoginUrl => appSettingsManager.Value.GetAppSetting("AzureADLoginUrl") ?? DefaultLoginUrl;
        private string GraphUrl => appSettingsManager.Value.GetAppSetting("AzureADGraphUrl") ?? "https://graph.windows.net";

        /// <summary>
        /// Includes the Graph URL, tenant and app id, so each combination caches its own token.
        /// ExecuteWithCachedAuthentication removes this key to force a fresh token.
        /// </summary>
        private string CacheKey => $"Authenticate:{GraphUrl}:{this.tenantName}:{this.appPrincipalId}";

        /// <summary>
        /// With a value of 1, the loops in CreateUser and UpdateUser make a single attempt, and
        /// their catch always takes the rethrow branch.
        /// </summary>
        private const int MAXRETRIES = 1;


        /// <summary>
        /// Pause in milliseconds before another attempt in the CreateUser and UpdateUser loops.
        /// </summary>
        private const int DELAYBETWEENRETRIES = 1000;


        /// <summary>
        /// Dependencies are resolved lazily from the IoC container on first use. They are internal,
        /// so they can be reassigned from within the assembly.
        /// </summary>
        internal Lazy<ICacheManager> cacheManager = Ioc.ResolveLazy<ICacheManager>();
        internal Lazy<IAppSettingsManager> appSettingsManager = Ioc.ResolveLazy<IAppSettingsManager>();
        internal Lazy<IFeatureToggleManager> featureToggleManager = Ioc.ResolveLazy<IFeatureToggleManager>();

        /// <summary>
        /// Stores the values only; no network call happens until a method runs.
        /// </summary>
        public AzureAD(string tenantName,
            string appPrincipalId,
            string password)
        {
            this.tenantName = tenantName;
            this.appPrincipalId = appPrincipalId;
            this.password = password;
        }

        /// <summary>
        /// Call AAD using app-principal context and retrieve token.
        /// </summary>
        /// <returns>AuthResult kept in the cache for one day</returns>
        private AuthResult AuthenticateSPAddIn()
        {
            // ExecuteCached returns the cached JSON for CacheKey or runs the lambda to produce it.
            // Only the token type and access token are kept, and they are deserialized on every
            // call. Token expiry is not checked here: a request that fails with a stale token
            // makes ExecuteWithCachedAuthentication evict this entry and run the work again.
            return JsonConvert.DeserializeObject<AuthResult>(cacheManager.Value.ExecuteCached(() =>
            {
                //Authority is Tenant-specific, so can't use as a static.
                AuthenticationContext authenticationContext = new AuthenticationContext(this.AzureADSTSURL, LoginUrl == DefaultLoginUrl);

                // App-only credential: the app id with its secret, with no user involved.
                ClientCredential clientCredential = new ClientCredential(this.appPrincipalId, this.password);

                // The resource is the Graph base URL. The token is requested synchronously, so a
                // failure surfaces as an AggregateException.
                AuthenticationResult result = authenticationContext.AcquireTokenAsync(GraphUrl, clientCredential).Result;
                return JsonConvert.SerializeObject(new AuthResult { AccessTokenType = result.AccessTokenType, AccessToken = result.AccessToken });
            }, CacheDuration.Long, CacheKey));
        }

        /// <summary>
        /// Each call fetches the (usually cached) token and builds a new client whose Authorization
        /// value is "&lt;type&gt; &lt;token&gt;", for example "Bearer eyJ...". It sends JSON unless
        /// the caller passes another content type.
        /// </summary>
        internal WebClient GetWebClient(string contentType = "application/json")
        {
            AuthResult authenticationResult = AuthenticateSPAddIn();
            return new WebClient
            {
                Headers = {
                    { HttpRequestHeader.Authorization, authenticationResult.AccessTokenType + " " + authenticationResult.AccessToken },
                    { HttpRequestHeader.ContentType, contentType }
                }
            };
        }

        /// <summary>
        /// Same token as GetWebClient, set as an AuthenticationHeaderValue. Callers dispose this
        /// client with using and send batch requests through it.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            AuthResult authenticationResult = AuthenticateSPAddIn();
            return new HttpClient
            {
                DefaultRequestHeaders = {
                    Authorization = new AuthenticationHeaderValue(authenticationResult.AccessTokenType, authenticationResult.AccessToken)
                }
            };
        }

        /// <summary>
        /// A WebException is caught inside the lambda, so it does not trigger the wrapper's second
        /// attempt; the result is then null. Other exceptions reach the wrapper.
        /// </summary>
        public TenantDetails GetTenantDetails()
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                try
                {
                    using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(AzureADGetTenantDetailsURL)))
                    using (JsonReader jsonReader = new JsonTextReader(s))
                    {
                        return new JsonSerializer().Deserialize<TenantDetails>(jsonReader);
                    }
                }
                catch (WebException e)
                {
                    new System.IO.StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                }

                return null;
            });
        }

        /// <summary>
        /// Returns every user in the tenant by following Graph paging until no next link remains.
        /// </summary>
        public IEnumerable<UserDetails> GetAllUsers()
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                var cloudUsers = new List<UserDetails>();

                using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(AzureADGetUsersURL)))
                using (JsonReader jsonReader = new JsonTextReader(s))
                {
                    var usersResponse = new JsonSerializer().Deserialize<GetAllUsersResult>(jsonReader);
                    cloudUsers.AddRange(usersResponse.value);


                    // Graph sets odata.nextLink only while more pages exist; each page is fetched
                    // with a new WebClient.
                    while (usersResponse.odatanextLink != null)
                    {
                        // Takes everything after "$skiptoken=" in the next link. For example
                        // "...User?$skiptoken=X123" yields "X123", which is appended to the same
                        // base query.
                        string skipToken = usersResponse.odatanextLink.Substring(usersResponse.odatanextLink.IndexOf("$skiptoken=") + "$skiptoken=".Length);
                        using (System.IO.StreamReader nextPageReader = new System.IO.StreamReader(GetWebClient().OpenRead(AzureADGetUsersURL + "&$skiptoken=" + skipToken)))
                        using (JsonReader nextPageJsonReader = new JsonTextReader(nextPageReader))
                        {
                            usersResponse = new JsonSerializer().Deserialize<GetAllUsersResult>(nextPageJsonReader);
                            cloudUsers.AddRange(usersResponse.value);
                        }
                    }
                }

                return cloudUsers;
            });

        }

        /// <summary>
        /// Works as an upsert: if GetUser finds the email, the existing account is patched through
        /// UpdateUser; otherwise a new account is posted. GetUser and UpdateUser each run inside
        /// their own authentication wrapper as well.
        /// </summary>
        public void CreateUser(string displayName, string email, string department, string password, string userPrincipalName)
        {
            ExecuteWithCachedAuthentication(() =>
            {
                // mailNickname is the part of the principal name before the first '@'; a name
                // without '@' is used whole. The email becomes the only proxy address, and the
                // password is set without forcing a change at next login.
                var userString = JsonConvert.SerializeObject(new
                {
                    accountEnabled = true,
                    displayName = displayName,
                    department = department,
                    mailNickname = userPrincipalName.Split('@')[0],
                    passwordProfile = new { password = password, forceChangePasswordNextLogin = false },
                    userPrincipalName = userPrincipalName,
                    proxyAddresses = new string[] { email },
                });

                // Runs MAXRETRIES attempts; a successful create or update breaks out at once.
                for (int retries = 0; retries < MAXRETRIES; retries++)
                {
                    try
                    {
                        if (GetUser(email) != null)
                        {
                            UpdateUser(displayName, email, department, password, userPrincipalName);
                        }
                        else
                        {
                            // UploadString without a method argument sends a POST to the users
                            // collection, which creates the user.
                            GetWebClient().UploadString(this.AzureADUserCreateURL, userString);
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retries < MAXRETRIES - 1)
                        {
                            Trace.WriteLine("failed to create user, trying again");
                            Thread.Sleep(DELAYBETWEENRETRIES);
                        }
                        else
                        {
                            // Uses Graph's error body when the failure is a WebException with a
                            // response, otherwise the exception message. The resulting plain
                            // Exception reaches the outer wrapper, which evicts the token and
                            // repeats the whole upsert once before letting the error propagate.
                            var txt = e is WebException webException && webException.Response != null ? new System.IO.StreamReader(webException.Response.GetResponseStream()).ReadToEnd() : "";
                            if (string.IsNullOrEmpty(txt))
                            {
                                txt = e.Message;
                            }
                            throw new Exception(txt);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns null for a null address or a 404. An external address is resolved by a
        /// principal-name prefix search; any other address is read directly by its id or principal
        /// name.
        /// </summary>
        public UserDetails GetUser(string memberEmail)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                try
                {
                    if (memberEmail == null)
                    {
                        return null;
                    }
                    if (Utilities.IsExternal(memberEmail, appSettingsManager.Value, featureToggleManager.Value))
                    {
                        return GetUserDetailsRetry(memberEmail);
                    }

                    using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(string.Format(AzureADUserURL, PathSegment(memberEmail)))))
                    using (JsonReader jsonReader = new JsonTextReader(s))
                    {
                        return new JsonSerializer().Deserialize<UserDetails>(jsonReader);
                    }
                }
                catch (WebException e)
                {
                    // WebClient's message for a 404 status contains "(404)", which is the only way
                    // this code detects not-found. Other web errors are rethrown, so the wrapper
                    // retries them once.
                    if (e.Message.Contains("404"))
                    {
                        return null;
                    }

                    throw e;
                }
            });
        }

        private UserDetails GetUserDetailsRetry(string email)
        {
            var filterEmail = email.Contains("#") ? email.Substring(0, email.IndexOf("#")) : email;
            var userDetails = GetUserDetails(filterEmail);


            if (userDetails == null)
            {
                userDetails = GetUserDetails(filterEmail.Replace("@", "_"));
            }


            return userDetails;
        }

        /// <summary>
        /// Returns the first user whose principal name starts with the given value, or null if the
        /// page is empty. It has no wrapper of its own and relies on its callers' wrapper.
        /// </summary>
        private UserDetails GetUserDetails(string filterEmail)
        {
            using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(string.Format(AzureADSearchForExternalUsersUrl, FilterLiteral(filterEmail)))))
            using (JsonReader jsonReader = new JsonTextReader(s))
            {
                return new JsonSerializer().Deserialize<GetAllUsersResult>(jsonReader).value.FirstOrDefault();
            }
        }

        /// <summary>
        /// Sends a PATCH addressed by principal name, not by email. The password profile is
        /// included only when a non-empty password is given, so an empty one leaves the current
        /// password unchanged.
        /// </summary>
        public void UpdateUser(string displayName, string email, string department, string password, string userPrincipalName)
        {
            ExecuteWithCachedAuthentication(() =>
            {
                var userString = JsonConvert.SerializeObject(new
                {
                    displayName = displayName,
                    proxyAddresses = new string[] { email },
                    department = department,
                });

                if (!string.IsNullOrEmpty(password))
                {
                    userString = JsonConvert.SerializeObject(new
                    {
                        displayName = displayName,
                        proxyAddresses = new string[] { email },
                        department = department,
                        passwordProfile = new { password = password, forceChangePasswordNextLogin = false }
                    });
                }

                for (int retries = 0; retries < MAXRETRIES; retries++)
                {
                    try
                    {
                        // WebClient sends the JSON body with the PATCH verb to the single-user
                        // URL.
                        GetWebClient().UploadString(string.Format(AzureADUserURL, PathSegment(userPrincipalName)), "PATCH", userString);
                        break;
                    }
                    catch (Exception e)
                    {
                        if (retries < MAXRETRIES - 1)
                        {
                            Trace.WriteLine("failed to update user, trying again");
                            Thread.Sleep(DELAYBETWEENRETRIES);
                        }
                        else
                        {
                            var txt = e is WebException webException && webException.Response != null ? new System.IO.StreamReader(webException.Response.GetResponseStream()).ReadToEnd() : "";
                            if (string.IsNullOrEmpty(txt))
                            {
                                txt = e.Message;
                            }
                            throw new Exception(txt);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Sends an HTTP DELETE with an empty body to the user's URL. Failures reach the wrapper,
        /// which tries once more with a fresh token.
        /// </summary>
        public void DeleteUser(string userPrincipalName)
        {
            ExecuteWithCachedAuthentication(() =>
            {
                try
                {
                    GetWebClient().UploadString(string.Format(AzureADUserURL, PathSegment(userPrincipalName)), "DELETE", "");
                }
                catch (Exception e)
                {
                    throw e;
                }
            });
        }

        /// <summary>
        /// Returns the ids of every group the user belongs to, or null on a 404.
        /// </summary>
        public IEnumerable<Guid> GetUsersGroupIDs(string email)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                try
                {
                    // External users are looked up first, because getMemberGroups is addressed
                    // here by their object id.
                    if (Utilities.IsExternal(email, appSettingsManager.Value, featureToggleManager.Value))
                    {
                        var userDetails = GetUserDetailsRetry(email);
                        email = userDetails?.GetId.ToString();
                    }
                    // getMemberGroups is invoked with POST. securityEnabledOnly=false asks for all
                    // group types, not just security groups.
                    return JsonConvert.DeserializeObject<GetGroupIDsResult>(GetWebClient().UploadString(String.Format(AzureADGetMemberGroupsURL, PathSegment(email)), "{\"securityEnabledOnly\":false}")).value;
                }
                catch (WebException e)
                {
                    if (e.Message.Contains("404"))
                    {
                        return null;
                    }

                    throw e;
                }
            });
        }

        /// <summary>
        /// Reads one response page of groups (id and display name); no next link is followed.
        /// </summary>
        public IEnumerable<Group> GetGroups()
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(AzureADGroupsUrl)))
                using (JsonReader jsonReader = new JsonTextReader(s))
                {
                    return new JsonSerializer().Deserialize<GetGroupsResult>(jsonReader).value;
                }
            });
        }

        /// <summary>
        /// Issues one GET per group id to read its display name. A null id list from
        /// GetUsersGroupIDs is treated as empty, which gives an empty result.
        /// </summary>
        public List<string> GetUsersGroupDisplayName(string email)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                List<string> results = new List<string>();
                foreach (Guid id in GetUsersGroupIDs(email) ?? new Guid[0])
                {
                    using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(String.Format(AzureADGetGroupInfoURL, id))))
                    using (JsonReader jsonReader = new JsonTextReader(s))
                    {
                        results.Add(new JsonSerializer().Deserialize<Group>(jsonReader).displayName);
                    }
                }
                return results;
            });
        }

        public IEnumerable<UserDetails> SearchForUsers(string searchTerm)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                // The default search also matches proxy addresses; it is replaced below when
                // domain suffixes are configured.
                string url = string.Format(AzureADSearchForUsersUrl, FilterLiteral(searchTerm));

                var domains = appSettingsManager.Value.GetAppSetting("ADUserDomainSuffix");

                if (!string.IsNullOrEmpty(domains))
                {
                    url = string.Format(AzureADSearchForUsersWithDomainUrl, FilterLiteral(searchTerm));
                }

                using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(url)))
                using (JsonReader jsonReader = new JsonTextReader(s))
                {
                    IEnumerable<UserDetails> users = new JsonSerializer().Deserialize<GetAllUsersResult>(jsonReader).value;

                    if (!string.IsNullOrEmpty(domains))
                    {
                        // ADUserDomainSuffix may list several suffixes separated by ';', ',' or
                        // '|'. With "a.com;b.org", only users whose principal name ends with
                        // "a.com" or "b.org" (ignoring case) are kept.
                        var domainList = domains.Split(new char[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
                        users = users.Where(u => domainList.Count(domain => u.userPrincipalName.EndsWith(domain, StringComparison.InvariantCultureIgnoreCase)) > 0).ToArray();
                    }

                    return users;
                }
            });
        }

        /// <summary>
        /// Searches security groups by prefix. When ADGroupPrefix is set, results are further
        /// limited to groups whose name starts with a configured prefix.
        /// </summary>
        public IEnumerable<Group> SearchForGroups(string searchTerm)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                string url = String.Format(AzureADSearchForGroupsUrl, FilterLiteral(searchTerm));

                var prefixes = appSettingsManager.Value.GetAppSetting("ADGroupPrefix");

                if (!string.IsNullOrEmpty(prefixes))
                {
                    var term = FilterLiteral(searchTerm);
                    // Holds the plain term clauses; it becomes the {1} slot of the prefix
                    // template.
                    var searchFilter = $"startswith(displayName,'{term}') or startswith(mail,'{term}')";

                    // Aggregate has no seed, so a setting that splits into no entries, such as
                    // ";", throws InvalidOperationException.
                    var prefixList = prefixes.Split(new char[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);

                    // With prefix "GRP_" and term "sales", the filter is
                    // (startswith(displayName,'GRP_')) and securityEnabled eq true and
                    // (startswith(displayName,'sales') or startswith(mail,'sales') or
                    // startswith(displayName,'GRP_sales')).
                    url = String.Format(AzureADSearchForGroupsWithPrefixUrl,
                        prefixList.Select(x => $"startswith(displayName,'{FilterLiteral(x)}')").Aggregate((x, y) => x + " or " + y),
                        searchFilter,
                        prefixList.Select(x => $"startswith(displayName,'{FilterLiteral(x + searchTerm)}')").Aggregate((x, y) => x + " or " + y)
                     );
                }

                using (System.IO.StreamReader s = new System.IO.StreamReader(GetWebClient().OpenRead(url)))
                using (JsonReader jsonReader = new JsonTextReader(s))
                {
                    return new JsonSerializer().Deserialize<GetGroupsResult>(jsonReader).value;
                }
            });
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Group GetGroup(string groupName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Group CreateGroup(string groupName, string displayName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns one entry per requested id that was found, in input order, with only the members
        /// whose objectType is "User". A repeated id produces a repeated entry.
        /// resolveMembersInSubGroups switches to transitive membership.
        /// </summary>
        public IEnumerable<GroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds, bool resolveMembersInSubGroups = false)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                List<GroupWithUsers> response = new List<GroupWithUsers>();

                using (var client = GetHttpClient())
                {
                    // first get the list of user groups
                    var groupsToGet = new List<Guid>(groupIds);
                    var groupsAndSubGroups = new List<GetGroupWithMembersResult>();
                    while (groupsToGet.Any())
                    {
                        // Chunks of five match the limit that GetGroups enforces per batch.
                        var currGroups = groupsToGet.Take(5).ToList();

                        // Parts whose body deserializes without an objectType, such as error
                        // replies for unknown ids, are discarded.
                        GetGroups(currGroups, client, resolveMembersInSubGroups).Where(g => g.objectType != null).ToList().ForEach(g => groupsAndSubGroups.Add(g));

                        // Remove deletes the first occurrence of each id taken, so the list
                        // shrinks by the chunk size and the loop ends even when ids repeat.
                        currGroups.ForEach(id => groupsToGet.Remove(id));
                    }

                    // then on those user groups get all their user members
                    response = groupIds.Select(id => new { id, currentGroup = groupsAndSubGroups.FirstOrDefault(g => g.GetId.Equals(id)) }).Where(a => a.currentGroup != null).Select(a => new GroupWithUsers
                    {
                        Id = a.id,
                        Name = a.currentGroup.displayName,
                        Users = new List<UserDetails>(a.currentGroup.members.Where(m => m.objectType == "User"))
                    }).ToList();
                }

                return response;
            });
        }

        /// <summary>
        /// Reads up to five groups in one $batch call and then loads their members. Each part is an
        /// embedded GET wrapped as application/http with binary transfer encoding, as OData
        /// batching expects.
        /// </summary>
        private IEnumerable<GetGroupWithMembersResult> GetGroups(IEnumerable<Guid> groupIds, HttpClient client, bool resolveMembersInSubGroups = false)
        {
            return ExecuteWithCachedAuthentication(() =>
            {
                // More than five ids are rejected before any request is sent.
                if (groupIds.Count() > 5)
                {
                    throw new Exception("Max 5 groups can be retrived in one batch");
                }

                // now build the batch call to get each group
                MultipartContent content = new MultipartContent("mixed", "batch_" + Guid.NewGuid().ToString());


                foreach (var g in groupIds)
                {
                    var httpMessageContent = new HttpMessageContent(new HttpRequestMessage(HttpMethod.Get, $"{GraphUrl}/{this.tenantName}/groups/{g}/?$select=objectId,objectType,displayName&api-version=1.6&$format=json"));

                    httpMessageContent.Headers.ContentType = new MediaTypeHeaderValue("application/http");
                    httpMessageContent.Headers.Add("Content-Transfer-Encoding", "binary");

                    content.Add(httpMessageContent);
                }

                // call the batch api

                HttpRequestMessage batchRequest = new HttpRequestMessage(HttpMethod.Post, $"{GraphUrl}/{this.tenantName}/$batch?api-version=1.6");

                batchRequest.Content = content;

                // The replies are read synchronously as a multipart body, with one part per
                // embedded request.
                var batchResults = client.SendAsync(batchRequest).Result.Content.ReadAsMultipartAsync().Result;

                // take the result of the batch api and conver to lambda objects
                var results = new List<GetGroupWithMembersResult>();
                foreach (var responseContent in batchResults.Contents)
                {
                    if (responseContent.Headers.ContentType.MediaType.Equals("application/http", StringComparison.OrdinalIgnoreCase))
                    {

                        // The parser for embedded responses expects msgtype=response on
                        // application/http parts, so the parameter is added when Graph omits it.
                        if (!responseContent.Headers.ContentType.Parameters.Any(p => p.Name.Equals("msgtype", StringComparison.OrdinalIgnoreCase) &&
                                                                                  p.Value.Equals("response", StringComparison.OrdinalIgnoreCase)))
                        {
                            responseContent.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("msgtype", "response"));
                        }
                    }
                    using (System.IO.StreamReader s = new System.IO.StreamReader(responseContent.ReadAsHttpResponseMessageAsync().Result.Content.ReadAsStreamAsync().Result))
                    using (JsonReader jsonReader = new JsonTextReader(s))
                    {
                        // Each part becomes one result, including error replies; callers filter
                        // those out by their null objectType.
                        results.Add(new JsonSerializer().Deserialize<GetGroupWithMembersResult>(jsonReader));
                    }
                }

                return ExpandAllMembersInGroups(results, client, resolveMembersInSubGroups);
            });
        }

        /// <summary>
        /// Replaces each found group's members with the full, paged member list. When the
        /// UseInternalUsersDomainWhitelist toggle is active, it also adds an email-form copy of
        /// each guest. The groups are changed in place and the same list is returned.
        /// </summary>
        private IEnumerable<GetGroupWithMembersResult> ExpandAllMembersInGroups(List<GetGroupWithMembersResult> groups, HttpClient client, bool resolveMembersInSubGroups = false)
        {
            foreach (var group in groups.Where(g => g.objectType != null))
            {
                var membersUrl = resolveMembersInSubGroups ? "transitiveMembers" : "members";
                // Uses $top=999 per page; GetGroupMembers follows any further pages.
                group.members = GetGroupMembers(client, GraphUrl + "/" + this.tenantName + "/", $"groups/{group.GetId}/{membersUrl}?$select=objectType,objectId,accountEnabled,department,displayName,mail,otherMails,userPrincipalName,domainAndSamAccount&$format=json&$top=999").ToArray();
                if (featureToggleManager.Value.IsActive("UseInternalUsersDomainWhitelist"))
                {

                    var guestNewMembers = new List<UserDetails>();
                    // A guest is any member whose principal name contains "#ext#", ignoring case.
                    foreach (var guestMember in group.members.Where(m => !string.IsNullOrEmpty(m.userPrincipalName) && m.userPrincipalName.ToLower().Contains("#ext#")))
                    {
                        // A JSON round trip makes an independent copy, so rewriting its principal
                        // name leaves the original guest entry intact.
                        var extmember = JsonConvert.DeserializeObject<UserDetails>(JsonConvert.SerializeObject(guestMember));
                        extmember.userPrincipalName = FixExtUPN(extmember?.userPrincipalName);

                        // The copy is skipped if its rewritten name already exists among the
                        // members or among copies made earlier, so each email-form name appears
                        // once.
                        if (!group.members.Any(u => u?.userPrincipalName?.ToLower() == extmember?.userPrincipalName?.ToLower()) &&
                            !guestNewMembers.Any(u => u?.userPrincipalName?.ToLower() == extmember?.userPrincipalName?.ToLower()))
                        {
                            guestNewMembers.Add(extmember);
                        }
                    }

                    // The copies come first, followed by every original member, including the
                    // guests.
                    guestNewMembers.AddRange(group.members);
                    group.members = guestNewMembers.ToArray();
                }
            }

            return groups;
        }

        /// <summary>
        /// Doubles single quotes, as OData string literals require, then URL-encodes the result.
        /// For example "o'x y" becomes "o''x y" before encoding, and the space becomes '+'. A null
        /// value stays null.
        /// </summary>
        private static string FilterLiteral(string value)
        {
            return HttpUtility.UrlEncode(value?.Replace("'", "''"));
        }

        private static string PathSegment(string value)
        {
            return value == null ? value : Uri.EscapeDataString(value);
        }

        private static string FixExtUPN(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            if (!s.ToLower().Contains("#ext#"))
            {
                return s;
            }

            s = s.Substring(0, s.ToLower().IndexOf("#ext#"));

            if (!s.ToLower().Contains("_"))
            {
                return s;
            }

            s = $"{s.Substring(0, s.LastIndexOf("_"))}@{s.Substring(s.LastIndexOf("_") + 1)}";

            return s;
        }

        /// <summary>
        /// Fetches one page and then recurses on the next link. baseUrl ends with "&lt;tenant&gt;/"
        /// so that a relative next link from Graph resolves against it. membersUrl must already
        /// contain '?', because "&amp;api-version=1.6" is appended to it.
        /// </summary>
        private List<UserDetails> GetGroupMembers(HttpClient client, string baseUrl, string membersUrl)
        {
            var members = new List<UserDetails>();

            HttpRequestMessage membersRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + membersUrl + "&api-version=1.6");

            using (System.IO.StreamReader s = new System.IO.StreamReader(client.SendAsync(membersRequest).Result.Content.ReadAsStreamAsync().Result))
            using (JsonReader jsonReader = new JsonTextReader(s))
            {
                var groupMembers = new JsonSerializer().Deserialize<GetGroupMembersResult>(jsonReader);
                // A reply without a value array, such as an error body, adds no members.
                if (groupMembers.value != null)
                {
                    members.AddRange(groupMembers.value);
                }
                if (!string.IsNullOrEmpty(groupMembers.odatanextLink))
                {
                    members.AddRange(GetGroupMembers(client, baseUrl, groupMembers.odatanextLink));
                }
            }

            return members;
        }

        /// <summary>
        /// Adapts an Action to the generic overload by returning a dummy true.
        /// </summary>
        private void ExecuteWithCachedAuthentication(Action func)
        {
            ExecuteWithCachedAuthentication<bool>(() =>
            {
                func();
                return true;
            });
        }
        /// <summary>
        /// Catches every exception, not only authentication failures. Any error therefore evicts
        /// the token and reruns func once, and an error on the second run propagates. Nested calls
        /// carry their own wrappers, so a failing inner request can run more than twice.
        /// </summary>
        private T ExecuteWithCachedAuthentication<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception)
            {
                cacheManager.Value.Remove(CacheKey);
                return func();
            }
        }

        public List<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            // An empty input returns an empty list with no token request or network call.
            if (!loginNames.Any())
            {
                return new List<UserDetails>();
            }
            return ExecuteWithCachedAuthentication(() =>
            {
                try
                {
                    var filterEquals = new List<string>();

                    foreach (var userPrincipalName in loginNames)
                    {
                        // An external name produces two prefix clauses, one for the email and one
                        // for its underscore form; an internal name produces one equality clause.
                        if (Utilities.IsExternal(userPrincipalName, appSettingsManager.Value, featureToggleManager.Value))
                        {
                            var filterEmail = userPrincipalName.Contains("#") ? userPrincipalName.Substring(0, userPrincipalName.IndexOf("#")) : userPrincipalName;
                            filterEquals.Add($"startswith(userPrincipalName,'{FilterLiteral(filterEmail)}')");
                            filterEquals.Add($"startswith(userPrincipalName,'{FilterLiteral(filterEmail.Replace("@", "_"))}')");
                        }
                        else
                        {
                            filterEquals.Add($"userPrincipalName eq '{FilterLiteral(userPrincipalName)}'");
                        }
                    }

                    List<string> userUrls = new List<string>();

                    // Ten clauses go into each URL. For example, 23 internal names give URLs of
                    // 10, 10 and 3 clauses, while 5 external names fill one URL.
                    for (int i = 0; i < filterEquals.Count(); i = i + 10)
                    {
                        // Aggregate is safe here because the loop bound guarantees at least one
                        // clause in each chunk.
                        string filter = filterEquals.Skip(i).Take(10).Aggregate((a, b) => a + " or " + b);
                        userUrls.Add(string.Format(AzureADUsersWithFilterURL, filter));
                    }



                    List<UserDetails> users = new List<UserDetails>();

                    using (HttpClient client = GetHttpClient())
                    {
                        // Five URLs go into each $batch request, so 23 internal names need three
                        // URLs and one batch.
                        for (int i = 0; i < userUrls.Count; i = i + 5)
                        {
                            MultipartContent multipartContent = new MultipartContent("mixed", "batch_" + Guid.NewGuid().ToString());
                            userUrls.Skip(i).Take(5).ToList().ForEach(u =>
                            {
                                var httpMessageContent = new HttpMessageContent(new HttpRequestMessage(HttpMethod.Get, u));

                                httpMessageContent.Headers.ContentType = new MediaTypeHeaderValue("application/http");
                                httpMessageContent.Headers.Add("Content-Transfer-Encoding", "binary");

                                multipartContent.Add(httpMessageContent);
                            });

                            HttpRequestMessage batchRequest = new HttpRequestMessage(HttpMethod.Post, $"{GraphUrl}/{this.tenantName}/$batch?api-version=1.6");

                            batchRequest.Content = multipartContent;

                            var batchResults = client.SendAsync(batchRequest).Result.Content.ReadAsMultipartAsync().Result;

                            foreach (var responseContent in batchResults.Contents)
                            {
                                if (responseContent.Headers.ContentType.MediaType.Equals("application/http", StringComparison.OrdinalIgnoreCase))
                                {

                                    // Adds msgtype=response where it is missing, for the same
                                    // parser requirement as in GetGroups.
                                    if (!responseContent.Headers.ContentType.Parameters.Any(p => p.Name.Equals("msgtype", StringComparison.OrdinalIgnoreCase) &&
                                                                                              p.Value.Equals("response", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        responseContent.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("msgtype", "response"));
                                    }
                                }
                                using (System.IO.StreamReader s = new System.IO.StreamReader(responseContent.ReadAsHttpResponseMessageAsync().Result.Content.ReadAsStreamAsync().Result))
                                using (JsonReader jsonReader = new JsonTextReader(s))
                                {
                                    // Results from every part and every batch are appended in
                                    // order; no de-duplication is done.
                                    users.AddRange(new JsonSerializer().Deserialize<GetAllUsersResult>(jsonReader).value);
                                }
                            }
                        }
                    }


                    return users;
                }
                catch (WebException e)
                {
                    // Only a WebException whose message contains "404" is mapped to an empty list.
                    if (e.Message.Contains("404"))
                    {
                        return new List<UserDetails>();
                    }

                    throw e;
                }
            });
        }

        /// <summary>
        /// The only token data held in the cache: the scheme (for example "Bearer") and the access
        /// token string.
        /// </summary>
        private class AuthResult
        {
            public string AccessTokenType { get; set; }
            public string AccessToken { get; set; }
        }
    }
}
