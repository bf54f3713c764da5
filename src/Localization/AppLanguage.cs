namespace RalsaDex.Localization;

/// <summary>Languages the user interface speaks.</summary>
public enum AppLanguage
{
    English,
    Ukrainian,
}

/// <summary>A language as listed in the language picker.</summary>
public sealed record LanguageOption(AppLanguage Language, string DisplayName);
