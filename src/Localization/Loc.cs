using System.Globalization;

namespace RalsaDex.Localization;

/// <summary>
/// The active user interface language and its string tables. Every user-facing
/// text is a key into these tables; templates are .NET format strings.
/// </summary>
public static class Loc
{
    private static readonly Dictionary<AppLanguage, IReadOnlyDictionary<string, string>> Tables = new()
    {
        [AppLanguage.English] = Strings.English,
        [AppLanguage.Ukrainian] = Strings.Ukrainian,
    };

    public static IReadOnlyList<LanguageOption> Options { get; } =
    [
        new(AppLanguage.English, "English"),
        new(AppLanguage.Ukrainian, "Українська"),
    ];

    public static AppLanguage Current { get; private set; } = AppLanguage.English;

    public static LanguageOption CurrentOption => Options.First(option => option.Language == Current);

    /// <summary>Raised after the active language changes.</summary>
    public static event Action? LanguageChanged;

    public static string CodeOf(AppLanguage language) => language == AppLanguage.Ukrainian ? "uk" : "en";

    /// <summary>Switches by language code; an unknown code selects English.</summary>
    public static void Use(string code) =>
        Use(string.Equals(code, CodeOf(AppLanguage.Ukrainian), StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.Ukrainian
            : AppLanguage.English);

    public static void Use(AppLanguage language)
    {
        if (language == Current)
        {
            return;
        }

        Current = language;
        LanguageChanged?.Invoke();
    }

    /// <summary>The text for <paramref name="key"/> in the active language, else in English, else the key itself.</summary>
    public static string T(string key, params object[] args)
    {
        string template = Tables[Current].TryGetValue(key, out string? text) || Strings.English.TryGetValue(key, out text)
            ? text
            : key;
        return args.Length == 0 ? template : string.Format(CultureInfo.CurrentCulture, template, args);
    }
}
