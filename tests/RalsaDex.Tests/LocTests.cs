using System.Text.RegularExpressions;
using RalsaDex.Localization;

namespace RalsaDex.Tests;

public class LocTests
{
    private static readonly IReadOnlyDictionary<string, string>[] Tables = [Strings.English, Strings.Ukrainian];

    [Fact]
    public void EveryKeyInCodeAndWindow_ExistsInEveryTable()
    {
        string src = Path.Combine(TestSupport.RepositoryRoot, "src");
        string code = string.Join("\n", Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .Select(File.ReadAllText));
        string window = File.ReadAllText(Path.Combine(src, "Views", "MainWindow.xaml"));
        string[] keys =
        [
            .. Regex.Matches(code, """(?:Loc\.T|LocalizedText\.Of|Fail)\(\s*"(\w+)"|actionKey:\s*"(\w+)"|"((?:Status|KillSwitch|AlertTimeZone|TimeZoneStatus)\w+)""")
                .Select(match => match.Groups.Values.Skip(1).First(group => group.Success).Value),
            .. Regex.Matches(window, @"Binding \[(\w+)\]").Select(match => match.Groups[1].Value),
        ];

        Assert.Contains("ActionAddRoute", keys);
        Assert.Contains("StatusDegraded", keys);
        Assert.Contains("ButtonConnect", keys);
        foreach (IReadOnlyDictionary<string, string> table in Tables)
        {
            Assert.Empty(keys.Distinct().Where(key => !table.ContainsKey(key)));
        }
    }

    [Fact]
    public void Tables_HaveSameKeysAndPlaceholders()
    {
        static string Placeholders(string template) =>
            string.Join(",", Regex.Matches(template, @"\{[^}]*\}").Select(match => match.Value).Order());

        foreach (IReadOnlyDictionary<string, string> table in Tables)
        {
            Assert.Equal(Strings.English.Keys.Order(), table.Keys.Order());
            Assert.All(Strings.English, entry => Assert.Equal(Placeholders(entry.Value), Placeholders(table[entry.Key])));
        }
    }

    [Fact]
    public void Use_SwitchesLanguage_AndEarlierTextFollows()
    {
        LocalizedText text = LocalizedText.Of("StateTunnelDied", 7);
        int raised = 0;
        Action onChanged = () => raised++;
        Loc.LanguageChanged += onChanged;
        try
        {
            Loc.Use("uk");
            Loc.Use(AppLanguage.Ukrainian);

            Assert.Equal(1, raised);
            Assert.Equal("Українська", Loc.CurrentOption.DisplayName);
            Assert.Equal(string.Format(Strings.Ukrainian["StateTunnelDied"], 7), text.Text);

            Loc.Use("xx");

            Assert.Equal(AppLanguage.English, Loc.Current);
            Assert.Equal(string.Format(Strings.English["StateTunnelDied"], 7), text.Text);
            Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));
        }
        finally
        {
            Loc.LanguageChanged -= onChanged;
            Loc.Use(AppLanguage.English);
        }
    }
}
