namespace RalsaDex.Localization;

/// <summary>
/// A text that is resolved each time it is read, so it follows a language change.
/// </summary>
public sealed class LocalizedText
{
    private readonly string? _key;
    private readonly object[] _args;
    private readonly string? _literal;

    private LocalizedText(string? key, object[] args, string? literal)
    {
        _key = key;
        _args = args;
        _literal = literal;
    }

    public string Text => _literal ?? Loc.T(_key!, _args);

    /// <summary>A text built from a localization key and its arguments.</summary>
    public static LocalizedText Of(string key, params object[] args) => new(key, args, null);

    /// <summary>A fixed text, shown as it is in every language.</summary>
    public static LocalizedText Literal(string text) => new(null, [], text);

    public override string ToString() => Text;
}
