/*
 * Serves an administrator-only GET endpoint that zips the files in a fixed content folder and
 * returns the archive as a downloadable attachment. The folder path comes from the ASP.NET hosting
 * environment when hosted, and otherwise from a path relative to the parent of the current working
 * directory. The whole archive is built in memory first. A push callback then copies it into the
 * response body and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Hosting;
using Briretro.BLL.Attributes;

namespace CorporateNews.BLL.Controllers
{
    [System.Web.Http.RoutePrefix("api/meldevia/powerpanel/v1/teams")]
    [APIVersion("Powerpanel", "1.0.0.0")]
    public class TeamsController : System.Web.Http.ApiController
    {
        [System.Web.Http.Route("apps/download")]
        [System.Web.Http.HttpGet]
        [MeldeviaRoleMembersOnly(Briretro.BLL.Objects.MeldeviaRole.Administrator)]
        public HttpResponseMessage DownloadTeamsApp()
        {
            string teamsAppDirectory = GetPathToTeamsAppFiles();
            // The returned stream belongs to the push callback below, which disposes it once the
            // body is written.
            MemoryStream zipFile = this.BuildZipFileMemoryStream(teamsAppDirectory);

            var streamContent = new PushStreamContent((outputStream, content, context) =>
            {
                zipFile.Position = 0;
                zipFile.CopyTo(outputStream);
                zipFile.Dispose();
                // Closing the output stream ends the pushed body; without it the client keeps
                // waiting for more data.
                outputStream.Close();
            }, "application/zip");

            var response = new HttpResponseMessage();

            response.StatusCode = HttpStatusCode.OK;

            response.Content = streamContent;

            // This replaces the application/zip type given to PushStreamContent.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = "BrasaLioEverywhereTeamsApp.zip"
            };

            return response;
        }

        private static string GetPathToTeamsAppFiles()
        {
            string path;
            if (HostingEnvironment.IsHosted)
            {
                path = HostingEnvironment.MapPath("~/Modules/Powerpanel/Teams/ZipContent");
            }
            else
            {
                // If no matching folder exists, FirstOrDefault yields null and reading FullName
                // throws.
                path = Directory.GetParent(Directory.GetCurrentDirectory()).GetDirectories(@"GUI.Web/Modules/Powerpanel/Teams/ZipContent").FirstOrDefault().FullName;
            }

            return path;
        }

        private MemoryStream BuildZipFileMemoryStream(string path)
        {
            MemoryStream zipFile = new MemoryStream();
            // The leaveOpen value of true lets disposing the archive write its central directory
            // while keeping zipFile open to return.
            using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Create, true))
            {
                // Only files directly in the folder are added; subfolders are skipped.
                foreach (string filePath in Directory.EnumerateFiles(path))
                {
                    var zipArchiveEntry = archive.CreateEntry(Path.GetFileName(filePath));
                    using (var zipStream = zipArchiveEntry.Open())
                    {
                        byte[] content = File.ReadAllBytes(filePath);
                        zipStream.Write(content, 0, content.Length);
                    }
                }
            }
            zipFile.Position = 0;
            return zipFile;
        }
    }
}
