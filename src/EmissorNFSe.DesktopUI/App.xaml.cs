/*
 * Turns the brand options into frozen brushes and a display name in the application resources,
 * then applies the system theme with the brand colour as accent. OnStartup installs a handler for
 * unhandled UI exceptions and applies the same theme and accent. Both paths read the shared
 * _corPrincipal field, so the startup accent uses the brand colour only if AplicarMarca ran before
 * OnStartup; otherwise it uses CorPadrao.
 */
using System;
using System.Windows;
using System.Windows.Media;
using EmissorNFSe.DesktopUI.Branding;
using Serilog;
using Wpf.Ui.Appearance;

namespace EmissorNFSe.DesktopUI;

public partial class App : Application
{
    /// <summary>Azul usado quando a marca não traz cor válida.</summary>
    internal static readonly Color CorPadrao = Color.FromRgb(0x0F, 0x6C, 0xBD);

    /// <summary>Cor da marca efetiva.</summary>
    private Color _corPrincipal = CorPadrao;

    public App(IServiceProvider services) => Services = services;

    public IServiceProvider Services { get; }

    /// <summary>Aplica as cores e o nome da marca aos recursos do aplicativo.</summary>
    public void AplicarMarca(BrandingOptions branding)
    {
        ArgumentNullException.ThrowIfNull(branding);
        // The current colour is the fallback, so an invalid value keeps the last valid brand
        // colour, which starts as CorPadrao.
        _corPrincipal = Cor(branding.CorPrincipal, _corPrincipal);
        var destaque = Cor(branding.CorDestaque, Color.FromRgb(0xF2, 0x8C, 0x28));
        // Variante escurecida da cor da marca, base do degradê das faixas.
        var escura = Misturar(_corPrincipal, Colors.Black, 0.45);

        Resources["MarcaPrincipal"] = Congelar(new SolidColorBrush(_corPrincipal));
        Resources["MarcaEscura"] = Congelar(new SolidColorBrush(escura));
        Resources["MarcaDestaque"] = Congelar(new SolidColorBrush(destaque));
        // An alpha of 31 out of 255 gives a translucent tint of the brand colour, about 12%
        // opacity.
        Resources["MarcaSuave"] = Congelar(
            new SolidColorBrush(Color.FromArgb(31, _corPrincipal.R, _corPrincipal.G, _corPrincipal.B)));
        // The gradient runs diagonally from top-left to bottom-right: the dark variant at 0, the
        // brand colour at 65%, and a slightly lightened colour at the end.
        Resources["MarcaGradiente"] = Congelar(new LinearGradientBrush(
            [
                new GradientStop(escura, 0),
                new GradientStop(_corPrincipal, 0.65),
                new GradientStop(Misturar(_corPrincipal, Colors.White, 0.12), 1)
            ],
            new Point(0, 0), new Point(1, 1)));
        // Fundo de seleção na cor da marca.
        Resources["SelecaoFundo"] = Congelar(new SolidColorBrush(_corPrincipal));
        // When no office name is set, the application name is shown instead.
        Resources["NomeEscritorio"] = branding.NomeEscritorio ?? branding.NomeAplicativo;

        // Tema do sistema com a cor de realce da marca.
        ApplicationThemeManager.ApplySystemTheme();
        ApplicationAccentColorManager.Apply(_corPrincipal,
            ApplicationThemeManager.GetAppTheme(), useAccentForWindowBorder: false,
            updateAccentResources: false);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Erro não tratado na interface");
            // Marking the exception handled keeps the dispatcher running, so the window stays open
            // after the error.
            args.Handled = true;
            // In verification mode the error is recorded rather than shown, because a modal box
            // would block the unattended run.
            if (Servicos.VerificacaoTelas.Ativa)
            {
                Servicos.VerificacaoTelas.RegistrarErro("Interface", args.Exception);
                return;                     // a verificação automática deve seguir adiante
            }
            MessageBox.Show(
                "Ocorreu um erro inesperado nesta tela, mas o aplicativo continua funcionando.\n\n" +
                args.Exception.Message +
                "\n\nSe repetir, envie ao escritório o arquivo de log da pasta \"logs\".",
                "Emissor NFS-e", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        // O tema escuro/claro segue o sistema.
        ApplicationThemeManager.ApplySystemTheme();
        ApplicationAccentColorManager.Apply(_corPrincipal,
            ApplicationThemeManager.GetAppTheme(), useAccentForWindowBorder: false,
            updateAccentResources: false);
    }

    /// <summary>Cor "#RRGGBB"; valor inválido usa o padrão.</summary>
    internal static Color Cor(string? hex, Color padrao)
    {
        try
        {
            // Null or blank input returns the default. Unparseable text makes ColorConverter throw
            // a FormatException, which also returns the default.
            return string.IsNullOrWhiteSpace(hex) ? padrao : (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (FormatException)
        {
            return padrao;
        }
    }

    /// <summary>
    /// Interpolates each channel linearly and truncates with the byte cast. For example, 0xBD (189)
    /// mixed with black at 0.45 gives 189 − 85.05 = 103.95, which becomes 103.
    /// </summary>
    private static Color Misturar(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + ((b.R - a.R) * t)),
        (byte)(a.G + ((b.G - a.G) * t)),
        (byte)(a.B + ((b.B - a.B) * t)));

    private static T Congelar<T>(T f)
        where T : Freezable
    {
        // A frozen Freezable can no longer be modified, so reapplying the brand replaces each
        // resource with a new brush.
        f.Freeze();
        return f;
    }
}
