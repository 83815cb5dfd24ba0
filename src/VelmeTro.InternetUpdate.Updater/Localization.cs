namespace VelmeTro.InternetUpdate.Updater
{
    /// <summary>
    /// The project has no translation tables, so every text stays its default.
    /// </summary>
    internal static class Localization
    {
        public static string TranslateString(string key, string defaultText)
        {
            return defaultText;
        }
    }
}
