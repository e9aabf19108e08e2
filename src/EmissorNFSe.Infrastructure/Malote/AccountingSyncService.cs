using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Serviço de fundo que fica transmitindo ao escritório os documentos
/// pendentes do malote, em sequência.
/// 
/// Ele é acordado por qualquer coisa que peça (<see cref="Acordar"/>), pela
/// rede voltando ou, na falta de tudo isso, de minuto em minuto. Assim o
/// envio nunca depende de alguém lembrar de mandar.
/// 
/// Além de acordado pelos próprios eventos, existe um vigia periódico 
/// (<see cref="IntervaloRecuperacao"/>) que enfileira qualquer documento
/// emitido que nunca tenha ido ao escritório — rede de segurança contra
/// falha silenciosa de enfileiramento.
/// </summary>
public sealed class AccountingSyncService : BackgroundService
{
    /// <summary>Intervalo da vigia periódica por documentos pendentes.</summary>
    private static readonly TimeSpan IntervaloRecuperacao = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(1);

    private readonly MaloteProcessador _processador;
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;
    private readonly ILogger<AccountingSyncService> _log;
    /// <summary>
    /// Max count 1 folds several wake requests into one pending pass.
    /// </summary>
    private readonly SemaphoreSlim _sinal = new(0, 1);

    /// <summary>
    /// MinValue makes the first cycle run the pending-document sweep at once.
    /// </summary>
    private DateTime _ultimaRecuperacaoUtc = DateTime.MinValue;

    public AccountingSyncService(MaloteProcessador processador, IDbContextFactory<EmissorDbContext> fabrica, ILogger<AccountingSyncService> log)
    {
        _processador = processador;
        _fabrica = fabrica;
        _log = log;
    }

    /// <summary>Acorda o serviço para processar agora, sem esperar o ciclo.</summary>
    public void Acordar()
    {
        // Release on a full semaphore throws SemaphoreFullException, so a signal is added only
        // when none is pending, and a release racing another one after the check is ignored.
        if (_sinal.CurrentCount == 0)
        {
            try { _sinal.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Pede uma varredura imediata por documentos emitidos que ainda não
    /// foram colocados na fila.
    /// </summary>
    public void RevisarPendentes()
    {
        // Resetting to MinValue makes the next cycle's sweep pass the interval check.
        _ultimaRecuperacaoUtc = DateTime.MinValue;
        Acordar();
    }

    /// <summary>
    /// Vigia periódica: busca documentos emitidos sem registro de malote e os
    /// coloca na fila.
    /// </summary>
    private async Task RecuperarPendentesAsync(CancellationToken ct)
    {
        if (DateTime.UtcNow - _ultimaRecuperacaoUtc < IntervaloRecuperacao)
        {
            return;
        }

        // Stamped before the query, so a failing sweep is retried only after another 30 minutes,
        // unless RevisarPendentes resets it.
        _ultimaRecuperacaoUtc = DateTime.UtcNow;
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var recuperados = await MaloteEnfileirador.EnfileirarPendentesAsync(db, 500, ct).ConfigureAwait(false);

        if (recuperados > 0)
        {
            _log.LogInformation("Malote: {Quantidade} documento(s) que ainda não tinham ido ao escritório foram colocados na fila", recuperados);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The event is static, so the finally unsubscribes it to stop it reaching this instance
        // once stopped.
        NetworkChange.NetworkAvailabilityChanged += AoMudarRede;
        try
        {
            // Breve pausa antes do primeiro envio.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RecuperarPendentesAsync(stoppingToken).ConfigureAwait(false);

                    // Enquanto o lote vier cheio (20 envios), continua
                    // processando em sequência.
                    int processados;
                    do
                    {
                        processados = await _processador.ProcessarAsync(stoppingToken).ConfigureAwait(false);
                    } while (processados == MaloteProcessador.TamanhoLote && !stoppingToken.IsCancellationRequested);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // Failures, a timeout's cancellation included, are only logged, so the loop goes
                    // on to the wait and retries in a minute.
                    _log.LogError(ex, "Falha no ciclo do malote");
                }

                // Returns on a wake signal or after one minute, and either way the cycle runs
                // again. Cancellation throws and ends the loop.
                await _sinal.WaitAsync(Intervalo, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Encerrando.
        }
        finally
        {
            NetworkChange.NetworkAvailabilityChanged -= AoMudarRede;
        }
    }

    private void AoMudarRede(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            Acordar();
        }
    }

    public override void Dispose()
    {
        _sinal.Dispose();
        base.Dispose();
    }
}
