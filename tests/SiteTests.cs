using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BRANOREN;

// Catalog and update over HTTP from Site; Download shares the update folder with UpdateTests.
[Collection("update folder")]
public class SiteTests
{
    private static void Serve(string path, string body) => Site.Files[path] = Encoding.UTF8.GetBytes(body);

    [Fact]
    public async Task FetchReadsTheSiteCatalog()
    {
        Serve("/api/index.php", """
            {"version":1,
             "settings":{"name":"Criminal County","logo_url":"https://site.example/logo.png","gta_url":"https://gta.example/",
                         "gta_sha256":"ab","mta_url":"https://mta.example/","game_available":true},
             "servers":[{"id":1,"name":"Основной","host":"127.0.0.1","port":"22003"}],
             "news":[{"id":7,"title":"Открытие","body":"Сервер открыт.","url":null,"created_at":"2026-12-01"}],
             "links":[{"label":"Форум","url":"https://forum.example/"}]}
            """);
        var catalog = await ProjectWeb.Fetch(CancellationToken.None);
        Assert.Equal(("https://site.example/logo.png", "https://gta.example/", "ab", "https://mta.example/", true),
            (catalog.Settings.LogoUrl, catalog.Settings.GtaUrl, catalog.Settings.GtaSha256, catalog.Settings.MtaUrl,
                catalog.Settings.GameAvailable));
        Assert.Equal(new Server(1, "Основной", "127.0.0.1", 22003), Assert.Single(catalog.Servers));
        Assert.Equal(new NewsItem(7, "Открытие", "Сервер открыт.", null, "2026-12-01"), Assert.Single(catalog.News));
        Assert.Equal(new ProjectLink("Форум", "https://forum.example/"), Assert.Single(catalog.Links));
    }

    [Theory]
    [InlineData("""{"version":2,"settings":{},"servers":[],"news":[],"links":[]}""")]
    [InlineData("""{"version":1,"settings":{},"servers":[],"news":[]}""")]
    public async Task FetchRejectsAnUnknownCatalog(string json)
    {
        Serve("/api/index.php", json);
        await Assert.ThrowsAsync<InvalidDataException>(() => ProjectWeb.Fetch(CancellationToken.None));
    }

    [Fact]
    public async Task CheckOffersOnlyANewerRelease()
    {
        static void Publish(string version) => Serve("/launcher/update.json",
            $$"""{"version":"{{version}}","size":1024,"sha256":"{{UpdateTests.Sha}}"}""");
        Publish("1.0.0.1");
        Assert.Equal(new Version(1, 0, 0, 1), (await LauncherUpdate.Check(CancellationToken.None))?.Version);
        Publish(LauncherUpdate.CurrentVersion.ToString());
        Assert.Null(await LauncherUpdate.Check(CancellationToken.None));
    }

    [Fact]
    public async Task DownloadKeepsAVerifiedInstaller()
    {
        // The launcher's own assembly carries the product name and file version of a real installer.
        var installer = File.ReadAllBytes(typeof(ProjectWeb).Assembly.Location);
        Site.Files["/launcher/BRANOREN.Setup-win-x64.exe"] = installer;
        var path = await LauncherUpdate.Download(
            new LauncherUpdate.Release(new Version(1, 0, 0, 0), installer.Length, SHA256.HashData(installer)),
            new Progress<int>(), CancellationToken.None);
        Assert.Equal(Path.Combine(GameInstallation.DataDirectory, "updates"), Path.GetDirectoryName(path));
        Assert.Matches(@"BRANOREN\.Update-[0-9a-f]{32}\.exe$", path);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DownloadLeavesNoRejectedInstaller(bool anotherProduct)
    {
        // The test assembly matches its own hash but is not the launcher; the launcher's fails the hash.
        var installer = File.ReadAllBytes((anotherProduct ? typeof(SiteTests) : typeof(ProjectWeb)).Assembly.Location);
        Site.Files["/launcher/BRANOREN.Setup-win-x64.exe"] = installer;
        var release = new LauncherUpdate.Release(new Version(1, 0, 0, 0), installer.Length,
            anotherProduct ? SHA256.HashData(installer) : new byte[32]);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            LauncherUpdate.Download(release, new Progress<int>(), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(Path.Combine(GameInstallation.DataDirectory, "updates"), "BRANOREN.Update-*.exe"));
    }
}
