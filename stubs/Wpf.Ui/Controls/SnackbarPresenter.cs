// Stands in for the WPF-UI library: the notice shown at the foot of the window (icon, title,
// message) for a given time. Notices asked for while one is on screen follow in order. The look is
// in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

[TemplatePart(Name = "PART_Cartao", Type = typeof(Border))]
[TemplatePart(Name = "PART_Icone", Type = typeof(ContentPresenter))]
[TemplatePart(Name = "PART_Titulo", Type = typeof(TextBlock))]
[TemplatePart(Name = "PART_Mensagem", Type = typeof(TextBlock))]
public class SnackbarPresenter : System.Windows.Controls.Control
{
    private readonly Queue<Aviso> _fila = new();
    private readonly DispatcherTimer _relogio = new();
    private Border? _cartao;
    private ContentPresenter? _icone;
    private TextBlock? _titulo;
    private TextBlock? _mensagem;

    static SnackbarPresenter()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SnackbarPresenter), new FrameworkPropertyMetadata(typeof(SnackbarPresenter)));
    }

    public SnackbarPresenter()
    {
        _relogio.Tick += (_, _) =>
        {
            _relogio.Stop();
            MostrarProximo();
        };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _cartao = GetTemplateChild("PART_Cartao") as Border;
        _icone = GetTemplateChild("PART_Icone") as ContentPresenter;
        _titulo = GetTemplateChild("PART_Titulo") as TextBlock;
        _mensagem = GetTemplateChild("PART_Mensagem") as TextBlock;
    }

    internal void Mostrar(string titulo, string mensagem, ControlAppearance aparencia, IconElement? icone, TimeSpan tempo)
    {
        _fila.Enqueue(new Aviso(titulo, mensagem, aparencia, icone, tempo));
        if (!_relogio.IsEnabled)
        {
            MostrarProximo();
        }
    }

    private void MostrarProximo()
    {
        ApplyTemplate();
        if (_cartao is null || _icone is null || _titulo is null || _mensagem is null)
        {
            return;
        }

        if (!_fila.TryDequeue(out var aviso))
        {
            _cartao.Visibility = Visibility.Collapsed;
            _icone.Content = null;
            return;
        }

        // Sucesso em verde, atenção em amarelo; as demais aparências no fundo de cartão do tema.
        var (fundo, corIcone) = aviso.Aparencia switch
        {
            ControlAppearance.Success => ("UiSucessoSuave", "UiSucesso"),
            ControlAppearance.Caution => ("UiAtencaoSuave", "UiAtencao"),
            _ => ("UiCartao", "UiTexto")
        };
        // Only Success and Caution get their own colours in this stub; any other appearance falls
        // back to the plain card and text colours. WPF-UI's snackbar also gives other appearances,
        // such as Danger, their own colours.
        _cartao.SetResourceReference(Border.BackgroundProperty, fundo);
        _icone.SetResourceReference(TextElement.ForegroundProperty, corIcone);
        _icone.Content = aviso.Icone;
        _titulo.Text = aviso.Titulo;
        _mensagem.Text = aviso.Mensagem;
        _cartao.Visibility = Visibility.Visible;
        _relogio.Interval = aviso.Tempo;
        _relogio.Start();
    }

    private sealed record Aviso(string Titulo, string Mensagem, ControlAppearance Aparencia, IconElement? Icone, TimeSpan Tempo);
}
