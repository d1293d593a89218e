/*
 * Fetches a JSON release description from the project site, downloads the matching installer into
 * an updates folder and launches it against the running launcher's directory. Check reads the
 * description through Parse and returns a Release only when it is newer than the running assembly.
 * Download streams the installer through CopyVerified, which enforces the size and SHA-256 from
 * that same Release, and then checks the file's version resource. StartInstaller takes the path
 * Download returned. Temporary files share one name pattern so RemoveTemporaryInstallers can clear
 * leftovers.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace BRANOREN;

/// <summary>Проверяет и скачивает обновления самого BRANOREN Launcher с сайта.</summary>
internal static class LauncherUpdate
{
    /// <summary>Полный уже собранный установщик, который нужно запустить.</summary>
    private const string InstallerName = "BRANOREN.Setup-win-x64.exe";
    /// <summary>Верхняя граница для текущего установщика; защищает от подменённого размера.</summary>
    private const long MaximumInstallerSize = 160L * 1024 * 1024;
    private static readonly string UpdateDirectory = Path.Combine(GameInstallation.DataDirectory, "updates");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and is rejected.
    /// The 4096-byte buffer limit caps bodies read fully into memory, such as update.json, while
    /// the installer is streamed instead.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(25),
        MaxResponseContentBufferSize = 4096
    };

    internal static Version CurrentVersion { get; } =
        typeof(LauncherUpdate).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Возвращает новую версию, если на сайте опубликован более поздний установщик.</summary>
    internal static async Task<Release?> Check(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ProjectWeb.Home, "launcher/update.json"));
        // No-cache asks caches to revalidate, so a stale update.json does not hide a newer
        // release.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        using var json = JsonDocument.Parse(body);
        var release = Parse(json.RootElement);
        // Equal or older versions return null, so no update is offered.
        return release.Version > CurrentVersion ? release : null;
    }

    internal static Release Parse(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object ||
            !json.TryGetProperty("version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.String ||
            !Version.TryParse(versionElement.GetString(), out var version) ||
            version.Revision < 0 ||
            !json.TryGetProperty("size", out var sizeElement) ||
            sizeElement.ValueKind != JsonValueKind.Number ||
            !sizeElement.TryGetInt64(out var size) ||
            size is <= 0 or > MaximumInstallerSize ||
            !json.TryGetProperty("sha256", out var shaElement) ||
            shaElement.ValueKind != JsonValueKind.String ||
            shaElement.GetString() is not { Length: 64 } sha ||
            !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException("На сайте указан некорректный релиз лаунчера.");

        // 64 hex digits become the 32-byte digest that CopyVerified compares against.
        return new Release(version, size, Convert.FromHexString(sha));
    }

    internal static async Task<string> Download(Release release, IProgress<int> progress, CancellationToken token)
    {
        Directory.CreateDirectory(UpdateDirectory);
        // A fresh GUID name with FileMode.CreateNew never overwrites an existing file, and the
        // fixed prefix lets RemoveTemporaryInstallers find it later.
        var path = Path.Combine(UpdateDirectory, $"BRANOREN.Update-{Guid.NewGuid():N}.exe");
        // The version query string gives each release a distinct URL.
        var url = new Uri(ProjectWeb.Home, $"launcher/{InstallerName}?v={release.Version}");
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A declared Content-Length is checked up front; a missing one is allowed because
                // CopyVerified still counts the bytes.
                if (response.Content.Headers.ContentLength is { } declaredSize && declaredSize != release.Size)
                    throw new InvalidDataException("Размер скачанного обновления не совпадает с релизом на сайте.");
                await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 64 * 1024, useAsync: true);
                await CopyVerified(source, file, release, progress, token).ConfigureAwait(false);
            }

            // The using block has already closed the file before its version resource is read. The
            // product name and four-part file version must match, so the site description and the
            // installer have to agree.
            var installer = FileVersionInfo.GetVersionInfo(path);
            if (installer.ProductName != "Criminal County Launcher" ||
                new Version(installer.FileMajorPart, installer.FileMinorPart, installer.FileBuildPart, installer.FilePrivatePart) != release.Version)
                throw new InvalidDataException("Версия установщика не совпадает с релизом на сайте.");
            return path;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before the exception
            // propagates.
            DeleteTemporary(path);
            throw;
        }
    }

    internal static async Task CopyVerified(Stream source, Stream target, Release release,
        IProgress<int> progress, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        long received = 0;
        var lastPercent = -1;
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) > 0)
            {
                received += read;
                // This check runs before hashing and writing, so bytes beyond the published size
                // never reach the target.
                if (received > release.Size)
                    throw new InvalidDataException("Размер скачанного обновления не совпадает с релизом на сайте.");

                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // With Size 200 and 50 bytes received this gives 25. Repeated values are skipped,
                // so each percent is reported once.
                var percent = (int)(received * 100 / release.Size);
                if (percent != lastPercent)
                {
                    progress.Report(percent);
                    lastPercent = percent;
                }
            }
            // A short stream fails here. FixedTimeEquals takes the same time whatever the digest
            // contents.
            if (received != release.Size ||
                !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), release.Sha256))
                throw new InvalidDataException("Скачанный установщик не прошёл проверку целостности.");
        }
        finally
        {
            // The rented buffer returns to the pool even when a check throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    internal static void StartInstaller(string installer)
    {
        var processPath = Environment.ProcessPath;
        // Only a process named BRANOREN.Launcher.exe may pass its directory as the install target.
        if (!string.Equals(Path.GetFileName(processPath), "BRANOREN.Launcher.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Для обновления запусти установленный BRANOREN.Launcher.exe.");
        var installDir = Path.GetDirectoryName(processPath);

        // The installer receives this process's ID and its directory. Disposing the Process right
        // away releases only the handle, not the running installer.
        using var process = Process.Start(new ProcessStartInfo(installer)
        {
            UseShellExecute = false,
            Arguments = $"/S /UPDPID={Environment.ProcessId} /D={installDir}"
        }) ?? throw new InvalidOperationException("Установщик не запустился.");
    }

    /// <summary>
    /// Listing failures are ignored, and each delete goes through DeleteTemporary, so one locked
    /// file does not stop the rest.
    /// </summary>
    internal static void RemoveTemporaryInstallers()
    {
        try
        {
            if (!Directory.Exists(UpdateDirectory))
                return;
            // Только наши временные файлы с полным именем, созданным по шаблону.
            foreach (var file in Directory.EnumerateFiles(UpdateDirectory, "BRANOREN.Update-*.exe"))
                DeleteTemporary(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Каталог уборки недоступен; это не влияет на текущую проверку.
        }
    }

    internal static void DeleteTemporary(string path)
    {
        // File.Delete does not throw for a missing file. Locked or protected files are silently
        // left in place.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Size is in bytes, and Sha256 is the raw 32-byte digest produced by Parse.
    /// </summary>
    internal sealed record Release(Version Version, long Size, byte[] Sha256);
}
