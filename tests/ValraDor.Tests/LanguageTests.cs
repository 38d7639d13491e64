/*
 * Checks the localisation layer: switching through every supported culture at run time, mapping
 * culture codes to saved indexes and back, and requiring every translation to carry each English
 * key with the same placeholders. The language is shared process state, so these tests sit in
 * their own non-parallel collection, and the switching test restores English in its finally block.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless.XUnit;
using ValraDor.Modules;
using ValraDor.MVVM.ViewModels;
using ValraDor.Res.Languages;
using Xunit;

namespace ValraDor.Tests;

/// <summary>The language is process-wide state, so these tests run apart from all others.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
public class LanguageCollection;

[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [AvaloniaFact]
    public void J43_each_language_switches_the_texts_and_keeps_its_saved_index()
    {
        // Lang is the bindable resource the views read. After each ChangeLanguage, its lookup must
        // return a translated text rather than the key itself, and a text no earlier language
        // produced.
        var lang = (BindableResource)Application.Current!.Resources["Lang"]!;
        var texts = new HashSet<string>();
        try
        {
            for (int index = 0; index < LanguageManager.SupportedCultureCodes.Length; index++)
            {
                string code = LanguageManager.GetCultureCode(index);
                // Index and code must map back to each other for every supported language.
                Assert.Equal(index, LanguageManager.GetLanguageIndex(code));
                LanguageManager.ChangeLanguage(code);
                string text = lang["BleTankCalibrationStartNew"];
                Assert.NotEqual("BleTankCalibrationStartNew", text);
                Assert.True(texts.Add(text), $"{code} shows another language's text");
                // LanguageManager.GetString and the generated Lang property must agree for the
                // current culture.
                Assert.Equal(LanguageManager.GetString("Close port"), Lang.Close_port);
            }
            // Only the language part counts, and an unshipped language falls back to English.
            Assert.Equal("pt-BR", LanguageManager.GetCultureCode(LanguageManager.GetLanguageIndex("pt-PT")));
            Assert.Equal("en-US", LanguageManager.GetCultureCode(LanguageManager.GetLanguageIndex("de-DE")));
        }
        finally
        {
            // English is restored even when an assert fails, so other tests see English texts.
            LanguageManager.ChangeLanguage("en-US");
        }
    }

    [Fact]
    public void Every_culture_has_every_key_with_the_english_placeholders()
    {
        // Reduces a text to its distinct placeholder tokens in sorted order: for example, "{1} of
        // {0}, {0}" gives "{0},{1}". Translations may therefore reorder or repeat placeholders.
        static string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
        // GetResourceSet(culture, true, false) loads only that culture's own set without parent
        // fallback, so a missing translation shows up as null here.
        var english = Lang.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        // Every supported culture after the first is compared with the invariant set.
        foreach (string code in LanguageManager.SupportedCultureCodes.Skip(1))
        {
            var translated = Lang.ResourceManager.GetResourceSet(new CultureInfo(code), true, false)!;
            foreach (DictionaryEntry entry in english)
            {
                string? text = translated.GetString((string)entry.Key);
                Assert.False(string.IsNullOrWhiteSpace(text), $"{code} lacks {entry.Key}");
                Assert.True(Placeholders((string)entry.Value!) == Placeholders(text), $"{code} {entry.Key}");
            }
            // Collides with Invalid_input in the generated class, so only the translations hold it.
            Assert.NotNull(translated.GetString("Invalid input"));
        }
        // Keys the program builds at run time.
        Assert.NotEqual("Tank3dTopFrontEdge", ThreeDimensionalTankCalibrationViewModel.FieldLabel("TopFrontEdgeRadiusCm"));
    }
}
