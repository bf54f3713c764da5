namespace RalsaDex.Localization;

internal static partial class Strings
{
    /// <summary>Ukrainian texts.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Ukrainian = new Dictionary<string, string>
    {
    };
}
