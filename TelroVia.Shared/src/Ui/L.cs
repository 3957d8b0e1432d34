/*
 * Holds one process-wide language switch and a lookup from Persian text to English, and uses it to
 * translate single strings, pick reading direction and rewrite text in an already-built element
 * tree. Use sets the flag and, the first time English is chosen, merges every embedded resource
 * whose name starts with "lang/en/" into one dictionary. T, C and F return the Persian input
 * whenever the window is Persian or no entry exists. Tree rewrites text in place, so it has to run
 * after Use and after the tree is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelroVia.Ui;

public static class L
{
    // Language codes match the frontend's i18n.tsx and the getLang() check
    // in the rotator (`lang === "en" ? "en" : "fa"`).
    public const string Fa = "fa";
    public const string En = "en";

    /// <summary>
    /// Keys are Persian source strings, or "context|Persian" for C, compared ordinally, so only an
    /// exact character match hits.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal);
    /// <summary>
    /// Set before any resource is read, so the body of Load runs once per process however often the
    /// language flips.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Starts false, so until Use is called every lookup returns its Persian input.
    /// </summary>
    public static bool English { get; private set; }

    /// <summary>
    /// Switch the UI language, loading the translation table once. A theme or
    /// page built after this call is built in that language — which is why a
    /// language change restarts the window rather than walking the tree.
    /// </summary>
    public static void Use(string language)
    {
        // Any code other than exactly "en" means Persian; switching back to Persian keeps Map
        // loaded but unused.
        English = language == En;
        if (English) Load();
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;

        // Every lang/en/*.json merges into one lookup, exactly as they merge
        // into one `dict` in the help's JS.
        var asm = typeof(L).Assembly;
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Other embedded resources are skipped by this ordinal prefix test; a key found in two
            // files keeps whichever value is read last.
            if (!name.StartsWith("lang/en/", System.StringComparison.Ordinal)) continue;
            using var s = asm.GetManifestResourceStream(name)!;
            // A file whose JSON is a literal null adds nothing.
            foreach (var (k, v) in JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [])
                Map[k] = v;
        }
    }

    /// <summary>Translate a Persian string; unknown text passes through unchanged.</summary>
    public static string T(string fa) => English && Map.TryGetValue(fa, out var en) ? en : fa;

    /// <summary>
    /// Translate with a context, for words whose meaning depends on where they
    /// sit. Falls back to the bare string, exactly as the help's tr() does.
    /// </summary>
    public static string C(string context, string fa) =>
        English && Map.TryGetValue(context + "|" + fa, out var en) ? en : fa;

    /// <summary>
    /// Translate and interpolate — the C# form of the help's fmt(). The template
    /// is translated first, so "{s} ago" picks up the English word for "ago"
    /// and the call site keeps a single Persian string.
    /// </summary>
    public static string F(string fa, params object?[] values) =>
        string.Format(English ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture, T(fa), values);

    /// <summary>The window's reading direction.</summary>
    public static FlowDirection Flow => English ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

    /// <summary>
    /// Direction for one string. The round owns "ok"/"off"/"on"/"no" as opaque
    /// server values, and Persian text inside an English window has to read the
    /// other way — neither is decided by the window's language alone.
    /// </summary>
    public static FlowDirection FlowOf(string text) =>
        English && !(text ?? "").Any(c => c is >= '\u0600' and <= '\u06FF') ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;

    /// <summary>
    /// Translate every piece of user-visible text in a visual tree. Most of the
    /// UI's Persian is inline markup and literals, so rather than thread the
    /// table through every control this walks the built tree once — the
    /// language switch restarts the window, so one walk per build is enough.
    /// </summary>
    public static void Tree(DependencyObject root)
    {
        // In Persian the markup already carries its final text, so the walk is skipped entirely.
        if (!English) return;

        // A constant-content TextBlock keeps its text in Text; any other is translated run by run.
        if (root is TextBlock tb && tb.Inlines.Count <= 1 && tb.Text.Length > 0)
            Set(tb, TextBlock.TextProperty, tb.Text);
        else if (root is TextBlock tb2)
            foreach (var r in tb2.Inlines.OfType<Run>()) r.Text = T(r.Text);
        // Only plain string content is translated here; element content is reached through the
        // child walk below.
        if (root is ContentControl cc && cc.Content is string s)
            cc.Content = T(s);
        if (root is FrameworkElement fe)
        {
            // A tooltip holding an element rather than a string is left untouched here.
            if (fe.ToolTip is string tt) fe.ToolTip = T(tt);
            // GetName returns an empty string when no name was set, which the length test skips.
            var name = AutomationProperties.GetName(fe);
            if (name.Length > 0) AutomationProperties.SetName(fe, T(name));
        }
        // Strings returned among logical children are dropped by OfType, since they are not
        // DependencyObjects.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            Tree(child);
    }

    private static void Set(TextBlock tb, DependencyProperty p, string fa)
    {
        var en = T(fa);
        // T returns the very same instance when there is no entry, so ReferenceEquals detects a
        // miss and skips SetValue, leaving any binding on Text in place.
        if (!ReferenceEquals(en, fa)) tb.SetValue(p, en);
    }
}
