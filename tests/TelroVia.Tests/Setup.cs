/*
 * Prepares the test run. A module initializer points the app's data folders at a fresh temporary
 * folder. Site starts the built stubs/site as a child dotnet process on a free loopback port. It
 * polls until the site answers and kills the process tree when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TelroVia.Tests;

static class Setup
{
    /// <summary>The app's data folders go to a fresh temporary folder for the whole test run.</summary>
    [ModuleInitializer]
    internal static void DataRoot() =>
        Paths.Init("TelroViaTests", Path.Combine(Path.GetTempPath(), "telrovia-tests-" + Guid.NewGuid().ToString("N")));
}

/// <summary>stubs/site, started once for the API tests on a free loopback port.</summary>
public sealed class Site : IDisposable
{
    readonly Process _p;
    public string Base { get; }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Binding to port 0 lets the system pick an unused port, which is read back and then
        // released.
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public Site()
    {
        Base = $"http://127.0.0.1:{FreePort()}";
        var here = AppContext.BaseDirectory;
        var root = here;
        while (!File.Exists(Path.Combine(root, "TelroVia.sln"))) root = Path.GetDirectoryName(root)!;
        // A Release test build runs the Release build of the stub, and any other build runs the
        // Debug one.
        var config = here.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var dll = Path.Combine(root, "stubs", "site", "bin", config, "net10.0", "site.dll");
        _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Base}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        using var http = new HttpClient();
        // Up to 100 tries 100 ms apart, about ten seconds, before giving up with an exception.
        for (int i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(Base + "/api/v1/app/latest").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("stubs/site did not start");
    }

    public ClientApi Api() => new(Base);

    /// <summary>
    /// Kill(true) also ends any processes the site started.
    /// </summary>
    public void Dispose() { _p.Kill(true); _p.Dispose(); }
}
