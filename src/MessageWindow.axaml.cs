/*
 * Shows a message dialog: each constructor leads to the one taking a message, which loads the
 * layout, fills the title (upper-cased) and content, and colours the icon by type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using desktop.Models;

namespace desktop;

public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null type becomes "info", which falls to the indigo default below.
    /// </summary>
    public MessageWindow(string title, string content, string type = "info") : this(new SystemMessageDto 
    { 
        title = title, 
        content = content, 
        type = type ?? "info" 
    }) { }

    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML first; without it the FindControl
    /// lookups below would find nothing.
    /// </summary>
    public MessageWindow(SystemMessageDto message) : this()
    {
        var txtTitle = this.FindControl<TextBlock>("txtTitle");
        var txtContent = this.FindControl<TextBlock>("txtContent");
        var icon = this.FindControl<Avalonia.Controls.Shapes.Path>("IconPath");

        if (txtTitle != null) txtTitle.Text = message.title.ToUpper();
        if (txtContent != null) txtContent.Text = message.content;

        if (icon != null)
        {
            // Matching is case-insensitive, so "Warning" gives orange; any other value, including
            // "info", gets indigo.
            switch (message.type.ToLower())
            {
                case "warning":
                    icon.Fill = Avalonia.Media.Brushes.Orange;
                    break;
                case "alert":
                    icon.Fill = Avalonia.Media.Brushes.Red;
                    break;
                default:
                    icon.Fill = Avalonia.Media.Brushes.Indigo;
                    break;
            }
        }
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Closes without a result value.
    /// </summary>
    private void BtnOk_Click(object? sender, RoutedEventArgs e) => Close();
}
