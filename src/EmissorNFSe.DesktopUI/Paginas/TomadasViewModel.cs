/*
 * Lists received notes for the current company and competence, and records the recipient's
 * confirmation or rejection of a pending one. The base class drives loading and selection, while
 * this class supplies the query and the list name. It also reloads after every completed sync
 * cycle of the background service. Confirm and reject share one flow: validate the selection, ask
 * for a reason or a confirmation, send the event, then reload on success or show the fiscal error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Lista de Notas Tomadas (recebidas) + manifestação do destinatário
/// (Confirmar serviço prestado / Rejeitar).
/// As notas chegam da sincronização automática com o Ambiente Nacional.
/// </summary>
public sealed partial class TomadasViewModel : NotasViewModelBase
{
    private readonly EventosService _eventos;
    private readonly AdnSyncBackgroundService _adn;

    public TomadasViewModel(AppState estado, IDbContextFactory<EmissorDbContext> fabrica, Dialogos dialogos,
        Infrastructure.Armazenamento.ArmazenamentoDocumentos armazenamento,
        EventosService eventos, AdnSyncBackgroundService adn)
        : base(estado, fabrica, dialogos, armazenamento)
    {
        _eventos = eventos;
        _adn = adn;
        // Each sync cycle, the on-demand one included, may bring new notes: reload on the UI
        // thread, since the cycle event is raised off it.
        _adn.CicloConcluido += (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(CarregarAsync);
    }

    protected override string NomeLista => "Tomadas";

    /// <summary>
    /// Reads without change tracking, filtered by both company and competence. The copy into a new
    /// list is needed because a List&lt;NotaTomada&gt; cannot be returned as a
    /// List&lt;NotaFiscalBase&gt;.
    /// </summary>
    protected override async Task<List<NotaFiscalBase>> ConsultarAsync(EmissorDbContext db, Guid empresaId, DateOnly competencia)
    {
        var notas = await db.NotasTomadas.AsNoTracking()
            .Where(n => n.EmpresaId == empresaId && n.Competencia == competencia).ToListAsync();
        var resultado = new List<NotaFiscalBase>(notas.Count);
        foreach (var n in notas) resultado.Add(n);
        return resultado;
    }

    [RelayCommand]
    private void SincronizarAgora()
    {
        // Only triggers a cycle; the list refreshes through the CicloConcluido handler when that
        // cycle ends, not here.
        _adn.SincronizarAgora();
        Dialogos.Sucesso("Sincronização iniciada", "O sistema está buscando notas novas no Ambiente Nacional. Esta lista atualiza em seguida.");
    }

    [RelayCommand]
    private Task ConfirmarAsync() => ManifestarAsync(confirmar: true);

    [RelayCommand]
    private Task RejeitarAsync() => ManifestarAsync(confirmar: false);

    private async Task ManifestarAsync(bool confirmar)
    {
        // The cast yields null when nothing is selected or the selection is not a received note,
        // and the guard below then rejects it.
        var nota = Selecionada?.Nota as NotaTomada;
        if (nota is null || nota.Manifestacao != StatusManifestacao.Pendente || !nota.Escrituravel)
        {
            Dialogos.Aviso("Manifestação", "Selecione uma nota válida ainda pendente de manifestação.");
            return;
        }

        string? justificativa = null;
        if (!confirmar)
        {
            justificativa = await Dialogos.PedirTextoAsync(
                $"Rejeitar a nota nº {nota.NumeroNFSe} de {nota.PrestadorNome}?",
                "Por que esta nota é indevida? (mín. 15 caracteres — ex.: serviço não contratado)");
            // Null means the prompt was dismissed, so nothing is sent.
            if (justificativa is null) return;
        }
        else if (!await Dialogos.ConfirmarAsync(
            "Confirmar serviço",
            $"Confirmar que você recebeu o serviço da nota nº {nota.NumeroNFSe} de {nota.PrestadorNome} ({nota.ValorServico.ToString("C", PtBr)})?",
            "Confirmar"))
        {
            return;
        }

        // Rejection sends the fixed code "3" with the justification; confirmation sends null for
        // both. A null return means the event succeeded.
        var erro = await _eventos.ManifestarAsync(nota.Id, confirmar, confirmar ? null : "3", justificativa);
        if (erro is null)
        {
            Dialogos.Sucesso(confirmar ? "Serviço confirmado" : "Nota rejeitada",
                "A manifestação foi registrada no Ambiente Nacional e enviada ao escritório.");
            await CarregarAsync();
        }
        else await Dialogos.ErroFiscalAsync(erro);
    }
}
