// Stands in for the WPF-UI library: the light/dark theme of the application and its accent colour.
// The colours live in Application resources (the ThemesDictionary merged in App.xaml and the
// accent keys written by ApplicationAccentColorManager) and the controls use them as
// DynamicResource, so a change shows at once.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark
}

public static class ApplicationThemeManager
{
    private static ApplicationTheme _aplicado = ApplicationTheme.Light;

    /// <summary>Aplica o tema claro ou escuro que o Windows usa para os aplicativos.</summary>
    public static void ApplySystemTheme()
    {
        // AppsUseLightTheme = 0 quer dizer tema escuro; sem o valor, o Windows usa o claro.
        var claro = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1);
        _aplicado = claro is 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
        foreach (var dicionario in DicionariosDeTema())
        {
            dicionario.Theme = _aplicado;
        }
    }

    /// <summary>Tema do ThemesDictionary do aplicativo (ou o último aplicado, se não houver).</summary>
    public static ApplicationTheme GetAppTheme() =>
        DicionariosDeTema().FirstOrDefault()?.Theme ?? _aplicado;

    private static IEnumerable<ThemesDictionary> DicionariosDeTema() =>
        Application.Current?.Resources.MergedDictionaries.OfType<ThemesDictionary>() ?? [];
}

public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Grava a cor de destaque nos recursos do aplicativo: UiDestaque (no tema escuro, clareada
    /// para contrastar com o fundo) e UiDestaqueTexto (preto ou branco, o que se lê melhor sobre
    /// ela). A cor vai sempre para os recursos e as bordas das janelas não mudam, com qualquer
    /// valor dos dois últimos parâmetros.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme,
        bool useAccentForWindowBorder, bool updateAccentResources)
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        var destaque = applicationTheme == ApplicationTheme.Dark ? Misturar(systemAccent, Colors.White, 0.3) : systemAccent;
        // Luminância relativa aproximada (pesos do olho para R, G e B).
        var luminancia = ((0.299 * destaque.R) + (0.587 * destaque.G) + (0.114 * destaque.B)) / 255;
        app.Resources["UiDestaque"] = Congelado(destaque);
        app.Resources["UiDestaqueTexto"] = Congelado(luminancia > 0.6 ? Colors.Black : Colors.White);
    }

    private static Color Misturar(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + ((b.R - a.R) * t)),
        (byte)(a.G + ((b.G - a.G) * t)),
        (byte)(a.B + ((b.B - a.B) * t)));

    private static SolidColorBrush Congelado(Color cor)
    {
        var pincel = new SolidColorBrush(cor);
        pincel.Freeze();
        return pincel;
    }
}
