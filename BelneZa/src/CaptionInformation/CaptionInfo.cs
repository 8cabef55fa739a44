/*
 * Holds translated captions. Each CaptionInfo maps message keys to text for one language code, and
 * CaptionInfoUtils.translations keeps all of them, loaded from JSON text or from CaptionInfo.json.
 * LanguageManager picks one entry as selectedLanguage by its short code. GetTranslation looks keys
 * up in that entry, then in the "en" entry, and finally returns the bracketed key. Translations
 * should be loaded before a language is selected, because selection searches the current
 * translations.Captions list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using ZalneRen;
using SimpleLog;

namespace CaptionInformation
{
    /// <summary>
    /// Describes one available language by native name, English name, code and version.
    /// </summary>
    public class CaptionTypes
    {
        private string NativeNameField;
        private string EnglishNameField;
        private string LanguageCodeField;
        private string VersionField;

        public string NativeName
        {
            get
            {
                return NativeNameField;
            }
            set
            {
                NativeNameField = value;
            }
        }

        public string EnglishName
        {
            get
            {
                return EnglishNameField;
            }
            set
            {
                EnglishNameField = value;
            }
        }

        public string LanguageCode
        {
            get
            {
                return LanguageCodeField;
            }
            set
            {
                LanguageCodeField = value;
            }
        }

        public string Version
        {
            get
            {
                return VersionField;
            }
            set
            {
                VersionField = value;
            }
        }
    }

    /// <summary>
    /// Wraps a list of language descriptions and starts it empty.
    /// </summary>
    public class CaptionTypesAll
    {
        private List<CaptionTypes> LanguagesField;

        public List<CaptionTypes> Languages
        {
            get
            {
                return LanguagesField;
            }
            set
            {
                LanguagesField = value;
            }
        }

        public CaptionTypesAll()
        {
            Languages = new List<CaptionTypes>();
        }
    }

    /// <summary>
    /// One language's captions: its code, version and a key-to-text dictionary.
    /// </summary>
    public class CaptionInfo
    {
        private string LanguageCodeField;
        private string VersionField;
        private Dictionary<string, string> messagesField;

        public string LanguageCode
        {
            get
            {
                return LanguageCodeField;
            }
            set
            {
                LanguageCodeField = value;
            }
        }
        public string Version
        {
            get
            {
                return VersionField;
            }
            set
            {
                VersionField = value;
            }
        }

        public Dictionary<string, string> messages
        {
            get
            {
                return messagesField;
            }
            set
            {
                messagesField = value;
            }
        }

        public CaptionInfo()
        {
            // Starts with an empty dictionary, so lookups on a new instance find nothing instead
            // of failing.
            messages = new Dictionary<string, string>();
        }
    }

    public class CaptionInfoAll
    {
        private List<CaptionInfo> CaptionsField;

        public List<CaptionInfo> Captions
        {
            get
            {
                return CaptionsField;
            }
            set
            {
                CaptionsField = value;
            }
        }

        public CaptionInfoAll()
        {
            Captions = new List<CaptionInfo>();
        }
    }

    public static class CaptionInfoUtils
    {
        /// <summary>
        /// Starts with an empty Captions list, so GetTranslation's count check returns the
        /// placeholder before anything is loaded.
        /// </summary>
        public static CaptionInfoAll translations = new CaptionInfoAll();

        /// <summary>
        /// True once captions are loaded, by the same test LanguageManager.GetTranslation uses.
        /// </summary>
        public static bool hasCaptions()
        {
            return translations != null && translations.Captions != null && translations.Captions.Count() >= 1;
        }

        public static void WriteCaptionInfo(string JSONinfo, bool toDisk=false)
        {
            // Parses before assigning. A parse exception leaves the caller to handle it and keeps
            // the old translations. When toDisk is set, the original text is written to disk, not
            // a re-serialized copy.
            CaptionInfoAll translationsNew = JsonConvert.DeserializeObject<CaptionInfoAll>(JSONinfo);

            translations = translationsNew;

            if (!toDisk)
            {
                return;
            }

            // FileMode.Create overwrites any previous CaptionInfo.json.
            using (FileStream fs = File.Open(Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"), FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = Encoding.UTF8.GetBytes(JSONinfo);
                fs.Write(buffer, 0, buffer.Length);
            }
        }

        public static string ReadCaptionInfo()
        {

            string lText = string.Empty;

            try
            {
                // If the read fails, the method returns an empty string. If only parsing fails, it
                // returns the file text. In both cases translations keeps its earlier value.
                lText = File.ReadAllText(Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"));
                translations = JsonConvert.DeserializeObject<CaptionInfoAll>(lText);

            }
            catch (Exception e)
            {
                Log.Error("Captions: ERROR reading captions from disk", e);
            }

            return lText;

        }
    }

    public class LanguageManager
    {
        public static CaptionInfo selectedLanguage;

        public static void SetSelectedLanguage(string language)
        {

            // Empty or null falls back to the current culture name, such as "de-DE".
            if (string.IsNullOrEmpty(language))
            {
                language = CultureInfo.CurrentCulture.Name;
            }

            // Keeps only the part before the first '-' or '_'. For example, "en-US" becomes "en"
            // and "pt_BR" becomes "pt".
            var hyphenIdx = language.IndexOfAny(new [] { '-', '_' });
            if (hyphenIdx != -1)
            {
                language = language.Substring(0, hyphenIdx);
            }


            try
            {
                // Single throws when no caption has this code or more than one does. Both cases go
                // to the English fallback.
                selectedLanguage = CaptionInfoUtils.translations.Captions.Single(t => t.LanguageCode == (language));
            }
            catch (Exception)
            {
                Log.Error("LanguageManager: Could not find language {0}, try using English", language);
                if (CaptionInfoUtils.translations != null)
                {
                    // This lookup is outside any try, so a missing or duplicated "en" entry throws
                    // to the caller. When translations is null, selectedLanguage keeps its
                    // previous value.
                    selectedLanguage = CaptionInfoUtils.translations.Captions.Single(t => t.LanguageCode == ("en"));
                }
            }

        }

        /// <summary>
        /// Caption texts mark line breaks as the two characters \n; this makes them real line
        /// breaks.
        /// </summary>
        public static string ConvertToMultiline(string text)
        {
            return text.Replace("\\n", "\n");
        }

        public static string GetSelectedLanguage()
        {
            // Requires a language to have been selected already.
            return selectedLanguage.LanguageCode;
        }

        public static string GetTranslation(string key, params string[] args)
        {
            // With no captions loaded, the key is returned wrapped, so "Title" gives "??Title??",
            // and the selection is left untouched.
            if (CaptionInfoUtils.translations.Captions.Count() < 1)
            {
                Log.Debug("LanguageManager: No captions available");
                return String.Format("??{0}??", key);
            }

            // Selects a language the first time a translation is needed.
            if (selectedLanguage == null) SetSelectedLanguage("en");

            string message;
            if (selectedLanguage != null &&
                selectedLanguage.messages.TryGetValue(key, out message))
            {
                key = message;
                // Fills {0}, {1}, … from args. For example, "Hello {0}" with "World" gives "Hello
                // World".
                if (args != null)
                {
                    key = String.Format(key, args);
                }
            }
            else
            {
                // Switches to English only for this lookup, then re-selects the saved code, so the
                // caller's language is restored.
                var language = GetSelectedLanguage();
                SetSelectedLanguage("en");

                if (selectedLanguage.messages.TryGetValue(key, out message))
                {
                    key = message;
                    if (args != null)
                    {
                        key = String.Format(key, args);
                    }
                }
                else
                {
                    Log.Debug("Translation: Missing key: \"{0}\"", key);
                    // A key missing in both languages comes back as "[key]".
                    key = String.Format("[{0}]", key);
                }
                SetSelectedLanguage(language);
            }
            return key;
        }
    }
}
