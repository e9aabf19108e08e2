namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Documento de um lote de emissão. Cada item carrega sua chave de idempotência e seu
/// próprio status, e pode falhar sozinho sem parar os demais.
/// </summary>
public sealed class ItemLoteEmissao : EntidadeDaEmpresa
{
    /// <summary>O que gera o item: planilha, API externa ou recorrência de um contrato.</summary>
    public OrigemItemLote Origem { get; set; }

    /// <summary>
    /// Contrato que deu origem ao item, quando <see cref="Origem"/> é Recorrência.
    /// Guardado para tornar a geração automática idempotente: sem isso, cada vez que o
    /// app roda, ele recriaria os itens dos contratos do mês ainda pendente, e a nota
    /// sairia duplicada no lote.
    /// </summary>
    public Guid? ContratoId { get; set; }
    /// <summary>
    /// Each item has its own key, so retrying one item cannot duplicate another item's note.
    /// </summary>
    public string ChaveIdempotencia { get; set; } = string.Empty;
    public string? Lote { get; set; }
    public Guid? TomadorId { get; set; }
    /// <summary>
    /// The name is kept even without TomadorId, so the item can be shown when no local customer is
    /// linked.
    /// </summary>
    public string TomadorNome { get; set; } = string.Empty;
    public Guid ServicoFavoritoId { get; set; }
    public decimal Valor { get; set; }
    public DateOnly Competencia { get; set; }
    public string? Discriminacao { get; set; }
    public StatusItemLote Status { get; set; }
    public int Tentativas { get; set; }
    public string? UltimoErro { get; set; }
    /// <summary>
    /// Links the item to the note it produced.
    /// </summary>
    public Guid? NotaEmitidaId { get; set; }
    public string? NumeroNFSe { get; set; }
}
