/*
 * Renders a named vector icon with a chosen size and color. Each change to the name, color, size,
 * foreground or theme, and each load, rebuilds the content from scratch: a 24-unit canvas holding
 * one path, scaled by a Viewbox to the requested size. The path is filled from the hex color when
 * it resolves to a brush, and from the control's Foreground otherwise.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Talvino.App.Controls;

public sealed class VaultIconView : ContentControl
{
    public static readonly DependencyProperty IconNameProperty =
        DependencyProperty.Register(
            nameof(IconName),
            typeof(string),
            typeof(VaultIconView),
            new PropertyMetadata(null, OnIconPropertyChanged));

    public static readonly DependencyProperty IconColorProperty =
        DependencyProperty.Register(
            nameof(IconColor),
            typeof(string),
            typeof(VaultIconView),
            new PropertyMetadata(null, OnIconPropertyChanged));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(
            nameof(IconSize),
            typeof(double),
            typeof(VaultIconView),
            new PropertyMetadata(16d, OnIconPropertyChanged));

    public string? IconName
    {
        get => (string?)GetValue(IconNameProperty);
        set => SetValue(IconNameProperty, value);
    }

    public string? IconColor
    {
        get => (string?)GetValue(IconColorProperty);
        set => SetValue(IconColorProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public VaultIconView()
    {
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        RegisterPropertyChangedCallback(Control.ForegroundProperty, (_, _) => UpdateVisual());
        ActualThemeChanged += (_, _) => UpdateVisual();
        Loaded += (_, _) => UpdateVisual();
        UpdateVisual();
    }

    /// <summary>
    /// All three icon properties share this callback, so a change to any one of them redraws the
    /// whole icon.
    /// </summary>
    private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VaultIconView view)
            view.UpdateVisual();
    }

    private void UpdateVisual()
    {
        VaultIconDefinition icon = IconCatalog.Resolve(IconName);
        // A size of zero, a negative size or NaN fails the check and falls back to the default of
        // 16.
        double size = IconSize > 0 ? IconSize : 16d;
        Path path = CreatePath(icon.PathData);
        // When the color is missing or doesn't resolve, the icon takes Foreground instead, so the
        // constructor also watches Foreground changes.
        path.Fill = ResolveBrush(IconColor) ?? Foreground;

        // Path data is drawn in a 24 by 24 space, and the Viewbox scales it uniformly, so an
        // IconSize of 48 doubles every coordinate.
        Canvas canvas = new()
        {
            Width = 24,
            Height = 24
        };
        canvas.Children.Add(path);

        Content = new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = canvas
        };
    }

    /// <summary>
    /// The Path is built from XAML markup so that the XAML loader parses the geometry text in the
    /// Data attribute.
    /// </summary>
    private static Path CreatePath(string pathData)
        => (Path)XamlReader.Load($"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{pathData}\" />");

    public static Brush? ResolveBrush(string? hexColor)
    {
        string? normalized = IconCatalog.NormalizeColorHex(hexColor);
        if (normalized is null)
            return null;

        // The normalized string is read as #RRGGBB hex pairs. For example, #1E90FF gives r 30, g
        // 144 and b 255, and alpha is always fully opaque.
        byte r = byte.Parse(normalized.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        byte g = byte.Parse(normalized.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        byte b = byte.Parse(normalized.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }
}
