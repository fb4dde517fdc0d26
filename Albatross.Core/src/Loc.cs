namespace Albatross.Core;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// Short catalogue of messages from the Albatross tools, read from embedded JSON resources
/// (en.json, es.json). French is the source language; an absent key returns the
/// key itself.
/// </summary>
public static class Loc
{
    /// <summary>Languages selectable in the tools.</summary>
    public static readonly string[] Supported = ["fr", "en", "es"];

    private const string Fallback = "en";

    /// <summary>
    /// Skip(1) drops "fr", so "fr" must stay first. French has no table, so In("fr", key) returns
    /// the key, which is the French text.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        Supported.Skip(1).ToDictionary(l => l, Load);

    private static Dictionary<string, string> Load(string language)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("Albatross.Core.Strings." + language + ".json");
        // A missing resource or a JSON null gives an empty table, and that language then shows the
        // French keys. Malformed JSON throws during type initialization.
        return stream != null ? JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new() : new();
    }

    /// <summary>System language, or the fallback if unsupported.</summary>
    public static string SystemLanguage
    {
        get
        {
            // For example, fr-CA gives "fr". The invariant culture gives "iv", which falls back to
            // "en".
            var l = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Supported.Contains(l) ? l : Fallback;
        }
    }

    /// <summary>
    /// Culture's initializer reads this field, so this line must stay above it.
    /// </summary>
    private static string language = SystemLanguage;

    /// <summary>Active language; setting it recalculates <see cref="Culture"/>.</summary>
    public static string Language
    {
        get => language;
        set
        {
            // An unsupported value falls back to the system language, which is itself "en" when
            // unsupported.
            language = Supported.Contains(value) ? value : SystemLanguage;
            Culture = CultureInfo.GetCultureInfo(language);
        }
    }

    /// <summary>Culture of the active language, used for formatting.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(language);

    /// <summary>Translation of the key in the active language.</summary>
    public static string L(string key) => In(language, key);

    /// <summary>Translation formatted with arguments (composite format).</summary>
    public static string L(string key, params object[] args) => string.Format(Culture, L(key), args);

    /// <summary>Translation in a language passed in parameter.</summary>
    public static string In(string language, string key)
        => Tables.TryGetValue(language, out var t) && t.TryGetValue(key, out var v) ? v : key;

    /// <summary>
    /// Translates a message received from the peer; for the known prefixes, the text that
    /// follows the prefix is passed unchanged as the format argument of the translated prefix.
    /// </summary>
    public static string PeerText(string text)
    {
        // Peer text arrives as French catalogue keys. For these prefixes the tail varies, so the
        // lookup key is the prefix plus "{0}", and the tail is inserted untranslated.
        foreach (var head in new[]
        {
            "Le Mac aidé n'a pas pu partager son écran : ",
            "L'appareil aidé n'a pas pu partager son écran : ",
        })
        {
            if (text.StartsWith(head, System.StringComparison.Ordinal))
            {
                var template = head + "{0}";
                object[] args = [text[head.Length..]];
                return L(template, args);
            }
        }

        // Other text goes through the one-argument overload, so braces in it are never read as
        // format items.
        return L(text);
    }
}
