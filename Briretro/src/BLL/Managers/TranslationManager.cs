/*
 * Looks up translations in a table read once from a JSON file, keyed by locale id and then by
 * source text. Without the TranslationsFile setting the table stays empty and every text counts as
 * missing.
 */
using System.Collections.Generic;
using System.IO;
using Briretro.BLL.Managers.Contracts;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Translates texts with the JSON file named by the app setting TranslationsFile: { "lcid": { "text": "translation" } }.
    /// </summary>
    public class TranslationManager : ITranslationManager
    {
        /// <summary>
        /// The empty default stays in place when no file is configured.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<string, string>> _translations = new Dictionary<uint, Dictionary<string, string>>();

        public TranslationManager(IAppSettingsManager appSettingsManager)
        {
            var file = appSettingsManager.GetAppSetting("TranslationsFile");
            if (!string.IsNullOrEmpty(file))
            {
                // The file path is relative to the application base directory. JSON object keys
                // such as "1033" are parsed into uint locale ids.
                _translations = JsonConvert.DeserializeObject<Dictionary<uint, Dictionary<string, string>>>(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, file)));
            }
        }

        public string Translate(string text, uint lcid, bool returnTextWhenMissing)
        {
            // Both the text and the locale must be present. A null text counts as missing.
            if (text != null && _translations.TryGetValue(lcid, out var language) && language.TryGetValue(text, out var translation))
            {
                return translation;
            }
            // Missing translations give either the original text or null, as the caller chooses.
            return returnTextWhenMissing ? text : null;
        }
    }
}
