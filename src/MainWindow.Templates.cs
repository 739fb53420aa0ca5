/*
 * Builds Avalonia control trees in code to serve as templates. There are two kinds: button
 * templates, which wrap a ContentPresenter in a Border, and item templates, which show a bound
 * "name" text, one with a small dot before it. The button templates pull content and padding from
 * the templated control through TemplateBinding, so the button supplies what is shown while the
 * template fixes centering. The danger and success variants share one private builder and differ
 * only in the shadow string and two gradient colors. Each control is created between BeginInit and
 * EndInit, and children are attached before their own EndInit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace desktop
{
    public partial class MainWindow : Window
    {
        private partial class XamlTemplates
        {
            public static Control BuildBorderButtonTemplate(INameScope nameScope)
            {
                var border = new Border();
                border.BeginInit();
                border.Name = "PART_Border";
                // nameScope may be null, and then the border still gets its Name but is not
                // registered in any scope under PART_Border.
                nameScope?.Register("PART_Border", border);
                // Background and CornerRadius follow the templated control, so setting them on the
                // button restyles this border directly.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty).ProvideValue());

                var presenter = new ContentPresenter();
                presenter.BeginInit();
                border.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                // The control's Padding becomes the presenter's Margin, which insets the content
                // from the border edge.
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue());
                // Template priority sets a default centering that a local value on the presenter
                // still takes precedence over.
                presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                presenter.EndInit();
                border.EndInit();
                return border;
            }

            public static Control BuildNameTemplate()
            {
                var textBlock = new TextBlock();
                textBlock.BeginInit();
                // The path "name" is resolved against each item's DataContext, spelled in lower
                // case as written.
                textBlock.Bind(TextBlock.TextProperty, new Binding("name"));
                textBlock.FontSize = 13;
                textBlock.FontWeight = FontWeight.SemiBold;
                textBlock.EndInit();
                return textBlock;
            }

            public static Control BuildPriorityNameTemplate()
            {
                var panel = new StackPanel();
                panel.BeginInit();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 8;

                // The width and height are both 8 and the corner radius is half of that, so the
                // dot draws as a circle.
                var dot = new Border();
                dot.BeginInit();
                panel.Children.Add(dot);
                dot.Width = 8;
                dot.Height = 8;
                dot.CornerRadius = new CornerRadius(4);
                // The dot's Background comes from the item's PriorityColor, so that value must be
                // usable as a brush.
                dot.Bind(Border.BackgroundProperty, new Binding("PriorityColor"));
                dot.VerticalAlignment = VerticalAlignment.Center;
                dot.EndInit();

                var textBlock = new TextBlock();
                textBlock.BeginInit();
                panel.Children.Add(textBlock);
                textBlock.Bind(TextBlock.TextProperty, new Binding("name"));
                textBlock.FontSize = 13;
                textBlock.FontWeight = FontWeight.SemiBold;
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.EndInit();

                panel.EndInit();
                return panel;
            }

            public static Control BuildDangerButtonTemplate()
            {
                // Both public variants delegate here and pass only a shadow string and start and
                // end colors.
                return BuildGradientButtonTemplate("0 4 10 0 #33EF4444", 0xfff43f5e, 0xfffb7185);
            }

            public static Control BuildSuccessButtonTemplate()
            {
                return BuildGradientButtonTemplate("0 4 10 0 #3310B981", 0xff10b981, 0xff34d399);
            }

            /// <summary>
            /// boxShadow must be in a form that BoxShadows.Parse accepts, and the colors are 32-bit
            /// values passed to Color.FromUInt32.
            /// </summary>
            private static Control BuildGradientButtonTemplate(string boxShadow, uint startColor, uint endColor)
            {
                var border = new Border();
                border.BeginInit();
                // Unlike the bound border template, radius and shadow here are fixed, so setting
                // CornerRadius on the button does not change this border.
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(22), BindingPriority.Template);
                border.SetValue(Border.BoxShadowProperty, BoxShadows.Parse(boxShadow), BindingPriority.Template);
                // Relative points (0,0) to (1,1) run the gradient diagonally across the border at
                // any button size.
                border.SetValue(Border.BackgroundProperty, new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop { Offset = 0, Color = Color.FromUInt32(startColor) },
                        new GradientStop { Offset = 1, Color = Color.FromUInt32(endColor) }
                    }
                }, BindingPriority.Template);

                var presenter = new ContentPresenter();
                presenter.BeginInit();
                border.Child = presenter;
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty).ProvideValue());
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty).ProvideValue());
                presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                // These values are set on the presenter itself, so its content inherits this
                // foreground and bold weight instead of the button's own.
                presenter.SetValue(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xffffffff), BindingPriority.Template);
                presenter.SetValue(ContentPresenter.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
                presenter.EndInit();
                border.EndInit();
                return border;
            }
        }
    }
}
