/*
 * Turns a colour scheme into frozen solid brushes and stores them as application resources under
 * fixed keys. Text, header-text, muted and highlight colours are constant, and the menu reuses the
 * surface colour.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public static class AppearanceManager
{
    public static void Apply(AppearanceScheme scheme)
    {
        var brushes = new Dictionary<string, string>
        {
            ["HeaderBrush"] = scheme.Header,
            ["BackgroundBrush"] = scheme.Background,
            ["SurfaceBrush"] = scheme.Surface,
            ["AlternateBrush"] = scheme.Alternate,
            ["AccentBrush"] = scheme.Accent,
            ["BorderBrush"] = scheme.Border,
            ["TextBrush"] = "#1F2328",
            ["MutedBrush"] = "#44546A",
            ["HeaderTextBrush"] = "#FFFFFF",
            ["HighlightBrush"] = "#FFF2CC",
            ["MenuBrush"] = scheme.Surface
        };

        foreach (var pair in brushes)
        {
            // Each value must be a colour string that the WPF converter accepts, such as
            // "#FFF2CC". Freezing makes the brush immutable before it is shared through the
            // resources.
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(pair.Value));
            brush.Freeze();
            Application.Current.Resources[pair.Key] = brush;
        }
    }
}
