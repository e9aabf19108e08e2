using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EmissorNFSe.Infrastructure.Adn;

/// <summary>
/// Serviço de fundo que sincroniza com o ADN enquanto o app estiver aberto: pede a sincronização
/// de todas as empresas e, quando chegam notas ou eventos novos, acorda o
/// <see cref="AccountingSyncService"/> para passar o malote.
/// Roda a cada N minutos, conforme a configuração da instalação (5-15 min).
/// O app avisa a janela quando um ciclo termina para atualizar a tela (evento
/// <see cref="CicloConcluido"/>); <see cref="SincronizarAgora"/> acorda o ciclo na hora (botão sincronizar).
/// </summary>
public sealed class AdnSyncBackgroundService : BackgroundService
{
    private readonly SincronizacaoAdnService _sincronizacao;
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly AccountingSyncService _malote;
    private readonly ILogger<AdnSyncBackgroundService> _log;
    /// <summary>
    /// The maximum count is one, so repeated "sync now" requests made before the loop waits
    /// collapse into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _sinal = new(0, 1);
    private volatile bool _forcar;

    public AdnSyncBackgroundService(SincronizacaoAdnService sincronizacao,
        IDbContextFactory<EmissorDbContext> fabrica, AccountingSyncService malote,
        ILogger<AdnSyncBackgroundService> log)
    {
        _sincronizacao = sincronizacao;
        _fabrica = fabrica;
        _malote = malote;
        _log = log;
    }

    /// Dispara quando um ciclo automático termina (para a janela atualizar as tabelas).
    public event EventHandler<IReadOnlyList<ResultadoSincronizacao>>? CicloConcluido;

    /// Pede para sincronizar já, ignorando a periodicidade (botão / atalho de atualizar).
    public void SincronizarAgora()
    {
        _forcar = true;
        // Release is only attempted while no wake-up is pending, because exceeding the maximum
        // count throws; a release racing another one between the check and the call is ignored.
        if (_sinal.CurrentCount == 0)
            try { _sinal.Release(); } catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Pequena folga na abertura (janela e banco carregando) antes do primeiro ciclo.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                // The flag is read and cleared before the cycle. A request made during the cycle
                // sets it again and leaves the semaphore signalled, so the next wait returns at
                // once.
                var forcarAgora = _forcar;
                _forcar = false;

                try
                {
                    var resultados = await _sincronizacao.SincronizarTodasAsync(forcarAgora, stoppingToken)
                        .ConfigureAwait(false);

                    // Acabaram de chegar notas novas: passa o malote sem esperar o próximo giro.
                    if (resultados.Any(r => r.NotasEmitidas + r.NotasTomadas + r.Eventos > 0))
                        _malote.Acordar();

                    // This is raised from the background loop, not the UI thread. An exception
                    // from a handler is caught and logged below, like a failed cycle.
                    CicloConcluido?.Invoke(this, resultados);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _log.LogError(ex, "Falha no ciclo do robô ADN");
                }

                // Espera até o próximo ciclo (ou um "sincronizar agora").
                TimeSpan intervalo;
                try
                {
                    intervalo = await IntervaloAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed read (a locked database, say) waits as long as a missing configuration row.
                    _log.LogError(ex, "Falha ao ler o intervalo do robô ADN");
                    intervalo = TimeSpan.FromMinutes(15);
                }
                // A timeout and a signal are treated alike: both start the next cycle.
                await _sinal.WaitAsync(intervalo, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Aplicativo encerrando.
        }
    }

    private async Task<TimeSpan> IntervaloAsync(CancellationToken ct)
    {
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var minutos = await db.ConfiguracaoInstalacao
            .Where(c => c.Id == ConfiguracaoInstalacao.IdUnico)
            .Select(c => (int?)c.IntervaloSincronizacaoAdnMinutos)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // A missing configuration row falls back to 60, which the clamp reduces to 15 minutes.
        // Stored values below 5 become 5.
        var m = minutos ?? 60;
        return TimeSpan.FromMinutes(Math.Clamp(m, 5, 15));
    }

    public override void Dispose()
    {
        _sinal.Dispose();
        base.Dispose();
    }
}
