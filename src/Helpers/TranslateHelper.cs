/*
 * Translates messages from JSON files in Resources/Languages, loaded once when the class is first
 * used and keyed by lower-cased file name. Translate walks a dotted key through nested JSON
 * objects, compiles the text as a Handlebars template, caches it per language and key, and renders
 * it with the data. An unknown language falls back to "it". A missing key, an empty value or any
 * error returns the resource key itself.
 */
using HandlebarsDotNet;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alessandria.Helpers
{
    internal static class TranslateHelper
    {
        private static readonly ConcurrentDictionary<string, HandlebarsTemplate<object, object>> _templateCache;
        private static readonly Dictionary<string, JsonNode> _languageFiles;
        private static readonly string _defaultLanguage;

        static TranslateHelper()
        {
            _templateCache = new();
            _languageFiles = new();
            _defaultLanguage = "it";
            var fullPaths = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Languages")).ToList();
            foreach (var fullPath in fullPaths)
            {
                using (var s = File.OpenRead(fullPath))
                {
                    var languageJson = JsonNode.Parse(s, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true });
                    // Add throws on a duplicate key, so two files whose names differ only in case
                    // or extension make the class fail to initialize.
                    _languageFiles.Add(Path.GetFileNameWithoutExtension(fullPath).ToLower(), languageJson);
                }
            }
        }

        public static string Translate(string resourceKey, string lang = "it", object data = null)
        {
            try
            {
                if (data == null)
                {
                    data = new { };
                }

                var templateKey = $"{lang}.{resourceKey}";
                // The cache is checked before the language fallback, so a fallback template is
                // cached under the language that was requested.
                if (_templateCache.ContainsKey(templateKey)) return _templateCache[templateKey](data);

                // The file names are lower-cased but lang is not, so "IT" does not match and falls
                // back to the default file.
                var langFile = _languageFiles.ContainsKey(lang) ? _languageFiles[lang] : _languageFiles[_defaultLanguage];
                var resourceKeys = resourceKey.Split('.');
                foreach (var iResourceKey in resourceKeys)
                {
                    // Example: "errors.notFound" reads langFile["errors"]["notFound"]. A missing
                    // segment yields null, and indexing into that null throws, which ends in the
                    // catch and returns the key.
                    langFile = langFile[iResourceKey];
                }
                // Casting a node that is not a JSON string throws, which also returns the key.
                var message = (string)langFile;
                if (string.IsNullOrEmpty(message)) return resourceKey;
                var template = Handlebars.Compile(message);
                if (!_templateCache.ContainsKey(templateKey)) _templateCache.TryAdd(templateKey, template);
                return template(data);
            }
            catch
            {
                return resourceKey;
            }
        }
    }
}
