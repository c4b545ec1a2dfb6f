// Stand-in for SharePoint CSOM (Microsoft.SharePoint.Client): only the members that Meldevia calls, working in
// process on SharePointStandIn.Tenant. Objects read the tenant directly; Load records what was asked for and
// ExecuteQuery answers it: a missing object comes back with ServerObjectIsNull == true, an object reached through
// a missing one, or a write the tenant refuses, fails the query as SharePoint does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Tuple<ClientObject, string[]>> _pending = new List<Tuple<ClientObject, string[]>>();
        private string _error;

        public ClientRuntimeContext(string url)
        {
            Url = url;
        }

        public string Url { get; }

        /// <summary>
        /// Retrievals are compiled and run at once; a ClientObject that one returns is queued for
        /// full retrieval, and for clientObject only each retrieval's last member name is recorded,
        /// whereas CSOM sends the expressions to the server at ExecuteQuery.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            foreach (var retrieval in retrievals)
            {
                if (retrieval.Compile()(clientObject) is ClientObject child)
                {
                    _pending.Add(Tuple.Create(child, (string[])null));
                }
            }
            var body = retrievals.Select(r => r.Body is UnaryExpression u ? u.Operand : r.Body);
            _pending.Add(Tuple.Create((ClientObject)clientObject, retrievals.Length == 0 ? null : body.OfType<MemberExpression>().Select(m => m.Member.Name).ToArray()));
        }

        public void ExecuteQuery()
        {
            var pending = _pending.ToList();
            var error = _error ?? pending.Where(p => p.Item1.Orphan).Select(p => "The object " + p.Item1.GetType().Name + " does not exist.").FirstOrDefault();
            _pending.Clear();
            _error = null;
            if (error != null)
            {
                // Failures throw InvalidOperationException here, where CSOM throws
                // ServerException.
                throw new InvalidOperationException(error);
            }
            pending.ForEach(p => p.Item1.Retrieve(p.Item2));
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            return ClientObject.Create<T>(this, obj.Data, obj.Orphan);
        }

        internal void Fail(string error)
        {
            _error = _error ?? error;
        }

        public void Dispose()
        {
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        /// <summary>
        /// The site and web are resolved from the tenant by longest URL prefix when the context is
        /// built, while CSOM contacts no server until ExecuteQuery.
        /// </summary>
        public ClientContext(string url) : base(url)
        {
            var key = url.TrimEnd('/').ToLowerInvariant();
            var site = Tenant.Current.Sites.Where(s => (key + "/").StartsWith(s.Url.TrimEnd('/').ToLowerInvariant() + "/")).OrderByDescending(s => s.Url.Length).FirstOrDefault();
            var web = site?.Webs.Where(w => (key + "/").StartsWith(w.Url.TrimEnd('/').ToLowerInvariant() + "/")).OrderByDescending(w => w.Url.Length).FirstOrDefault();
            Site = ClientObject.Create<Site>(this, site, site == null);
            Web = ClientObject.Create<Web>(this, web, web == null);
            Site.SiteData = Web.SiteData = site;
        }

        public Web Web { get; }

        public Site Site { get; }
    }

    public abstract class ClientObject
    {
        private readonly Dictionary<string, ClientObject> _children = new Dictionary<string, ClientObject>();
        private readonly HashSet<string> _retrieved = new HashSet<string>();
        private bool _retrievedAll;

        public ClientRuntimeContext Context { get; private set; }

        public bool? ServerObjectIsNull { get; private set; }

        internal object Data { get; private set; }

        internal bool Orphan { get; private set; }

        internal SiteData SiteData { get; set; }

        public bool IsPropertyAvailable(string propertyName)
        {
            return ServerObjectIsNull == false && (_retrievedAll || _retrieved.Contains(propertyName));
        }

        internal static T Create<T>(ClientRuntimeContext context, object data, bool orphan = false) where T : ClientObject
        {
            var obj = (T)Activator.CreateInstance(typeof(T), true);
            obj.Context = context;
            obj.Data = data;
            obj.Orphan = orphan;
            return obj;
        }

        internal void Retrieve(string[] properties)
        {
            ServerObjectIsNull = Data == null;
            _retrievedAll |= properties == null;
            _retrieved.UnionWith(properties ?? new string[0]);
        }

        internal T Child<T>(string key, Func<object> data) where T : ClientObject
        {
            if (!_children.TryGetValue(key, out var child))
            {
                child = Create<T>(Context, Data == null ? null : data(), Data == null);
                child.SiteData = SiteData;
                _children[key] = child;
            }
            return (T)child;
        }

        internal TData As<TData>() where TData : class
        {
            return Data as TData;
        }
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        internal abstract IEnumerable<object> Items { get; }

        public IEnumerator<T> GetEnumerator()
        {
            return (Items ?? Enumerable.Empty<object>()).Select((item, i) => Child<T>(RuntimeKey(item), () => item)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal T Find(string key, Func<object, bool> match)
        {
            return Child<T>(key, () => Items.FirstOrDefault(match));
        }

        private static string RuntimeKey(object item)
        {
            return "item:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item);
        }
    }

    public class ClientResult<T>
    {
        /// <summary>
        /// The value is set as soon as the result is made, whereas CSOM fills Value only after
        /// ExecuteQuery.
        /// </summary>
        internal ClientResult(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class StringCollection : List<string>
    {
    }

    public enum BaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1
    }

    public class Site : ClientObject
    {
        public Web RootWeb => Child<Web>("RootWeb", () => As<SiteData>().Webs.FirstOrDefault());

        public Web OpenWebById(Guid gWebId)
        {
            return Child<Web>("web:" + gWebId, () => As<SiteData>().Webs.FirstOrDefault(w => w.Id == gWebId));
        }
    }

    public class WebInformation : ClientObject
    {
        public Guid Id => As<WebData>()?.Id ?? Guid.Empty;
    }

    public class Web : ClientObject
    {
        private WebData WebData => As<WebData>();

        private SiteData Owner => SiteData ?? Tenant.Current.Sites.FirstOrDefault(s => s.Webs.Contains(WebData));

        /// <summary>
        /// Properties read the tenant whether or not they were loaded; CSOM throws
        /// PropertyOrFieldNotInitializedException for a property that was not loaded and retrieved.
        /// </summary>
        public string Title => WebData?.Title;

        public string Url => WebData?.Url;

        public uint Language => WebData?.Language ?? 0;

        public ListCollection Lists => Child<ListCollection>("Lists", () => WebData);

        public WebInformation ParentWeb => Child<WebInformation>("ParentWeb", () => Owner.Webs.FirstOrDefault(w => w.Id == WebData.ParentId));

        public GroupCollection SiteGroups => Child<GroupCollection>("SiteGroups", () => Owner);

        public UserCollection SiteUsers => Child<UserCollection>("SiteUsers", () => Owner.Users);

        public FieldCollection Fields => Child<FieldCollection>("Fields", () => Owner);

        public User GetUserById(int userId)
        {
            return Child<User>("user:" + userId, () => Owner.Users.Concat(Owner.Groups).FirstOrDefault(u => u.Id == userId));
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal override IEnumerable<object> Items => As<WebData>()?.Lists;

        /// <summary>
        /// A missing list gives an object with ServerObjectIsNull true here, whereas CSOM's
        /// ExecuteQuery throws for a GetByTitle or GetById whose list doesn't exist.
        /// </summary>
        public List GetByTitle(string title)
        {
            return Find("title:" + title, l => string.Equals(((ListData)l).Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public List GetById(Guid id)
        {
            return Find("id:" + id, l => ((ListData)l).Id == id);
        }
    }

    public class List : ClientObject
    {
        public string Title => As<ListData>()?.Title;

        public BaseType BaseType => (BaseType)(As<ListData>()?.BaseType ?? 0);

        public Folder RootFolder
        {
            get
            {
                var folder = Child<Folder>("RootFolder", () => As<ListData>().RootFolder);
                folder.List = As<ListData>();
                folder.DiskPath = Path.Combine(new Uri(Context.Url).Host + new Uri(Context.Url).AbsolutePath, Title ?? "");
                return folder;
            }
        }

        public ListItem GetItemById(int id)
        {
            return Child<ListItem>("item:" + id, () => As<ListData>().Items.FirstOrDefault(i => i.Id == id));
        }
    }

    public class ListItem : ClientObject
    {
        public Dictionary<string, object> FieldValues => As<ItemData>()?.Fields.ToDictionary(f => f.Key, f => ToValue(f.Value));

        private static object ToValue(JToken token)
        {
            // Every array of objects with LookupId becomes FieldUserValue[], even for a plain
            // lookup field, and a single value stays JSON; CSOM returns FieldLookupValue or
            // FieldUserValue objects for both.
            if (token is JArray array && array.All(t => t is JObject o && o["LookupId"] != null))
            {
                return array.Select(t => new FieldUserValue { LookupId = (int)t["LookupId"] }).ToArray();
            }
            return token.ToObject<object>();
        }
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
    }

    public class Folder : ClientObject
    {
        internal ListData List { get; set; }

        internal string DiskPath { get; set; }

        public string Name => As<FolderData>()?.Name;

        public FolderCollection Folders => Child<FolderCollection>("Folders", () => Data).With(this);

        public FileCollection Files => Child<FileCollection>("Files", () => Data).With(this);
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal Folder Parent { get; set; }

        internal override IEnumerable<object> Items => As<FolderData>()?.Folders;

        internal FolderCollection With(Folder parent)
        {
            Parent = parent;
            foreach (var folder in this)
            {
                folder.List = parent.List;
                folder.DiskPath = Path.Combine(parent.DiskPath, folder.Name);
            }
            return this;
        }
    }

    public class FileCreationInformation
    {
        public bool Overwrite { get; set; }

        public byte[] Content { get; set; }

        public string Url { get; set; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private Folder _folder;

        internal override IEnumerable<object> Items => As<FolderData>()?.Files;

        internal FileCollection With(Folder folder)
        {
            _folder = folder;
            return this;
        }

        /// <summary>
        /// Bytes are written to a disk folder under Tenant.Current.UploadFolder, and an existing
        /// file is replaced even when Overwrite is false, the refusal surfacing only as a failed
        /// ExecuteQuery; SharePoint leaves the file unchanged.
        /// </summary>
        public File Add(FileCreationInformation parameters)
        {
            var files = As<FolderData>().Files;
            var name = Path.GetFileName(parameters.Url);
            if (files.Any(f => f.Name == name) && !parameters.Overwrite)
            {
                Context.Fail("A file with the name " + name + " already exists.");
            }
            files.RemoveAll(f => f.Name == name);
            var data = new FileData { Name = name, CheckOutType = _folder.List.ForceCheckout ? (int)CheckOutType.Online : (int)CheckOutType.None, MinorVersion = _folder.List.EnableMinorVersions ? 1 : 0 };
            files.Add(data);
            var path = Path.Combine(Tenant.Current.UploadFolder, _folder.DiskPath, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, parameters.Content);
            var file = Create<File>(Context, data);
            file.List = _folder.List;
            return file;
        }
    }

    public class File : ClientObject
    {
        internal ListData List { get; set; }

        private FileData FileData => As<FileData>();

        public CheckOutType CheckOutType => (CheckOutType)FileData.CheckOutType;

        public int MinorVersion => FileData.MinorVersion;

        /// <summary>
        /// Check-in, publish and approve change the file at once, before ExecuteQuery, and keep the
        /// change even when the query then fails; CSOM applies them at ExecuteQuery.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            if (CheckOutType == CheckOutType.None)
            {
                Context.Fail("The file " + FileData.Name + " is not checked out.");
            }
            FileData.CheckOutType = (int)CheckOutType.None;
            FileData.MinorVersion = checkInType == CheckinType.MajorCheckIn || !List.EnableMinorVersions ? 0 : 1;
        }

        public void Publish(string comment)
        {
            FileData.MinorVersion = 0;
        }

        public void Approve(string comment)
        {
            if (!List.EnableModeration)
            {
                Context.Fail("Content approval is not enabled for the list " + List.Title + ".");
            }
            FileData.Approved = true;
        }
    }

    public class Principal : ClientObject
    {
        public string Title => As<PrincipalData>()?.Title;

        public string LoginName => As<PrincipalData>()?.LoginName;

        public Utilities.PrincipalType PrincipalType => (Utilities.PrincipalType)(As<PrincipalData>()?.PrincipalType ?? 0);
    }

    public class User : Principal
    {
        public string Email => As<PrincipalData>()?.Email;
    }

    public class Group : Principal
    {
        public UserCollection Users => Child<UserCollection>("Users", () => SiteData.Users.Where(u => As<GroupData>().UserIds.Contains(u.Id)).ToList());
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal override IEnumerable<object> Items => Data as IEnumerable<object>;
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal override IEnumerable<object> Items => As<SiteData>()?.Groups;
    }

    public class Field : ClientObject
    {
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal override IEnumerable<object> Items => As<SiteData>()?.Fields;

        public Field GetByInternalNameOrTitle(string strName)
        {
            return Find("name:" + strName, f => ((FieldData)f).InternalName == strName || ((FieldData)f).Title == strName);
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        SecurityGroup = 4,
        SharePointGroup = 8
    }
}
