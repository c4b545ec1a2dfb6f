// Stand-in for SharePoint CSOM user profiles (Microsoft.SharePoint.Client.UserProfiles): the tenant's profiles.
using System;
using System.Linq;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client.UserProfiles
{
    public class PeopleManager : ClientObject
    {
        private readonly ClientRuntimeContext _context;

        public PeopleManager(ClientRuntimeContext context)
        {
            _context = context;
        }

        public PersonProperties GetPropertiesFor(string accountName)
        {
            // Looks the profile up at once; in SharePoint CSOM the lookup waits for ExecuteQuery.
            return Create<PersonProperties>(_context, Tenant.Current.Profiles.FirstOrDefault(p => string.Equals(p.AccountName, accountName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class PersonProperties : ClientObject
    {
        public string DisplayName => As<ProfileData>()?.DisplayName;

        public string PictureUrl => As<ProfileData>()?.PictureUrl;

        public string Email => As<ProfileData>()?.Email;

        public string UserUrl => As<ProfileData>()?.UserUrl;
    }
}
