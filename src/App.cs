/*
 * A WPF launcher that keeps a single running instance per session through a named mutex, and that
 * loads the project catalog from the website. Fetch resolves api/index.php against Home, reads the
 * body with the shared HttpClient, and maps snake_case JSON onto the Catalog records. It rejects
 * any result that is not version 1 with all four parts present. The remaining helpers rebrand
 * legacy names and descriptions, accept only HTTPS links without user info, and open a link
 * through the shell.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

namespace BRANOREN;

// Exactly one launcher instance may run.
public partial class App : Application
{
    private Mutex? singleInstance;
    /// <summary>
    /// Set by the Mutex constructor and true only when this process created the mutex, which gates
    /// ReleaseMutex in OnExit.
    /// </summary>
    private bool ownsInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The Local\ prefix scopes the name to the current session; a later launch gets
        // ownsInstance false.
        singleInstance = new Mutex(true, @"Local\BRANOREN.Launcher.Running", out ownsInstance);
        if (!ownsInstance)
        {
            MessageBox.Show("Лаунчер уже запущен.", "Criminal County",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Returning before base.OnStartup means the Startup event is not raised for the
            // duplicate instance.
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the owning instance releases the mutex; a duplicate instance only disposes its
        // handle.
        if (ownsInstance) singleInstance?.ReleaseMutex();
        singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Data published by the project website and consumed verbatim by the launcher.</summary>
internal sealed record Catalog(
    int Version,
    ProjectSettings Settings,
    Server[] Servers,
    NewsItem[] News,
    ProjectLink[] Links);

internal sealed record ProjectSettings(
    string Name,
    string Tagline,
    string Description,
    string LogoUrl,
    string LauncherUrl,
    string GtaUrl,
    string GtaSha256,
    string MtaUrl,
    bool GameAvailable,
    string GameSha256);

internal sealed record Server(int Id, string Name, string Host, int Port)
{
    /// <summary>
    /// IPv6 hosts are bracketed so their colons don't clash with the port separator; Host "::1"
    /// with Port 22003 gives "[::1]:22003".
    /// </summary>
    public string Endpoint => (Host.Contains(':') ? $"[{Host}]" : Host) + $":{Port}";

    /// <summary>mtasa:// only for a valid MTA endpoint.</summary>
    public Uri? ConnectUri()
    {
        // Port 0 or 70000, or a host that CheckHostName cannot classify, yields null instead of a
        // URI.
        if (Port is < 1 or > 65535 ||
            Uri.CheckHostName(Host) == UriHostNameType.Unknown)
            return null;
        return new UriBuilder("mtasa", Host, Port).Uri;
    }

    public override string ToString() => Name;
}

internal sealed record NewsItem(int Id, string Title, string Body, string? Url, string CreatedAt)
{
    public override string ToString() => Title;
}

internal sealed record ProjectLink(string Label, string Url)
{
    public override string ToString() => Label;
}

// Single integration point with the project website and the applied launcher brand.
internal static class ProjectWeb
{
    public const string ProjectName = "Criminal County";
    public static readonly Uri Home = new(Environment.GetEnvironmentVariable("BRANOREN_SITE") ?? "https://launcher-site.example/");

    /// <summary>
    /// A single client shared by every request: calls fail after 12 seconds, and bodies larger than
    /// 4 MiB are refused.
    /// </summary>
    public static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 4 * 1024 * 1024
    };

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        // The PHP API emits snake_case while the client model uses PascalCase.
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    private const string ProjectDescription =
        "Создай персонажа, выбери сервер и начни свою историю в Criminal County.";

    // Old branding names are shown as the current project name.
    public static string DisplayName(string name) =>
        name.Trim().ToUpperInvariant() is "BRANOREN" or "CROWN CITY" or
            "CROWN CITY ROLE PLAY" or "CRIMINAL COUNTY ROLE PLAY"
            ? ProjectName
            : name;

    // Legacy description texts are replaced with the current one.
    public static string DisplayDescription(string description) =>
        description is "Городской MTA Roleplay с автомобильной культурой в центре. Следи за новостями проекта и выбирай сервер в лаунчере." or
            "Создай персонажа, выбери сервер и начни свою историю в Crown City."
            ? ProjectDescription
            : description;

    public static async Task<Catalog> Fetch(CancellationToken cancellationToken)
    {
        var json =
            await Http.GetStringAsync(new Uri(Home, "api/index.php"), cancellationToken);
        var catalog = System.Text.Json.JsonSerializer.Deserialize<Catalog>(
            json, JsonOptions);
        // Deserialize returns null for a JSON null, and a positional record can bind missing
        // arrays as null, so both cases are rejected here. Network and JSON errors propagate to
        // the caller.
        if (catalog is not { Version: 1, Settings: not null, Servers: not null, News: not null, Links: not null })
            throw new System.IO.InvalidDataException("Ответ сайта имеет неизвестный формат.");
        return catalog;
    }

    /// <summary>Only non-user-info HTTPS URLs may be shown or opened in a browser.</summary>
    public static Uri? Https(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.UserInfo.Length == 0
            ? uri : null;

    /// <summary>
    /// UseShellExecute passes the URI to the default handler; this method does not check the scheme
    /// itself.
    /// </summary>
    public static void Open(Uri uri) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
