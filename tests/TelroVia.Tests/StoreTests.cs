/*
 * Checks the stores kept under the temporary Paths root that Setup creates. A match file written
 * the way Recorder writes it is listed with its summary, then loaded and deleted. Usage counters
 * and Prefs keep their values across a save and a fresh load.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Tests;

/// <summary>What the app keeps on disk: recorded matches, usage counters and preferences.</summary>
public sealed class StoreTests
{
    [Fact]
    public void Match_is_stored_listed_summarised_and_deleted()
    {
        var d = new MatchData { Start = 1766000000, End = 1766000003, Mode = "awg", Fec = true, Target = "198.51.100.9" };
        d.Samples.AddRange([new Sample(0, 40, null, 20), new Sample(1, 60, null, 20), new Sample(2, null, null, 20)]);
        var name = "1766000000.json";
        JsonFile.Write(Path.Combine(Paths.Matches, name), d.ToJson()); // as Recorder saves it

        // The summary skips the null sample: 40 and 60 average 50, and the maximum is 60.
        var item = Assert.Single(Matches.List(), m => m.Name == name);
        Assert.Equal(("awg", true, 50.0, 60.0), (item.Mode, item.Fec, item.Avg, item.Max));
        Assert.Equal(3, Matches.Load(name)!.Value.D.Samples.Count);

        Matches.Delete(name);
        Assert.Null(Matches.Load(name));
        // A name that climbs out of the matches folder is rejected before anything is deleted.
        Assert.Throws<ArgumentException>(() => Matches.Delete("../prefs.json"));
    }

    [Fact]
    public void Usage_counters_and_prefs_survive_a_reload()
    {
        var now = DateTime.Now;
        var p = new System.Globalization.PersianCalendar();
        // The stored month is the current Persian-calendar year and month, so the month counters
        // stay while the old day is reset.
        string month = $"{p.GetYear(now)}-{p.GetMonth(now):00}";
        JsonFile.Write(Path.Combine(Paths.Data, "usage.json"), new JsonObject
        {
            ["day"] = "2000-01-01", ["month"] = month, ["day_rx"] = 5, ["day_tx"] = 5, ["month_rx"] = 700, ["month_tx"] = 300,
        });
        var usage = new Usage();
        // The second figure, 1000, is the month total of 700 received plus 300 sent.
        Assert.Equal(new UsageInfo(0, 1000, 700, 300), usage.Info); // a new day starts at zero, the month goes on
        usage.Save();
        Assert.Equal(new UsageInfo(0, 1000, 700, 300), new Usage().Info);

        var prefs = new Prefs { Mode = "direct", WifiGuard = false, ImportedRouting = "game", LastPing = new PingResult(31, true, 1766000000, 12.5) };
        prefs.Save();
        var back = new Prefs();
        Assert.Equal(("direct", false, "game"), (back.Mode, back.WifiGuard, back.ImportedRouting));
        Assert.Equal(prefs.LastPing, back.LastPing);
        var id = back.InstallId; // created on first read, kept by the next save (as Login does)
        back.Save();
        Assert.Equal(id, new Prefs().InstallId);
    }
}
