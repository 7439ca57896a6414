// Stand-in for Crucible's translations: supported languages, product texts read from flat JSON objects {"key":"text"}, key fallback.
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        public static IEnumerable<string> Supported { get; } = new[] { "en", "de", "fr", "es", "pl", "ru", "pt-BR", "zh-CN" };

        public static string Current { get; set; } = "en";
    }

    public sealed class ProductTranslations
    {
        public ProductTranslations(string textNamespace, Dictionary<string, string> jsonByLanguage)
        {
            Namespace = textNamespace;
            JsonByLanguage = jsonByLanguage;
        }

        public string Namespace { get; }

        public Dictionary<string, string> JsonByLanguage { get; }
    }

    // Text(key) gives the current language's text, else the English one, else the key.
    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly Dictionary<string, CyribexTranslations> active = new Dictionary<string, CyribexTranslations>();
        private readonly ProductTranslations texts;
        private readonly string fixedLanguage;
        private readonly ManualLogSource log;
        private readonly Dictionary<string, string> english;
        private Dictionary<string, string> current;
        private string language;

        private CyribexTranslations(ProductTranslations texts, string fixedLanguage, ManualLogSource log)
        {
            this.texts = texts;
            this.fixedLanguage = fixedLanguage;
            this.log = log;
            english = Read("en");
        }

        // With no fixed language the texts follow CyribexLanguages.Current.
        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations texts, string language, ManualLogSource log)
        {
            var translations = new CyribexTranslations(texts, language, log);
            translations.Update();
            active[texts.Namespace] = translations;
            return translations;
        }

        public string Text(string key) => current.TryGetValue(key, out string text) || english.TryGetValue(key, out text) ? text : key;

        public void Update()
        {
            string wanted = fixedLanguage ?? CyribexLanguages.Current;
            if (wanted == language) return;
            language = wanted;
            current = Read(wanted);
        }

        public void Dispose()
        {
            if (active.TryGetValue(texts.Namespace, out CyribexTranslations registered) && registered == this) active.Remove(texts.Namespace);
        }

        internal static string Resolve(string textNamespace, string key) =>
            textNamespace != null && active.TryGetValue(textNamespace, out CyribexTranslations translations) ? translations.Text(key) : key;

        private Dictionary<string, string> Read(string code)
        {
            if (!texts.JsonByLanguage.TryGetValue(code, out string json)) return new Dictionary<string, string>();
            try { return FlatJson.Parse(json); }
            catch (FormatException e)
            {
                log?.LogWarning("Texts '" + texts.Namespace + "' for " + code + " are unreadable: " + e.Message);
                return new Dictionary<string, string>();
            }
        }
    }

    internal static class FlatJson
    {
        internal static Dictionary<string, string> Parse(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            Expect(json, ref i, '{');
            if (Peek(json, ref i) == '}') i++;
            else
                while (true)
                {
                    string key = String(json, ref i);
                    Expect(json, ref i, ':');
                    result[key] = String(json, ref i);
                    char next = Next(json, ref i);
                    if (next == '}') break;
                    if (next != ',') throw new FormatException("Expected ',' or '}' at " + (i - 1) + ".");
                }
            if (Peek(json, ref i) != '\0') throw new FormatException("Unexpected text after the object at " + i + ".");
            return result;
        }

        private static char Peek(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i < s.Length ? s[i] : '\0';
        }

        private static char Next(string s, ref int i)
        {
            char c = Peek(s, ref i);
            i++;
            return c;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (Next(s, ref i) != c) throw new FormatException("Expected '" + c + "' at " + (i - 1) + ".");
        }

        private static string String(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var text = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return text.ToString();
                if (c != '\\') text.Append(c);
                else if (i < s.Length && s[i] == 'u' && i + 5 <= s.Length)
                {
                    text.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                    i += 5;
                }
                else if (i < s.Length)
                {
                    char e = s[i++];
                    text.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                }
            }
            throw new FormatException("Unterminated string.");
        }
    }
}
