/*
 * Builds CSV text from the principals that RoleHelper picks out of the given site roles for one
 * role, quoting fields where CSV needs it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BusinessApp.BLL.Objects;
using CourseManagement.BLL.Managers;

namespace CourseManagement.BLL.Features
{
    /// <summary>
    /// The principals of one of a course's site roles as CSV: a header, then display name and e-mail of each principal.
    /// </summary>
    public class GetRolePrincipalsAsCsv : IGetRolePrincipalsAsCsv
    {
        public Result Get(Query query)
        {
            var csv = new StringBuilder();
            csv.AppendLine("Name,Email");
            // A null from RoleHelper counts as no principals, which leaves only the header line.
            foreach (var principal in RoleHelper.GetSiteRolePrincipals(query.SiteRoles, query.Role) ?? Enumerable.Empty<SiteRolePrincipalDto>())
            {
                csv.AppendLine(Field(principal.DisplayName) + "," + Field(principal.Email));
            }
            return new Result { Csv = csv.ToString() };
        }

        private static string Field(string value)
        {
            value = value ?? "";
            // Null becomes empty; a value containing a comma, quote or line break is wrapped in
            // quotes with its inner quotes doubled, so Lee, "Jo" becomes "Lee, ""Jo""".
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        public class Query
        {
            public IEnumerable<SiteRoleDto> SiteRoles { get; set; }

            public RoleHelper.DefaultRole Role { get; set; }
        }

        public class Result
        {
            public string Csv { get; set; }
        }
    }
}
