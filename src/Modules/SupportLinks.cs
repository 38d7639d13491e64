namespace ValraDor.Modules;

public static class SupportLinks
{
    public const string WhatsApp = "https://api.whatsapp.com/send?phone=+70000000000";
    public const string Telegram = "https://telegram.me/example_support_bot";
    public const string Max = "https://max.ru/id0000000000_bot";

    /// <summary>
    /// Returns the wiki language version for the given UI culture.
    /// </summary>
    public static string GetKnowledgeBaseUrl(string cultureCode)
    {
        var normalized = LanguageManager.NormalizeCultureCode(cultureCode);
        // Only the language part is kept, so "fr-CA" becomes "fr".
        var language = normalized.Split('-')[0];

        // Any language without its own site, including an empty code, gets the English site.
        return language switch
        {
            "ru" => "https://wikiru.support.example",
            "es" => "https://wikiesp.support.example",
            "fr" => "https://wikifr.support.example",
            _ => "https://wikien.support.example"
        };
    }

    /// <summary>
    /// Opens the supplied URL with the operating system's default browser.
    /// </summary>
    public static bool TryOpen(string url)
    {
        try
        {
            // Shell execution is needed so the operating system picks the default browser for the
            // URL.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // Any launch failure turns into false, so callers can show the link another way.
            return false;
        }
    }
}
