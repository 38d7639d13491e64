/*
 * Converts between language indexes and culture codes and applies a chosen culture to the thread
 * and to the resource class. Any input is first reduced to one of the six supported codes, so
 * unknown languages fall back to English.
 */
using System;
using System.Globalization;
using System.Resources;

namespace ValraDor.Modules;

/// <summary>Runtime language service. Supports only shipped UI translations.</summary>
public static class LanguageManager
{
    /// <summary>
    /// The array order defines the language index, and index 0 (en-US) is the fallback for
    /// out-of-range indexes and unknown codes.
    /// </summary>
    public static readonly string[] SupportedCultureCodes = ["en-US", "ru-RU", "es-ES", "fr-FR", "zh-CN", "pt-BR"];

    private static readonly ResourceManager ResourceManager = new(
        "ValraDor.Res.Languages.Lang",
        typeof(LanguageManager).Assembly);

    public static string GetCultureCode(int languageIndex)
    {
        if (languageIndex < 0 || languageIndex >= SupportedCultureCodes.Length)
            return SupportedCultureCodes[0];
        return SupportedCultureCodes[languageIndex];
    }

    public static string NormalizeCultureCode(string? cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
            return SupportedCultureCodes[0];

        // Only the part before the first hyphen counts, so "pt-PT" maps to pt-BR, "zh-TW" to zh-CN
        // and "de-DE" to en-US.
        return cultureCode.Trim().Split('-')[0].ToLowerInvariant() switch
        {
            "ru" => "ru-RU",
            "es" => "es-ES",
            "fr" => "fr-FR",
            "zh" => "zh-CN",
            "pt" => "pt-BR",
            _ => "en-US",
        };
    }

    public static int GetLanguageIndex(string? cultureCode)
    {
        string normalized = NormalizeCultureCode(cultureCode);
        for (int index = 0; index < SupportedCultureCodes.Length; index++)
        {
            if (string.Equals(SupportedCultureCodes[index], normalized, StringComparison.OrdinalIgnoreCase))
                return index;
        }

        // Unfamiliar system languages use English.
        return 0;
    }

    public static int GetSystemLanguageIndex() => GetLanguageIndex(CultureInfo.CurrentUICulture.Name);

    public static void ChangeLanguage(string cultureCode)
    {
        // The cultures are set before the event is raised, so handlers that re-read strings get
        // the new language.
        var culture = new CultureInfo(NormalizeCultureCode(cultureCode));
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        Res.Languages.Lang.Culture = culture;
        AppBus.RaiseLanguageChanged();
    }

    /// <summary>
    /// A missing resource returns the key itself instead of null.
    /// </summary>
    public static string GetString(string key) =>
        ResourceManager.GetString(key, Res.Languages.Lang.Culture) ?? key;
}
