using EmissorNFSe.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.Infrastructure.Escritorio;

/// <summary>
/// Painel da carteira da competência — o *ponto de partida diário* do escritório. Para
/// cada empresa responde, sem precisar abrir empresa nenhuma, às perguntas que tomam o dia:
/// o certificado vence? A NFS-e parou? Quantas notas foram emitidas e tomadas no mês? Há
/// pendências, retenções ou falhas na fila?
///
/// **Só lê o que já está no banco** (ou monta agregações do dia): o painel não chama SEFIN, não
/// assina XML, não altera nada.
/// </summary>
public sealed class PainelCarteiraService
{
    private readonly IDbContextFactory<EmissorDbContext> _fabrica; private readonly ArmazenamentoDocumentos _armazenamento; private readonly ResumoCompetenciaService _resumos; private readonly IRelogio _relogio;
    public PainelCarteiraService(IDbContextFactory<EmissorDbContext> fabrica, ArmazenamentoDocumentos armazenamento, ResumoCompetenciaService resumos, IRelogio relogio) { _fabrica = fabrica; _armazenamento = armazenamento; _resumos = resumos; _relogio = relogio; }

    /// <summary>Farol do certificado: verde com 30 dias ou mais, amarelo a partir de
    /// 7 dias, vermelho abaixo disso ou sem certificado. Pura, testável sem banco.</summary>
    public static Farol FarolCertificado(int? dias) => dias is >= 30 ? Farol.Verde : dias is >= 7 ? Farol.Amarelo : Farol.Vermelho;

    /// <summary>Carrega o painel da competência para as empresas *ativas*.</summary>
    public async Task<IReadOnlyList<LinhaCarteira>> CarregarAsync(DateOnly competencia, CancellationToken ct = default)
    {
        // Any day of the month selects the same competência: day 17 becomes day 1 of the same
        // month and year, matching how Competencia is compared below.
        var comp = new DateOnly(competencia.Year, competencia.Month, 1);
        var agora = _relogio.UtcAgora;
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var empresas = await db.Empresas.AsNoTracking().Where(e => e.Ativa).OrderBy(e => e.RazaoSocial).ToListAsync(ct).ConfigureAwait(false);
        // Sinais por lote (consultas agrupadas), não N+1 — a performance é affordance.
        var certs = await db.Certificados.AsNoTracking().Where(c => c.Principal).ToListAsync(ct).ConfigureAwait(false);
        var nsu = await db.ControlesNsu.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // Only notes with an access key are counted. Cancelled or replaced ones also go into Canc,
        // which feeds the pending-issues count.
        var emitidas = await db.NotasEmitidas.AsNoTracking().Where(n => n.Competencia == comp && n.ChaveAcesso != null)
            .GroupBy(n => n.EmpresaId).Select(g => new { Key = g.Key, Total = g.Count(), Canc = g.Count(n => n.Situacao == SituacaoNFSe.Cancelada || n.Situacao == SituacaoNFSe.Substituida) }).ToListAsync(ct).ConfigureAwait(false);
        var tomadas = await db.NotasTomadas.AsNoTracking().Where(n => n.Competencia == comp).ToListAsync(ct).ConfigureAwait(false);

        // Fila por empresa, contada por condição — uma agregação só.
        var falhas = await db.AccountingSyncQueue.AsNoTracking().Where(i => i.Status == StatusFila.FalhaDefinitiva)
            .GroupBy(i => i.EmpresaId).Select(g => new { Key = g.Key, N = g.Count() }).ToListAsync(ct).ConfigureAwait(false);
        var lote = await db.LoteEmissao.AsNoTracking().Where(i => i.Status == StatusItemLote.Falhou || i.Status == StatusItemLote.Aguardando)
            .GroupBy(i => i.EmpresaId).Select(g => new { Key = g.Key, N = g.Count() }).ToListAsync(ct).ConfigureAwait(false);

        return empresas.Select(e =>
        {
            // Only principal certificates were loaded. If a company has more than one, the one
            // that expires last is shown.
            var cert = certs.Where(c => c.EmpresaId == e.Id).OrderByDescending(c => c.ValidoAteUtc).FirstOrDefault();
            var dias = cert?.DiasParaVencer(agora);
            // Only the control for the company's current Ambiente counts. If there are several,
            // the most recent query wins.
            var ctrl = nsu.Where(c => c.EmpresaId == e.Id && c.Ambiente == e.Ambiente).OrderByDescending(c => c.UltimaConsultaUtc).FirstOrDefault();
            // Red when there is no control row, or it was never synced, or the last sync stopped
            // for want of a certificate or failed. Green only if the last success is under 24 hours
            // before agora. Otherwise amber, including when there has never been a success.
            var farolSefaz = ctrl is null || ctrl.UltimoStatus == StatusSincronizacao.NuncaSincronizado || ctrl.UltimoStatus == StatusSincronizacao.CertificadoIndisponivel || ctrl.UltimoStatus == StatusSincronizacao.Erro
                ? Farol.Vermelho : ctrl.UltimoSucessoUtc is { } s && agora - s < TimeSpan.FromDays(1) ? Farol.Verde : Farol.Amarelo;
            var em = emitidas.FirstOrDefault(x => x.Key == e.Id);
            var tom = tomadas.Where(t => t.EmpresaId == e.Id).ToList();
            return new LinhaCarteira(
                e.Id, e.RazaoSocial, e.Documento, e.Ambiente,
                DiasCertificado: dias,
                FarolCertificado: FarolCertificado(dias),
                Certificado: cert is null ? "Sem certificado" : dias < 0 ? $"VENCIDO em {cert.ValidoAteUtc.ToLocalTime():dd/MM/yyyy}" : $"{(cert.Tipo == TipoCertificado.A1Importado ? "A1" : "A3")} · {dias} dia(s)",
                UltimaSincronizacaoUtc: ctrl?.UltimaConsultaUtc, StatusSincronizacao: ctrl?.UltimoStatus ?? StatusSincronizacao.NuncaSincronizado, FarolSincronizacao: farolSefaz,
                Emitidas: em?.Total ?? 0, Tomadas: tom.Count,
                Canceladas: (em?.Canc ?? 0) + tom.Count(t => !t.Escrituravel),
                RetencoesTomadas: tom.Where(t => t.Escrituravel).Sum(t => t.TotalRetido),
                FalhasMalote: falhas.FirstOrDefault(f => f.Key == e.Id)?.N ?? 0, PendentesLote: lote.FirstOrDefault(l => l.Key == e.Id)?.N ?? 0);
        }).ToList();
    }

