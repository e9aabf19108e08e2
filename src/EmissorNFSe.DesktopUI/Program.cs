/*
 * Starts the desktop issuer: it lets Velopack act first, then loads the branding, resolves the
 * data folders, sets up Serilog, and builds a generic host whose container holds the
 * infrastructure, the UI services and every page and view model as a singleton. Before the WPF
 * loop runs, it records whether the database file is new and waits for the database to be
 * initialised. Outside verification mode it then shows the login window. The host's background
 * services start only after that, and the host is stopped once the main window closes.
 */
using EmissorNFSe.DesktopUI.Branding;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.DesktopUI.Paginas;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Infrastructure;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Velopack;
using Wpf.Ui;

namespace EmissorNFSe.DesktopUI;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack precisa ser iniciado primeiro: durante instalação, atualização,
        // desinstalação ou execução de hooks, ele pode encerrar o processo aqui.
        VelopackApp.Build().Run();

        // The branding file is read from beside the executable, and its application name also
        // drives the data folder names and the error box title.
        var branding = BrandingOptions.Carregar(
            Path.Combine(AppContext.BaseDirectory, "branding.json"));
        var nomeApp = branding.NomeAplicativo;
        var dadosPortaveis = Environment.GetEnvironmentVariable("EMISSOR_DADOS");
        // An unset or empty EMISSOR_DADOS is turned into null, so an empty variable behaves like
        // an absent one.
        var caminhos = new CaminhosAplicativo(nomeApp, string.IsNullOrEmpty(dadosPortaveis) ? null : dadosPortaveis);
        // This runs before the logger is built, because the log files are written under PastaLogs.
        caminhos.GarantirEstrutura();

        // Exceptions thrown above this point are outside the try below, so they get neither the
        // fatal log nor the error box.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(
                Path.Combine(caminhos.PastaLogs, "emissor-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollOnFileSizeLimit: false,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        try
        {
            // UseSerilog sends host and framework logging into the Log.Logger configured above.
            var builder = Host.CreateDefaultBuilder(args)
                .UseSerilog();

            builder.ConfigureServices(services =>
            {
                services.AddSingleton(branding);
                services.AddInfraestrutura(caminhos);

                services.AddSingleton<IContentDialogService, ContentDialogService>();
                services.AddSingleton<ISnackbarService, SnackbarService>();

                // Named client: consumers resolve it through IHttpClientFactory by the "brasilapi"
                // name, with a 15-second timeout per request.
                services.AddHttpClient("brasilapi", c =>
                {
                    c.Timeout = TimeSpan.FromSeconds(15);
                    c.DefaultRequestHeaders.UserAgent.ParseAdd("EmissorNFSe/0.4");
                });

                // Each page and view model is a singleton, so navigating back to a page reuses the
                // same instance and its state.
                services.AddSingleton<AppState>();
                services.AddSingleton<Dialogos>();
                services.AddSingleton<AcoesNota>();
                services.AddSingleton<EmitirViewModel>();
                services.AddSingleton<EmitirPage>();
                services.AddSingleton<EmitidasViewModel>();
                services.AddSingleton<EmitidasPage>();
                services.AddSingleton<TomadasViewModel>();
                services.AddSingleton<TomadasPage>();
                services.AddSingleton<ClientesViewModel>();
                services.AddSingleton<ClientesPage>();
                services.AddSingleton<OnboardingViewModel>();
                services.AddSingleton<OnboardingPage>();
                services.AddSingleton<CanaisViewModel>();
                services.AddSingleton<CanaisPage>();
                services.AddSingleton<ServicosViewModel>();
                services.AddSingleton<ServicosPage>();
                services.AddSingleton<CarteiraViewModel>();
                services.AddSingleton<CarteiraPage>();
                services.AddSingleton<LoteViewModel>();
                services.AddSingleton<LotePage>();
                services.AddSingleton<AtualizadorService>();
                // The hosted registration resolves the same singleton, so the instance injected
                // elsewhere is the one the host starts and stops.
                services.AddHostedService(sp => sp.GetRequiredService<AtualizadorService>());
                services.AddSingleton<MainWindow>();
            });

            using var host = builder.Build();

            // O banco nasce no primeiro início — e assim se sabe no arranque se a
            // verificação parte do zero. A inicialização de dados aguarda essa decisão.
            VerificacaoTelas.BancoNovo = !File.Exists(caminhos.ArquivoBanco);
            // GetResult blocks the STA thread until initialisation ends and rethrows the original
            // exception rather than an AggregateException.
            BancoDeDadosInicializador.InicializarAsync(host.Services.GetRequiredService<IDbContextFactory<EmissorDbContext>>())
                .GetAwaiter().GetResult();

            // The WPF App is built by hand with the container, and InitializeComponent loads its
            // XAML resources before branding is applied over them.
            var app = new EmissorNFSe.DesktopUI.App(host.Services);
            app.InitializeComponent();
            app.AplicarMarca(branding);

            if (!VerificacaoTelas.Ativa)
            {
                // O login é a primeira janela: enquanto está aberto, o aplicativo não fecha nem
                // abre a tela principal, e o login permite sair sem entrar.
                app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                var acesso = new Acesso.JanelaAcesso(host.Services, somenteSenha: false);
                if (acesso.ShowDialog() != true)
                {
                    // Leaving login returns 0 before the host is started, so no hosted service
                    // ever runs; the using declaration still disposes the host.
                    return 0;
                }

                // From here on, closing the main window ends the application.
                app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            }

            // The host starts after login, so background services such as the updater do not run
            // while the login window is open.
            host.Start();
            var janela = host.Services.GetRequiredService<MainWindow>();
            app.MainWindow = janela;
            var codigo = app.Run(janela);

            // Once the window loop ends, hosted services get up to 10 seconds to stop.
            host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            return codigo;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Falha fatal na inicialização");
            // In verification mode the failure is recorded and no message box is shown, so the run
            // does not wait on a dialog.
            if (VerificacaoTelas.Ativa)
            {
                VerificacaoTelas.RegistrarFatal(ex);
                return 1;
            }
            System.Windows.MessageBox.Show(
                $"Não foi possível iniciar o aplicativo.\n\n{ex.Message}\n\nDetalhes em: {caminhos.PastaLogs}",
                branding.NomeAplicativo,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return 1;
        }
        finally
        {
            // Flushes buffered log events on every exit path, including the early return after
            // login.
            Log.CloseAndFlush();
        }
    }
}
