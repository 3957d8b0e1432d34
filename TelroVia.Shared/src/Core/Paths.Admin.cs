namespace TelroVia.Core;

public static partial class Paths
{
    public const string AdminFolder  = "TelroVia Admin";
    public static readonly string LegacyData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelroVia");
    public static string ServerFiles => Path.Combine(AppDir, "server");  // bundled server package
    public static string ServerSpeeder => Path.Combine(ServerFiles, "bin", "speederv2");
    public static string Servers => Path.Combine(_data, "servers");          // server passports: one JSON per server (roaming)
    public static string SshDir  => Path.Combine(_data, "ssh");              // admin key files (roaming)
}
