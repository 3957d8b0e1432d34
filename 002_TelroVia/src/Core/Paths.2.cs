using System.Reflection;

namespace TelroVia.Core;

public static class Paths
{
    public const string ClientFolder = "TelroVia";
    public const string AdminFolder  = "TelroVia Admin";
    // Shared/roaming root: prefs.json, matches, servers, ssh.
    private static string _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelroVia");
    // Machine-local runtime: %LOCALAPPDATA%\<app> — run\server.json, run\uplink.json, logs.
    private static string _local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroVia");
    public static string AppName { get; private set; } = "TelroVia";
    public static bool Overridden { get; private set; }        // override root set: all state lives under it
    public static readonly string Version = VersionString();
    public static readonly string LegacyData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelroVia");
    public static readonly string AppDir  = AppContext.BaseDirectory;          // install dir
    public static readonly string Bin     = Path.Combine(AppDir, "bin");         // client tunnel binaries
    public static readonly string ServerFiles = Path.Combine(AppDir, "server");  // bundled server package
    public static readonly string ServerSpeeder = Path.Combine(ServerFiles, "bin", "speederv2");
    // Client tunnel binaries expected under Bin.
    public static readonly string[] Binaries = ["amneziawg-go.exe", "wintun.dll", "sing-box.exe", "speederv2.exe"];

    // Sets the app folder; an override root redirects all state, with local state in its "local" subfolder.
    public static void Init(string folder, string? overrideRoot = null)
    {
        AppName = folder;
        if (!string.IsNullOrWhiteSpace(overrideRoot)) {
            _data = Path.GetFullPath(overrideRoot);
            _local = Path.Combine(_data, "local");
            Overridden = true;
        } else {
            _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
            _local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            Overridden = false;
        }
    }

    public static string? DebugOverride() => null;
    public static string Data  => _data;
    public static string Local => _local;
    public static string Prefs => Path.Combine(_data, "prefs.json");        // connection prefs + game paths (roaming)
    public static string Run   => Path.Combine(_local, "run");               // server.json, uplink.json (machine-local)
    public static string Logs  => Path.Combine(_local, "logs");
    public static string Matches => Path.Combine(_data, "matches");          // captured match files (roaming, user data)
    public static string Servers => Path.Combine(_data, "servers");          // server passports: one JSON per server (roaming)
    public static string SshDir  => Path.Combine(_data, "ssh");              // admin key files (roaming)
    public static string LegacyBin => Path.Combine(_local, "bin");

    public static void EnsureDirs(params string[] extra)
    {
        foreach (var d in new[] { _data, Run, Logs }.Concat(extra))
            Directory.CreateDirectory(d);
    }

    public static string Binary(string name) => Path.Combine(Bin, name);

    // Entry-assembly version as major.minor.build; "0.0.0" when unknown.
    private static string VersionString()
    {
        var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
