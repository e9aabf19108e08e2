/*
 * Wraps the Wpf.Ui content-dialog and snackbar services, both injected at construction, into the
 * app's own notices and prompts: timed toasts, an OK alert, a confirmation, a fiscal-error dialog
 * that can copy its text, an e-mail prompt that re-asks until the input is valid, and a text or
 * password prompt. Each modal method awaits the dialog and treats only ContentDialogResult.Primary
 * as acceptance, so closing or cancelling counts as declining.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using Wpf.Ui.Tray.Controls;
using EmissorNFSe.Domain.Fiscal;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Janelas e avisos do app, com a identidade visual do Fluent (Wpf.Ui), dentro da própria
/// janela aberta.
/// </summary>
public sealed class Dialogos
{
    /// <summary>
    /// Dialog service behind every modal method here, including the "invalid e-mail" alert inside
    /// PedirEmailAsync.
    /// </summary>
    private readonly IContentDialogService dialogos;
    /// <summary>
    /// Used only by Sucesso and Aviso, which differ in appearance, icon and duration (6 versus 8
    /// seconds).
    /// </summary>
    private readonly ISnackbarService snackbar;

    public Dialogos(IContentDialogService dialogos, ISnackbarService snackbar)
    {
        this.dialogos = dialogos;
        this.snackbar = snackbar;
    }

    /// <summary>Aviso verde no pé da janela.</summary>
    public void Sucesso(string titulo, string texto)
        => snackbar.Show(titulo, texto, ControlAppearance.Success,
            new SymbolIcon(SymbolRegular.CheckmarkCircle24), TimeSpan.FromSeconds(6));

    /// <summary>Aviso amarelo no pé da janela.</summary>
    public void Aviso(string titulo, string texto)
        => snackbar.Show(titulo, texto, ControlAppearance.Caution,
            new SymbolIcon(SymbolRegular.Warning24), TimeSpan.FromSeconds(8));

    /// <summary>Caixa de alerta, só com o botão OK.</summary>
    public Task<ContentDialogResult> AlertaAsync(string titulo, string texto)
        => dialogos.ShowAlertAsync(titulo, texto, "OK");

    /// <summary>Pergunta com dois botões; devolve true se o usuário confirmou.</summary>
    public async Task<bool> ConfirmarAsync(string titulo, string texto, string botao = "Confirmar")
        => await dialogos.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = titulo,
            Content = texto,
            PrimaryButtonText = botao,
            CloseButtonText = "Cancelar"
        }) == ContentDialogResult.Primary;

    /// <summary>
    /// Erro fiscal em caixa de alerta: a explicação primeiro, o que fazer, o detalhe técnico
    /// à parte e um botão para copiar tudo.
    /// </summary>
    public async Task ErroFiscalAsync(MensagemAmigavel m)
    {
        // MaxWidth 520 makes long explanations wrap instead of widening the dialog.
        StackPanel corpo = new() { MaxWidth = 520 };
        corpo.Children.Add(new System.Windows.Controls.TextBlock { Text = m.Explicacao, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        corpo.Children.Add(new System.Windows.Controls.TextBlock { Text = "O que fazer: " + m.OQueFazer, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
        // The technical section appears only when the detail has non-whitespace text; the copied
        // text at the end includes the detail either way.
        if (!string.IsNullOrWhiteSpace(m.DetalheTecnico))
        {
            corpo.Children.Add(new System.Windows.Controls.TextBlock { Text = "Detalhe técnico:", Margin = new Thickness(0, 12, 0, 2), Opacity = 0.7 });
            // A read-only TextBox rather than a TextBlock, so the detail can be selected, and it
            // scrolls once taller than 120.
            corpo.Children.Add(new System.Windows.Controls.TextBox { Text = m.DetalheTecnico, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }

        // Here the primary button copies instead of confirming; "Fechar" just dismisses with
        // nothing else done.
        ContentDialogResult resultado = await dialogos.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = m.Titulo,
            Content = corpo,
            PrimaryButtonText = "Copiar detalhes",
            CloseButtonText = "Fechar"
        });

        if (resultado == ContentDialogResult.Primary)
        {
            // Copied layout is title, explanation, what to do, a blank line, then the technical
            // detail.
            Clipboard.SetText($"{m.Titulo}\n{m.Explicacao}\n{m.OQueFazer}\n\n{m.DetalheTecnico}");
        }
    }

    /// <summary>
    /// Caixa de e-mail: a lista de destinos e a mensagem. Mensagem em branco volta null.
    /// </summary>
    public async Task<(string Destinos, string? Mensagem)?> PedirEmailAsync(string titulo, string emailSugerido)
    {
        // These controls and the panel are built once, outside the loop, so the user's typing
        // survives an invalid attempt and reappears in the next dialog.
        TextBox destinos = new() { Text = emailSugerido ?? string.Empty, PlaceholderText = "cliente@empresa.com.br", Margin = new Thickness(0, 4, 0, 12) };
        TextBox mensagem = new() { PlaceholderText = "Mensagem (opcional). Em branco, vai o texto padrão com número, valor e chave da nota.", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 70, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) };

        // Fixed width 440 keeps the dialog from resizing as the user types.
        StackPanel painel = new() { Width = 440 };
        painel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Enviar para (separe vários com vírgula)", Opacity = 0.75 });
        painel.Children.Add(destinos);
        painel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Mensagem", Opacity = 0.75 });
        painel.Children.Add(mensagem);
        painel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "O PDF (DANFSe) e o XML vão anexados, enviados pelo site do escritório.",
            Opacity = 0.6, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap
        });

        // Repeats until the user cancels (returns null) or enters an acceptable list (returns the
        // tuple).
        while (true)
        {
            // The closed dialog still holds the panel as its content; it lets go before the next one.
            if (LogicalTreeHelper.GetParent(painel) is ContentControl anterior) anterior.Content = null;
            ContentDialogResult resultado = await dialogos.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
            {
                Title = titulo,
                Content = painel,
                PrimaryButtonText = "Enviar",
                CloseButtonText = "Cancelar"
            });
            if (resultado != ContentDialogResult.Primary)
            {
                return null;
            }

            string[] lista = destinos.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Accepts 1 to 5 addresses, each matching EmailValido's simple pattern; an empty field
            // or a sixth address fails.
            if (lista.Length > 0 && lista.Length <= 5 && lista.All(EmailValido))
            {
                // Addresses are rejoined with ", " whatever separator was typed; a blank or
                // whitespace-only message comes back as null, otherwise the message text is
                // returned as typed.
                return (string.Join(", ", lista), string.IsNullOrWhiteSpace(mensagem.Text) ? null : mensagem.Text);
            }

            // After this alert closes, the loop shows the e-mail dialog again with the same panel
            // and contents.
            await dialogos.ShowAlertAsync("E-mail inválido", "Informe de 1 a 5 e-mails válidos, separados por vírgula.", "OK");
        }
    }

    /// <summary>Checagem simples do formato.</summary>
    private static bool EmailValido(string s)
        => System.Text.RegularExpressions.Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>Pede um texto. <c>senha</c> esconde o que for digitado.</summary>
    public async Task<string?> PedirTextoAsync(string titulo, string rotulo, bool senha = false)
    {
        // PasswordBox masks input when senha is true; otherwise a multi-line TextBox that accepts
        // Enter.
        Control campo = senha
            ? new Wpf.Ui.Controls.PasswordBox { PlaceholderText = rotulo }
            : new Wpf.Ui.Controls.TextBox { PlaceholderText = rotulo, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 60 };

        ContentDialogResult resultado = await dialogos.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions
        {
            Title = titulo,
            Content = campo,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancelar"
        });

        // Cancel or close returns null, which callers can tell apart from an empty string typed
        // and confirmed.
        if (resultado != ContentDialogResult.Primary)
        {
            return null;
        }

        // Reads Password or Text according to which control was chosen above.
        return campo is Wpf.Ui.Controls.PasswordBox p ? p.Password : ((Wpf.Ui.Controls.TextBox)campo).Text;
    }
}
