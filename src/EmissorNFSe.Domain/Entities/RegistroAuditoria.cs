namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Linha do diário de auditoria. Só cresce:
/// o repositório não oferece update/delete. Nunca carrega senha, certificado ou
/// chave privada.
/// </summary>
public sealed class RegistroAuditoria
{
    /// <summary>
    /// Numeric id, not Entidade: this row has no update timestamp because it is never changed.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Set at construction in UTC, so it records when the object was created, not when it was
    /// saved.
    /// </summary>
    public DateTime MomentoUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Nulo = evento da instalação (não de uma empresa específica).</summary>
    public Guid? EmpresaId { get; set; }

    public string Categoria { get; set; } = string.Empty;
    public string Acao { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;

    /// <summary>Documento ou chave relacionada, quando houver.</summary>
    public string? Referencia { get; set; }

    public string? UsuarioWindows { get; set; }
    public string? DadosJson { get; set; }
}
