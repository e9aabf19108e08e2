using EmissorNFSe.DesktopUI.Branding;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;

namespace EmissorNFSe.DesktopUI.Servicos;

/// <summary>
/// Verifica atualizações no servidor configurado (Velopack). Se hé versão nova, baixa e aplica ao fechar o app.
/// Inerte quando não hé atualizador instalado (modo console/dev).
/// </summary>
public sealed class AtualizadorService : BackgroundService
{
    private readonly BrandingOptions _branding;
    private readonly ILogger<AtualizadorService> _log;

    public AtualizadorService(BrandingOptions branding, ILogger<AtualizadorService> log)
    {
        _branding = branding;
        _log = log;
    }

    /// <summary>Versão baixada; a janela avisa que ela é aplicada ao fechar e abrir o programa de novo.</summary>
    public event EventHandler<string>? AtualizacaoPronta;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no update URL the service ends at once and never checks again.
        if (string.IsNullOrWhiteSpace(_branding.UrlAtualizacoes))
            return;

        UpdateManager gerenciador;
        try
        {
            gerenciador = new UpdateManager(_branding.UrlAtualizacoes);
            // A run not installed by Velopack, such as a dev build, makes no checks.
            if (!gerenciador.IsInstalled)
                return;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Atualizador indisponível");
            return;
        }

        try
        {
            // Espera o app estabilizar antes da primeira checagem.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);

            // Runs until the first update is downloaded. When no update is found or a check fails,
            // it tries again six hours later.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var info = await gerenciador.CheckForUpdatesAsync().ConfigureAwait(false);
                    if (info is not null)
                    {
                        await gerenciador.DownloadUpdatesAsync(info, cancelToken: stoppingToken)
                            .ConfigureAwait(false);
                        // Aplica quando o usuário fechar o app.
                        gerenciador.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true, restart: false);
                        _log.LogInformation("Versão {Versao} baixada; será aplicada ao fechar.",
                            info.TargetFullRelease.Version);
                        // Raised on a thread-pool thread because of ConfigureAwait(false). UI
                        // subscribers must dispatch to the UI thread.
                        AtualizacaoPronta?.Invoke(this, info.TargetFullRelease.Version.ToString());
                        return;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "Falha ao verificar atualizações (nova tentativa em 6 h)");
                }

                await Task.Delay(TimeSpan.FromHours(6), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
