using System.Collections;
using System.Resources;
using Xunit;

namespace BRANOREN;

public class CatalogTests
{
    [Fact]
    public void AppStartsACompiledLauncherWindow()
    {
        // App.xaml's StartupUri="LauncherWindow.xaml" resolves only to this compiled page.
        using var resources = new ResourceReader(
            typeof(ProjectWeb).Assembly.GetManifestResourceStream("BRANOREN.Launcher.g.resources")!);
        Assert.Contains("launcherwindow.baml", resources.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
    }

    [Fact]
    public void ServerConnectsOnlyToAValidEndpoint()
    {
        var named = new Server(1, "Основной", "mta.example", 22003);
        Assert.Equal("mta.example:22003", named.Endpoint);
        Assert.Equal("mtasa://mta.example:22003/", named.ConnectUri()!.AbsoluteUri);
        var ipv6 = new Server(2, "IPv6", "::1", 22013);
        Assert.Equal("[::1]:22013", ipv6.Endpoint);
        Assert.Equal("mtasa://[::1]:22013/", ipv6.ConnectUri()!.AbsoluteUri);

        Assert.Null((named with { Port = 0 }).ConnectUri());
        Assert.Null((named with { Port = 65536 }).ConnectUri());
        Assert.Null((named with { Host = "" }).ConnectUri());
    }

    [Theory]
    [InlineData("https://forum.example/topic?id=1", true)]
    [InlineData("http://forum.example/", false)]
    [InlineData("https://user:secret@forum.example/", false)]
    [InlineData("/news/1", false)]
    public void OnlyHttpsWithoutUserInfoMayBeOpened(string url, bool opens) =>
        Assert.Equal(opens, ProjectWeb.Https(url) is not null);

    [Fact]
    public void LegacyBrandingShowsTheCurrentProject()
    {
        Assert.Equal("Criminal County", ProjectWeb.DisplayName(" crown city role play "));
        Assert.Equal("Criminal County", ProjectWeb.DisplayName("BRANOREN"));
        Assert.Equal("Liberty RP", ProjectWeb.DisplayName("Liberty RP"));

        var current = "Создай персонажа, выбери сервер и начни свою историю в Criminal County.";
        Assert.Equal(current, ProjectWeb.DisplayDescription(
            "Создай персонажа, выбери сервер и начни свою историю в Crown City."));
        Assert.Equal("Новый сезон.", ProjectWeb.DisplayDescription("Новый сезон."));
    }
}
