// Stands in for the WPF-UI library: the in-window dialog. The host covers the window with a dimmed
// layer and shows one dialog at a time (title, content, primary and close buttons); a dialog asked
// for while another is open waits its turn. The look is in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls;

/// <summary>O que um diálogo simples mostra.</summary>
public class SimpleContentDialogCreateOptions
{
    public string Title { get; set; } = string.Empty;

    /// <summary>Texto (quebrado em linhas) ou elemento mostrado no corpo do diálogo.</summary>
    public object? Content { get; set; }

    /// <summary>Texto do botão principal; vazio, o botão não aparece.</summary>
    public string PrimaryButtonText { get; set; } = string.Empty;

    public string CloseButtonText { get; set; } = string.Empty;
}

[TemplatePart(Name = "PART_Titulo", Type = typeof(TextBlock))]
[TemplatePart(Name = "PART_Conteudo", Type = typeof(ContentPresenter))]
[TemplatePart(Name = "PART_Primario", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Fechar", Type = typeof(ButtonBase))]
public class ContentDialogHost : System.Windows.Controls.Control
{
    private TextBlock? _titulo;
    private ContentPresenter? _conteudo;
    private ButtonBase? _primario;
    private ButtonBase? _fechar;
    private TaskCompletionSource<ContentDialogResult>? _resposta;
    private Task _vez = Task.CompletedTask;

    static ContentDialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialogHost), new FrameworkPropertyMetadata(typeof(ContentDialogHost)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _titulo = GetTemplateChild("PART_Titulo") as TextBlock;
        _conteudo = GetTemplateChild("PART_Conteudo") as ContentPresenter;
        _primario = GetTemplateChild("PART_Primario") as ButtonBase;
        _fechar = GetTemplateChild("PART_Fechar") as ButtonBase;
        if (_primario is not null)
        {
            _primario.Click += (_, _) => Responder(ContentDialogResult.Primary);
        }

        if (_fechar is not null)
        {
            _fechar.Click += (_, _) => Responder(ContentDialogResult.None);
        }
    }

    /// <summary>Mostra o diálogo e devolve o botão escolhido quando ele fecha.</summary>
    internal async Task<ContentDialogResult> MostrarAsync(SimpleContentDialogCreateOptions opcoes)
    {
        ArgumentNullException.ThrowIfNull(opcoes);
        var minhaVez = new TaskCompletionSource();
        var anterior = _vez;
        _vez = minhaVez.Task;
        await anterior;
        try
        {
            ApplyTemplate();
            if (_titulo is null || _conteudo is null || _primario is null || _fechar is null)
            {
                throw new InvalidOperationException("O modelo do ContentDialogHost não tem as partes do diálogo.");
            }

            _titulo.Text = opcoes.Title;
            _conteudo.Content = opcoes.Content is string texto
                ? new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap }
                : opcoes.Content;
            _primario.Content = opcoes.PrimaryButtonText;
            _primario.Visibility = string.IsNullOrEmpty(opcoes.PrimaryButtonText) ? Visibility.Collapsed : Visibility.Visible;
            _fechar.Content = opcoes.CloseButtonText;
            _resposta = new TaskCompletionSource<ContentDialogResult>();
            Visibility = Visibility.Visible;

            // Depois do layout, o foco vai para o primeiro campo do conteúdo ou, sem campo, para o
            // botão de fechar, e sai da página que ficou por baixo.
            var fechar = _fechar;
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                (PrimeiroFocavel(_conteudo) ?? fechar).Focus());

            var resultado = await _resposta.Task;

            // Solta o conteúdo, que pode ser mostrado de novo num próximo diálogo.
            _conteudo.Content = null;
            Visibility = Visibility.Collapsed;
            return resultado;
        }
        finally
        {
            minhaVez.SetResult();
        }
    }

    private static UIElement? PrimeiroFocavel(DependencyObject raiz)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);
            if (filho is UIElement { Focusable: true, IsEnabled: true, IsVisible: true } elemento)
            {
                return elemento;
            }

            if (PrimeiroFocavel(filho) is { } achado)
            {
                return achado;
            }
        }

        return null;
    }

    private void Responder(ContentDialogResult resultado)
    {
        var resposta = _resposta;
        _resposta = null;
        resposta?.TrySetResult(resultado);
    }
}
