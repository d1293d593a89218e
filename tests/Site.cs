using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BRANOREN;

/// <summary>The project website for the tests: serves <see cref="Files"/> on 127.0.0.1.</summary>
internal static class Site
{
    internal static readonly ConcurrentDictionary<string, byte[]> Files = new();
    private static readonly HttpListener Listener = new();

    // ProjectWeb.Home and GameInstallation.DataDirectory are read once per process, so both settings
    // are in place before any test touches them.
    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var home = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Environment.SetEnvironmentVariable("BRANOREN_SITE", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        Listener.Prefixes.Add(home);
        Listener.Start();
        _ = Serve();
    }

    private static async Task Serve()
    {
        while (true)
        {
            var context = await Listener.GetContextAsync();
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
