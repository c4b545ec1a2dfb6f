// Stand-in for Graph 1.6's responses and $batch (see Program.cs).
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace CloudStandIn;

public static class Graph
{
    public static JsonObject Error(string code, string message)
    {
        return new JsonObject { ["odata.error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "en", ["value"] = message } } };
    }

    public static async Task Write(HttpResponse response, int status, JsonNode json)
    {
        response.StatusCode = status;
        if (json != null)
        {
            response.ContentType = "application/json;odata=minimalmetadata;charset=utf-8";
            await response.WriteAsync(json.ToJsonString());
        }
    }

    /// <summary>
    /// Answers a multipart/mixed batch of application/http requests with a multipart/mixed batch of their responses.
    /// </summary>
    public static async Task Batch(HttpContext context, AzureDirectory directory, string body)
    {
        var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(context.Request.ContentType).Boundary).Value;
        var reader = new MultipartReader(boundary, new MemoryStream(Encoding.UTF8.GetBytes(body)));
        var responseBoundary = "batchresponse_" + Guid.NewGuid();
        var output = new StringBuilder();
        for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
        {
            var requestLine = (await new StreamReader(section.Body).ReadLineAsync()).Split(' ');
            var uri = new Uri(new Uri("https://localhost"), requestLine[1]);
            var path = uri.AbsolutePath.Substring(uri.AbsolutePath.IndexOf('/', 1) + 1);
            var query = QueryHelpers.ParseQuery(uri.Query).ToDictionary(q => q.Key, q => (string)q.Value);
            // Parts are handled with an empty body, whereas Graph's $batch passes each part's body
            // on.
            var (status, json) = directory.Handle(requestLine[0], path, query, "");
            output.Append($"--{responseBoundary}\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n");
            // Every status other than 200 is labelled Error here, so 404 comes back as "404
            // Error", unlike Graph's standard reason phrases.
            output.Append($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json;odata=minimalmetadata;charset=utf-8\r\n\r\n{json?.ToJsonString()}\r\n");
        }
        output.Append($"--{responseBoundary}--\r\n");
        context.Response.ContentType = "multipart/mixed; boundary=" + responseBoundary;
        await context.Response.WriteAsync(output.ToString());
    }
}
