using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EmissorNFSe.DesktopUI.Acesso;
using EmissorNFSe.DesktopUI.Paginas;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Verificação automática da parte visual, disparada só quando o processo nasce com
/// <c>EMISSOR_VERIFICAR</c> apontando para uma pasta. Em uso normal não tem efeito.
///
/// Abre <b>e renderiza</b> cada página do operador uma a uma, grava uma captura de cada
/// uma e o resumo em <c>resultado.txt</c>.
/// </summary>
public static class VerificacaoTelas
{
    /// <summary>Erros que fazem a verificação falhar.</summary>
    private static readonly List<string> Erros = [];

    /// <summary>
    /// Erros de <b>binding</b> registrados pelo ouvinte abaixo. São listados no
    /// <c>resultado.txt</c>, mas deliberadamente <b>não</b> contam como falha.
    /// </summary>
    private static readonly List<string> AvisosBinding = [];

    public static string? Pasta
    {
        get
        {
            var valor = Environment.GetEnvironmentVariable("EMISSOR_VERIFICAR");
            // An empty variable counts as unset, just like a missing one.
            if (valor is null || valor.Length == 0)
                return null;
            return valor;
        }
    }

    public static bool BancoNovo { get; set; }

    /// <summary>
    /// The check runs only when a folder is named and BancoNovo is true.
    /// </summary>
    public static bool Ativa => Pasta is not null && BancoNovo;

    /// <summary>Telas percorridas, na ordem.</summary>
    public static readonly Type[] Telas =
    [
        typeof(EmitirPage),
        typeof(EmitidasPage),
        typeof(TomadasPage),
        typeof(ClientesPage),
        typeof(OnboardingPage),
        typeof(ServicosPage),
        typeof(CanaisPage),
        typeof(CarteiraPage),
        typeof(LotePage),
    ];

    /// <summary>
    /// Only one level of inner exception goes into the message.
    /// </summary>
    public static void RegistrarErro(string onde, Exception ex)
    {
        var interna = ex.InnerException;
        Erros.Add($"{onde}: {ex.GetType().Name}: {ex.Message}" +
            (interna is not null ? " → " + interna.GetType().Name + ": " + interna.Message : string.Empty));
    }

    /// <summary>
    /// Lets a failed start still leave a FALHOU result file. Does nothing when no folder is named.
    /// </summary>
    public static void RegistrarFatal(Exception ex)
    {
        var pasta = Pasta;
        if (pasta is null)
            return;
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "resultado.txt"), $"FALHOU\nFalha fatal na inicialização: {ex}\n");
    }

    public static async Task ExecutarAsync(Window janela, Wpf.Ui.Controls.NavigationView navegacao, AppState estado)
    {
        // Callers must check Ativa first. With no folder, CreateDirectory throws here.
        var pasta = Pasta!;
        Directory.CreateDirectory(pasta);

        // Only binding errors reach the listener, so warnings and info messages are never
        // collected.
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(new OuvinteBinding());
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;

        // Every screen is opened and captured in office mode, which shows every page.
        estado.Modo = Domain.Enums.ModoOperacao.Escritorio;
        await Ocioso();
        var linhas = new List<string>();

        foreach (var tela in Telas)
        {
            // Any error recorded while this screen is processed marks it as failed, whatever its
            // source.
            var errosAntes = Erros.Count;

            try
            {
                // A failed navigation is recorded, but the wait and the capture still run.
                if (!navegacao.Navigate(tela, null))
                    Erros.Add($"{tela.Name}: o menu não conseguiu abrir a tela.");

                await Ocioso();

                // Tempo para os cartões, as listas e os serviços de ambiente assentarem em
                // seus estados finais.
                await Task.Delay(900);

                await Ocioso();

                Capturar(janela, Path.Combine(pasta, tela.Name + ".png"));
            }
            catch (Exception erro)
            {
                RegistrarErro(tela.Name, erro);
            }

            // The trailing spaces pad OK to the width of FALHOU, so the screen names line up.
            var resultado = Erros.Count == errosAntes ? "OK    " : "FALHOU";
            linhas.Add($"{resultado} {tela.Name}");
        }

        try
        {
            // The window is built and closed without being shown. Only a throw during construction
            // counts as failure.
            new JanelaAcesso(((App)Application.Current).Services, true).Close();
            linhas.Add("OK     JanelaAcesso (senha/ativação)");
        }
        catch (Exception erro)
        {
            RegistrarErro(nameof(JanelaAcesso), erro);
            linhas.Add("FALHOU JanelaAcesso (senha/ativação)");
        }

        // Binding warnings never affect the result or the exit code.
        var ok = Erros.Count == 0;
        var resumo =
            (ok ? "OK" : "FALHOU") +
            "\n\n" + string.Join("\n", linhas) +
            (Erros.Count > 0 ? "\n\nErros:\n" + string.Join("\n", Erros) : string.Empty) +
            (AvisosBinding.Count > 0
                ? "\n\nAvisos de binding (não bloqueiam):\n" +
                  string.Join("\n", AvisosBinding.Distinct().Take(40))
                : string.Empty) +
            "\n";

        await File.WriteAllTextAsync(Path.Combine(pasta, "resultado.txt"), resumo);
        // The exit code is 0 on success and 1 on failure.
        Application.Current.Shutdown(ok ? 0 : 1);
    }

    /// <summary>Espera o dispatcher ficar ocioso.</summary>
    private static Task Ocioso()
    {
        return Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
    }

    /// <summary>
    /// Renderiza a área de conteúdo da janela, sobre fundo branco, num arquivo PNG. Vai até
    /// o bitmap, sem depender de a janela estar visível na tela.
    /// </summary>
    private static void Capturar(Window janela, string arquivo)
    {
        // A page that is not laid out yet gets no PNG and no error.
        if (janela.Content is not FrameworkElement conteudo || conteudo.ActualWidth < 1)
            return;

        // The size is in device pixels. For example, 1000×700 DIPs at 150% scaling gives
        // 1500×1050.
        var dpi = VisualTreeHelper.GetDpi(janela);
        var bitmap = new RenderTargetBitmap(
            (int)(conteudo.ActualWidth * dpi.DpiScaleX),
            (int)(conteudo.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);

        // Pbgra32 starts transparent, so the white background is painted before the content.
        var fundo = new DrawingVisual();
        using (var contexto = fundo.RenderOpen())
        {
            contexto.DrawRectangle(Brushes.White, null, new Rect(0, 0, conteudo.ActualWidth, conteudo.ActualHeight));
        }

        bitmap.Render(fundo);
        bitmap.Render(conteudo);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(arquivo);
        encoder.Save(stream);
    }

    /// <summary>Recolhe as mensagens de binding do WPF, ignorando as do WPF-UI.</summary>
    private sealed class OuvinteBinding : TraceListener
    {
        private string _parcial = string.Empty;

        /// <summary>
        /// WPF can split one message across several Write calls. The pieces are joined until
        /// WriteLine.
        /// </summary>
        public override void Write(string? message)
        {
            _parcial += message;
        }

        public override void WriteLine(string? message)
        {
            var texto = (_parcial + message).Trim();
            _parcial = string.Empty;
            // Each warning is cut to 300 characters.
            if (texto.Length > 0 && !texto.Contains("Wpf.Ui", StringComparison.Ordinal))
                AvisosBinding.Add(texto.Length > 300 ? texto[..300] : texto);
        }
    }
}
