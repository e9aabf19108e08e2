// Stands in for the WPF-UI library: the dictionary of theme colours merged in App.xaml
// (<ui:ThemesDictionary Theme="Light" />). Changing Theme rewrites its brushes in place.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>
/// Fills itself with frozen brushes from a fixed palette, using dark colours only for Dark and
/// light ones otherwise, unlike WPF-UI, which loads a theme XAML dictionary through Source.
/// </summary>
public class ThemesDictionary : ResourceDictionary
{
    // Chave, cor no tema claro, cor no tema escuro.
    private static readonly (string Chave, string Claro, string Escuro)[] Paleta =
    [
        ("UiFundo", "#F3F3F3", "#202020"),
        ("UiPainel", "#EBEBEB", "#1C1C1C"),
        ("UiCartao", "#FFFFFF", "#2B2B2B"),
        ("UiControle", "#FFFFFF", "#2D2D2D"),
        ("UiControleRealce", "#E6E6E6", "#3A3A3A"),
        ("UiControleBorda", "#D1D1D1", "#454545"),
        ("UiTexto", "#1B1B1B", "#FFFFFF"),
        ("UiTextoSecundario", "#5F5F5F", "#C5C5C5"),
        ("UiCamada", "#66000000", "#99000000"),
        ("UiDestaque", "#005FB8", "#60CDFF"),
        ("UiDestaqueTexto", "#FFFFFF", "#000000"),
        ("UiSucesso", "#0F7B0F", "#6CCB5F"),
        ("UiSucessoSuave", "#DFF6DD", "#393D1B"),
        ("UiAtencao", "#9D5D00", "#FCE100"),
        ("UiAtencaoSuave", "#FFF4CE", "#433519"),
        ("UiFecharRealce", "#C42B1C", "#C42B1C")
    ];

    private ApplicationTheme _tema;

    public ThemesDictionary()
    {
        Preencher();
    }

    public ApplicationTheme Theme
    {
        get => _tema;
        set
        {
            _tema = value;
            Preencher();
        }
    }

    private void Preencher()
    {
        foreach (var (chave, claro, escuro) in Paleta)
        {
            var pincel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_tema == ApplicationTheme.Dark ? escuro : claro));
            pincel.Freeze();
            this[chave] = pincel;
        }
    }
}
