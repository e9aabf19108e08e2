// Stands in for the WPF-UI library: a window painted with the theme's colours whose content can
// take the place of the system title bar (a TitleBar inside it then moves, sizes and closes it).
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new FrameworkPropertyMetadata(false, (d, _) => ((FluentWindow)d).AplicarMoldura()));

    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
        new FrameworkPropertyMetadata(WindowBackdropType.None));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "UiFundo");
        SetResourceReference(ForegroundProperty, "UiTexto");
    }

    /// <summary>Verdadeiro: sem barra de título do sistema; a borda continua redimensionando.</summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    /// <summary>Fundo pedido; a janela pinta o fundo sólido do tema (recurso UiFundo).</summary>
    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        AplicarMoldura();
    }

    private void AplicarMoldura()
    {
        if (!ExtendsContentIntoTitleBar)
        {
            WindowChrome.SetWindowChrome(this, null);
            return;
        }

        if (WindowChrome.GetWindowChrome(this) is null)
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false
            });
        }

        // Maximizada sem a barra do sistema, a janela passa da tela pela largura da borda de
        // redimensionamento mais a borda acolchoada (4); esta folga mantém o conteúdo à vista.
        var borda = SystemParameters.WindowResizeBorderThickness;
        BorderThickness = WindowState == WindowState.Maximized
            ? new Thickness(borda.Left + 4, borda.Top + 4, borda.Right + 4, borda.Bottom + 4)
            : new Thickness(0);
    }
}
