// Stands in for the WPF-UI library: the title bar drawn inside a window whose content extends into
// the title bar: icon, title, minimise/maximise/close buttons, drag to move, double click to
// maximise. The look is in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

[TemplatePart(Name = "PART_Minimizar", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Maximizar", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Fechar", Type = typeof(ButtonBase))]
public class TitleBar : System.Windows.Controls.Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(TitleBar), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(true));

    /// <summary>
    /// WPF-UI's TitleBar also has properties such as ShowClose and ShowHelp, which this stub lacks,
    /// so the close button here cannot be hidden through a property.
    /// </summary>
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(true));

    // Glifos de legenda da fonte de ícones: maximizar e restaurar.
    private const string GlifoMaximizar = "\uE922";
    private const string GlifoRestaurar = "\uE923";

    private ButtonBase? _maximizar;
    private Window? _janela;

    static TitleBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
    }

    public TitleBar()
    {
        Loaded += (_, _) =>
        {
            if (_janela is null && Window.GetWindow(this) is { } janela)
            {
                _janela = janela;
                janela.StateChanged += (_, _) => AtualizarGlifo();
                AtualizarGlifo();
            }
        };
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Minimizar") is ButtonBase minimizar)
        {
            minimizar.Click += (_, _) =>
            {
                if (Window.GetWindow(this) is { } janela)
                {
                    janela.WindowState = WindowState.Minimized;
                }
            };
        }

        _maximizar = GetTemplateChild("PART_Maximizar") as ButtonBase;
        if (_maximizar is not null)
        {
            _maximizar.Click += (_, _) => AlternarMaximizar();
        }

        if (GetTemplateChild("PART_Fechar") is ButtonBase fechar)
        {
            fechar.Click += (_, _) => Window.GetWindow(this)?.Close();
        }

        AtualizarGlifo();
    }

    /// <summary>Arrastar a barra move a janela; clique duplo maximiza ou restaura.</summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } janela)
        {
            return;
        }

        e.Handled = true;
        if (e.ClickCount == 2)
        {
            AlternarMaximizar();
        }
        else
        {
            // Moving relies only on Window.DragMove here. WPF-UI's TitleBar hooks the window's
            // hit-test messages instead, which also gives the Windows 11 snap-layout flyout on the
            // maximise button.
            janela.DragMove();
        }
    }

    private void AlternarMaximizar()
    {
        if (Window.GetWindow(this) is not { } janela || !ShowMaximize ||
            janela.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
        {
            return;
        }

        janela.WindowState = janela.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void AtualizarGlifo()
    {
        if (_maximizar is not null)
        {
            _maximizar.Content = _janela?.WindowState == WindowState.Maximized ? GlifoRestaurar : GlifoMaximizar;
        }
    }
}
