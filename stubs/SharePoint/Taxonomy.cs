// Stand-in for SharePoint CSOM taxonomy (Microsoft.SharePoint.Client.Taxonomy): the tenant's one term store,
// its groups, term sets and terms (kept flat per term set, placed by PathOfTerm), and fields bound to term sets.
using System;
using System.Collections.Generic;
using System.Linq;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return Create<TaxonomySession>(context, Tenant.Current.TermStore);
        }

        public TermStore GetDefaultKeywordsTermStore()
        {
            return Child<TermStore>("store", () => Data);
        }

        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return GetDefaultKeywordsTermStore();
        }
    }

    public class TaxonomyItem : ClientObject
    {
        public Guid Id => (Guid)(Data?.GetType().GetField("Id").GetValue(Data) ?? Guid.Empty);

        public string Name => (string)Data?.GetType().GetField("Name")?.GetValue(Data);
    }

    public class TermStore : TaxonomyItem
    {
        private TermStoreData Store => As<TermStoreData>();

        public int DefaultLanguage => Store?.DefaultLanguage ?? 0;

        public TermGroupCollection Groups => Child<TermGroupCollection>("Groups", () => Store.Groups);

        public TermSet GetTermSet(Guid termSetId)
        {
            return Child<TermSet>("set:" + termSetId, () => Store.Groups.SelectMany(g => g.TermSets).FirstOrDefault(s => s.Id == termSetId));
        }

        public Term GetTerm(Guid termId)
        {
            var term = Child<Term>("term:" + termId, () => Store.Groups.SelectMany(g => g.TermSets).SelectMany(s => s.Terms).FirstOrDefault(t => t.Id == termId));
            term.TermSet = Store?.Groups.SelectMany(g => g.TermSets).FirstOrDefault(s => s.Terms.Contains(term.Data));
            return term;
        }

        public TermGroup GetSiteCollectionGroup(Site currentSite, bool createIfMissing)
        {
            return Child<TermGroup>("sitegroup:" + currentSite.SiteData?.Id, () =>
            {
                var group = Store.Groups.FirstOrDefault(g => g.SiteCollectionId == currentSite.SiteData.Id);
                if (group == null && createIfMissing)
                {
                    group = new TermGroupData { Id = Guid.NewGuid(), Name = "Site Collection - " + new Uri(currentSite.SiteData.Url).Host + new Uri(currentSite.SiteData.Url).AbsolutePath.TrimEnd('/').Replace('/', '-'), SiteCollectionId = currentSite.SiteData.Id };
                    Store.Groups.Add(group);
                }
                return group;
            });
        }

        public TermGroup CreateGroup(string name, Guid id)
        {
            if (Store.Groups.Any(g => g.Id == id || string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Context.Fail("A group named " + name + " already exists.");
                return Create<TermGroup>(Context, null);
            }
            var group = new TermGroupData { Id = id, Name = name };
            Store.Groups.Add(group);
            return Create<TermGroup>(Context, group);
        }
    }

    public class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        internal override IEnumerable<object> Items => Data as IEnumerable<object>;
    }

    public class TermGroup : TaxonomyItem
    {
        public TermSetCollection TermSets => Child<TermSetCollection>("TermSets", () => As<TermGroupData>().TermSets);
    }

    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        internal override IEnumerable<object> Items => Data as IEnumerable<object>;

        public TermSet GetByName(string name)
        {
            return Find("name:" + name, s => string.Equals(((TermSetData)s).Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class TermSetItem : TaxonomyItem
    {
        internal TermSetData TermSet { get; set; }

        internal TermSetData SetData => TermSet ?? As<TermSetData>();

        internal string Path => (Data as TermData)?.PathOfTerm;

        public IDictionary<string, string> CustomProperties => As<TermSetData>()?.CustomProperties;

        public bool IsAvailableForTagging => As<TermSetData>()?.IsAvailableForTagging ?? false;

        public TermCollection Terms
        {
            get
            {
                var terms = Child<TermCollection>("Terms", () => SetData.Terms.Where(t => t.PathOfTerm == (Path == null ? t.Name : Path + ";" + t.Name)).ToList());
                terms.TermSet = SetData;
                return terms;
            }
        }

        /// <summary>
        /// The lcid argument is ignored here, whereas SharePoint creates the term's label in that
        /// language.
        /// </summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            if (Terms.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Context.Fail("There is already a term with the same default label and parent term.");
                return Create<Term>(Context, null);
            }
            var data = new TermData { Id = newTermId, Name = name, PathOfTerm = Path == null ? name : Path + ";" + name };
            SetData.Terms.Add(data);
            var term = Create<Term>(Context, data);
            term.TermSet = SetData;
            return term;
        }
    }

    public class TermSet : TermSetItem
    {
        public TermCollection GetAllTerms()
        {
            var terms = Child<TermCollection>("AllTerms", () => As<TermSetData>().Terms);
            terms.TermSet = SetData;
            return terms;
        }
    }

    public class Term : TermSetItem
    {
        public bool IsDeprecated => As<TermData>()?.IsDeprecated ?? false;

        public string PathOfTerm => As<TermData>()?.PathOfTerm;
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
        internal TermSetData TermSet { get; set; }

        internal override IEnumerable<object> Items => Data as IEnumerable<object>;

        public Term GetByName(string name)
        {
            var term = Find("name:" + name, t => string.Equals(((TermData)t).Name, name, StringComparison.OrdinalIgnoreCase));
            term.TermSet = TermSet;
            return term;
        }
    }

    public class TaxonomyField : Field
    {
        public Guid TermSetId => As<FieldData>()?.TermSetId ?? Guid.Empty;
    }
}
