/*
 * Builds WPF styling objects in code: a rounded "glass" button template and a slim vertical
 * scrollbar style. ButtonTemplate assembles a visual tree with FrameworkElementFactory: a border
 * holds a grid, and the grid holds a content presenter and a one-pixel sheen. The border and
 * presenter are bound to the templated button's own properties, and triggers dim the named border
 * on hover and press. ScrollBarStyle reads the colors of three brushes, splices them as text into
 * a XAML style string, and parses that string with XamlReader. Each call constructs and returns
 * new objects.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

internal static class FluxGlassControls {
    internal static System.Windows.Controls.ControlTemplate ButtonTemplate() {
        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        // This name must match the TargetName used by the hover and press setters below, because
        // those setters change this border's opacity.
        border.Name = "glassSurface";
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(10));
        // Binding to TemplatedParent lets each button keep its own Background, BorderBrush and
        // BorderThickness, even under this shared template.
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
            new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty,
            new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });

        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,
            new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        content.SetBinding(System.Windows.Controls.ContentPresenter.ContentTemplateProperty,
            new Binding("ContentTemplate") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        // The button's Padding becomes the presenter's margin, because no other element in this
        // template applies Padding.
        content.SetBinding(FrameworkElement.MarginProperty,
            new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The presenter is appended before the sheen, so the sheen shares the grid cell and draws
        // on top of the content.
        grid.AppendChild(content);

        // The sheen is a one-pixel highlight along the top edge, inset 9 on each side. It fades
        // from white at alpha 100 on the left to fully transparent on the right.
        var sheen = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        sheen.SetValue(FrameworkElement.HeightProperty, 1.0);
        sheen.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 1, 9, 0));
        sheen.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        // With hit testing off, clicks on the sheen pass through to the button.
        sheen.SetValue(UIElement.IsHitTestVisibleProperty, false);
        sheen.SetValue(System.Windows.Controls.Border.BackgroundProperty,
            new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(100, 255, 255, 255),
                System.Windows.Media.Color.FromArgb(0, 255, 255, 255),
                new Point(0, 0), new Point(1, 0)));
        grid.AppendChild(sheen);
        border.AppendChild(grid);
        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.94, "glassSurface"));
        template.Triggers.Add(hover);
        // When the button is both hovered and pressed, this later trigger wins, so the surface
        // shows 0.78 opacity rather than 0.94.
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78, "glassSurface"));
        template.Triggers.Add(pressed);
        return template;
    }

    internal static Style ScrollBarStyle(System.Windows.Media.Brush thumbFill,
                                         System.Windows.Media.Brush thumbBorder,
                                         System.Windows.Media.Brush trackFill) {
        // Each brush must be a SolidColorBrush: another brush type makes the cast throw
        // InvalidCastException, and null throws when Color is read.
        var fill = ((System.Windows.Media.SolidColorBrush)thumbFill).Color;
        var edge = ((System.Windows.Media.SolidColorBrush)thumbBorder).Color;
        var track = ((System.Windows.Media.SolidColorBrush)trackFill).Color;
        // The bar is 8 wide and carries a centred 4-wide track. The thumb is at least 22 high,
        // sits at 0.68 opacity, and rises to 1 while hovered or dragged. IsDirectionReversed
        // places the minimum value at the top of a vertical track.
        const string template =
          "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n"
          + "            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'>\n"
          + "            <Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/>\n"
          + "            <Setter Property='Margin' Value='3,4,1,4'/><Setter Property='Background' Value='Transparent'/>\n"
          + "            <Setter Property='BorderThickness' Value='0'/><Setter Property='Focusable' Value='False'/>\n"
          + "            <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'><Grid>\n"
          + "            <Border Width='4' CornerRadius='2' HorizontalAlignment='Center' Background='%%TRACK%%'/>\n"
          + "            <Track x:Name='PART_Track' Orientation='Vertical' IsDirectionReversed='True'>\n"
          + "              <Track.Thumb><Thumb MinHeight='22' Margin='0,1' Cursor='Hand' Background='%%FILL%%' BorderBrush='%%EDGE%%' BorderThickness='1' Opacity='0.68'>\n"
          + "                <Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border x:Name='surface' CornerRadius='4' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'/>\n"
          + "                  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Opacity' Value='1'/></Trigger>\n"
          + "                  <Trigger Property='IsDragging' Value='True'><Setter TargetName='surface' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers>\n"
          + "                </ControlTemplate></Thumb.Template>\n"
          + "              </Thumb></Track.Thumb>\n"
          + "            </Track></Grid></ControlTemplate></Setter.Value></Setter>\n"
          + "          </Style>";
        // Color.ToString yields #AARRGGBB text, which XAML converts back into a solid brush with
        // the alpha kept.
        var xaml = template.Replace("%%TRACK%%", track.ToString())
                           .Replace("%%FILL%%", fill.ToString())
                           .Replace("%%EDGE%%", edge.ToString());
        // Parsing works only because the string declares the presentation and XAML namespaces.
        // Malformed markup would throw here rather than when the style is applied.
        return (Style)System.Windows.Markup.XamlReader.Parse(xaml);
    }
}
