/*
 * A template file's name and, when requested, its text content.
 */
namespace Briretro.BLL.Objects
{
    public class HtmlTemplate
    {
        public string Name { get; set; }

        public string Content { get; set; }
    }
}
