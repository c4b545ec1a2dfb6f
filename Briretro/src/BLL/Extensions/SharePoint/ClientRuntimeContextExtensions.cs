/*
 * Adds to SharePoint client contexts a way to run a query that retries throttled requests, waiting
 * longer after each failure.
 */
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Extensions.SharePoint
{
    public static class ClientRuntimeContextExtensions
    {
        /// <summary>
        /// Executes the query, waiting and trying again while SharePoint throttles (429/503), at most retryCount times.
        /// </summary>
        public static void ExecuteQueryRetry(this ClientRuntimeContext context, int retryCount = 5, int delayMilliseconds = 500)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    context.ExecuteQuery();
                    return;
                }
                catch (WebException e) when (attempt < retryCount && e.Response is HttpWebResponse response && ((int)response.StatusCode == 429 || response.StatusCode == HttpStatusCode.ServiceUnavailable))
                {
                    // The wait grows linearly. With the defaults it is 500, 1000, 1500 and 2000 ms
                    // after attempts 1 to 4. A fifth throttled failure fails the filter and
                    // propagates, as any other error does at once.
                    Thread.Sleep(delayMilliseconds * attempt);
                }
            }
        }
    }
}
