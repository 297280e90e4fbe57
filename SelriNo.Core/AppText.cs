namespace SelriNo.Core;


/// <summary>
/// Loads packaged translation catalogs and exposes the current process language.
/// </summary>
public static class AppText
{
    /// <summary>
    /// Bundled languages.
    /// </summary>
    public static IReadOnlyList<Language> Languages { get; } =
    [
        new("en", "English"),
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("ja", "日本語"),
        new("es", "Español"),
        new("hi", "हिन्दी"),
        new("fr", "Français"),
        new("de", "Deutsch"),
        new("pt", "Português"),
        new("ru", "Русский"),
        new("ko", "한국어"),
        new("id", "Bahasa Indonesia")
    ];

    private static readonly Dictionary<string, Dictionary<string, string>> Catalogs =
        new(StringComparer.OrdinalIgnoreCase);

    public static string LanguageCode { get; private set; } = "en";

    /// <summary>
    /// Normalizes user or operating-system input to a bundled language code.
    /// Unknown values resolve to English.
    /// </summary>
    public static string Normalize(string code)
    {
        // The legacy code "in" for Indonesian maps to "id".
        if (code == "in")
        {
            // "in" is checked exactly and before the table lookup, because no bundled entry
            // carries that code.
            return "id";
        }

        return Languages.FirstOrDefault(
            language => language.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    }

    /// <summary>
    /// Applies a language to the current thread and to every thread started
    /// after the selection changes.
    /// </summary>
    public static void SetLanguage(string code)
    {
        LanguageCode = Normalize(code);
        // Normalize always returns a bundled code, so this lookup is only ever given a code from
        // Languages.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(LanguageCode);
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// Loads one catalog on first use. A missing catalog resource yields an
    /// empty catalog.
    /// </summary>
    private static Dictionary<string, string> Catalog(string code)
    {
        // The lock guards both the lookup and the insert, so two threads asking for the same code
        // never both add it, which would make Dictionary.Add throw.
        lock (Catalogs)
        {
            if (Catalogs.TryGetValue(code, out var catalog))
            {
                return catalog;
            }

            // The resource name is built from the normalized code, so only bundled codes are
            // looked up; a code with no resource gets an empty catalog, and that result is cached
            // as well.
            using var stream = typeof(AppText).Assembly.GetManifestResourceStream(
                $"Valsalin.Localization.{code}.json");
            catalog = stream is null
                ? []
                : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
            Catalogs.Add(code, catalog);
            return catalog;
        }
    }

    /// <summary>
    /// Translates an English catalog key. The English key itself is returned when the
    /// current catalog has no translation.
    /// </summary>
    public static string T(string source)
    {
        // Reads LanguageCode on every call, so text produced after SetLanguage comes out in the
        // new language.
        return Catalog(LanguageCode).GetValueOrDefault(source, source);
    }

    /// <summary>
    /// Formats an English catalog key and its culture-sensitive arguments in a single
    /// static resource path. Calling <see cref="T"/> before formatting would allow a
    /// user argument containing braces to be interpreted as another composite pattern.
    /// </summary>
    public static string F(FormattableString source)
    {
        // The composite pattern comes from the catalog, so a translation must keep the same
        // placeholder indexes as the English key, or string.Format throws.
        return string.Format(
            System.Globalization.CultureInfo.GetCultureInfo(LanguageCode),
            T(source.Format),
            source.GetArguments());
    }

    /// <summary>
    /// Finds an English source sentence from a value translated under a previous
    /// language and returns the new translation. This protects descriptions already
    /// in memory when the user switches language without restarting the application.
    /// </summary>
    public static string Relocalize(string value, string oldLanguage)
    {
        // English has no catalog entries to search back through, so the value is already its own
        // key.
        if (oldLanguage == "en")
        {
            return T(value);
        }

        // An empty catalog or an unmatched value yields a default pair with a null key, so the
        // value itself is then treated as the English key.
        var source = Catalog(oldLanguage).FirstOrDefault(pair => pair.Value == value).Key;
        return source is null ? T(value) : T(source);
    }

    /// <summary>
    /// A display name paired with its BCP 47 (or legacy) code.
    /// </summary>
    public sealed record Language(string Code, string Name);
}
