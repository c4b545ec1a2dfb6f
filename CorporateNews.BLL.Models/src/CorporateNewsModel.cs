/*
 * A serializable news item: text, image and path fields, focal point coordinates, three taxonomy
 * tags and an open ExtendedProperties bag. TaxonomySearchResultValue pairs term values, each a
 * label and a GUID, with term set GUIDs.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;

namespace CorporateNews.BLL.Models
{
    [Serializable]
    public class CorporateNewsModel
    {
        public CorporateNewsModel()
        {    }

        /// <summary>
        /// NonSerialized keeps this internal orderBy value out of binary serialization, so it is
        /// null after deserializing.
        /// </summary>
        [NonSerialized]
        internal object orderBy;

        public string Title { get; set; }
        public string Image { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public string Path { get; set; }

        public string PictureThumbnailUrl { get; set; }
        public string Date { get; set; }
        public bool Breaking { get; set; }
        public string LayoutWebpartsContentOWSHTML { get; set; }
        public string Views { get; set; }
        public string Author { get; set; }
        public double? FocalPointX { get; set; }
        public double? FocalPointY { get; set; }
        public TaxonomySearchResultValue LocationTag { get; set; }
        public TaxonomySearchResultValue LanguageTag { get; set; }

        public TaxonomySearchResultValue DepartmentTag { get; set; }

        public string LoginName { get; set; }

        /// <summary>
        /// Starts empty, never null; under binary serialization every value stored here must itself
        /// be serializable.
        /// </summary>
        public Dictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();

    }

    [Serializable]
    public class TaxonomySearchResultValue
    {
        public List<TermValue> TermValues { get; set; }

        public List<Guid> TermSetGuids { get; set; }
    }

    [Serializable]
    public class TermValue
    {
        public string Label { get; set; }
        public Guid TermGuid { get; set; }
    }

}
