namespace EmissorNFSe.Domain.Entities;

/// <summary>Identidade comum a todas as entidades persistidas localmente.</summary>
public abstract class Entidade
{
    /// <summary>
    /// Version 7 GUIDs carry a timestamp, so ids sort roughly by creation time.
    /// </summary>
    public static Guid NovoId() => Guid.CreateVersion7();

    public Guid Id { get; set; } = NovoId();
    public DateTime CriadoEmUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Set only at construction. Nothing here refreshes it on change.
    /// </summary>
    public DateTime AtualizadoEmUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Entidade sempre pertencente a uma empresa. Nenhuma consulta de negócio ignora
/// <see cref="EmpresaId"/> — é a fronteira de isolamento entre empresas.
/// </summary>
public abstract class EntidadeDaEmpresa : Entidade
{
    public Guid EmpresaId { get; set; }
}
