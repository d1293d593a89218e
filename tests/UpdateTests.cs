using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace BRANOREN;

// The tests that write to the update folder run one at a time.
[Collection("update folder")]
public class UpdateTests
{
    internal const string Sha = "00112233445566778899aabbccddeeff00112233445566778899AABBCCDDEEFF";

    private sealed class Percentages : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    private static LauncherUpdate.Release Parse(string json) =>
        LauncherUpdate.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ParseReadsAPublishedRelease()
    {
        var release = Parse($$"""{"version":"1.2.3.4","size":1024,"sha256":"{{Sha}}"}""");
        Assert.Equal(new Version(1, 2, 3, 4), release.Version);
        Assert.Equal(1024, release.Size);
        Assert.Equal(Convert.FromHexString(Sha), release.Sha256);
    }

    [Theory]
    [InlineData($$"""{"version":"1.2.3","size":1024,"sha256":"{{Sha}}"}""")]
    [InlineData($$"""{"version":"1.2.3.4","size":0,"sha256":"{{Sha}}"}""")]
    [InlineData($$"""{"version":"1.2.3.4","size":167772161,"sha256":"{{Sha}}"}""")]
    [InlineData("""{"version":"1.2.3.4","size":1024,"sha256":"0011"}""")]
    [InlineData("""{"version":"1.2.3.4","size":1024,"sha256":"zz112233445566778899aabbccddeeff00112233445566778899aabbccddeeff"}""")]
    [InlineData($$"""{"size":1024,"sha256":"{{Sha}}"}""")]
    public void ParseRejectsAnInvalidRelease(string json) =>
        Assert.Throws<InvalidDataException>(() => Parse(json));

    [Fact]
    public async Task CopyVerifiedPassesTheDeclaredInstaller()
    {
        var installer = RandomNumberGenerator.GetBytes(200_000);
        var progress = new Percentages();
        using var target = new MemoryStream();
        await LauncherUpdate.CopyVerified(new MemoryStream(installer), target,
            new LauncherUpdate.Release(new Version(1, 0, 0, 1), installer.Length, SHA256.HashData(installer)),
            progress, CancellationToken.None);
        Assert.Equal(installer, target.ToArray());
        Assert.Equal(100, progress[^1]);
        Assert.Equal(progress.Order(), progress);
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(1, false)]
    [InlineData(0, true)]
    public async Task CopyVerifiedRejectsAnotherBody(int declaredMinusReceived, bool wrongHash)
    {
        var installer = RandomNumberGenerator.GetBytes(100_000);
        var release = new LauncherUpdate.Release(new Version(1, 0, 0, 1), installer.Length + declaredMinusReceived,
            wrongHash ? new byte[32] : SHA256.HashData(installer));
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdate.CopyVerified(
            new MemoryStream(installer), Stream.Null, release, new Percentages(), CancellationToken.None));
    }

    [Fact]
    public void StartInstallerRunsOnlyFromTheInstalledLauncher() =>
        Assert.Throws<InvalidOperationException>(() => LauncherUpdate.StartInstaller("/bin/true"));

    [Fact]
    public void RemoveTemporaryInstallersKeepsOtherFiles()
    {
        var updates = Directory.CreateDirectory(Path.Combine(GameInstallation.DataDirectory, "updates")).FullName;
        var leftover = Path.Combine(updates, $"BRANOREN.Update-{Guid.NewGuid():N}.exe");
        var other = Path.Combine(updates, "BRANOREN.Setup-win-x64.exe");
        File.WriteAllText(leftover, "");
        File.WriteAllText(other, "");
        LauncherUpdate.RemoveTemporaryInstallers();
        Assert.False(File.Exists(leftover));
        Assert.True(File.Exists(other));
    }
}
