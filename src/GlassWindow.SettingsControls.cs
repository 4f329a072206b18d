/*
 * Builds and styles the WPF controls for the settings UI: action buttons, labelled slider rows,
 * check boxes, accent swatches with a custom color picker, and the settings panel's background and
 * rim brushes. Styling works by parsing XAML control templates at runtime. Colors are picked from
 * EffectiveTheme(), and a parse failure is logged while the control keeps the template it had.
 * MakeSlider and MakeCheck call the style methods themselves, so callers get controls that are
 * already styled. Accent changes write cfg.accent, then call SaveConfigDebounced and
 * AnimateAccentChange in that order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;

internal partial class GlassWindow : Window
{
    /// <summary>
    /// When primary is true the button gets a tinted blue fill and border; otherwise it gets faint
    /// translucent white. The values are assigned directly, so they replace any padding or colors
    /// the caller set earlier.
    /// </summary>
    void StyleSettingsActionButton(Button button, bool primary)
    {
        button.Padding = new Thickness(14, 9, 14, 9);
        // Settings mode uses a larger font and a minimum height of 42.
        button.FontSize = appSettingsMode ? 13.5 : 12.5;
        if (appSettingsMode) button.MinHeight = 42;
        button.Foreground = brushPrimary;
        button.Background = primary ?
            new SolidColorBrush(Color.FromArgb(78, 74, 164, 207)) :
            new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
        button.BorderBrush = primary ?
            new SolidColorBrush(Color.FromArgb(115, 111, 203, 230)) :
            new SolidColorBrush(Color.FromArgb(54, 184, 204, 228));
        button.BorderThickness = new Thickness(1);
        button.Cursor = Cursors.Hand;
        // Clearing FocusVisualStyle removes the dashed keyboard-focus rectangle, which would
        // otherwise be drawn around the rounded surface.
        button.FocusVisualStyle = null;
        // The template's Border takes Background, BorderBrush, BorderThickness and Padding through
        // TemplateBinding, so the values set above show through; the corner radius is fixed at 10.
        // Triggers only dim opacity: 0.88 on hover, 0.72 when pressed and 0.48 when disabled.
        // Because the pressed trigger comes after hover, 0.72 wins while both hold.
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
            + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>"
            + "<Border x:Name='surface' Background='{TemplateBinding Background}' "
            + "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' "
            + "CornerRadius='10' Padding='{TemplateBinding Padding}'>"
            + "<ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' "
            + "VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/></Border>"
            + "<ControlTemplate.Triggers>"
            + "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='surface' Property='Opacity' Value='0.88'/></Trigger>"
            + "<Trigger Property='IsPressed' Value='True'><Setter TargetName='surface' Property='Opacity' Value='0.72'/></Trigger>"
            + "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='surface' Property='Opacity' Value='0.48'/></Trigger>"
            + "</ControlTemplate.Triggers></ControlTemplate>";
        try
        {
            // The template is parsed again on every call, so each button gets its own template
            // instance.
            button.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }
        catch (Exception ex)
        {
            Log("settings button style " + ex.Message);
        }
    }

    /// <summary>
    /// The header grid puts the label in a star column and the value in an auto column, which pins
    /// the value text to the right edge. The value TextBlock belongs to the caller, who updates it.
    /// Being a WPF element, it can sit in only one field.
    /// </summary>
    UIElement SliderField(string label, Slider s, TextBlock value)
    {
        StackPanel row = new StackPanel();
        row.Margin = new Thickness(0, 0, 0, 14);
        Grid header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock l = TB(label, 12.5, brushSecondary);
        Grid.SetColumn(l, 0);
        header.Children.Add(l);
        Grid.SetColumn(value, 1);
        header.Children.Add(value);
        row.Children.Add(header);
        // This replaces the top margin of 2 that MakeSlider set with 4, so the gap under the
        // header is the same for every field.
        s.Margin = new Thickness(0, 4, 0, 0);
        row.Children.Add(s);
        return row;
    }

    Slider MakeSlider(double min, double max, double val, double step, bool snap)
    {
        Slider s = new Slider();
        // Minimum and Maximum are set before Value so the value is coerced against the final
        // range; a val outside min..max is clamped to the nearer end.
        s.Minimum = min; s.Maximum = max; s.Value = val;
        // A large change is five steps; for example, step 0.05 gives 0.25.
        s.SmallChange = step; s.LargeChange = step * 5;
        s.TickFrequency = step; s.IsSnapToTickEnabled = snap;
        // With move-to-point on, clicking the track jumps the thumb to that spot instead of paging
        // by LargeChange.
        s.IsMoveToPointEnabled = true;
        s.Height = 36;
        s.Margin = new Thickness(0, 2, 0, 0);
        StyleSlider(s);
        return s;
    }

    CheckBox MakeCheck(string label, bool on, Action<bool> handler)
    {
        CheckBox c = new CheckBox();
        c.Content = label; c.Foreground = brushPrimary; c.FontSize = 13;
        // IsChecked is set before the handlers are attached, so the initial state does not call
        // handler. Afterwards each toggle calls it with true or false, and a null handler is
        // allowed.
        c.IsChecked = on;
        c.Height = appSettingsMode ? 38 : 30;
        c.VerticalContentAlignment = VerticalAlignment.Center;
        StyleCheckBox(c);
        c.Checked += delegate { if (handler != null) handler(true); };
        c.Unchecked += delegate { if (handler != null) handler(false); };
        return c;
    }

    // 自绘开关：圆角玻璃盒 + 勾选时浅色填充 + 勾
    void StyleCheckBox(CheckBox cb)
    {
        // The theme is read once here and the colors are baked into the XAML string, so a check
        // box styled in one theme keeps those colors until it is styled again.
        bool light = EffectiveTheme() == "light";
        string box = light ? "#14000000" : "#26FFFFFF";
        string boxB = light ? "#3D000000" : "#59FFFFFF";
        string mark = light ? "#FF1A1D24" : "#FF141821";
        string boxOn = light ? "#F2FFFFFF" : "#E6FFFFFF";
        // A 20×20 rounded box holds a glyph from Segoe MDL2 Assets at opacity 0. When checked, the
        // box lightens and the glyph shows; on hover, the box border takes the glyph color. The
        // label sits 9 pixels to the right.
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
            + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>"
            + "<StackPanel Orientation='Horizontal' Background='Transparent'>"
            + "<Border x:Name='box' Width='20' Height='20' CornerRadius='6' Background='" + box + "' "
            + "BorderBrush='" + boxB + "' BorderThickness='1'>"
            + "<TextBlock x:Name='mark' Text='&#xE73E;' FontFamily='Segoe MDL2 Assets' FontSize='11' "
            + "Foreground='" + mark + "' HorizontalAlignment='Center' VerticalAlignment='Center' Opacity='0'/></Border>"
            + "<ContentPresenter VerticalAlignment='Center' Margin='9,0,0,0'/></StackPanel>"
            + "<ControlTemplate.Triggers>"
            + "<Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='" + boxOn + "'/>"
            + "<Setter TargetName='mark' Property='Opacity' Value='1'/></Trigger>"
            + "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='" + mark + "'/></Trigger>"
            + "</ControlTemplate.Triggers></ControlTemplate>";
        try
        {
            cb.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }
        catch (Exception ex)
        {
            Log("checkstyle " + ex.Message);
        }
    }

    // 自绘滑块：圆角轨道 + 胶囊填充 + 圆形拇指
    void StyleSlider(Slider s)
    {
        // Only the thumb and the filled part follow the theme; the base track's #26FFFFFF is the
        // same in both themes.
        bool light = EffectiveTheme() == "light";
        string track = light ? "#B3242934" : "#CCFFFFFF";
        string thumb = light ? "#FF23272F" : "#FFFFFFFF";
        // The Track must be named PART_Track for Slider to find and drive it. The decrease button,
        // left of the thumb, draws the filled capsule in the track color. The increase button is
        // transparent so the base track shows. The 18-pixel thumb is a circle with a dark 6-pixel
        // dot.
        string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
            + "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>"
            + "<Grid VerticalAlignment='Center' Height='24' Background='Transparent'>"
            + "<Border Height='5' CornerRadius='2.5' Background='#26FFFFFF'/>"
            + "<Track x:Name='PART_Track' VerticalAlignment='Center'>"
            + "<Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' IsTabStop='False' Focusable='False'>"
            + "<RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='5' CornerRadius='2.5' Background='" + track + "'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>"
            + "<Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' IsTabStop='False' Focusable='False'>"
            + "<RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>"
            + "<Track.Thumb><Thumb Width='18' Height='18'><Thumb.Template><ControlTemplate TargetType='Thumb'>"
            + "<Grid><Ellipse Fill='" + thumb + "'/><Ellipse Width='6' Height='6' Fill='#80202430' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>"
            + "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb>"
            + "</Track></Grid></ControlTemplate>";
        try
        {
            s.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }
        catch (Exception ex)
        {
            Log("sliderstyle " + ex.Message);
        }
    }

    UIElement AccentSwatches()
    {
        // Each swatch is a 34-pixel circle. After the 2-pixel ring and 4-pixel padding, the gem
        // inside is 22 pixels, and its radius of 12 keeps it round.
        string[] presets = { "#7CC7FF", "#B9A3FF", "#7CFFC7", "#FFB37C", "#FF7CC7", "#FFE07C" };
        WrapPanel wp = new WrapPanel();
        for (int i = 0; i < presets.Length; i++)
        {
            // hex is a fresh local on every pass, so each click delegate captures its own preset
            // rather than the shared loop index.
            string hex = presets[i];
            Color c = ParseColor(hex);
            Border b = new Border();
            b.Width = 34; b.Height = 34; b.CornerRadius = new CornerRadius(17);
            b.Margin = new Thickness(0, 0, 10, 10);
            b.BorderThickness = new Thickness(2);
            // The preset equal to cfg.accent, ignoring case, gets a near-opaque white ring. The
            // others get a fully transparent ring of the same thickness, so selection does not
            // shift the layout.
            b.BorderBrush = string.Equals(hex, cfg.accent, StringComparison.OrdinalIgnoreCase)
                ? new SolidColorBrush(Color.FromArgb(225, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            b.Background = Brushes.Transparent;
            b.Padding = new Thickness(4);
            b.Cursor = Cursors.Hand;
            Border gem = new Border();
            gem.CornerRadius = new CornerRadius(12);
            System.Windows.Media.LinearGradientBrush gb = new System.Windows.Media.LinearGradientBrush();
            gb.StartPoint = new System.Windows.Point(0, 0); gb.EndPoint = new System.Windows.Point(1, 1);
            gb.GradientStops.Add(new System.Windows.Media.GradientStop(c, 0));
            gb.GradientStops.Add(new System.Windows.Media.GradientStop(MixUp(c), 1));
            gem.Background = gb;
            b.Child = gem;
            b.MouseLeftButtonUp += delegate
            {
                // Clicking the preset that is already selected returns early, skipping the save
                // and the animation.
                if (string.Equals(hex, cfg.accent, StringComparison.OrdinalIgnoreCase)) return;
                cfg.accent = hex;
                SaveConfigDebounced();
                AnimateAccentChange();
            };
            wp.Children.Add(b);
        }
        // 自定义颜色：打开 Windows 取色面板，可选任意颜色
        Button custom = new Button();
        custom.Content = T("自定义颜色…", "Custom color…");
        custom.Margin = new Thickness(0, 0, 8, 10);
        custom.Padding = new Thickness(12, 6, 12, 6);
        // This call resets the padding to 14,9,14,9, replacing the 12,6 set just above.
        StyleSettingsActionButton(custom, false);
        custom.Click += delegate
        {
            System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog();
            dlg.AllowFullOpen = true; dlg.FullOpen = true;
            // The dialog is seeded with the current accent's RGB; alpha is dropped.
            dlg.Color = System.Drawing.Color.FromArgb(accentColor.R, accentColor.G, accentColor.B);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The choice is written as uppercase #RRGGBB with the invariant culture, the same
                // form as the presets. For example, R=124, G=199, B=255 gives "#7CC7FF", which
                // then matches that preset swatch. Cancelling changes nothing.
                cfg.accent = string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", dlg.Color.R, dlg.Color.G, dlg.Color.B);
                SaveConfigDebounced();
                AnimateAccentChange();
            }
            dlg.Dispose();
        };
        wp.Children.Add(custom);
        return wp;
    }

    Brush AppSettingsSurface()
    {
        bool light = EffectiveTheme() == "light";
        System.Windows.Media.LinearGradientBrush bg = new System.Windows.Media.LinearGradientBrush();
        bg.StartPoint = new System.Windows.Point(0, 0); bg.EndPoint = new System.Windows.Point(1, 1);
        // The light theme is checked first, so appStyle "minimal" affects only the dark theme.
        // Minimal gets a more opaque grey, and other dark styles get a more translucent blue.
        if (light)
        {
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(236, 250, 252, 255), 0));
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(226, 235, 241, 251), 1));
        }
        else if (cfg.appStyle == "minimal")
        {
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(240, 35, 40, 49), 0));
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(232, 28, 32, 40), 1));
        }
        else
        {
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(218, 30, 42, 61), 0));
            bg.GradientStops.Add(new System.Windows.Media.GradientStop(Color.FromArgb(210, 17, 23, 36), 1));
        }
        return bg;
    }

    Brush AppSettingsRim()
    {
        // The rim is the accent color at alpha 132 of 255 in the light theme, about 52%, and 86 in
        // the dark theme, about 34%.
        return new SolidColorBrush(Color.FromArgb(EffectiveTheme() == "light" ? (byte)132 : (byte)86, accentColor.R, accentColor.G, accentColor.B));
    }
}
