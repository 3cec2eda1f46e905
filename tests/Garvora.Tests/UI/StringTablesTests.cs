/*
 * Checks the string tables. Every string property of UiStrings needs non-blank text in the
 * invariant and English resource sets. For PosAppStrings and OrdersStrings, the .cs source is
 * scanned for Table.Get and Table.Format calls, and each key read there must have text in both
 * .resx files. That text must use exactly the placeholder names the call passes.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Garvora.UI.Strings;
using Xunit;

namespace Garvora.Tests.UI;

/// <summary>Every key the string classes read has a text in Russian and English, with the same placeholders.</summary>
public class StringTablesTests
{
    [Fact]
    public void UiStrings_keys_have_russian_and_english_text()
    {
        var rm = new ResourceManager("Garvora.UI.Strings.UiStrings", typeof(UiStrings).Assembly);
        // tryParents is false, so a key missing from a culture's own set is not filled in from
        // another set, and each language is checked on its own.
        var ru = rm.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var en = rm.GetResourceSet(CultureInfo.GetCultureInfo("en"), true, false)!;
        var keys = typeof(UiStrings).GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).ToList();
        Assert.NotEmpty(keys);
        Assert.All(keys, k =>
        {
            Assert.False(string.IsNullOrWhiteSpace(ru.GetString(k)), "ru: " + k);
            Assert.False(string.IsNullOrWhiteSpace(en.GetString(k)), "en: " + k);
        });
    }

    [Theory]
    [InlineData("PosAppStrings")]
    [InlineData("OrdersStrings")]
    public void App_tables_have_every_read_key_in_both_languages_with_its_placeholders(string table)
    {
        var dir = Path.Combine(RepoRoot(), "002_GarvoraPosApp", "src", "Strings");
        var ru = Resx(Path.Combine(dir, table + ".resx"));
        var en = Resx(Path.Combine(dir, table + ".en.resx"));
        var source = File.ReadAllText(Path.Combine(dir, table + ".cs"));
        // Matches calls such as Table.Format("Key", ("count", n)): group 2 is the key and group 3
        // holds the named arguments. The spacing ", (" must be exact for a call to match.
        var reads = Regex.Matches(source, @"Table\.(Get|Format)\(""(\w+)""((?:, \(""\w+"", \w+\))*)\)");
        // Fails if the pattern finds next to nothing, so that a scan matching nothing cannot pass.
        Assert.True(reads.Count > 10);
        foreach (Match m in reads)
        {
            var key = m.Groups[2].Value;
            Assert.True(ru.TryGetValue(key, out var r) && r.Trim().Length > 0, "ru: " + key);
            Assert.True(en.TryGetValue(key, out var e) && e.Trim().Length > 0, "en: " + key);
            var names = Regex.Matches(m.Groups[3].Value, @"\(""(\w+)""").Select(x => x.Groups[1].Value).Order();
            Assert.Equal(names, Placeholders(r!));
            Assert.Equal(names, Placeholders(e!));
        }
    }

    private static IEnumerable<string> Placeholders(string text) =>
        Regex.Matches(text, @"\{(\w+)(?::[^}]*)?\}").Select(x => x.Groups[1].Value).Distinct().Order();

    private static Dictionary<string, string> Resx(string path) =>
        XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string?)d.Element("value") ?? "");

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test's output folder until it reaches the folder holding Garvora.sln.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Garvora.sln")))
            dir = dir.Parent;
        return dir!.FullName;
    }
}
