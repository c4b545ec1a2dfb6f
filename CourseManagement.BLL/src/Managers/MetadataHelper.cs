/*
 * Reads course site metadata by well-known names. Each DefaultMetadata member maps to an internal
 * name made of AppPrefix plus the member name, and FindMetadata picks the matching entry without
 * regard to case. GetMetadataValue then converts that entry's stored string into a typed value
 * according to the definition's type. The conversion helpers do not throw; they fall back to
 * MinValue, zero or false. MailGenerator and RoleHelper use AppPrefix for their own name lookups.
 */
using System;
using System.Collections.Generic;
using System.Web;
using BusinessApp.BLL.Objects;
using CourseManagement.BLL.Managers;
using CourseManagement.BLL.Objects;
using Newtonsoft.Json;

namespace CourseManagement.BLL.Managers
{
    public class MetadataHelper
    {
        /// <summary>
        /// Member names become part of the internal metadata names, so they must match the stored
        /// names apart from case.
        /// </summary>
        public enum DefaultMetadata
        {
            Startdate,
            Enddate,
            Deadline,
            Description,
            ID,
            Location,
            Address,
            EnableWaitinglist,
            OnlyForPreInvited,
            AllowRegistrationAfterDeadline,
            AllowExternalUsers,
            AllowMembersToAddColleagues,
            AllowCancelSignupAfterDeadline,
            MaxParticipants,
            MinParticipants,
            ImageUrl,
            Status,
            Level,
            TypeTheme,
            TypeDescription
        }

        /// <summary>
        /// These names are compared case-sensitively as strings with MetadataDefinition.Type in
        /// GetMetadataValue, so their spelling must match the stored types.
        /// </summary>
        public enum MetadataType
        {
            datetime,
            text,
            textarea,
            select,
            checkbox,
            number,
            imagepicker,
            taxonomi
        }

        public static readonly string AppPrefix = "W365CM_";

        /// <summary>
        /// Only the property matching the metadata type is set, and the others keep their defaults;
        /// for example, a text entry leaves DateValue at MinValue and DecimalValue at 0.
        /// </summary>
        public class MetadataValueObj
        {
            public DateTimeOffset DateValue { get; set; }
            public decimal DecimalValue { get; set; }
            public bool BoolValue { get; set; }
            public string Value { get; set; }
        }

        public static string GetInternalName(DefaultMetadata metadata)
        {
            return string.Format("{0}{1}", AppPrefix, metadata.ToString());
        }

        /// <summary>
        /// Returns an empty value object, not null, when the metadata is not found.
        /// </summary>
        public static MetadataValueObj GetMetadataValue(IEnumerable<MetadataDto> siteMetadata, DefaultMetadata metadata)
        {
            MetadataValueObj result = new MetadataValueObj();
            MetadataDto m = FindMetadata(siteMetadata, metadata);

            if (m != null)
            {
                if (m.MetadataDefinition.Type == MetadataType.number.ToString())
                {
                    try
                    {
                        // Decimal.Parse and the fallback both use the current culture, so text
                        // that fails here, or a null value, ends as 0.
                        result.DecimalValue = Decimal.Parse(m.Value);
                    }
                    catch
                    {
                        result.DecimalValue = ToDecimal(m.Value);
                    }
                }
                else if (m.MetadataDefinition.Type == MetadataType.select.ToString())
                {
                    // Select values are JSON objects, and their value property is taken; a JSON
                    // null gives a null Value.
                    dynamic data = JsonConvert.DeserializeObject(m.Value);
                    result.Value = data != null ? data.value : null;
                }
                else if (m.MetadataDefinition.Type == MetadataType.text.ToString() || m.MetadataDefinition.Type == MetadataType.textarea.ToString())
                {
                    result.Value = m.Value;
                }
                else if (m.MetadataDefinition.Type == MetadataType.datetime.ToString())
                {
                    try
                    {
                        result.DateValue = DateTimeOffset.Parse(m.Value);
                    }
                    catch
                    {
                        // Unparseable or null text gives DateTimeOffset.MinValue, which
                        // MailGenerator treats as having no date.
                        result.DateValue = ToDate(m.Value);
                    }
                }
                else if (m.MetadataDefinition.Type == MetadataType.checkbox.ToString())
                {
                    // Only true or false parse, in any case and with surrounding whitespace
                    // allowed; anything else becomes false.
                    result.BoolValue = ToBool(m.Value);
                }
                else
                {
                    // Other types, such as imagepicker or taxonomi, return the stored string
                    // unchanged.
                    result.Value = m.Value;
                }
            }

            return result;
        }

        public static MetadataDto FindMetadata(IEnumerable<MetadataDto> siteMetadata, DefaultMetadata metadata)
        {
            MetadataDto result = null;

            string internalName = GetInternalName(metadata);
            foreach (var m in siteMetadata)
            {
                // The first case-insensitive match wins, and the result stays null when none
                // matches.
                if (m.MetadataDefinition.Name.Equals(internalName, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = m;
                    break;
                }
            }

            return result;
        }

        private static DateTimeOffset ToDate(string value)
        {
            DateTimeOffset result = DateTimeOffset.MinValue;
            DateTimeOffset d;
            if (DateTimeOffset.TryParse(value, out d))
            {
                result = d;
            }
            return result;
        }
        private static decimal ToDecimal(string value)
        {
            decimal result = 0;
            decimal d;
            if (decimal.TryParse(value, out d))
            {
                result = d;
            }
            return result;
        }
        private static bool ToBool(string value)
        {
            bool result;
            if (Boolean.TryParse(value, out result))
            {
                return result;
            }
            else
            {
                return false;
            }
        }
    }
}
