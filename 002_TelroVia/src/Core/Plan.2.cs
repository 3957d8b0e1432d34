namespace TelroVia.Core;

// Connection plan constants: tunnel addressing, ports, speederv2 flags and app-routing defaults.
public static class Plan
{
    public const string TunNet        = "10.66.0.0/16"; // tunnel subnet, /16
    public const int    TunPrefix     = 16;
    public const string TunServerIp   = "10.66.0.1";
    public const string LegacyClientIp = "10.66.0.2";   // historical single-client plan fallback
    public const string LegacyMobileIp = "10.66.0.3";   // historical mobile peer fallback
    public const int    AwgPort       = 27016;          // AmneziaWG (UDP); alternates 3478/40000
    public const int    SpeederPort   = 27015;          // speederv2 FEC link
    public static readonly int[] AwgAltPorts = [3478, 40000];
    public const int    Mtu           = 1160;
    // speederv2 FEC flags
    public static readonly string[] SpeederFec = ["--mode", "0", "-q1", "-f", "1:2", "--timeout", "0"];
    // App-routing defaults: Steam/Konami/game processes, domains
    public const string GameExe       = "eFootball.exe";
    public static readonly string[] GameProcesses = [GameExe, "steam.exe", "steamwebhelper.exe", "steamservice.exe", "GameOverlayUI.exe"];
    public static readonly string[] GameNamespaces = [".steampowered.com", ".steamcommunity.com", ".steamstatic.com", ".steamcontent.com",
        ".steamserver.net", ".steamgames.com", ".steamusercontent.com", ".steam-chat.com", ".valvesoftware.com",
        ".blob.core.windows.net", ".konami.net", ".konami.com"];
    public const string RoutingGame = "game";
    public const string RoutingAll  = "all";
    // AmneziaWG parameter order.
    public static readonly string[] AwgParamOrder = ["Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5"];
}
