/*
 * Draws random ports and rotation delays, and allows rotation only when up, in "awg" mode, with
 * FEC inactive and not busy.
 */
using System;

namespace TelroVia.Core;

public static class PortRotation
{
    public const int MinPort = 20000, MaxPort = 60999;
    public const int MinDelayMs = 12000, MaxDelayMs = 17000;

    public static int NextDelayMs(Random r) => r.Next(MinDelayMs, MaxDelayMs + 1);

    public static int NextPort(Random r, int current)
    {
        int v;
        // Redraws until the port differs from current.
        do v = r.Next(MinPort, MaxPort + 1); while (v == current);
        return v;
    }

    public static bool ShouldRotate(bool up, string mode, bool fecActive, bool busy) => up && mode == "awg" && !fecActive && !busy;
}
