/*
 * Web API exception filter: when an action throws SignupException, it answers with a 500 response
 * whose plain-text body is just the exception message.
 */
using CourseManagement.BLL.Objects;
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;

namespace CourseManagement.BLL.Attributes
{
    public class SignupExceptionHandlingAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Exception is SignupException)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(actionExecutedContext.Exception.Message)
                });
            }
            
            // Any other exception type is left to the base filter's default handling.
            base.OnException(actionExecutedContext);
        }
    }
}
