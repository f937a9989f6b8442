using System.Resources;

namespace lorbelio
{
    /// <summary>
    /// The texts of the dialogs and messages, one string resource per language code
    /// (Languages\EN.restext). English until Set_Language picks another.
    /// </summary>
    internal static class mylanguage
    {
        private static ResourceManager strings = Open("EN");

        private static ResourceManager Open(string language)
        {
            return new ResourceManager("lorbelio.Languages." + language, typeof(mylanguage).Assembly);
        }

        public static void Set_Language(string language)
        {
            strings = Open(language);
        }

        public static string GetString(string key)
        {
            return strings.GetString(key);
        }
    }
}
