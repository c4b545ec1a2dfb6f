// Stand-in for the Azure AD directory behind Graph 1.6 (see Program.cs): users and groups kept in memory.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public class AzureDirectory
{
    private static readonly string[] UserFields = { "displayName", "department", "proxyAddresses", "passwordProfile", "accountEnabled", "mailNickname", "userPrincipalName" };
    private readonly List<JsonObject> _users;
    private readonly List<JsonObject> _groups;
    private readonly int _pageSize;

    public AzureDirectory(JsonObject seed)
    {
        TenantId = (string)seed["tenantId"];
        _pageSize = (int?)seed["pageSize"] ?? 999;
        _users = seed["users"].AsArray().Select(u => u.DeepClone().AsObject()).ToList();
        _groups = seed["groups"].AsArray().Select(g => g.DeepClone().AsObject()).ToList();
        _users.ForEach(u => u["objectType"] = "User");
        _groups.ForEach(g => g["objectType"] = "Group");
    }

    public string TenantId { get; }

    public (int, JsonNode) Handle(string method, string path, IDictionary<string, string> query, string body)
    {
        lock (_users)
        {
            var s = path.Trim('/').Split('/');
            var user = s.Length > 1 && s[0] == "users" ? FindUser(Uri.UnescapeDataString(s[1])) : null;
            var group = s.Length > 1 && s[0] == "groups" ? _groups.FirstOrDefault(g => (string)g["objectId"] == s[1]) : null;
            switch (method, s.Length, s[0])
            {
                case ("GET", 1, "tenantDetails"):
                    // displayName is always null here, whereas Graph reports the tenant's name.
                    return (200, new JsonObject { ["value"] = new JsonArray(new JsonObject { ["objectType"] = "Company", ["objectId"] = TenantId, ["displayName"] = (string)null }) });
                case ("GET", 1, "users"):
                    return Page(_users, query, "users?");
                case ("GET", 1, "groups"):
                    return Page(_groups, query, "groups?");
                case ("POST", 1, "users"):
                    return Create(JsonNode.Parse(body).AsObject());
                case (_, _, "users") when s.Length > 1 && user == null:
                case (_, _, "groups") when s.Length > 1 && group == null:
                    return (404, Graph.Error("Request_ResourceNotFound", $"Resource '{s[1]}' does not exist or one of its queried reference-property objects are not present."));
                case ("GET", 2, "users"):
                    return (200, Output(user));
                case ("PATCH", 2, "users"):
                    Update(user, JsonNode.Parse(body).AsObject());
                    return (204, null);
                case ("DELETE", 2, "users"):
                    _users.Remove(user);
                    _groups.ForEach(g => g["members"].AsArray().Where(m => (string)m == (string)user["objectId"]).ToList().ForEach(m => g["members"].AsArray().Remove(m)));
                    return (204, null);
                // The request body is ignored, so securityEnabledOnly changes nothing here; Graph
                // requires it and, when it is true, returns only security-enabled groups.
                case ("POST", 3, "users") when user != null && s[2] == "getMemberGroups":
                    return (200, new JsonObject { ["value"] = new JsonArray(MemberGroups((string)user["objectId"]).Select(g => (JsonNode)(string)g["objectId"]).ToArray()) });
                case ("GET", 2, "groups"):
                    return (200, Output(group));
                case ("GET", 3, "groups") when s[2] == "members" || s[2] == "transitiveMembers":
                    return Page(Members(group, s[2] == "transitiveMembers"), query, $"groups/{s[1]}/{s[2]}?$top={Top(query)}&");
            }
            return (400, Graph.Error("Request_BadRequest", $"Unsupported request {method} {path}."));
        }
    }

    public JsonObject Dump()
    {
        lock (_users)
        {
            return new JsonObject { ["users"] = new JsonArray(_users.Select(u => u.DeepClone()).ToArray()), ["groups"] = new JsonArray(_groups.Select(g => g.DeepClone()).ToArray()) };
        }
    }

    private JsonObject FindUser(string id)
    {
        return _users.FirstOrDefault(u => (string)u["objectId"] == id || string.Equals((string)u["userPrincipalName"], id, StringComparison.OrdinalIgnoreCase));
    }

    private int Top(IDictionary<string, string> query)
    {
        return query.TryGetValue("$top", out var top) ? Math.Min(int.Parse(top), _pageSize) : 100;
    }

    private (int, JsonNode) Page(IEnumerable<JsonObject> items, IDictionary<string, string> query, string nextLink)
    {
        var found = query.TryGetValue("$filter", out var filter) ? items.Where(Filter.Parse(filter)).ToList() : items.ToList();
        // The skiptoken is a plain item offset here, where Graph issues an opaque token.
        var skip = query.TryGetValue("$skiptoken", out var token) ? int.Parse(token) : 0;
        var top = Top(query);
        var page = new JsonObject { ["value"] = new JsonArray(found.Skip(skip).Take(top).Select(Output).ToArray()) };
        if (found.Count > skip + top)
        {
            page["odata.nextLink"] = nextLink + "$skiptoken=" + (skip + top);
        }
        return (200, page);
    }

    /// <summary>
    /// Only a duplicate userPrincipalName is refused here; Graph also refuses a new user lacking
    /// accountEnabled, displayName, mailNickname, passwordProfile or userPrincipalName.
    /// </summary>
    private (int, JsonNode) Create(JsonObject body)
    {
        if (FindUser((string)body["userPrincipalName"]) != null)
        {
            return (400, Graph.Error("Request_BadRequest", "Another object with the same value for property userPrincipalName already exists."));
        }
        var user = new JsonObject { ["objectType"] = "User", ["objectId"] = Guid.NewGuid().ToString(), ["otherMails"] = new JsonArray() };
        Update(user, body);
        _users.Add(user);
        return (201, Output(user));
    }

    private static void Update(JsonObject user, JsonObject body)
    {
        foreach (var field in UserFields.Where(body.ContainsKey))
        {
            user[field] = body[field]?.DeepClone();
        }
        var address = body["proxyAddresses"]?.AsArray().Select(a => (string)a).FirstOrDefault();
        if (address != null)
        {
            user["mail"] = address.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase) ? address.Substring(5) : address;
        }
    }

    private IEnumerable<JsonObject> MemberGroups(string objectId)
    {
        var direct = _groups.Where(g => g["members"].AsArray().Any(m => (string)m == objectId)).ToList();
        return direct.Concat(direct.SelectMany(g => MemberGroups((string)g["objectId"]))).Distinct();
    }

    private IEnumerable<JsonObject> Members(JsonObject group, bool transitive)
    {
        var members = group["members"].AsArray().Select(m => FindUser((string)m) ?? _groups.FirstOrDefault(g => (string)g["objectId"] == (string)m)).Where(m => m != null).ToList();
        return transitive ? members.Concat(members.Where(m => (string)m["objectType"] == "Group").SelectMany(g => Members(g, true))).Distinct() : members;
    }

    private static JsonObject Output(JsonObject item)
    {
        var output = item.DeepClone().AsObject();
        output.Remove("passwordProfile");
        output.Remove("members");
        return output;
    }
}
