// Stand-in for the sign-in front end (Azure AD sign-in in front of the site), which is not rebuilt here: it takes the
// user's login name from the request header X-MS-CLIENT-PRINCIPAL-NAME, as such a front end passes it, and signs it in.
using System.Security.Principal;
using System.Web;

namespace SignIn
{
    public class SignInModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += (sender, e) =>
            {
                var httpContext = ((HttpApplication)sender).Context;
                var loginName = httpContext.Request.Headers["X-MS-CLIENT-PRINCIPAL-NAME"];
                if (!string.IsNullOrEmpty(loginName))
                {
                    httpContext.User = new GenericPrincipal(new GenericIdentity(loginName, "SignInStandIn"), new string[0]);
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
