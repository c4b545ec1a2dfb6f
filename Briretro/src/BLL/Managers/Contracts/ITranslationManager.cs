/*
 * Contract for translating a text into the language of a locale id.
 */
namespace Briretro.BLL.Managers.Contracts
{
    public interface ITranslationManager
    {
        string Translate(string text, uint lcid, bool returnTextWhenMissing);
    }
}
