using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>Persisted user preferences — mode, fec, autoconnect, install_id, last_host, last_ping.
/// Every access goes through one lock.</summary>
public sealed class Prefs
{
    public static readonly string[] Modes = { "awg", "direct" };

    private readonly JsonObject _o;
    private readonly object _lock = new();

    public Prefs()
    {
        _o = JsonFile.Read(Paths.Prefs) as JsonObject ?? new JsonObject();
    }

    public void Save()
    {
        lock (_lock) JsonFile.Write(Paths.Prefs, _o.DeepClone(), secure: false);
    }

    public string Mode
    {
        get { lock (_lock) { var m = JsonFile.Str(_o, "mode"); return m != null && Modes.Contains(m) ? m : "awg"; } }
        set { lock (_lock) _o["mode"] = Modes.Contains(value) ? value : "awg"; }
    }

    public bool Fec
    {
        get { lock (_lock) return JsonFile.Bool(_o, "fec") ?? true; }
        set { lock (_lock) _o["fec"] = value; }
    }

    public bool Autoconnect
    {
        get { lock (_lock) return JsonFile.Bool(_o, "autoconnect") ?? false; }
        set { lock (_lock) _o["autoconnect"] = value; }
    }

    public bool WifiGuard
    {
        get { lock (_lock) return JsonFile.Bool(_o, "wifi_guard") ?? true; }
        set { lock (_lock) _o["wifi_guard"] = value; }
    }

    public bool GamePriority
    {
        get { lock (_lock) return JsonFile.Bool(_o, "game_priority") ?? true; }
        set { lock (_lock) _o["game_priority"] = value; }
    }

    /// <summary>Random per-install id, created on first read when none is stored.</summary>
    public string InstallId
    {
        get
        {
            lock (_lock)
            {
                var id = JsonFile.Str(_o, "install_id");
                if (id is not null && id.Length >= 32) return id;
                id = Guid.NewGuid().ToString();
                _o["install_id"] = id;
                return id;
            }
        }
    }

    public string? LastHost
    {
        get { lock (_lock) return JsonFile.Str(_o, "last_host"); }
        set { lock (_lock) { if (value is null) _o.Remove("last_host"); else _o["last_host"] = value; } }
    }

    /// <summary>Last routing-filter state imported from a config ("all" / "game").</summary>
    public string? ImportedRouting
    {
        get { lock (_lock) { var r = JsonFile.Str(_o, "imported_routing"); return r is "all" or "game" ? r : null; } }
        set { lock (_lock) { if (value is null) _o.Remove("imported_routing"); else _o["imported_routing"] = value; } }
    }

    /// <summary>Host name of the selected server; null when none is set.</summary>
    public string? ActiveServer
    {
        get { lock (_lock) return JsonFile.Str(_o, "active_server"); }
        set { lock (_lock) { if (value is null) _o.Remove("active_server"); else _o["active_server"] = value; } }
    }

    public PingResult? LastPing
    {
        get
        {
            lock (_lock)
            {
                if (_o["last_ping"] is not JsonObject o) return null;
                return new PingResult(JsonFile.Num(o, "ms"), JsonFile.Bool(o, "tunnel") ?? false,
                    (long)(JsonFile.Num(o, "ts") ?? 0), JsonFile.Num(o, "down"), JsonFile.Num(o, "up"),
                    JsonFile.Str(o, "target"), JsonFile.Bool(o, "speed_tunnel"));
            }
        }
        set
        {
            lock (_lock)
            {
                if (value is null) { _o.Remove("last_ping"); return; }
                var o = new JsonObject { ["ms"] = value.Ms, ["tunnel"] = value.Tunnel, ["ts"] = value.Ts };
                if (value.Down is { } dn) o["down"] = dn;
                if (value.Up is { } up) o["up"] = up;
                if (value.Target is { } tg) o["target"] = tg;
                if (value.SpeedTunnel is { } st) o["speed_tunnel"] = st;
                _o["last_ping"] = o;
            }
        }
    }
}
