using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Albatross.Core;

namespace Albatross.UI;

/// <summary>Translates the literal texts of a view, keeping any leading glyph untouched.</summary>
public static partial class Translator
{
    /// <summary>Translates every literal text of the tree, once, when the view is built.</summary>
    public static void Apply(DependencyObject root)
    {
        // Only the first literal of each element is translated: a window title, a plain text
        // block, or string content.
        switch (root)
        {
            case Window w: w.Title = Text(w.Title); break;
            // A text block with several inlines holds formatted runs; setting Text would flatten
            // them, so it is left alone.
            case TextBlock { Inlines.Count: <= 1 } t: t.Text = Text(t.Text); break;
            case ContentControl { Content: string s } c: c.Content = Text(s); break;
        }
        if (root is FrameworkElement { ToolTip: string tip } f) f.ToolTip = Text(tip);
        // Children are walked through the logical tree, so templated parts that appear only in the
        // visual tree are not reached.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child);
    }

    /// <summary>Keeps a leading glyph prefix intact and translates the rest.</summary>
    public static string Text(string text)
    {
        // The pattern always matches, even on an empty string, so both groups are always present;
        // "🔒 Verrouiller" keeps "🔒 " and translates "Verrouiller".
        var icon = Icon().Match(text);
        return icon.Groups[1].Value + Loc.L(icon.Groups[2].Value);
    }

    /// <summary>Prefix without letters or digits, then the rest. <c>«</c> never belongs to
    /// the prefix.</summary>
    [GeneratedRegex("^([^\\p{L}\\p{N}«]*)(.*)$", RegexOptions.Singleline)]
    private static partial Regex Icon();
}
