using System.ComponentModel;
using RalsaDex.Localization;

namespace RalsaDex.Views;

/// <summary>
/// Loc's tables as one bindable indexer for XAML captions. A language change
/// raises "Item[]", so every caption bound through it follows the language.
/// </summary>
public sealed class LocalizedStrings : INotifyPropertyChanged
{
    private LocalizedStrings() =>
        Loc.LanguageChanged += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

    public static LocalizedStrings Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Loc.T(key);
}
