/*
 * Builds two dashboard shortcut cards, one for manual hours and one for work history. Both come
 * from the shared BuildShortcutCard factory. The wrappers supply only colors, an icon path and
 * texts. The factory stacks an icon badge, a caption and a link line inside a rounded, shadowed
 * white border, creating a new control tree on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path-markup strings are parsed by Geometry.Parse each time a card is built, so a
        /// malformed string fails then rather than at startup.
        /// </summary>
        private const string ClockIconData = "M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zm.5 13H11V7h1.5v6.25l4.5 2.67-.75 1.23-5.25-3.15z";
        private const string CalendarIconData = "M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11zM7 10h5v5H7z";

        // Card linking to the manual hours dialog
        private static Control BuildManualHoursCard()
        {
            return BuildShortcutCard(
                "#FFF0FDF4",
                "#FF16A34A",
                ClockIconData,
                "MANUAL HOURS",
                "#FF166534",
                "Add manual time >");
        }

        // Card linking to the work history view
        private static Control BuildWorkHistoryCard()
        {
            return BuildShortcutCard(
                "#FFF5F3FF",
                "#FF8B5CF6",
                CalendarIconData,
                "WORK HISTORY",
                "#FF6B21A8",
                "View history >");
        }

        /// <summary>
        /// Colors are ARGB hex strings passed to Brush. The accent colors both the icon and the
        /// link text, so the two always match.
        /// </summary>
        private static Control BuildShortcutCard(string badgeBackground, string accent, string iconData, string caption, string captionForeground, string linkText)
        {
            // Stretch.Uniform scales the icon geometry to fit the 11 by 11 box without distorting
            // its aspect ratio.
            var icon = new Path
            {
                Width = 11,
                Height = 11,
                Fill = Brush(accent),
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(iconData),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A corner radius of 12, half the 24-pixel side, turns the square border into a
            // circle.
            var badge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = Brush(badgeBackground),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            };

            var captionText = new TextBlock
            {
                Text = caption,
                FontSize = 9,
                FontWeight = FontWeight.Black,
                Foreground = Brush(captionForeground),
                LetterSpacing = 0.5
            };

            var link = new TextBlock
            {
                Text = linkText,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brush(accent)
            };

            // Children are added top to bottom as badge, caption, then link, spaced 3 pixels
            // apart.
            var content = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(badge);
            content.Children.Add(captionText);
            content.Children.Add(link);

            // The shadow has x offset 0, y offset 4, blur 20 and spread 0 in a nearly transparent
            // black. Padding is 14 left and right, 10 top and bottom.
            return new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = Brush("#FFFFFFFF"),
                BorderBrush = Brush("#FFF1F5F9"),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 4 20 0 #0A000000"),
                Padding = new Thickness(14, 10, 14, 10),
                Child = content
            };
        }
    }
}
