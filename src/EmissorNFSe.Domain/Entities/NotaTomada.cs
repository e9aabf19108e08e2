using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Documento distribuído pelo ADN, inclusive notas em que a empresa é tomador.
/// O NSU representa a ordem de recebimento e não a
/// ordem de emissão, daí a ordenação explícita por NSU nas consultas.
/// </summary>
public sealed class NotaTomada : NotaFiscalBase
{
    /// <summary>
    /// Order of receipt from the ADN, used for sorting because emission order differs.
    /// </summary>
    public long Nsu { get; set; }
    /// <summary>
    /// Defaults to Tomador.
    /// </summary>
    public PapelRecebimento Papel { get; set; } = PapelRecebimento.Tomador;
    public StatusManifestacao Manifestacao { get; set; }
    public DateTime? ManifestadaEmUtc { get; set; }
    public bool ConferidaPeloContador { get; set; }
    public string? Observacao { get; set; }
}
