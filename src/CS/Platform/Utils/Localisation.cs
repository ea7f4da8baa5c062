using System;
using System.Globalization;

namespace CS.Platform.Utils
{
    /// <summary>
    /// Texts of the platform layer are keys (e.g. "STORAGE_SAVE_RETRY") that the game turns
    /// into its own text through LocaliseLogic.
    /// </summary>
    public static class Localisation
    {
        /// <summary>
        /// Given the key, a count and format arguments; returns the text to show.
        /// </summary>
        public static event Func<string, int, object[], string> LocaliseLogic;

        public static string Localise(string key, int count, object[] args)
        {
            Func<string, int, object[], string> logic = LocaliseLogic;
            return logic != null ? logic(key, count, args) : key;
        }

        /// <summary>
        /// The system's language as a tag such as "fr-FR"; "en-US" when the system names none.
        /// </summary>
        public static string SystemLanguageTag()
        {
            string tag = CultureInfo.CurrentUICulture.Name;
            return string.IsNullOrEmpty(tag) ? "en-US" : tag;
        }
    }
}
