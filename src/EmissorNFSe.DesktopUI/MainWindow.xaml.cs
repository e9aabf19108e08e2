using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EmissorNFSe.DesktopUI.Acesso;
using EmissorNFSe.DesktopUI.Branding;
using EmissorNFSe.DesktopUI.Paginas;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Infrastructure.Adn;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace EmissorNFSe.DesktopUI;

/// <summary>
/// Janela principal: cabeçalho e rodapé da marca no menu, navegação entre páginas e
/// ícone na área de notificação.
/// </summary>
public partial class MainWindow : FluentWindow
{
    private readonly AdnSyncBackgroundService _adn;
    private readonly IServiceProvider _services;
    private bool _saindo;

    public MainWindow(BrandingOptions branding,
                      AppState estado,
                      IServiceProvider services,
                      IContentDialogService dialogos,
                      ISnackbarService snackbar,
                      AdnSyncBackgroundService adn)
    {
        ArgumentNullException.ThrowIfNull(branding);
        Estado = estado;
        _adn = adn;
        _services = services;

        InitializeComponent();
        // XAML bindings resolve against the window itself, which is how they reach Estado.
        DataContext = this;

        Title = branding.NomeAplicativo;
        BarraTitulo.Title = branding.NomeAplicativo;
        NomeApp.Text = branding.NomeAplicativo;

        // This is null when the path is empty or the file is absent, and the menu header is then
        // left out.
        var logo = Carregar(branding.CaminhoLogotipo);
        var icone = GerarIcone(branding);
        Icon = icone;
        BarraTitulo.Icon = new ImageIcon { Source = icone };
        IconeBandeja.Icon = icone;
        IconeBandeja.TooltipText = branding.NomeAplicativo;

        if (logo is not null)
        {
            // Logo no menu lateral, sem reduzir o painel de páginas.
            RootNavigation.PaneHeader = CabecalhoMenu(logo, branding.NomeAplicativo);
        }

        // Rodapé do menu: escritório, aviso e versão.
        RootNavigation.PaneFooter = RodapeMenu(branding);

        // Lets NavigationView create pages from the service container when it navigates by type.
        RootNavigation.SetServiceProvider(services);

        // Menu das páginas; o modo Escritório põe as suas duas acima destas (AtualizarMenuEscritorio).
        foreach (var item in new NavigationViewItem[]
        {
            new("Emitir Nota", SymbolRegular.DocumentAdd24, typeof(EmitirPage)),
            new("Minhas Notas Emitidas", SymbolRegular.DocumentArrowRight24, typeof(EmitidasPage)),
            new("Notas Tomadas", SymbolRegular.DocumentArrowLeft24, typeof(TomadasPage)),
            new("Clientes", SymbolRegular.People24, typeof(ClientesPage)),
            new("Serviços favoritos", SymbolRegular.Briefcase24, typeof(ServicosPage)),
            new("Envio ao escritório", SymbolRegular.Send24, typeof(CanaisPage)),
            new("Cadastro da empresa", SymbolRegular.Building24, typeof(OnboardingPage)),
        })
        {
            RootNavigation.MenuItems.Add(item);
        }

        dialogos.SetDialogHost(HostDialogos);
        snackbar.SetSnackbarPresenter(Notificacoes);

        // Assim que a janela existe, escolhe o destino pelo estado: nova empresa pelo onboarding,
        // escritório vai para a carteira, empresa comum vai para Emitir NFS-e.
        Loaded += async (_, _) =>
        {
            // Recarrega o estado e ajusta o menu do modo Escritório.
            await Estado.RecarregarAsync();
            // Runs after the reload so that IsEscritorio reflects the freshly loaded state.
            AtualizarMenuEscritorio();

            Estado.NavegacaoSolicitada += (_, pagina) => RootNavigation.Navigate(pagina);
            Estado.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppState.IsEscritorio)) AtualizarMenuEscritorio();
            };

            // Modo de verificação automática: executa um plano de ações sem ninguém operar a tela.
            if (VerificacaoTelas.Ativa)
            {
                // The verification plan drives navigation itself, so the initial page choice is
                // skipped.
                await VerificacaoTelas.ExecutarAsync(this, RootNavigation, Estado);
                return;
            }

            // Holds a class name in the Paginas namespace, such as "LotePage". An unknown name
            // makes GetType return null, and the state-based choice applies.
            var inicial = Environment.GetEnvironmentVariable("EMISSOR_PAGINA_INICIAL");
            var destino = inicial is { Length: > 0 }
                ? typeof(EmitirPage).Assembly.GetType("EmissorNFSe.DesktopUI.Paginas." + inicial)
                : null;

            RootNavigation.Navigate(destino ??
                (!Estado.TemEmpresa ? typeof(OnboardingPage)
                 : Estado.IsEscritorio ? typeof(CarteiraPage)
                 : typeof(EmitirPage)));
        };

        // Ao fim de cada sincronização em segundo plano, com a janela oculta, o aviso de notas
        // novas aparece na área de notificação.
        _adn.CicloConcluido += (_, r) => Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke is used because the cycle event may be raised off the UI thread.
            // New notes are summed across all results of the cycle.
            var novas = r.Sum(x => x.NotasTomadas);
            if (novas > 0 && !IsVisible)
                IconeBandeja.TooltipText = $"{branding.NomeAplicativo} — {novas} nota(s) tomada(s) nova(s)";
        });

        // Versão nova baixada (o evento vem de uma thread do pool): avisa que entra ao reabrir o programa.
        services.GetRequiredService<AtualizadorService>().AtualizacaoPronta += (_, versao) => Dispatcher.Invoke(() =>
            snackbar.Show("Atualização baixada", $"A versão {versao} foi baixada e será aplicada quando o programa for fechado e aberto de novo.",
                ControlAppearance.Success, new SymbolIcon(SymbolRegular.ArrowDownload24), TimeSpan.FromSeconds(15)));
    }

    public AppState Estado { get; }

    /// <summary>Itens do menu exclusivos do modo Escritório.</summary>
    private NavigationViewItem[]? _itensEscritorio;

    private void AtualizarMenuEscritorio()
    {
        // The items are created once so that later Contains and Remove calls compare against the
        // same instances.
        _itensEscritorio ??=
        [
            new NavigationViewItem("Saúde da Carteira", SymbolRegular.ClipboardPulse24,
                typeof(CarteiraPage)),
            new NavigationViewItem("Lote e recorrência", SymbolRegular.Stack24,
                typeof(LotePage))
        ];

        // Both items are always added and removed together, so the first one stands for both.
        var visivelAntes = RootNavigation.MenuItems.Contains(_itensEscritorio[0]);
        if (Estado.IsEscritorio && !visivelAntes)
        {
            // Both are inserted at index 0 with the second item first, which leaves Carteira above
            // Lote at the top of the menu.
            RootNavigation.MenuItems.Insert(0, _itensEscritorio[1]);
            RootNavigation.MenuItems.Insert(0, _itensEscritorio[0]);
        }
        else if (!Estado.IsEscritorio && visivelAntes)
        {
            RootNavigation.MenuItems.Remove(_itensEscritorio[0]);
            RootNavigation.MenuItems.Remove(_itensEscritorio[1]);
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Fechar a janela (X) não encerra o aplicativo: ele continua na área de notificação para
        // as sincronizações em segundo plano. Encerramento de verdade é pelo ícone da bandeja.
        if (!_saindo)
        {
            // Cancelling and hiding keeps the process and the background sync running.
            e.Cancel = true;
            Hide();
            return;
        }
        // Happens only on a real exit. Disposing removes the icon from the notification area.
        IconeBandeja.Dispose();
        base.OnClosing(e);
    }

    private void Bandeja_Abrir(object sender, RoutedEventArgs e)
    {
        // A window that is already visible comes to the front without asking for access again. A
        // cancelled access dialog (false or null) leaves the window hidden.
        if (IsVisible) { Activate(); return; }
        // Reabrir pela bandeja também pede o acesso.
        if (!VerificacaoTelas.Ativa &&
            !new EmissorNFSe.DesktopUI.Acesso.JanelaAcesso(_services, true).ShowDialog().GetValueOrDefault())
            return;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Bandeja_Sincronizar(object sender, RoutedEventArgs e) => _adn.SincronizarAgora();

    private void Bandeja_Sair(object sender, RoutedEventArgs e)
    {
        // Encerramento de verdade do aplicativo: fecha a janela e encerra o aplicativo.
        _saindo = true;
        // _saindo must be set before Close, otherwise OnClosing cancels the close and just hides
        // the window.
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>Cabeçalho do menu: logo em placa branca, nome do aplicativo e faixa de destaque.</summary>
    private static FrameworkElement CabecalhoMenu(ImageSource logo, string nomeAplicativo)
    {
        // A logo vai numa placa branca fixa, para manter o contraste também no tema escuro.
        var imagem = new Image { Source = logo, Height = 66, Stretch = Stretch.Uniform };
        // The logo is scaled down to 66 units tall, and high-quality scaling keeps it sharp.
        RenderOptions.SetBitmapScalingMode(imagem, BitmapScalingMode.HighQuality);

        var placa = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(12, 8, 12, 4),
            Child = imagem,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 2, Opacity = 0.14, Direction = 270
            }
        };

        var nome = new TextBlock
        {
            Text = nomeAplicativo,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(12, 8, 12, 0)
        };
        // Resource references follow later calls to AplicarMarca, which replaces these brushes.
        nome.SetResourceReference(TextBlock.ForegroundProperty, "MarcaPrincipal");

        var faixa = new Border
        {
            Height = 3,
            Width = 56,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 6, 0, 10)
        };
        faixa.SetResourceReference(Border.BackgroundProperty, "MarcaDestaque");

        var painel = new StackPanel();
        painel.Children.Add(placa);
        painel.Children.Add(nome);
        painel.Children.Add(faixa);
        return painel;
    }

    /// <summary>Versão exibida no rodapé do menu.</summary>
    internal static string VersaoExibida()
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return v is null ? string.Empty : v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
    }

    /// <summary>Rodapé do menu: nome do escritório, aviso de uso exclusivo e versão do aplicativo.</summary>
    private static FrameworkElement RodapeMenu(BrandingOptions branding)
    {
        var painel = new StackPanel { Margin = new Thickness(18, 6, 12, 10) };

        var escritorio = new TextBlock
        {
            Text = branding.NomeEscritorio ?? branding.NomeAplicativo,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        escritorio.SetResourceReference(TextBlock.ForegroundProperty, "MarcaPrincipal");
        painel.Children.Add(escritorio);

        var aviso = new TextBlock
        {
            Text = "Exclusivo para clientes",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 1, 0, 1)
        };
        aviso.SetResourceReference(TextBlock.ForegroundProperty, "MarcaDestaque");
        painel.Children.Add(aviso);

        painel.Children.Add(new TextBlock
        {
            Text = "versão " + VersaoExibida(),
            FontSize = 11,
            Opacity = 0.6
        });

        return painel;
    }

    /// <summary>Carrega uma imagem da pasta do aplicativo sem manter o arquivo aberto.</summary>
    internal static BitmapImage? Carregar(string? relativo)
    {
        if (string.IsNullOrWhiteSpace(relativo)) return null;
        // An absolute path in the setting replaces the base folder, since Path.Combine keeps a
        // rooted second argument.
        var caminho = Path.Combine(AppContext.BaseDirectory, relativo);
        if (!File.Exists(caminho)) return null;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole file at EndInit, so the file is not kept open. Freezing then
        // allows the image to be used from any thread.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.UriSource = new Uri(caminho);
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>Ícone da janela/bandeja: o ícone configurado; sem ele, uma placa com letra na cor da marca.</summary>
    private static ImageSource GerarIcone(BrandingOptions branding)
    {
        var ico = Carregar(branding.CaminhoIcone);
        if (ico is not null) return ico;

        // Sem ícone: uma placa com a letra "N" na cor da marca.
        var cor = App.Cor(branding.CorPrincipal, App.CorPadrao);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(cor), null, new Rect(0, 0, 64, 64), 14, 14);
            var texto = new System.Windows.Media.FormattedText("N",
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal,
                    FontWeights.Bold, FontStretches.Normal),
                42, Brushes.White, 1);
            // Centres the glyph with (64 − size) / 2 on each axis.
            dc.DrawText(texto, new Point((64 - texto.Width) / 2, (64 - texto.Height) / 2));
        }

        // At 96 DPI the 64-unit drawing maps to exactly 64 by 64 pixels.
        var bmp = new RenderTargetBitmap(64, 64, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
