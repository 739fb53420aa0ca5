/*
 * Builds the two action cards, request leave and finish day, entirely in code. Each card builder
 * passes its own colors, icon path data and texts to one shared builder, which stacks a round icon
 * badge, a title, a hint and an action line inside a rounded, shadowed border. Colors and path
 * data are parsed while the card is built, so a malformed value throws there. No click handling is
 * attached in this code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Path markup that Geometry.Parse reads in BuildActionCard.
    /// </summary>
    private const string OutlinedClockIconData =
        "M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm.5-13H11v6l5.25 3.15.75-1.23-4.5-2.67z";

    private const string FlagIconData = "M14.4 6L14 4H5v17h2v-7h5.6l.4 2h7V6h-5.6z";

    /// <summary>
    /// Each call builds a new control tree, because an Avalonia control can have only one parent
    /// and so cannot appear in two places.
    /// </summary>
    private static Control BuildRequestLeaveCard()
    {
        return BuildActionCard(
            background: "#FFFFFFFF",
            borderBrush: "#FFF1F5F9",
            iconBackground: "#FFEFF6FF",
            iconFill: "#FF3B82F6",
            iconData: OutlinedClockIconData,
            title: "REQUEST LEAVE",
            titleForeground: "#FF1E3A8A",
            hint: "Need leave?",
            hintForeground: "#FF475569",
            action: "Request leave >",
            actionForeground: "#FF2563EB");
    }

    /// <summary>
    /// Same layout as the leave card; only the red-tinted colors, the icon and the texts differ.
    /// </summary>
    private static Control BuildFinishDayCard()
    {
        return BuildActionCard(
            background: "#FFFFF5F5",
            borderBrush: "#FFFEE2E2",
            iconBackground: "#FFFEE2E2",
            iconFill: "#FFEF4444",
            iconData: FlagIconData,
            title: "FINISH DAY",
            titleForeground: "#FF991B1B",
            hint: "End your work day",
            hintForeground: "#FFB91C1C",
            action: "Finish day >",
            actionForeground: "#FFEF4444");
    }

    /// <summary>
    /// Everything else in the card's layout is fixed, so the two cards differ only in these colors
    /// and texts.
    /// </summary>
    private static Border BuildActionCard(
        string background,
        string borderBrush,
        string iconBackground,
        string iconFill,
        string iconData,
        string title,
        string titleForeground,
        string hint,
        string hintForeground,
        string action,
        string actionForeground)
    {
        // Uniform stretch scales the path to fit 11×11 without distortion, whatever coordinate
        // range its data uses. Malformed path data throws here.
        var icon = new Path
        {
            Width = 11,
            Height = 11,
            Fill = Brush(iconFill),
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse(iconData),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // A 24×24 badge with a corner radius of half its side (12) is drawn as a circle around the
        // 11×11 icon.
        var iconBadge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = Brush(iconBackground),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };

        // The heaviest font weight and 0.5 letter spacing make the small 9.5-size title read as a
        // label.
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 9.5,
            FontWeight = FontWeight.Black,
            Foreground = Brush(titleForeground),
            LetterSpacing = 0.5
        };

        var hintText = new TextBlock
        {
            Text = hint,
            FontSize = 10.5,
            Foreground = Brush(hintForeground),
            FontWeight = FontWeight.Medium
        };

        // The 2-unit top margin adds to the panel's 4-unit spacing, giving 6 units above the
        // action line.
        var actionText = new TextBlock
        {
            Text = action,
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brush(actionForeground),
            Margin = new Thickness(0, 2, 0, 0)
        };

        // Spacing applies only between children, so four children get three 4-unit gaps, 12 units
        // in all.
        var content = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Children stack top to bottom in the order they are added.
        content.Children.Add(iconBadge);
        content.Children.Add(titleText);
        content.Children.Add(hintText);
        content.Children.Add(actionText);

        // The shadow has no horizontal offset, 4 units downward, a 20-unit blur and no spread; its
        // alpha byte 0A makes it about 4% opaque black.
        return new Border
        {
            CornerRadius = new CornerRadius(18),
            Background = Brush(background),
            BorderBrush = Brush(borderBrush),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 4 20 0 #0A000000"),
            Padding = new Thickness(16, 10, 16, 10),
            Child = content
        };
    }

    /// <summary>
    /// Colors are ARGB hex strings, so the leading byte is alpha ("#FF…" is opaque). A malformed
    /// string throws while the card is being built, not when it is drawn.
    /// </summary>
    private static IBrush Brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}
