// Stand-in for SharePoint Online: the tenant that the CSOM stand-in works on, loaded from the JSON file
// named by the app setting SharePointTenantFile. Uploaded files are also written under "uploads" beside that file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointStandIn
{
    public class Tenant
    {
        private static Tenant _current;

        public List<SiteData> Sites = new List<SiteData>();
        public List<ProfileData> Profiles = new List<ProfileData>();
        public List<Dictionary<string, object>> SearchIndex = new List<Dictionary<string, object>>();
        public TermStoreData TermStore = new TermStoreData();
        [JsonIgnore] public string UploadFolder;

        /// <summary>
        /// Unlike SharePoint Online, the whole tenant is read from one JSON file on first use and
        /// kept in a static field, and Load replaces it.
        /// </summary>
        public static Tenant Current => _current ?? Load(ConfigurationManager.AppSettings["SharePointTenantFile"]);

        public static Tenant Load(string path)
        {
            // Path.Combine returns the second path unchanged when it is rooted, so the setting may
            // be absolute or relative to the application's base folder.
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            _current = JsonConvert.DeserializeObject<Tenant>(File.ReadAllText(path));
            _current.UploadFolder = Path.Combine(Path.GetDirectoryName(path), "uploads");
            return _current;
        }
    }

    public class SiteData
    {
        public Guid Id;
        public string Url;
        public List<WebData> Webs = new List<WebData>();
        public List<PrincipalData> Users = new List<PrincipalData>();
        public List<GroupData> Groups = new List<GroupData>();
        public List<FieldData> Fields = new List<FieldData>();
    }

    public class WebData
    {
        public Guid Id;
        public Guid? ParentId;
        public string Url;
        public string Title;
        public uint Language = 1033;
        public List<ListData> Lists = new List<ListData>();
    }

    public class ListData
    {
        public Guid Id;
        public string Title;
        public int BaseType;
        public bool EnableMinorVersions;
        public bool EnableModeration;
        public bool ForceCheckout;
        public List<ItemData> Items = new List<ItemData>();
        public FolderData RootFolder = new FolderData();
    }

    public class ItemData
    {
        public int Id;
        public Dictionary<string, JToken> Fields = new Dictionary<string, JToken>();
    }

    public class FolderData
    {
        public string Name;
        public List<FolderData> Folders = new List<FolderData>();
        public List<FileData> Files = new List<FileData>();
    }

    public class FileData
    {
        public string Name;
        public int CheckOutType = 2;
        public int MinorVersion;
        public bool Approved;
    }

    public class PrincipalData
    {
        public int Id;
        public string LoginName;
        public string Title;
        public string Email;
        public int PrincipalType = 1;
    }

    public class GroupData : PrincipalData
    {
        public List<int> UserIds = new List<int>();
    }

    public class FieldData
    {
        public string InternalName;
        public string Title;
        public Guid TermSetId;
    }

    public class ProfileData
    {
        public string AccountName;
        public string DisplayName;
        public string Email;
        public string PictureUrl;
        public string UserUrl;
    }

    public class TermStoreData
    {
        public Guid Id = Guid.NewGuid();
        public int DefaultLanguage = 1033;
        public List<TermGroupData> Groups = new List<TermGroupData>();
    }

    public class TermGroupData
    {
        public Guid Id;
        public string Name;
        public Guid? SiteCollectionId;
        public List<TermSetData> TermSets = new List<TermSetData>();
    }

    public class TermSetData
    {
        public Guid Id;
        public string Name;
        public bool IsAvailableForTagging = true;
        public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();
        public List<TermData> Terms = new List<TermData>();
    }

    public class TermData : TermSetData
    {
        public string PathOfTerm;
        public bool IsDeprecated;
    }
}
