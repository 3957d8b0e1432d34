/*
 * Fixed tunnel plan shared across the app. It holds the subnet and the addresses inside it, the
 * ports and link settings, and the process names and domain suffixes that decide what is routed.
 * It also holds an ordered list of parameter names. Everything is constant except
 * ConsoleNamespaces and TunnelNamespaces, which build new arrays on every read.
 */
namespace TelroVia.Core;

public static class Plan
{
    // ---- shared topology ----
    public const string TunNet = "10.66.0.0/16";
    public const int TunPrefix = 16;
    public const string TunServerIp = "10.66.0.1";
    public const string LegacyClientIp = "10.66.0.2";
    public const string LegacyMobileIp = "10.66.0.3";
    public const int AwgPort = 27016;
    public const int SpeederPort = 27015;
    public const int Mtu = 1160;
    public const int KeepaliveSeconds = 10;

    // ---- routing modes ----
    public const string RoutingGame = "game";
    public const string RoutingAll = "all";
    public const string RoutingDns = "dns";

    /// <summary>
    /// GameExe is reused as the first entry of GameProcesses, so renaming it changes both.
    /// </summary>
    public const string GameExe = "eFootball.exe";
    public static readonly int[] AwgAltPorts = { 3478, 40000 };
    public static readonly string[] SpeederFec = { "--mode", "0", "-q1", "-f", "1:2", "--timeout", "0", "-i", "10" };
    public static readonly string[] GameProcesses = { GameExe, "steam.exe", "steamwebhelper.exe", "steamservice.exe",
        // in-game browser: x86 + x64 builds.
        "gameoverlayui.exe", "gameoverlayui64.exe" };

    /// Domain suffixes of the game's platform services (Steam and Konami).
    public static readonly string[] GameNamespaces =
    {
        // Steam Valve / content / login / CDN
        "steampowered.com", ".steampowered.com", "steamcommunity.com", ".steamcommunity.com",
        "steamstatic.com", ".steamstatic.com", ".steamcontent.com", ".steamserver.net",
        "steamgames.com", ".steamgames.com", ".steamusercontent.com",
        "steam-chat.com", ".steam-chat.com", "valvesoftware.com", ".valvesoftware.com",
        "s.team", ".s.team", "steamcdn-a.akamaihd.net", ".blob.core.windows.net",
        // Konami
        "konami.net", ".konami.net", "konami.com", ".konami.com",
        "konami.jp", ".konami.jp", "konami.co.jp", ".konami.co.jp",
        "konamionline.com", ".konamionline.com",
    };

    /// <summary>
    /// These are the bare forms of the Konami suffixes in GameNamespaces, without the dotted
    /// variants.
    /// </summary>
    public static readonly string[] KonamiDomains = { "konami.net", "konami.com", "konami.jp", "konami.co.jp", "konamionline.com" };

    /// PlayStation / Xbox namespaces. <see cref="ConsoleNamespaces"/> gives each as the bare host and as ".host".
    public static readonly string[] ConsoleDomains =
    {
        "playstation.com", "playstation.net", "sonyentertainmentnetwork.com",
        "xboxlive.com", "xbox.com", "xboxservices.com", "gamepass.com", "login.live.com", "mp.microsoft.com",
    };

    /// <summary>
    /// Example: "xbox.com" yields "xbox.com" and ".xbox.com", so the 9 console domains give 18
    /// entries, rebuilt on every read.
    /// </summary>
    public static string[] ConsoleNamespaces => ConsoleDomains.SelectMany(d => new[] { d, "." + d }).ToArray();

    /// Game plus console namespaces.
    public static string[] TunnelNamespaces => GameNamespaces.Concat(ConsoleNamespaces).ToArray();
    /// <summary>
    /// Not part of TunnelNamespaces, which combines only the game and console namespaces.
    /// </summary>
    public static readonly string[] GooglePlayDomains =
    {
        "play.google.com", "play.googleapis.com", "play-fe.googleapis.com", "playatoms-pa.googleapis.com",
        "android.clients.google.com", "android.googleapis.com", "payments.google.com",
        // account pages
        "accounts.google.com", "oauth2.googleapis.com", "gvt1.com", "dl.google.com",
    };
    /// <summary>
    /// Like the Google Play list, these are bare hosts with no dotted variants.
    /// </summary>
    public static readonly string[] AppleStoreDomains =
    {
        "apps.apple.com", "itunes.apple.com", "mzstatic.com", "gc.apple.com", "gsa.apple.com", "gsas.apple.com",
        "idmsa.apple.com", "appleid.apple.com",
    };

    /// Ad-tracking domain suffixes.
    public static readonly string[] AdDomains =
    {
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "admob.com",
        "app-measurement.com", "google-analytics.com", "googletagservices.com", "googletagmanager.com",
        "adservice.google.com", "unityads.unity3d.com", "supersonicads.com", "ironsrc.mobi",
        "applovin.com", "applvn.com",
    };

    /// <summary>
    /// Jc, Jmin and Jmax, then S1–S4, H1–H4 and I1–I5: sixteen names in one fixed order.
    /// </summary>
    public static readonly string[] AwgParamOrder =
        { "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5" };
}
