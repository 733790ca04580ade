/*
 * Sets up the application's look before any window exists, then opens the main window. Initialize
 * stacks the Fluent base theme, the TreeDataGrid and DataGrid Fluent styles, forces the light
 * variant, replaces the accent colour resources, and appends compact sizing styles.
 * OnFrameworkInitializationCompleted runs after Initialize, so the window is built with all of
 * these in place.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Layout;

namespace Selvirio.Rtdb.Ua.Explorer;

public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Later entries in Styles take precedence over earlier ones, so the grid styles sit on top
        // of the Fluent base. The first URI is the base for resolving the avares source.
        Styles.Add(new StyleInclude(new System.Uri("avares://Selvirio.Rtdb.Ua.Explorer/"))
            { Source = new System.Uri("avares://Avalonia.Controls.TreeDataGrid/Themes/Fluent.axaml") });
        Styles.Add(new StyleInclude(new System.Uri("avares://Selvirio.Rtdb.Ua.Explorer/"))
            { Source = new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });

        // Flat light theme with a single blue accent.
        RequestedThemeVariant = ThemeVariant.Light;
        var accent = Color.FromRgb(0x00, 0x57, 0xB8);
        // The Light1–3 shades step toward white and Dark1–3 toward black from this base, so every
        // accent variant stays in one blue family.
        Resources["SystemAccentColor"] = accent;
        Resources["SystemAccentColorLight1"] = Color.FromRgb(0x3d, 0x7e, 0xc9);
        Resources["SystemAccentColorLight2"] = Color.FromRgb(0x7b, 0xa6, 0xdc);
        Resources["SystemAccentColorLight3"] = Color.FromRgb(0xb8, 0xd1, 0xf0);
        Resources["SystemAccentColorDark1"] = Color.FromRgb(0x00, 0x45, 0x93);
        Resources["SystemAccentColorDark2"] = Color.FromRgb(0x00, 0x33, 0x6d);
        Resources["SystemAccentColorDark3"] = Color.FromRgb(0x00, 0x22, 0x48);

        // Compact density: smaller type and trimmed padding.
        Styles.Add(Compact<TabItem>(
            new Setter(TemplatedControl.FontSizeProperty, 12.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 3))));
        // These styles are added after the themes, so their setters win over the theme values for
        // the same properties.
        Styles.Add(Compact<ListBoxItem>(
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3))));
        Styles.Add(Compact<Button>(
            new Setter(Layoutable.MinHeightProperty, 28.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 3, 10, 4))));
        Styles.Add(Compact<TextBox>(
            new Setter(Layoutable.MinHeightProperty, 28.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3, 6, 4))));
    }

    /// <summary>
    /// OfType matches only controls whose exact type is T, so subclasses of TabItem, Button and the
    /// others keep the theme's own sizes.
    /// </summary>
    private static Style Compact<T>(params Setter[] setters) where T : Control
    {
        var style = new Style(x => x.OfType<T>());
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A window is created only under the classic desktop lifetime. Under any other
            // lifetime, nothing is shown.
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