    /// <summary>Exporta a carteira da competência para a pasta de destino do contador:
    /// gera o resumo de cada empresa ativa e copia os documentos dela, em pastas.</summary>
    public async Task<(int Empresas, int Arquivos)> ExportarCarteiraAsync(DateOnly competencia, string destino, CancellationToken ct = default)
    {
        var comp = new DateOnly(competencia.Year, competencia.Month, 1);
        await using var db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        var empresas = await db.Empresas.Where(e => e.Ativa).ToListAsync(ct).ConfigureAwait(false);
        var nEmpresas = 0; var nArquivos = 0;
        foreach (var e in empresas)
        {
            // The summary is generated before the folder check, so it runs even for companies
            // skipped below.
            await _resumos.GerarAsync(db, e, comp, ct).ConfigureAwait(false); // o resumo vai junto
            // The parent of the Emitidas folder is the company's month folder, so every category
            // under it is copied.
            var dir = Path.GetDirectoryName(ArmazenamentoDocumentos.PastaRelativa(e, comp, CategoriaDocumento.Emitidas))!;
            var origem = _armazenamento.Absoluto(dir);
            // Companies without a month folder add nothing to either count.
            if (!Directory.Exists(origem)) continue;
            nEmpresas++;
            // Temporary .tmp files are left out of the export.
            foreach (var f in Directory.EnumerateFiles(origem, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
            { var rel = Path.GetRelativePath(origem, f); var s = Path.Combine(destino, dir, rel); Directory.CreateDirectory(Path.GetDirectoryName(s)!); File.Copy(f, s, true); nArquivos++; }
        }
        return (nEmpresas, nArquivos);
    }
}
