/*
 * Builds course notification emails from XML templates. A caller picks a template by enum or by
 * name, and getTemplate resolves a template file name from the instance configuration or from the
 * course's custom paths, then loads that template's XML through the template manager.
 * ParseVariables then replaces [[Group.Field]] placeholders in the Subject and Body elements with
 * course, participant, teacher, organizor, message and date values taken from CourseData. The edit
 * variants read an optional comma-separated EditVariables element and leave those placeholders
 * untouched. The subject loses its line breaks and surrounding whitespace, while the body is
 * returned as substituted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;
using CourseManagement.BLL.Managers;
using CourseManagement.BLL.Objects;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using System.Xml.Linq;
using System.IO;
using System.Xml.XPath;
using Newtonsoft.Json;


namespace CourseManagement.BLL.Managers
{
    public class MailGenerator
    {
        private readonly IHtmlTemplateManager _htmlTemplateManager;
        /// <summary>
        /// Used only to load the instance's Courses_InstanceConfiguration when the course has no
        /// custom template path.
        /// </summary>
        private readonly BusinessApp.DAL.UnitOfWork.IBusinessAppUnitOfWork _businessAppUnitOfWork;

        public MailGenerator(IHtmlTemplateManager htmlTemplateManager, BusinessApp.DAL.UnitOfWork.IBusinessAppUnitOfWork businessAppUnitOfWork)
        {
            _htmlTemplateManager = htmlTemplateManager;

            _businessAppUnitOfWork = businessAppUnitOfWork;
        }

        #region objects

        public class GeneratedEmail
        {
            public string Subject { get; set; }
            public string Body { get; set; }
        }
        /// <summary>
        /// Member names are turned into strings with ToString and matched against the case labels
        /// in getTemplate, so renaming a member changes which configured template is picked. None
        /// has no case there and throws unless the course has a custom template path.
        /// </summary>
        public enum EmailTemplate
        {
            None,
            Signup,
            Deregister,
            MessageToTeacher,
            Canceled,
            Share,
            RegisterColleague,
            AddedToWaitingList,
            NoLongerOnWaitingList,
            MetadataChanged,
            CalendarInvite,
            CalendarCancel,
            movedFromWaitingList
        }
       
        #endregion


        #region public methods

        /// <summary>
        /// Each of these wrappers passes a fixed EmailTemplate to GetGeneratedEmail. Those without
        /// a message argument pass an empty message, so a [[Message]] placeholder is removed from
        /// the result.
        /// </summary>
        public GeneratedEmail GetSignUp(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Signup, data);
        }
        public GeneratedEmail GetDegister(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Deregister, data);
        }
        public GeneratedEmail GetMessageToTeacher(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.MessageToTeacher, data, message);
        }
        public GeneratedEmail GetCanceled(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Canceled, data, message);
        }
        public GeneratedEmail GetMetadataChanged(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.MetadataChanged, data);
        }
        public GeneratedEmail GetShare(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Share, data, message);
        }
        public GeneratedEmail GetRegisterColleague(CourseData data, string message = "")
        {
            return GetGeneratedEmail(EmailTemplate.RegisterColleague, data, message);
        }
        public GeneratedEmail GetAddedToWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.AddedToWaitingList, data, message);
        }
        public GeneratedEmail GetNoLongerOnWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.NoLongerOnWaitingList, data, message);
        }


        public GeneratedEmail GetGeneratedEmail(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmail(template.ToString(), data, message);
        }
        /// <summary>
        /// Loads the template for the course instance and runs both Subject and Body through
        /// ParseVariables with nothing excluded. The XML must contain /EmailTemplate/Subject and
        /// /EmailTemplate/Body; if either is missing, XPathSelectElement returns null and reading
        /// Value throws. This string overload also accepts names outside the enum, such as
        /// PrintParticipants or CourseCanceled, as long as getTemplate has a case for them.
        /// </summary>
        public GeneratedEmail GetGeneratedEmail(string template, CourseData data, string message = "")
        {
            XDocument templateDocument = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);

            // Only the subject has carriage returns and line feeds stripped and is trimmed, so a
            // Subject element written across several lines becomes one header line; the body keeps
            // its layout.
            return new GeneratedEmail()
            {
                Subject = ParseVariables(templateDocument.XPathSelectElement("/EmailTemplate/Subject").Value, data, null, message).Replace("\r", "").Replace("\n", "").Trim(),
                Body = ParseVariables(templateDocument.XPathSelectElement("/EmailTemplate/Body").Value, data, null, message)
            };
        }
        public GeneratedEmail GetGeneratedEmailForEdit(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmailForEdit(template.ToString(), data, message);
        }
        /// <summary>
        /// Same as GetGeneratedEmail, except that the placeholders listed in the optional
        /// EditVariables element stay as literal text in the result.
        /// </summary>
        public GeneratedEmail GetGeneratedEmailForEdit(string template, CourseData data, string message = "")
        {
            XDocument templateDocument = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);

            XElement editVars = templateDocument.XPathSelectElement("/EmailTemplate/EditVariables");
            // Entries are split on commas without trimming and are later compared against the full
            // placeholder text, brackets included. The element must therefore read like
            // [[Message]],[[Participant.Name]]; a space after a comma stops that entry from
            // matching. A missing element gives null, which ParseVariables treats as an empty
            // list.
            List<string> editVariables = editVars != null ? editVars.Value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList() : null;

            return new GeneratedEmail()
            {
                Subject = ParseVariables(templateDocument.XPathSelectElement("/EmailTemplate/Subject").Value, data, editVariables, message).Replace("\r", "").Replace("\n", "").Trim(),
                Body = ParseVariables(templateDocument.XPathSelectElement("/EmailTemplate/Body").Value, data, editVariables, message)
            };
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Chooses a template path and returns the parsed XML of the stored template whose name
        /// equals that path's file name. A non-blank custom path on the course replaces the
        /// instance configuration entirely, with one exception: calendar invite and cancel
        /// templates use the separate calendar path when it is given.
        /// </summary>
        private XDocument getTemplate(string emailTemplate, int instanceId, string customTemplatePath, string calendarTemplatePath)
        {
            string templatePath;

            if (string.IsNullOrWhiteSpace(customTemplatePath))
            {
                // The configuration is read only when there is no custom path and is fetched by
                // instance id, so the instance needs a configuration row for the property reads
                // below.
                Courses_InstanceConfiguration configuration = _businessAppUnitOfWork.GetRepository<Courses_InstanceConfiguration>().GetByKey(instanceId);

                switch (emailTemplate)
                {
                    case "Signup": templatePath = configuration.SignupTemplate;
                        break;
                    case "Deregister": templatePath = configuration.DeregisterTemplate;
                        break;
                    case "MessageToTeacher": templatePath = configuration.MessageToTeacherTemplate;
                        break;
                    // Both CourseCanceled and Canceled map to the same configured template.
                    case "CourseCanceled":
                    case "Canceled": templatePath = configuration.CourseCanceledTemplate;
                        break;
                    case "Share": templatePath = configuration.ShareTemplate;
                        break;
                    case "RegisterColleague": templatePath = configuration.RegisterColleagureTemplate;
                        break;
                    case "AddedToWaitingList": templatePath = configuration.AddedToWaitinglistTemplate;
                        break;
                    case "NoLongerOnWaitingList": templatePath = configuration.NoLongerOnWaitinglistTemplate;
                        break;
                    case "MetadataChanged": templatePath = configuration.MetadataChangedTemplate;
                        break;
                    case "PrintParticipants": templatePath = configuration.PrintParticipantsTemplate;
                        break;
                    case "CalendarInvite": templatePath = configuration.CalendarInviteTemplate;
                        break;
                    case "CalendarCancel": templatePath = configuration.CalendarCancelTemplate;
                        break;
                    case "movedFromWaitingList": templatePath = configuration.UserMovedFromWaitingListTemplate;
                        break;
                    // Any name without a case ends here, including the enum's None.
                    default: throw new Exception("Unknown template specified: " + emailTemplate);
                }
            }
            else
            {
                // Example: with both a custom path and a calendar path set, CalendarInvite uses
                // the calendar path while Signup uses the custom path; with the calendar path
                // blank, both use the custom path.
                if (!string.IsNullOrWhiteSpace(calendarTemplatePath) && (emailTemplate.Equals("CalendarInvite") || emailTemplate.Equals("CalendarCancel")))
                {
                    templatePath = calendarTemplatePath;
                }
                else
                {
                    templatePath = customTemplatePath;
                }
            }

            // Only the file name part of the configured path is compared, ignoring case, so a path
            // of folder/Signup.xml matches a stored template named signup.xml; the first match
            // wins.
            HtmlTemplate htmlTemplate = _htmlTemplateManager.GetTemplates(true, "CourseManagement/Templates/EmailTemplates/", true, true).FirstOrDefault(x => x.Name.ToLowerInvariant() == Path.GetFileName(templatePath).ToLowerInvariant());

            if (htmlTemplate == null)
            {
                throw new Exception("Unknown template specified. emailTemplate:" + emailTemplate + " templatePath:" + templatePath);
            }

            // The stored content must be well-formed XML, since XDocument.Parse throws otherwise.
            return XDocument.Parse(htmlTemplate.Content);
        }

        /// <summary>
        /// Replaces one date placeholder in template with the formatted date. values holds the
        /// split field: [0] the metadata name, [1] a .NET format string, and an optional [2] that
        /// is either utc in any case or a system time zone id. Example:
        /// [[Course.Startdate::HH:mm::UTC]] formats the UTC time, while with only two parts the
        /// server's local time is used. A date of MinValue means no value was found, and the
        /// placeholder is removed.
        /// </summary>
        private string parseDateVariables(DateTimeOffset date, string[] values, Match match, string template)
        {
            string result = template;
            if (date > DateTimeOffset.MinValue)
            {
                if (values.Length > 2)
                {
                    try
                    {
                        if (values[2].ToLower().Equals("utc"))
                        {
                            result = result.Replace(match.Value, date.ToUniversalTime().ToString(values[1]));
                        }
                        else
                        {
                            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(values[2]);
                            result = result.Replace(match.Value, TimeZoneInfo.ConvertTimeFromUtc(date.UtcDateTime, timeZone).ToString(values[1]));
                        }

                    }
                    catch
                    {
                        // Any failure in the branch above, for example a time zone id the system
                        // does not know, falls back to the date in its own offset with the same
                        // format.
                        result = result.Replace(match.Value, date.ToString(values[1]));
                    }
                }
                else
                {
                    result = result.Replace(match.Value, date.LocalDateTime.ToString(values[1]));
                }
            }
            else
            {
                result = result.Replace(match.Value, "");
            }
            return result;
        }

        /// <summary>
        /// Walks every placeholder found in the original template and replaces its text in a
        /// working copy. string.Replace swaps all occurrences, so a repeated placeholder is filled
        /// on its first match and later matches change nothing. Excluded placeholders, unknown
        /// groups and unknown fields of the fixed groups stay as written. A null or empty template
        /// yields an empty string.
        /// </summary>
        public string ParseVariables(string template, CourseData data, List<string> doNotParseVariables, string message = "")
        {
            if (String.IsNullOrEmpty(template))
            {
                return String.Empty;
            }

            List<MetadataDto> siteMetadata = data.SiteMetadata.ToList();
            PrincipalDto principal = data.Principal;
            string detailUrl = data.DetailPageUrl;
            string siteName = data.SiteName;
            
            string name = String.Empty;
            string email = String.Empty;

            string resultMail = template;

            if (null == doNotParseVariables)
            {
                doNotParseVariables = new List<string>();
            }


            // Group 1 is the text before the first dot and cannot contain a dot, '|', '^' or ']'.
            // Group 2 is everything after the dot up to ']'. Example:
            // [[Course.Startdate::dd.MM.yyyy]] gives Course and Startdate::dd.MM.yyyy, while
            // [[Message]] gives Message and an empty group 2.
            Regex variableRegex = new Regex(@"\[\[([^\.|^\]]*)\.?([^\]]*)\]\]");

   
            foreach (Match match in variableRegex.Matches(template))
            {
                // The comparison uses the whole placeholder text, brackets included.
                if (doNotParseVariables.Contains(match.Value))
                {
                    continue;
                }

                switch (match.Groups[1].Value)
                {
                    case "Course":
                        // A :: in the field marks a date placeholder made of a name, a format and
                        // an optional zone.
                        string[] values = match.Groups[2].Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length > 1)
                        {
                            DateTimeOffset date = DateTimeOffset.MinValue;

                            MetadataHelper.DefaultMetadata defaultMetadata;
                            // The prefix is stripped, so both W365CM_Startdate and Startdate parse
                            // to a default entry; enum parsing here is case-sensitive. For default
                            // entries, only metadata defined as datetime yields a date; any other
                            // type leaves MinValue, and the placeholder is removed.
                            if (MetadataHelper.DefaultMetadata.TryParse(values[0].Replace(MetadataHelper.AppPrefix, ""), out defaultMetadata))
                            {
                                date = MetadataHelper.GetMetadataValue(data.SiteMetadata, defaultMetadata).DateValue;
                            }
                            else
                            {
                                DateTimeOffset parsedDate;
                                // Any other name must equal a metadata definition name exactly;
                                // text that does not parse as a date leaves MinValue.
                                if (DateTimeOffset.TryParse(GetValue(siteMetadata.FirstOrDefault(m => m.MetadataDefinition.Name.Equals(values[0]))), out parsedDate))
                                {
                                    date = parsedDate;
                                }
                            }

                            resultMail = parseDateVariables(date, values, match, resultMail);
                        }
                        else
                        {
                            switch (match.Groups[2].Value)
                            {
                                case "GUID":
                                    resultMail = resultMail.Replace(match.Value, data.SharePointWebId.ToString());
                                    break;
                                case "Url":
                                    resultMail = resultMail.Replace(match.Value, detailUrl);
                                    break;
                                case "Name":
                                    resultMail = resultMail.Replace(match.Value, siteName);
                                    break;
                                case "CatalogUrl":
                                    resultMail = resultMail.Replace(match.Value, data.SiteUrl);
                                    break;
                                // The address wins over the location whenever it is non-empty.
                                case "Location":
                                    string location = data.Location;
                                    if (!String.IsNullOrEmpty(data.Address))
                                    {
                                        location = data.Address;
                                    }
                                    resultMail = resultMail.Replace(match.Value, location);
                                    break;
                                default:
                                    // Any other field is looked up as a metadata definition name.
                                    // When there is none, GetValue returns an empty string and the
                                    // placeholder disappears.
                                    resultMail = resultMail.Replace(match.Value, GetValue(siteMetadata.FirstOrDefault(m => m.MetadataDefinition.Name.Equals(match.Groups[2].Value))));
                                    break;
                            }
                        }
                        break;
                    case "Participant":
                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                // A null display name removes the placeholder, because
                                // string.Replace treats a null replacement as empty.
                                resultMail = resultMail.Replace(match.Value, principal.DisplayName);
                                break;

                            case "Email":
                                resultMail = resultMail.Replace(match.Value, string.IsNullOrEmpty(principal.Email) ? string.Empty : principal.Email);
                                break;
                        }
                        break;

                    case "Teacher":

                        // Only the first teacher is used, and with no teachers both fields become
                        // empty. name and email are reset here so that values from an earlier
                        // Teacher or Organizor match do not carry over.
                        var teacher = data.Teachers.FirstOrDefault();
                        name = email = String.Empty;

                        if (teacher != null)
                        {
                            name = teacher.DisplayName;
                            email = teacher.Email;
                        }

                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                resultMail = resultMail.Replace(match.Value, name);
                                break;

                            case "Email":
                                resultMail = resultMail.Replace(match.Value, email);
                                break;
                        }
                        break;

                    case "Organizor":

                        // Same rule as for teachers: only the first organizor is used, and the
                        // fields are empty strings when the list is empty.
                        var organizor = data.Organizors.FirstOrDefault();
                        name = email = String.Empty;

                        if (organizor != null)
                        {
                            name = organizor.DisplayName;
                            email = organizor.Email;
                        }

                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                resultMail = resultMail.Replace(match.Value, name);
                                break;

                            case "Email":
                                resultMail = resultMail.Replace(match.Value, email);
                                break;
                        }
                        break;

                    case "Message":
                        resultMail = resultMail.Replace(match.Value, message);
                        break;
                    case "Calendar":
                        switch (match.Groups[2].Value)
                        {
                            case "CancelUrl":
                                // The action parameter is appended with '&' and no '?', so the
                                // detail page URL must already carry a query string.
                                resultMail = resultMail.Replace(match.Value, string.Format("{0}&action=cancelcalinvite", detailUrl));
                                break;
                            case "SignupUrl":
                                resultMail = resultMail.Replace(match.Value, string.Format("{0}&action=calinvite", detailUrl));
                                break;
                        }
                        break;
                    case "CurrentUser":
                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                resultMail = resultMail.Replace(match.Value, data.CurrentPrincipal.DisplayName);
                                break;

                            case "Email":
                                resultMail = resultMail.Replace(match.Value, string.IsNullOrEmpty(data.CurrentPrincipal.Email) ? string.Empty : data.CurrentPrincipal.Email);
                                break;
                        }
                        break;
                    case "DateTime":

                        // Example: [[DateTime.UtcNow::HH:mm]] gives function UtcNow and format
                        // HH:mm, while [[DateTime.Now]] keeps the sortable s format. A trailing ::
                        // with no format, as in [[DateTime.Now::]], splits into one part, so
                        // function stays Now:: and matches no case; the placeholder is then kept.
                        string[] functionAndFormat = match.Groups[2].Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        string dateTimeFormat = "s";
                        string function = match.Groups[2].Value;
                        if (functionAndFormat.Length > 1)
                        {
                            function = functionAndFormat[0];
                            dateTimeFormat = functionAndFormat[1];
                        }

                        switch (function)
                        {
                            case "UtcNow":
                                resultMail = resultMail.Replace(match.Value, System.DateTime.UtcNow.ToString(dateTimeFormat));
                                break;
                            case "Now":
                                resultMail = resultMail.Replace(match.Value, System.DateTime.Now.ToString(dateTimeFormat));
                                break;
                        }

                        break;
                }
            }

            return resultMail;
        }

        /// <summary>
        /// Returns a metadata value as text. A null entry, or one whose definition has no type,
        /// gives defaultValue. For select, the stored JSON object's value property is returned. For
        /// every other type the raw value is returned, or defaultValue when that value is null.
        /// </summary>
        private string GetValue(MetadataDto metadataDto, string defaultValue = "")
        {
            switch (metadataDto?.MetadataDefinition.Type ?? "")
            {
                case "":
                    return defaultValue;
                case "select":
                    return ((dynamic)JsonConvert.DeserializeObject(metadataDto.Value)).value;
                default:
                    return metadataDto.Value ?? defaultValue;
            }
        }
        #endregion
    }

}
