/*
 * Resolves where the app keeps its files. Two data roots start under the user's roaming and local
 * application-data folders, and Init can move them. The bundled binary folder stays fixed beside
 * the executable. Paths built from the roots are computed on each read, so they follow a later
 * Init.
 */
namespace TelroVia.Core;

public static partial class Paths
{
    /// <summary>App data folder name.</summary>
    public const string ClientFolder = "TelroVia";

    public static string AppName { get; private set; } = ClientFolder;

    /// <summary>True only when <see cref="Init"/> received a data-root override.</summary>
    public static bool Overridden { get; private set; }

    /// <summary>
    /// These defaults hold until Init runs.
    /// </summary>
    static string _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ClientFolder);
    static string _local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ClientFolder);

    /// <summary>Re-root the data folders.</summary>
    public static void Init(string folder, string? overrideRoot = null)
    {
        AppName = folder;
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            // Example: Init("X", "D:\\p") gives Data "D:\\p" and Local "D:\\p\\local". A relative
            // override resolves against the current directory.
            _data = Path.GetFullPath(overrideRoot); _local = Path.Combine(_data, "local");
            Overridden = true;
            return;
        }
        _data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
        _local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
        Overridden = false;
    }

    /// Diagnostics never show an override path.
    public static string? DebugOverride() => null;

    /// <summary>Account + settings.</summary>
    public static string Data => _data;

    /// <summary>Rebuildable state + logs.</summary>
    public static string Local => _local;

    public static string Prefs => Path.Combine(_data, "prefs.json");
    public static string Run => Path.Combine(_local, "run");
    public static string Logs => Path.Combine(_local, "logs");
    public static string Matches => Path.Combine(_data, "matches");

    /// <summary>Old home of the bundled binaries.</summary>
    public static string LegacyBin => Path.Combine(_local, "bin");

    public static void EnsureDirs(params string[] extra)
    {
        // Creates Data, Run and Logs plus any extras, and leaves existing folders as they are.
        // Matches and LegacyBin are not created here.
        foreach (var d in new[] { _data, Run, Logs }.Concat(extra)) Directory.CreateDirectory(d);
    }

    /// <summary>Full path of a shipped binary in the app's bin folder.</summary>
    public static string Binary(string name) => Path.Combine(Bin, name);

    static string VersionString()
    {
        var v = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version;
        return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Entry assembly version as major.minor.build.</summary>
    public static readonly string Version = VersionString();

    public static readonly string AppDir = AppContext.BaseDirectory;
    /// <summary>
    /// Set once from the executable's folder when the type initializes, so Init never moves it.
    /// </summary>
    public static readonly string Bin = Path.Combine(AppDir, "bin");
    public static readonly string[] Binaries = { "amneziawg-go.exe", "wintun.dll", "sing-box.exe", "speederv2.exe" };
}
