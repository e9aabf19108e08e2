using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Nota emitida pelo próprio sistema. A identificação local fica separada da
/// identidade fiscal: <see cref="IdDps"/> a antecede, e a <see cref="NotaFiscalBase.ChaveAcesso"/>
/// (derivada do <c>idNota</c> devolvido) é o que a consulta ADN confirma.
/// </summary>
public sealed class NotaEmitida : NotaFiscalBase
{
    /// <summary>
    /// Exists before the note has a ChaveAcesso, so it identifies the note while ChaveAcesso is
    /// still null.
    /// </summary>
    public string? IdDps { get; set; }
    public string? SerieDps { get; set; }
    public long? NumeroDps { get; set; }
    /// <summary>
    /// Defaults to Autorizada.
    /// </summary>
    public StatusTransmissao StatusTransmissao { get; set; } = StatusTransmissao.Autorizada;
    public ProcessoEmissao? ProcessoEmissao { get; set; }
    public Guid? TomadorId { get; set; }
    public Guid? ServicoFavoritoId { get; set; }
    /// <summary>
    /// Access key of the note this one replaces, when it is a substitution.
    /// </summary>
    public string? ChaveSubstituida { get; set; }
    public string? InformacoesComplementares { get; set; }
    public string? UltimoCodigoRejeicao { get; set; }
    public string? UltimaMensagemRejeicao { get; set; }

    /// <summary>NSU devolvido pelo ADN no momento da autorização.</summary>
    public long? Nsu { get; set; }
    public string? LoteId { get; set; }
}
