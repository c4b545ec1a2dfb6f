/*
 * Contract for a handler that takes a GetRolePrincipalsAsCsv.Query and returns its Result.
 */
using System.Web;
using BusinessApp.Model;

namespace CourseManagement.BLL.Features
{
    public interface IGetRolePrincipalsAsCsv
    {
        GetRolePrincipalsAsCsv.Result Get(GetRolePrincipalsAsCsv.Query query);
    }
}
