using System.Text.RegularExpressions;
using SelriNo.Core;
using Xunit;

namespace SelriNo.Tests;

public sealed class TranslationTests
{
    private static string[] Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{\d+[^{}]*\}").Cast<Match>().Select(match => match.Value).OrderBy(hole => hole, StringComparer.Ordinal).ToArray();

    /// <summary>AppText.F formats with the catalog's text, so a translation that loses or changes a placeholder throws or shows the wrong value.</summary>
    [Fact]
    public void EveryTranslationKeepsThePlaceholdersOfItsKey()
    {
        var assembly = typeof(AppText).Assembly;
        var catalogs = assembly.GetManifestResourceNames().Where(name => name.StartsWith("Valsalin.Localization.")).ToArray();
        Assert.Equal(AppText.Languages.Count - 1, catalogs.Length);
        foreach (var catalog in catalogs)
        {
            using var stream = assembly.GetManifestResourceStream(catalog)!;
            foreach (var pair in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
                Assert.True(Enumerable.SequenceEqual(Placeholders(pair.Key), Placeholders(pair.Value)), $"{catalog}: \"{pair.Value}\" does not keep the placeholders of \"{pair.Key}\".");
        }
    }
}
