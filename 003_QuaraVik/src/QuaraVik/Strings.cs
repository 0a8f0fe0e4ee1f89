/*
 * Every installer text is served through a static property whose own name, passed in by
 * CallerMemberName, is the key into the current language's table. Use picks that table,
 * FromWindows picks a language from the display culture, and T falls back to the English table for
 * any key the current table lacks. Because _table is one static field, a call to Use changes every
 * text read after it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace QuaraVik
{
    // The installer's texts, one table per language; English is the fallback for every text.
    public static class Strings
    {
        static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                [nameof(WindowTitle)] = "Lorrolix Setup",
                [nameof(WelcomeTitle)] = "Lorrolix is ready to install",
                [nameof(WelcomeBody)] = "Lorrolix and its updater NorraRia go into a folder of your own. No administrator needed.",
                [nameof(Install)] = "Install",
                [nameof(ChangeFolder)] = "Choose folder…",
                [nameof(FolderTitle)] = "Where should Lorrolix go?",
                [nameof(DesktopShortcut)] = "Put a shortcut on the desktop",
                [nameof(Back)] = "Back",
                [nameof(FolderEmpty)] = "Type the folder to install into.",
                [nameof(FolderInvalid)] = "That folder name has characters Windows doesn't allow.",
                [nameof(FolderRelative)] = "Give the whole path, starting with a drive, like C:\\Lorrolix.",
                [nameof(FolderIsFile)] = "A file is in the way: that name belongs to a file, not a folder.",
                [nameof(PayloadIncomplete)] = "This installer is damaged: {0} is missing from it.",
                [nameof(Preparing)] = "Unpacking…",
                [nameof(Installing)] = "Installing Lorrolix",
                [nameof(ProgressNote)] = "Setup puts everything back if anything goes wrong.",
                [nameof(DoneTitle)] = "Lorrolix is installed",
                [nameof(OpenLorrolix)] = "Open Lorrolix",
                [nameof(Close)] = "Close",
                [nameof(ErrorTitle)] = "Lorrolix wasn't installed",
                [nameof(ErrorNote)] = "The folder is as it was before.",
            },
        };

        /// <summary>
        /// Starts as English, so texts read before any call to Use come out in English.
        /// </summary>
        static Dictionary<string, string> _table = Tables["en"];

        // An unknown language falls back to English.
        public static void Use(string lang)
        {
            // A null language is looked up as the empty string. No table has that key, so null
            // also gives English.
            _table = Tables.TryGetValue(lang ?? "", out var table) ? table : Tables["en"];
        }

        // The Windows display language when there is a table for it, otherwise English.
        public static string FromWindows()
        {
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // English is the only table here, so this returns "en" for every display language.
            return Tables.ContainsKey(lang) ? lang : "en";
        }

        /// <summary>
        /// The key is the calling property's name, so renaming a property also means renaming its
        /// table key. If a key is missing from English too, the fallback lookup throws
        /// KeyNotFoundException.
        /// </summary>
        static string T([CallerMemberName] string key = null)
        {
            return _table.TryGetValue(key, out string text) ? text : Tables["en"][key];
        }

        public static string WindowTitle => T();
        public static string WelcomeTitle => T();
        public static string WelcomeBody => T();
        public static string Install => T();
        public static string ChangeFolder => T();
        public static string FolderTitle => T();
        public static string DesktopShortcut => T();
        public static string Back => T();
        public static string FolderEmpty => T();
        public static string FolderInvalid => T();
        public static string FolderRelative => T();
        public static string FolderIsFile => T();
        /// <summary>
        /// The text holds a {0} placeholder. SetupEngine.PrepareAsync fills it with the missing
        /// file's name through string.Format.
        /// </summary>
        public static string PayloadIncomplete => T();
        public static string Preparing => T();
        public static string Installing => T();
        public static string ProgressNote => T();
        public static string DoneTitle => T();
        public static string OpenLorrolix => T();
        public static string Close => T();
        public static string ErrorTitle => T();
        public static string ErrorNote => T();
    }
}
