using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Linha da listagem de notas fiscais (emitidas na aba Saída, tomadas na aba Entrada). Campos
/// pré-formatados em pt-BR para a vinculação da tabela em <see cref="EmitidasPage"/> e <see cref="TomadasPage"/>.
/// </summary>
public sealed partial class LinhaNota(NotaFiscalBase n) : ObservableObject
{
    /// <summary>
    /// Fixed culture so the output ignores the machine's regional settings: 1234.5 formatted with
    /// "C" gives "R$ 1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public NotaFiscalBase Nota { get; } = n;

    /// Marcação para ações em lote (grade da aba Notas fiscais) — controlo de interação do utilizador, não persiste em disco.
    [ObservableProperty]
    public partial bool Marcada { get; set; }

    /// <summary>
    /// Shows the NFS-e number once one exists. An issued note without one falls back to its DPS
    /// number, and a received note without one shows a dash.
    /// </summary>
    public string Numero => Nota.NumeroNFSe ?? (Nota is NotaEmitida e ? $"DPS {e.NumeroDps}" : "—");
    /// <summary>
    /// The stored UTC instant is converted to this machine's local time zone before formatting. A
    /// missing date shows a dash.
    /// </summary>
    public string Data => Nota.DataEmissaoUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr) ?? "—";
    public string Competencia => Nota.Competencia.ToString("MM/yyyy", PtBr);
    /// <summary>
    /// Because ?? binds tighter than ?:, the "(sem tomador)" fallback applies only to issued notes.
    /// A received note always shows PrestadorNome as it is.
    /// </summary>
    public string Contraparte => Nota is NotaTomada nt ? nt.PrestadorNome : Nota.TomadorNome ?? "(sem tomador)";
    public string Valor => Nota.ValorServico.ToString("C", PtBr);
    /// <summary>
    /// Zero or negative totals give an empty string, which leaves the cell blank instead of showing
    /// R$ 0,00.
    /// </summary>
    public string Retido => Nota.TotalRetido > 0m ? Nota.TotalRetido.ToString("C", PtBr) : string.Empty;

    /// <summary>Detalhe das retenções — só tributos retidos na fonte.</summary>
    public string RetencoesDetalhe => string.Join("  ", new[]
    {
        Nota.ValorIssRetido   > 0m ? "ISS "  + Nota.ValorIssRetido.ToString("C", PtBr)   : null,
        Nota.ValorIrrfRetido  > 0m ? "IRRF " + Nota.ValorIrrfRetido.ToString("C", PtBr)  : null,
        Nota.ValorPisRetido + Nota.ValorCofinsRetido + Nota.ValorCsllRetido > 0m
            ? "PIS/COFINS/CSLL " + (Nota.ValorPisRetido + Nota.ValorCofinsRetido + Nota.ValorCsllRetido).ToString("C", PtBr) : null,
        Nota.ValorInssRetido  > 0m ? "INSS " + Nota.ValorInssRetido.ToString("C", PtBr)  : null,
    }.Where(x => x is not null));

    public bool PossuiRetencao => Nota.PossuiRetencao;
    public bool Inativa => !Nota.Escrituravel;
    /// <summary>
    /// Also true while a cancellation is still under analysis, not only after it is confirmed.
    /// </summary>
    public bool Cancelada => Nota.Situacao is SituacaoNFSe.Cancelada or SituacaoNFSe.CancelamentoEmAnalise;

    /// Situação técnica da nota — para emitidas ainda não transmitidas mostra o status da transmissão;
    /// nos demais casos, a situação da NFS-e.
    public string Situacao => Nota is NotaEmitida em && em.StatusTransmissao != StatusTransmissao.Autorizada
        ? em.StatusTransmissao switch
        {
            StatusTransmissao.Rejeitada     => "Rejeitada",
            StatusTransmissao.ProntaParaEnvio or StatusTransmissao.PendenteComunicacao => "Aguardando governo",
            _                               => em.StatusTransmissao.ToString(),
        }
        : Nota.Situacao switch
        {
            SituacaoNFSe.Autorizada            => "Autorizada",
            SituacaoNFSe.Cancelada             => "Cancelada",
            SituacaoNFSe.Substituida           => "Substituída",
            SituacaoNFSe.Bloqueada             => "Bloqueada",
            SituacaoNFSe.CancelamentoEmAnalise => "Cancelamento em análise",
            _                                  => Nota.Situacao.ToString(),
        };
    public string Manifestacao => Nota is NotaTomada nt
        ? nt.Manifestacao switch
        {
            StatusManifestacao.Confirmada        => "Confirmada",
            StatusManifestacao.Rejeitada         => "Rejeitada",
            StatusManifestacao.ConfirmadaTacita  => "Confirmada (tácita)",
            _                                    => "Pendente",
        }
        : string.Empty;

    /// <summary>Último motivo de rejeição/falha — só faz sentido para emitidas não transmitidas; vazio nos demais casos.</summary>
    public string Motivo => Nota is NotaEmitida em && em.StatusTransmissao is StatusTransmissao.Rejeitada or StatusTransmissao.PendenteComunicacao
        ? em.UltimaMensagemRejeicao ?? string.Empty
        : string.Empty;

    /// <summary>
    /// Any note with no recorded send time shows "na fila".
    /// </summary>
    public string Enviado => Nota.EnviadoEscritorioEmUtc is { } t ? "✓ " + t.ToLocalTime().ToString("dd/MM HH:mm", PtBr) : "na fila";
}
