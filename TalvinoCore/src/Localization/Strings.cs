/*
 * Keeps one process-wide UI culture and reads localized strings for it from the assembly's
 * embedded resources. Codes pass through NormalizeLanguageCode and ResolveCulture, where "auto"
 * maps the start-up system language onto a supported culture or English. SetLanguage stores the
 * result, updates the thread UI cultures and raises LanguageChanged, after which Get and Format
 * use the new culture.
 */
using System.Globalization;
using System.Resources;

namespace Talvino.Core.Localization;

public sealed record LanguageOption(string Code, string NativeName);

public static class Strings
{
    private static readonly ResourceManager Manager = new(
        "Talvino.Core.Localization.Strings",
        typeof(Strings).Assembly);

    /// <summary>
    /// Captured once at type initialization, before SetLanguage changes CurrentUICulture, so "auto"
    /// keeps following the start-up system language rather than the last choice.
    /// </summary>
    private static readonly CultureInfo InitialSystemCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Static initializers run in textual order, and SupportedLanguages is not yet set here; "auto"
    /// resolves only because NormalizeLanguageCode returns before reading that list. This does not
    /// set CultureInfo.CurrentUICulture.
    /// </summary>
    private static CultureInfo _currentCulture = ResolveCulture("auto");

    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new("auto", "Auto (System)"),
        new("en", "English"),
        new("pl", "Polski"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("es", "Español"),
        new("zh-Hans", "简体中文"),
        new("ja", "日本語")
    ];

    public static event EventHandler? LanguageChanged;

    public static CultureInfo CurrentCulture => _currentCulture;

    /// <summary>
    /// Trims and normalises a UI language code to one of the supported codes
    /// (matched case-insensitively); anything else becomes <c>auto</c>.
    /// </summary>
    public static string NormalizeLanguageCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code.Trim(), "auto", StringComparison.OrdinalIgnoreCase))
        {
            return "auto";
        }

        // Example: " ZH-HANS " matches case-insensitively and returns the canonical "zh-Hans",
        // while "pt" falls through to "auto".
        var trimmed = code.Trim();
        foreach (var supported in SupportedLanguages)
        {
            if (string.Equals(supported.Code, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return supported.Code;
            }
        }

        return "auto";
    }

    public static void SetLanguage(string? languageCode)
    {
        var culture = ResolveCulture(languageCode);
        // Compares resolved names, so "DE" after "de", or "auto" on a German system after "de",
        // changes nothing and raises no event.
        if (string.Equals(_currentCulture.Name, culture.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _currentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Covers the current thread and threads created later.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        // Falls back from the chosen culture to the neutral resources, then to the key itself, so
        // a missing translation shows the key.
        return Manager.GetString(key, _currentCulture)
               ?? Manager.GetString(key, CultureInfo.InvariantCulture)
               ?? key;
    }

    public static string Format(string key, params object[] args)
    {
        // Numbers and dates in args are formatted with the UI culture.
        return string.Format(_currentCulture, Get(key), args);
    }

    private static CultureInfo ResolveCulture(string? languageCode)
    {
        var normalized = NormalizeLanguageCode(languageCode);
        if (!string.Equals(normalized, "auto", StringComparison.Ordinal))
        {
            return CultureInfo.GetCultureInfo(normalized);
        }

        // Only the two-letter language counts: fr-CA gives fr, zh-TW gives zh-Hans, and an
        // unsupported language such as pt gives en.
        var twoLetter = InitialSystemCulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return twoLetter switch
        {
            "pl" => CultureInfo.GetCultureInfo("pl"),
            "de" => CultureInfo.GetCultureInfo("de"),
            "fr" => CultureInfo.GetCultureInfo("fr"),
            "es" => CultureInfo.GetCultureInfo("es"),
            "zh" => CultureInfo.GetCultureInfo("zh-Hans"),
            "ja" => CultureInfo.GetCultureInfo("ja"),
            _ => CultureInfo.GetCultureInfo("en")
        };
    }
}
