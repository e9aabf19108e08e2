using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// NSU do ADN por empresa e ambiente: last-write-wins com bloqueio otimista pelo
/// campo <c>Versao</c>.
/// </summary>
public sealed class ControleNsu : EntidadeDaEmpresa
{
    public AmbienteFiscal Ambiente { get; set; }

    /// <summary>NSU: último documento já recebido com sucesso.</summary>
    public long UltimoNsu { get; set; }

    /// <summary>Documento consultado (CNPJ ou CPF).</summary>
    public string DocumentoConsultado { get; set; } = string.Empty;

    public DateTime? UltimaConsultaUtc { get; set; }
    public DateTime? UltimoSucessoUtc { get; set; }
    public DateTime? ProximaConsultaPermitidaUtc { get; set; }
    public StatusSincronizacao UltimoStatus { get; set; }
    public string? UltimoErro { get; set; }
    /// <summary>
    /// Counts failures in a row.
    /// </summary>
    public int FalhasConsecutivas { get; set; }
    public int DocumentosRecebidosTotal { get; set; }

    /// <summary>Avança a cada gravação, para o bloqueio otimista.</summary>
    public Guid Versao { get; set; } = Guid.NewGuid();
}
