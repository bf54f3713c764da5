using System.Text.RegularExpressions;

namespace RalsaDex.Tests;

public class MainWindowTests
{
    [Fact]
    public void EveryBindingPath_IsAPublicMemberOfTheViewModel()
    {
        string src = Path.Combine(TestSupport.RepositoryRoot, "src");
        string window = File.ReadAllText(Path.Combine(src, "Views", "MainWindow.xaml"));
        string viewModel = File.ReadAllText(Path.Combine(src, "ViewModels", "MainViewModel.cs"));
        string[] paths = Regex.Matches(window, @"\{Binding (\w+)|DisplayMemberPath=""(\w+)""")
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
            .ToArray();

        Assert.Contains("ProxyText", paths);
        Assert.Empty(paths.Where(path => path != "DisplayName" && !Regex.IsMatch(viewModel, $@"public [\w.<>?]+ {path}\b")));
    }
}
