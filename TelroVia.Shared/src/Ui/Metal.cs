/*
 * Turns a server's "#rrggbb" colour, or failing that its tier, into a seven-stop diagonal gradient
 * with a stamp colour whose contrast is checked, plus an optional animated hover band. Of chooses
 * dark ink or white text from the colour's relative luminance and derives the stops by mixing with
 * black and white. It then pushes each stop away from the text colour until it reaches 4.5:1 or 24
 * steps pass. Look.Fill pairs stops with the At offsets, and Sheen reads Look.Dark to set its band
 * strength. Every brush built here is frozen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelroVia.Ui;

// Shift's metallic colour system, carried over so a server can be a flat
// colour (the mobile colour grid) or a metal, and tier reads exactly as it
// does in the native app. One source of corners: a flat swatch can never
// drift from its gradient again.
public static class Metal
{
    // Ink — hairlines, pairing with the ramp the way Shift's tokens do.
    public static readonly Color Ink = Color.FromRgb(0x10, 0x10, 0x14);

    // Gradient offsets of the seven stops, from Shift's qH(). Ported on purpose
    // rather than approximated: "approximately the colour you chose" is what
    // the flat swatch cannot say either, and the diamond needs its exact cut
    // or the top reads as a bevel, not a lens.
    public static readonly IReadOnlyList<double> At = [0.0, 0.2, 0.36, 0.5, 0.68, 0.84, 1.0];

    // The web app's rotator.jsx TIERS values — the native set is close but not
    // the same, and mobile is what this one is to match.
    public static Color TierColor(string tier) => tier switch
    {
        "bronze" => Color.FromRgb(0xc2, 0x7a, 0x43),
        "silver" => Color.FromRgb(0xa9, 0xb3, 0xc1),
        "gold" => Color.FromRgb(0xdc, 0xa4, 0x22),
        "diamond" => Color.FromRgb(0x5a, 0xa9, 0xf0),
        _ => Color.FromRgb(0x2b, 0xb8, 0xa4), // teal — the base tier
    };

    /// <summary>
    /// Accepts exactly '#' plus six hex digits; null, three-digit or alpha forms give null. For
    /// "#5aa9f0", n is 0x5AA9F0.
    /// </summary>
    public static Color? ParseColor(string? s)
    {
        if (s is not { Length: 7 } || s[0] != '#' || !int.TryParse(s.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var n))
            return null;
        // Casting to byte keeps the low eight bits, so n >> 8 yields green (0xa9 in the example)
        // without masking.
        return Color.FromRgb((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }

    /// <param name="Text">The stamp drawn over the gradient, contrast-checked per metal.</param>
    /// <param name="Dark">True when the metal is light enough to carry the dark ink stamp; its hover sheen is then drawn brighter.</param>
    public sealed record Look(IReadOnlyList<Color> Stops, Color Text, bool Dark)
    {
        /// <summary>The stamp over a metal — never a solid fill behind it.</summary>
        public SolidColorBrush Ink(byte alpha = 255) =>
            Solid(Color.FromArgb(alpha, Text.R, Text.G, Text.B));

        public LinearGradientBrush Fill()
        {
            // Runs top-left to bottom-right. Stops[i] sits at At[i], so Stops may hold at most
            // seven colours.
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            for (var i = 0; i < Stops.Count; i++) g.GradientStops.Add(new GradientStop(Stops[i], At[i]));
            g.Freeze();
            return g;
        }
    }

    /// <summary>
    /// The metal for a server: its own colour when it carries a valid one, else
    /// its tier's, with every stop pushed until the stamp reads against it.
    /// </summary>
    public static Look Of(string? color, string? tier)
    {
        // A missing or malformed colour, together with a null or unknown tier, ends at teal.
        var c = ParseColor(color) ?? TierColor(tier);
        // Relative luminance above 0.18 takes the dark ink. Gold 0xdca422 works out to about 0.42,
        // so it gets ink.
        var dark = Luminance(c) > 0.18;
        var text = dark ? Ink : Colors.White;

        // Each paired stop is clamped to contrast against the stamp: a raw
        // Lighten(+20) on a dark colour lands on the exact tier value the web
        // mobile UI writes, and that pair has 1.48:1 between them.
        var stops = new[]
        {
            Mix(c, Colors.Black, 0.22),
            c,
            Mix(c, Colors.White, 0.55),
            c,
            Mix(c, Colors.Black, 0.16),
            Mix(c, Colors.White, 0.32),
            Mix(c, Colors.Black, 0.24),
        };
        for (var i = 0; i < stops.Length; i++)
        {
            // With ink text each 8% step lightens toward white, otherwise it darkens toward black.
            // 4.5:1 is the WCAG normal-text level, and a stop still short after 24 steps is kept
            // as it is.
            for (var step = 0; step < 24 && Contrast(stops[i], text) < 4.5; step++)
                stops[i] = Mix(stops[i], dark ? Colors.White : Colors.Black, 0.08);
        }
        return new Look(stops, text, dark);
    }

    public static double Contrast(Color a, Color b)
    {
        var x = Luminance(a);
        var y = Luminance(b);
        // Symmetric in its arguments, ranging from 1 for equal colours to 21 for black against
        // white. White against gold gives 1.05 / 0.47 ≈ 2.2.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    private static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            var k = v / 255.0;
            // The sRGB transfer curve: values at or below 0.04045 are linear, the rest use the 2.4
            // power.
            return k <= 0.04045 ? k / 12.92 : Math.Pow((k + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static Color Mix(Color a, Color b, double t)
    {
        // At t = 0 it returns a, at 1 it returns b. Mixing 0xdc toward black by 0.22 gives 171.6,
        // rounded to 172.
        byte M(byte x, byte y) => (byte)Math.Round(x + (y - x) * t, MidpointRounding.AwayFromZero);
        return Color.FromRgb(M(a.R, b.R), M(a.G, b.G), M(a.B, b.B));
    }

    private static SolidColorBrush Solid(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Shift's hover: a soft white highlight swept across the metal. A light
    /// metal gets a stronger peak, since a faint sweep is all but invisible on
    /// it. Clipped to the metal's own corners, and stopped when the layer
    /// unloads so it is not ticking behind a closed panel.
    /// </summary>
    public static Border Sheen(Look m, CornerRadius corners)
    {
        // Never hit-tested, so clicks reach the metal beneath. When animations are off it comes
        // back bare, and callers can still add it unconditionally.
        var layer = new Border { CornerRadius = corners, IsHitTestVisible = false };
        // Shift's headerShimmer is a looping keyframe and mobile's is a CSS
        // transition — neither listens to prefers-reduced-motion, but ours do
        // (Windows' client-area animations switch, which is that preference).
        if (!SystemParameters.ClientAreaAnimation) return layer;

        // A relative transform works in the brush's 0–1 box, so X = -1 puts the band one full
        // width off the left edge, and 1 carries it off the right.
        var move = new TranslateTransform(-1, 0);
        var band = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0.3), RelativeTransform = move };
        var clear = Color.FromArgb(0, 255, 255, 255);
        band.GradientStops.Add(new GradientStop(clear, 0.35));
        band.GradientStops.Add(new GradientStop(
            Color.FromArgb(m.Dark ? (byte)0x66 : (byte)0x33, 255, 255, 255), 0.5));
        band.GradientStops.Add(new GradientStop(clear, 0.65));
        layer.Background = band;

        var run = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(6),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // The band crosses between 55% and 85% of each six-second run and rests
        // the rest of the time.
        run.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromPercent(0.55)));
        // The 55% frame holds the base value of -1, so the band waits off-left for 3.3 s, sweeps
        // until 5.1 s, sits off-right, then snaps back on repeat.
        run.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.85)));

        layer.Loaded += (_, _) => move.BeginAnimation(TranslateTransform.XProperty, run);
        // Passing null removes the animation, and X falls back to its base -1.
        layer.Unloaded += (_, _) => move.BeginAnimation(TranslateTransform.XProperty, null);
        return layer;
    }
}
