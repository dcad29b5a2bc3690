// Stand-in for I2 Localization (I2.Loc): the languages that the game has loaded and the current one.
// Regions and disabled languages are not modelled.
using System.Collections.Generic;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        // in the order the game loaded them
        public static readonly List<string> Languages = new List<string>();
        static string current;

        // the game's first language until set
        public static string CurrentLanguage
        {
            get { return current ?? (Languages.Count > 0 ? Languages[0] : ""); }
            set { current = value; }
        }

        public static bool HasLanguage(string language, bool allowDiscardingRegion, bool initialize, bool skipDisabled)
        {
            return Languages.Contains(language);
        }
    }
}
