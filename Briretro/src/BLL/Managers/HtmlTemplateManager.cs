/*
 * Lists the template files of a folder under the Modules folder, optionally with their text. Under
 * a web host the folder is resolved through the virtual path. Elsewhere it is resolved from the
 * working directory's parent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The templates of a folder under the site's Modules folder: file name and content.
    /// </summary>
    public class HtmlTemplateManager : IHtmlTemplateManager
    {
        public IEnumerable<HtmlTemplate> GetTemplates(bool includeContent, string path, bool includeSubfolders, bool throwIfMissing)
        {
            // Outside a host, a working directory of C:\src\Tests gives
            // C:\src\GUI.Web\Modules\{path}.
            var folder = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/Modules/" + path)
                : Path.Combine(Directory.GetParent(Directory.GetCurrentDirectory()).FullName, "GUI.Web/Modules", path);
            // When throwIfMissing is true and the folder is missing, enumeration throws
            // DirectoryNotFoundException.
            if (!Directory.Exists(folder) && !throwIfMissing)
            {
                return new HtmlTemplate[0];
            }
            // Name holds only the file name, so files from different subfolders can share a Name.
            return Directory.EnumerateFiles(folder, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => new HtmlTemplate { Name = Path.GetFileName(f), Content = includeContent ? File.ReadAllText(f) : null })
                .ToList();
        }
    }
}
