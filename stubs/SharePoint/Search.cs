// Stand-in for SharePoint CSOM search (Microsoft.SharePoint.Client.Search.Query): keyword queries over the tenant's
// search index, evaluated for the path:"..." and contenttypeid:"...*" terms, with StartRow/RowLimit paging.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class Query : ClientObject
    {
        public string QueryText { get; set; }

        public int RowLimit { get; set; }

        public int StartRow { get; set; }

        public bool TrimDuplicates { get; set; }

        public StringCollection SelectProperties { get; } = new StringCollection();
    }

    public class KeywordQuery : Query
    {
        public KeywordQuery(ClientRuntimeContext context)
        {
        }
    }

    public class ResultTable
    {
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }

        public int TotalRows { get; internal set; }
    }

    public class ResultTableCollection
    {
        private readonly List<ResultTable> _tables = new List<ResultTable>();

        internal ResultTableCollection(ResultTable table)
        {
            _tables.Add(table);
        }

        public ResultTable this[int index] => _tables[index];
    }

    public class SearchExecutor : ClientObject
    {
        public SearchExecutor(ClientRuntimeContext context)
        {
        }

        public ClientResult<ResultTableCollection> ExecuteQuery(Query query)
        {
            var rows = Tenant.Current.SearchIndex.AsEnumerable();
            // Only terms of the form name:"value" filter rows; free-text words and other KQL
            // syntax are ignored here, unlike SharePoint search, which evaluates the whole query.
            foreach (Match term in Regex.Matches(query.QueryText ?? "", "(\\w+):\"([^\"]*)\""))
            {
                // Any name but path is matched against ContentTypeId here, whereas SharePoint
                // matches the named property.
                var property = term.Groups[1].Value.ToLowerInvariant() == "path" ? "Path" : "ContentTypeId";
                var value = term.Groups[2].Value;
                var prefix = property == "Path" || value.EndsWith("*");
                rows = rows.Where(r => r.TryGetValue(property, out var v) && v != null && (prefix
                    ? v.ToString().StartsWith(value.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(v.ToString(), value, StringComparison.OrdinalIgnoreCase)));
            }
            var found = rows.ToList();
            var page = found.Skip(query.StartRow).Take(query.RowLimit > 0 ? query.RowLimit : 10)
                .Select(r => (IDictionary<string, object>)query.SelectProperties.ToDictionary(p => p, p => r.TryGetValue(p, out var v) ? v : null))
                .ToList();
            return new ClientResult<ResultTableCollection>(new ResultTableCollection(new ResultTable { ResultRows = page, TotalRows = found.Count }));
        }
    }
}
