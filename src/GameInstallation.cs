using System.IO;

namespace BRANOREN;

/// <summary>Where the launcher keeps its own files on this computer.</summary>
internal static class GameInstallation
{
    /// <summary>Per-user and writable without elevation, so updates can be stored there.</summary>
    internal static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRANOREN");
}
