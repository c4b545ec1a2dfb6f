using Manual.Managers;
using Manual.Models;
using Manual.Timers;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Manual.Timers
{
    public class ComplianceReportTimer : Briretro.BLL.IMeldeviaTimerJob
    {
        private readonly string HandbookPageContentTypeId = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089";
        private readonly List<string> Columns = new List<string> { "Page Name", "Page URL", "Version", "Modified", "User Name", "User ID", "Based on Group" };
        private readonly string TempFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/App_Data");
        private readonly string DocumentLibraryFolderName = "Compliance";
        private readonly IADManager _adManager;
        private readonly IAppLifeCycleManager _appLifeCycleManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ILogger _logger;
        private readonly ManualPagesManager _manualManager;
        private readonly ICacheManager _cacheManager;
        private readonly bool searchUserContext;

        /// <summary>
        /// Compliance report timer constructor
        /// </summary>
        /// <param name="appLifeCycleManager"></param>
        /// <param name="appSettingsManager"></param>
        /// <param name="manualManager"></param>
        /// <param name="logger"></param>
        /// <param name="sharepointContextFactory"></param>
        /// <param name="cacheManager"></param>
        /// <param name="adManager"></param>
        public ComplianceReportTimer(IAppLifeCycleManager appLifeCycleManager, IAppSettingsManager appSettingsManager,
            ManualPagesManager manualManager, ILogger logger, ISharepointContextFactory sharepointContextFactory,
            ICacheManager cacheManager, IADManager adManager)
        {
            this._appLifeCycleManager = appLifeCycleManager;
            this._appSettingsManager = appSettingsManager;
            this._manualManager = manualManager;
            this._logger = logger;
            this._sharepointContextFactory = sharepointContextFactory;
            this._cacheManager = cacheManager;
            this._adManager = adManager;
        }

        public int DefaultIntervalInMinutes { get { return 24 * 60; } }

        public string Name { get { return "Handbook Compliance Report Timer"; } }

        public int TimeoutAfterHoursDefaultValue { get { return 2; } }

        public void Execute()
        {
            try
            {
                DateTime startTime = DateTime.Now;
                this._logger.Info("Running " + this.Name);

                IDictionary<string, ComplianceReport> userHandBookPagesCollection = GetUserHandBookPages();

                foreach (string siteUrl in userHandBookPagesCollection.Keys)
                {
                    using (ClientContext appOnlyClientContext = GetContext(siteUrl))
                    {
                        Web web = appOnlyClientContext.Web;
                        appOnlyClientContext.Load(web);
                        appOnlyClientContext.ExecuteQueryRetry();

                        ComplianceReport reportObject = userHandBookPagesCollection[siteUrl];
                        List<UserManualPage> userManualPages = reportObject.UserManualPages;
                        //Sort by Page Hierarchy
                        userManualPages = userManualPages.OrderBy(p => p.Path).ToList();
                        
                        string uploadFileName = string.Join("_", web.Title.Split(System.IO.Path.GetInvalidFileNameChars())) + " " + startTime.ToString("yyyy-MM-dd HH-mm") + ".csv";
                        string uploadFile = TempFilePath + "/" + uploadFileName;
                        
                        CreateCSVFile(uploadFile, userManualPages);

                        UploadToDocumentLibrary(web.Url, reportObject.DocumentLibraryListTitle, uploadFile);
                    }
                }
                this._logger.Info("Completed " + this.Name);
            }
            catch (Exception e)
            {
                this._logger.Error("Failed " + this.Name + ". Error: " + e.ToString(), e);
            }
        }

        private ClientContext GetContext(string webUrl)
        {
            if (searchUserContext)
            {
                return this.GetSearchSitecollectionClientContext();
            }
            else
            {
                return this._sharepointContextFactory.GetAppOnlyClientContext(webUrl);
            }
        }
        internal ClientContext GetSearchSitecollectionClientContext()
        {
            var tenantSiteUrl = this._appSettingsManager.GetAppSetting("TenantSiteUrl");
            return this._sharepointContextFactory.GetSearchUserClientContext(tenantSiteUrl);
        }
        private IDictionary<string, ComplianceReport> GetUserHandBookPages()
        {
            IDictionary<string, ComplianceReport> userHandBookPagesCollection = new Dictionary<string, ComplianceReport>();

            try
            {
                IEnumerable<Version_Sitecollections> versionSitecollections = this._appLifeCycleManager.GetAllSitecollections();
                List<Briretro.DAL.EF.DAL.Manual> manualDatabaseList = this._manualManager.GetReadPages();

                foreach (Version_Sitecollections sitecollection in versionSitecollections)
                {
                    try
                    {
                        using (ClientContext clientContext = GetContext(sitecollection.Url))
                        {
                            clientContext.Load(clientContext.Web);
                            clientContext.ExecuteQuery();

                            List<Dictionary<string, object>> resultRows = new List<Dictionary<string, object>>();
                            foreach (IDictionary<string, object> pageResult in this.SearchForMustReadPages(clientContext, 0, resultRows, sitecollection.Url))
                            {
                                Guid pageId = new Guid((pageResult["UniqueId"] ?? Guid.Empty).ToString());
                                if (pageResult["WebId"] != null && pageResult["ListId"] != null && pageResult["ListItemId"] != null)
                                {
                                    Guid webId = new Guid($"{pageResult["WebId"]}");
                                    Guid listId = new Guid($"{pageResult["ListId"]}");
                                    int pageItemId = Convert.ToInt32($"{pageResult["ListItemId"]}");
                                    List<MeldeviaUser> pageUsers = this.GetPageMustReadPropertyValue(clientContext, sitecollection.Url, webId, listId, pageItemId);

                                    string pageName = pageResult["Title"]?.ToString();
                                    string pagePath = pageResult["Path"]?.ToString();
                                    string pageVersion = pageResult["UIVersionStringOWSTEXT"]?.ToString();
                                    DateTime pageModifiedDate = pageResult["ModifiedOWSDATE"] != null ? Convert.ToDateTime(pageResult["ModifiedOWSDATE"]) : default(DateTime);
                                    string pageWebId = pageResult["WebId"]?.ToString();

                                    var documentLibraryInfo = this.GetContainerHandBookSite(clientContext, pageWebId);

                                    if (!string.IsNullOrEmpty(documentLibraryInfo.Key))
                                    {
                                        if (!userHandBookPagesCollection.ContainsKey(documentLibraryInfo.Key))
                                        {
                                            userHandBookPagesCollection.Add(documentLibraryInfo.Key, new ComplianceReport { DocumentLibraryListTitle = documentLibraryInfo.Value, UserManualPages = new List<UserManualPage>() });
                                        }

                                        var reportObject = userHandBookPagesCollection[documentLibraryInfo.Key];

                                        foreach (MeldeviaUser pageUser in pageUsers)
                                        {
                                            bool isMatch = manualDatabaseList.FirstOrDefault(p => p.Email == pageUser.Email && new Guid(p.PageId) == pageId) != null;
                                            if (!isMatch)
                                            {
                                                UserManualPage userManualPage = new UserManualPage();
                                                userManualPage.PageId = pageId.ToString();
                                                userManualPage.Title = pageName;
                                                userManualPage.Path = pagePath;
                                                userManualPage.PageVersion = pageVersion;
                                                userManualPage.ModifiedDate = pageModifiedDate;
                                                userManualPage.UserName = pageUser.Name;
                                                userManualPage.UserId = pageUser.Email;
                                                userManualPage.BasedOnGroupName = pageUser.Department;

                                                reportObject.UserManualPages.Add(userManualPage);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (e.GetType().Name == "RequestFailedException")
                        {
                            this._logger.Error("Site collection '" + sitecollection.Url + "' is down or deleted or not existed.", e);
                        }
                        else
                        {
                            this._logger.Error("Site collection '" + sitecollection.Url + "' has error: " + e.Message, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name != "RequestFailedException")
                {
                    throw ex;
                }
            }

            return userHandBookPagesCollection;
        }
        private MeldeviaUser GetUserInfo(User principal)
        {
            return this._cacheManager.ExecuteCached(() =>
            {
                var azureSearchItems = this._adManager.SearchUsers(principal.Title).ToList();
                var azureUser = azureSearchItems.FirstOrDefault(u => principal.LoginName.Contains(u.PrincipalName));

                if (azureUser != null)
                {
                    return new MeldeviaUser
                    {
                        AccountName = azureUser.PrincipalName,
                        Department = azureUser.Department,
                        Email = azureUser.Email,
                        Name = azureUser.DisplayName
                    };
                }

                return null;
            }, cacheDuration: CacheDuration.Medium, intervalDuration: CacheDuration.Medium, keys: new object[] { "HandbookCompliaceReport_User", principal.LoginName });
        }
        private List<MeldeviaUser> GetGroupUserInfo(User principal)
        {
            return this._cacheManager.ExecuteCached(() =>
            {
                List<MeldeviaUser> groupUsers = new List<MeldeviaUser>();

                var azureSearchItems = this._adManager.SearchGroups(principal.Title).ToList();
                foreach (var azureSearchItem in azureSearchItems)
                {
                    var adGroupUsers = this._adManager.GetGroupUsers(new Guid[] { azureSearchItem.Id }).ToList();

                    foreach (var adGroupUser in adGroupUsers.SelectMany(g => g.Users))
                    {
                        if (groupUsers.FirstOrDefault(u => u.AccountName == adGroupUser.PrincipalName) == null)
                        {
                            groupUsers.Add(new MeldeviaUser
                            {
                                AccountName = adGroupUser.PrincipalName,
                                Department = adGroupUser.Department,
                                Email = adGroupUser.Email,
                                Name = adGroupUser.DisplayName
                            });
                        }
                    }
                }

                return groupUsers;
            }, cacheDuration: CacheDuration.Medium, intervalDuration: CacheDuration.Medium, keys: new object[] { "HandbookCompliaceReport_Group", principal.LoginName });
        }
        private List<MeldeviaUser> GetAllUsersExceptExternal(ClientContext clientContext, string siteCollectionUrl)
        {
            return this._cacheManager.ExecuteCached(() =>
            {
                List<MeldeviaUser> allSitecollectionUsers = new List<MeldeviaUser>();

                foreach (var siteUser in this.GetSiteUsers(clientContext, siteCollectionUrl))
                {
                    if (siteUser != null && allSitecollectionUsers.FirstOrDefault(u => siteUser.AccountName.Contains(u.AccountName)) == null)
                    {
                        string email = siteUser?.Email;
                        if (string.IsNullOrEmpty(email))
                        {
                            string[] userAccount = siteUser?.AccountName?.Split('|');
                            if (userAccount != null && userAccount.Length > 0)
                            {
                                email = userAccount[userAccount.Length - 1];
                            }
                        }
                        allSitecollectionUsers.Add(new MeldeviaUser() { Name = siteUser.Name, AccountName = siteUser.AccountName, Email = email, Department = siteUser.Department });
                    }
                }

                return allSitecollectionUsers;
            }, cacheDuration: CacheDuration.Medium, intervalDuration: CacheDuration.Medium, keys: new object[] { "HandbookCompliaceReport_AllUsersExceptExternal", siteCollectionUrl });
        }
        private List<MeldeviaUser> GetPageMustReadPropertyValue(ClientContext clientContext, string siteCollectionUrl, Guid webId, Guid pageListId, int pageItemId)
        {
            List<MeldeviaUser> pageUsers = new List<MeldeviaUser>();
            string managedPropertyPageMustRead = "W365_ManualMustRead";

            try
            {
                var pageWeb = clientContext.Site.OpenWebById(webId);
                clientContext.Load(pageWeb, w => w.Lists);
                clientContext.ExecuteQueryRetry();

                var pageList = pageWeb.Lists.GetById(pageListId);
                clientContext.Load(pageList);
                clientContext.ExecuteQueryRetry();

                var pageListItem = pageList.GetItemById(pageItemId);
                clientContext.Load(pageListItem);
                clientContext.ExecuteQueryRetry();

                foreach (FieldUserValue pageManagedProperty in (pageListItem.FieldValues[managedPropertyPageMustRead] as FieldUserValue[]))
                {
                    try
                    {
                        var principal = pageWeb.GetUserById(pageManagedProperty.LookupId);
                        clientContext.Load(principal);
                        clientContext.ExecuteQuery();

                        switch (principal.PrincipalType)
                        {
                            case Microsoft.SharePoint.Client.Utilities.PrincipalType.User:
                                if (pageUsers.FirstOrDefault(u => principal.LoginName.Contains(u.AccountName)) == null)
                                {
                                    MeldeviaUser user = this.GetUserInfo(principal);
                                    if (user != null)
                                    {
                                        pageUsers.Add(user);
                                    }
                                }
                                break;
                            case Microsoft.SharePoint.Client.Utilities.PrincipalType.SecurityGroup:
                            case Microsoft.SharePoint.Client.Utilities.PrincipalType.SharePointGroup:
                                string sitecollectionUsernamePrefix = "c:0!.s|windows";
                                if (principal.LoginName.Contains(sitecollectionUsernamePrefix))
                                {
                                    foreach (var siteUser in this.GetAllUsersExceptExternal(clientContext, siteCollectionUrl))
                                    {
                                        if (siteUser != null && pageUsers.FirstOrDefault(u => siteUser.AccountName.Contains(u.AccountName)) == null)
                                        {
                                            pageUsers.Add(siteUser);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var groupUser in this.GetGroupUserInfo(principal))
                                    {
                                        if (groupUser != null && pageUsers.FirstOrDefault(u => u.AccountName == groupUser.AccountName) == null)
                                        {
                                            pageUsers.Add(groupUser);
                                        }
                                    }
                                }
                                break;
                            default:
                                if (!string.IsNullOrEmpty(principal.Email))
                                {
                                    if (pageUsers.FirstOrDefault(u => principal.LoginName.Contains(u.AccountName)) == null)
                                    {
                                        pageUsers.Add(new MeldeviaUser() { AccountName = principal.LoginName, Email = principal.Email, Name = principal.Title });
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error(string.Format("Error for FieldUserValue = {0} in GetPageMustReadPropertyValue(clientContext,'{1}','{2}',{3}). Error: {4}", pageManagedProperty.LookupId, webId, pageListId, pageItemId, ex.Message), ex);
                    }
                }

                return pageUsers;
            }
            catch (Exception e)
            {
                this._logger.Error(string.Format("Error to call GetPageMustReadPropertyValue(clientContext,'{0}','{1}',{2}). Error: {3}", webId, pageListId, pageItemId, e.Message), e);
                return pageUsers;
            }
        }
        private IEnumerable<IDictionary<string, object>> SearchForMustReadPages(ClientContext clientContext, int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl)
        {
            try
            {
                string queryText;

                if (string.IsNullOrEmpty(siteUrl))
                {
                    queryText = "contenttypeid:\"" + this.HandbookPageContentTypeId + "*\"";
                }
                else
                {
                    queryText = "path:\"" + siteUrl + "/\" contenttypeid:\"" + this.HandbookPageContentTypeId + "*\"";
                }

                KeywordQuery query = new KeywordQuery(clientContext)
                {
                    QueryText = queryText,
                    RowLimit = 500,
                    StartRow = startRow,
                    TrimDuplicates = false,
                };
                query.SelectProperties.Add("Title");
                query.SelectProperties.Add("Path");
                query.SelectProperties.Add("UIVersionStringOWSTEXT");
                query.SelectProperties.Add("ModifiedOWSDATE");
                query.SelectProperties.Add("UniqueId");
                query.SelectProperties.Add("WebId");
                query.SelectProperties.Add("ListId");
                query.SelectProperties.Add("ListItemId");

                SearchExecutor searchExecutor = new SearchExecutor(clientContext);
                var results = searchExecutor.ExecuteQuery(query);
                clientContext.ExecuteQueryRetry();

                resultRows = resultRows.Concat(results.Value[0].ResultRows);

                if (results.Value[0].TotalRows > startRow + query.RowLimit)
                {
                    return this.SearchForMustReadPages(clientContext, startRow + query.RowLimit, resultRows, siteUrl);
                }
                else
                {
                    return resultRows;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private List<MeldeviaUser> GetPageUsers(ClientContext sitecollectionContext, string site, string mustReadBy)
        {
            this._logger.Info("PageGetUsers: " + mustReadBy);

            List<MeldeviaUser> allUsers = new List<MeldeviaUser>();
            try
            {
                string sitecollectionUsernamePrefix = "c:0!.s|windows";

                mustReadBy = mustReadBy ?? "";
                string[] mustReadUsers = mustReadBy.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < mustReadUsers.Length; i += 2)
                {
                    string department = (mustReadUsers[i] ?? "").Trim();
                    string accountName = (mustReadUsers[i + 1] ?? "").Trim();

                    if (department.ToLower() != "everyone")
                    {
                        if (accountName.Contains("membership"))
                        {
                            string[] accountSegmentString = accountName.Split(new char[] { '|' });
                            string email = accountSegmentString[accountSegmentString.Length - 1]?.Trim();
                            if (allUsers.FirstOrDefault(u => u.Email == email) == null)
                            {
                                allUsers.Add(new MeldeviaUser() { Name = department, AccountName = accountName, Email = email, Department = "" });
                            }
                        }
                        else if (accountName.Contains("rolemanager"))
                        {
                            if (accountName.Contains(sitecollectionUsernamePrefix))
                            {
                                foreach (var siteUser in this.GetSiteUsers(sitecollectionContext, site))
                                {
                                    string[] userAccount = siteUser.AccountName.Split('|');
                                    string email = !string.IsNullOrEmpty(siteUser.Email) ? siteUser.Email : userAccount[userAccount.Length - 1];
                                    if (allUsers.FirstOrDefault(u => u.AccountName == siteUser.AccountName) == null)
                                    {
                                        allUsers.Add(new MeldeviaUser() { Name = siteUser.Name, AccountName = siteUser.AccountName, Email = email, Department = department });
                                    }
                                }
                            }
                            else
                            {
                                foreach (var groupUser in this.GetSiteUsersByGroup(sitecollectionContext, site, department))
                                {
                                    string[] userAccount = groupUser.AccountName.Split('|');
                                    string email = !string.IsNullOrEmpty(groupUser.Email) ? groupUser.Email : userAccount[userAccount.Length - 1];
                                    if (allUsers.FirstOrDefault(u => u.AccountName == groupUser.AccountName) == null)
                                    {
                                        allUsers.Add(new MeldeviaUser() { Name = groupUser.Name, AccountName = groupUser.AccountName, Email = email, Department = department });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this._logger.Error(e.Message, e);
                throw e;
            }

            return allUsers;
        }
        private List<MeldeviaUser> GetSiteUsersByGroup(ClientContext sitecollectionContext, string site, string groupName)
        {
            try
            {
                return this._cacheManager.ExecuteCached(() =>
                    {
                        List<MeldeviaUser> allUsers = new List<MeldeviaUser>();

                        sitecollectionContext = this.GetContext(site);
                        using var siteContext = sitecollectionContext;
                        sitecollectionContext.Load(sitecollectionContext.Web.SiteGroups);
                        sitecollectionContext.ExecuteQuery();

                        var rootGroups = sitecollectionContext.Web.SiteGroups.Where(g => g.Title == groupName);
                        foreach (var rootGroup in rootGroups)
                        {
                            sitecollectionContext.Load(rootGroup.Users);
                            sitecollectionContext.ExecuteQuery();

                            foreach (var groupUser in rootGroup.Users)
                            {
                                if (allUsers.FirstOrDefault(u => u.AccountName == groupUser.LoginName) == null)
                                {
                                    allUsers.Add(
                                        new MeldeviaUser()
                                        {
                                            AccountName = groupUser.LoginName,
                                            Name = groupUser.Title,
                                            Email = !string.IsNullOrEmpty(groupUser.Email) ? groupUser.Email : this._adManager.SearchUsers(groupUser.Title).FirstOrDefault()?.Email,
                                            Department = rootGroup.Title
                                        });
                                }
                            }
                        }

                        return allUsers;
                    }, cacheDuration: CacheDuration.Medium, intervalDuration: CacheDuration.Medium, keys: new object[] { site, groupName });
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private List<MeldeviaUser> GetSiteUsers(ClientContext sitecollectionContext, string site)
        {
            try
            {
                return this._cacheManager.ExecuteCached(() =>
                {
                    List<MeldeviaUser> allSitecollectionUsers = new List<MeldeviaUser>();

                    sitecollectionContext = this.GetContext(site);
                    using var siteContext = sitecollectionContext;
                    sitecollectionContext.Load(sitecollectionContext.Web.SiteUsers);
                    sitecollectionContext.ExecuteQuery();

                    foreach (var siteUser in sitecollectionContext.Web.SiteUsers)
                    {
                        if (allSitecollectionUsers.FirstOrDefault(u => u.AccountName == siteUser.LoginName) == null)
                        {
                            allSitecollectionUsers.Add(
                                new MeldeviaUser
                                {
                                    AccountName = siteUser.LoginName,
                                    Name = siteUser.Title,
                                    Email = !string.IsNullOrEmpty(siteUser.Email) ? siteUser.Email : this._adManager.SearchUsers(siteUser.Title).FirstOrDefault()?.Email
                                });
                        }
                    }

                    return allSitecollectionUsers;
                }, cacheDuration: CacheDuration.Medium, intervalDuration: CacheDuration.Medium, keys: new object[] { "SiteUsers", site });
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private KeyValuePair<string, string> GetContainerHandBookSite(ClientContext clientContext, string pageWebId)
        {
            try
            {
                return this._cacheManager.ExecuteCached(() =>
                {
                    var web = clientContext.Site.OpenWebById(new Guid(pageWebId));
                    clientContext.Load(web, w => w.Url, w => w.Title, w => w.ParentWeb, w => w.Lists);
                    clientContext.ExecuteQueryRetry();

                    foreach (List list in web.Lists)
                    {
                        if (list.BaseType == BaseType.DocumentLibrary)
                        {
                            clientContext.Load(list, doc => doc.RootFolder, doc => doc.RootFolder.Folders);
                            clientContext.ExecuteQueryRetry();

                            Folder rootComplianceFolder = list.RootFolder.Folders.FirstOrDefault(f => f.Name.ToLower() == this.DocumentLibraryFolderName.ToLower());

                            if (rootComplianceFolder != null)
                            {
                                return new KeyValuePair<string, string>(web.Url, list.Title);
                            }
                        }
                    }

                    if (web.ParentWeb != null && web.ParentWeb.ServerObjectIsNull != true)
                    {
                        return this.GetContainerHandBookSite(clientContext, web.ParentWeb.Id.ToString());
                    }
                    else
                    {
                        this._logger.Warn($"Folder '{this.DocumentLibraryFolderName}' isn't found for web '{web.Url}' including its patents");

                        return new KeyValuePair<string, string>("", "");
                    }
                }, cacheDuration: CacheDuration.Long, intervalDuration: CacheDuration.Medium, keys: new object[] { pageWebId });
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private void UploadToDocumentLibrary(string webUrl, string documentLibraryListTitle, string file)
        {
            try
            {
                using (ClientContext clientContext = this.GetContext(webUrl))
                {
                    var fileCreationInfo = new FileCreationInformation
                    {
                        Overwrite = true,
                        Content = System.IO.File.ReadAllBytes(file),
                        Url = System.IO.Path.GetFileName(file)
                    };

                    var web = clientContext.Web;
                    clientContext.Load(web, w => w.Lists);
                    clientContext.ExecuteQueryRetry();

                    var docList = web.Lists.GetByTitle(documentLibraryListTitle);
                    clientContext.Load(docList, doc => doc.RootFolder, doc => doc.RootFolder.Folders);
                    clientContext.ExecuteQueryRetry();

                    Folder rootComplianceFolder = docList.RootFolder.Folders.FirstOrDefault(f => f.Name.ToLower() == this.DocumentLibraryFolderName.ToLower());

                    if (rootComplianceFolder != null)
                    {
                        clientContext.Load(rootComplianceFolder, fld => fld.Files);
                        clientContext.ExecuteQueryRetry();

                        var uploadedFile = rootComplianceFolder.Files.Add(fileCreationInfo);
                        clientContext.ExecuteQueryRetry();

                        //CheckIn
                        try
                        {
                            if (uploadedFile.CheckOutType != CheckOutType.None)
                            {
                                uploadedFile.CheckIn("", CheckinType.MajorCheckIn);
                            }
                            clientContext.ExecuteQueryRetry();
                        }
                        catch (Exception)
                        {
                            // If error, try a minor check in
                            try
                            {
                                uploadedFile.CheckIn("", CheckinType.MinorCheckIn);
                                clientContext.ExecuteQueryRetry();
                            }
                            catch
                            {
                            }
                        }

                        //Publish
                        try
                        {
                            if (uploadedFile.MinorVersion > 0)
                            {
                                uploadedFile.Publish("");

                            }
                            clientContext.ExecuteQueryRetry();
                        }
                        catch
                        {
                        }

                        //Approve
                        try
                        {
                            uploadedFile.Approve("");
                            clientContext.ExecuteQueryRetry();
                        }
                        catch
                        {
                        }

                        this._logger.Info(webUrl + "/" + documentLibraryListTitle + "/" + DocumentLibraryFolderName + "/" + System.IO.Path.GetFileName(file) + " successfully generated.");
                    }
                    else
                    {
                        this._logger.Warn($"Folder '{DocumentLibraryFolderName}' isn't found in '{documentLibraryListTitle}' of web '{webUrl}'");
                    }
                }

                if (System.IO.File.Exists(file))
                {
                    System.IO.File.Delete(file);
                }
            }
            catch(Exception e)
            {
                if (System.IO.File.Exists(file))
                {
                    System.IO.File.Delete(file);
                }
                throw e;
            }
        }
        private string GetValidCSVFieldValue(string value)
        {
            value = value ?? "";
            string returnValue = value;
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                if (value.Contains("\""))
                {
                    returnValue = "\"" + value.Replace("\"", "\"\"") + "\"";
                }
                else
                {
                    returnValue = "\"" + value + "\"";
                }
            }
            return returnValue;
        }
        private void CreateCSVFile(string fileName, List<UserManualPage> pages)
        {
            try
            {
                var delimiter = ",";

                //Header  
                StringBuilder csvData = new StringBuilder();
                csvData.AppendLine(string.Join(delimiter, this.Columns));  //Append Header in File  

                //append page rows  
                foreach (var p in pages)
                {
                    var data = new List<string>();
                    data.Add(GetValidCSVFieldValue(p.Title));
                    data.Add(GetValidCSVFieldValue(p.Path));
                    data.Add(GetValidCSVFieldValue(p.PageVersion));
                    data.Add(GetValidCSVFieldValue(p.ModifiedDate.ToString("MM/dd/yyyy")));
                    data.Add(GetValidCSVFieldValue(p.UserName));
                    data.Add(GetValidCSVFieldValue(p.UserId));
                    data.Add(GetValidCSVFieldValue(p.BasedOnGroupName));

                    csvData.AppendLine(string.Join(delimiter, data));
                }
                //Write the file  
                System.IO.File.WriteAllText(fileName, csvData.ToString());
            }
            catch(Exception e)
            {
                throw e;
            }
        }
    }
}
