/*
 * Contract for listing the template files of a folder, with or without their content.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IHtmlTemplateManager
    {
        IEnumerable<HtmlTemplate> GetTemplates(bool includeContent, string path, bool includeSubfolders, bool throwIfMissing);
    }
}
