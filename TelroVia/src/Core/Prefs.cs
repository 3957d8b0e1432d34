/*
 * Keeps user preferences in one JSON object, read from the prefs path at construction, or an empty
 * object when the file does not yield one. Every property reads or writes that object under a
 * single lock, applying defaults or validation on the way. Changes, including a newly generated
 * install id, stay in memory until Save writes the object back to disk.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>Persisted user preferences — mode, fec, autoconnect, install_id, last_host, last_ping.
/// Every access goes through one lock.</summary>
public sealed class Prefs
{
    /// <summary>
    /// Mode accepts only these values; storing "xyz" stores "awg" instead.
    /// </summary>
    public static readonly string[] Modes = { "awg", "direct" };

    /// <summary>
    /// Absent keys mean the getter's default, so an empty object is a valid fresh state.
    /// </summary>
    private readonly JsonObject _json;
    private readonly object _lock = new();

    public Prefs()
    {
        _json = JsonFile.Read(Paths.Prefs) as JsonObject ?? new JsonObject();
    }

    public void Save()
    {
        // The write runs inside the lock, so no setter can change the object while it is written,
        // and the deep copy is what gets handed to the writer.
        lock (_lock) JsonFile.Write(Paths.Prefs, _json.DeepClone(), secure: false);
    }

    public string Mode
    {
        // A stored value outside Modes reads as "awg" without rewriting what is stored.
        get { lock (_lock) { var m = JsonFile.Str(_json, "mode"); return m != null && Modes.Contains(m) ? m : "awg"; } }
        set { lock (_lock) _json["mode"] = Modes.Contains(value) ? value : "awg"; }
    }

    /// <summary>
    /// Fec, WifiGuard and GamePriority read as true when absent or not boolean; Autoconnect reads
    /// as false.
    /// </summary>
    public bool Fec
    {
        get { lock (_lock) return JsonFile.Bool(_json, "fec") ?? true; }
        set { lock (_lock) _json["fec"] = value; }
    }

    public bool Autoconnect
    {
        get { lock (_lock) return JsonFile.Bool(_json, "autoconnect") ?? false; }
        set { lock (_lock) _json["autoconnect"] = value; }
    }

    public bool WifiGuard
    {
        get { lock (_lock) return JsonFile.Bool(_json, "wifi_guard") ?? true; }
        set { lock (_lock) _json["wifi_guard"] = value; }
    }

    public bool GamePriority
    {
        get { lock (_lock) return JsonFile.Bool(_json, "game_priority") ?? true; }
        set { lock (_lock) _json["game_priority"] = value; }
    }

    /// <summary>Random per-install id, created on first read when none is stored.</summary>
    public string InstallId
    {
        get
        {
            lock (_lock)
            {
                var id = JsonFile.Str(_json, "install_id");
                // An id shorter than 32 characters counts as missing; a default-format Guid string
                // is 36 characters, so a generated id passes this check later.
                if (id is not null && id.Length >= 32) return id;
                id = Guid.NewGuid().ToString();
                // The id reaches disk only on Save; without it, the next construction generates a
                // different id.
                _json["install_id"] = id;
                return id;
            }
        }
    }

    public string? LastHost
    {
        get { lock (_lock) return JsonFile.Str(_json, "last_host"); }
        // Null removes the key instead of storing JSON null, so the getter then returns null.
        set { lock (_lock) { if (value is null) _json.Remove("last_host"); else _json["last_host"] = value; } }
    }

    /// <summary>Last routing-filter state imported from a config ("all" / "game").</summary>
    public string? ImportedRouting
    {
        // Any stored value other than "all" or "game" reads as null, although the setter stores
        // any non-null string.
        get { lock (_lock) { var r = JsonFile.Str(_json, "imported_routing"); return r is "all" or "game" ? r : null; } }
        set { lock (_lock) { if (value is null) _json.Remove("imported_routing"); else _json["imported_routing"] = value; } }
    }

    /// <summary>Host name of the selected server; null when none is set.</summary>
    public string? ActiveServer
    {
        get { lock (_lock) return JsonFile.Str(_json, "active_server"); }
        set { lock (_lock) { if (value is null) _json.Remove("active_server"); else _json["active_server"] = value; } }
    }

    public PingResult? LastPing
    {
        get
        {
            lock (_lock)
            {
                if (_json["last_ping"] is not JsonObject o) return null;
                // A missing ts reads as 0 and a missing tunnel as false; the other fields stay
                // null when absent.
                return new PingResult(JsonFile.Num(o, "ms"), JsonFile.Bool(o, "tunnel") ?? false,
                    (long)(JsonFile.Num(o, "ts") ?? 0), JsonFile.Num(o, "down"), JsonFile.Num(o, "up"),
                    JsonFile.Str(o, "target"), JsonFile.Bool(o, "speed_tunnel"));
            }
        }
        set
        {
            lock (_lock)
            {
                if (value is null) { _json.Remove("last_ping"); return; }
                var o = new JsonObject { ["ms"] = value.Ms, ["tunnel"] = value.Tunnel, ["ts"] = value.Ts };
                // Optional fields are written only when set, so reading back yields null for each
                // that was null.
                if (value.Down is { } dn) o["down"] = dn;
                if (value.Up is { } up) o["up"] = up;
                if (value.Target is { } tg) o["target"] = tg;
                if (value.SpeedTunnel is { } st) o["speed_tunnel"] = st;
                _json["last_ping"] = o;
            }
        }
    }
}
