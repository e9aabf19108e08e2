using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Configuração de um canal de entrega. <see cref="EmpresaId"/> nulo significa a
/// configuração global da instalação; preenchido significa a
/// específica da empresa, que a substitui por inteiro enquanto o canal dela estiver
/// habilitado. Campos sensíveis ficam em <see cref="ConfiguracaoProtegida"/> (DPAPI);
/// o restante em JSON comum.
/// </summary>
public sealed class CanalEntregaConfig : Entidade
{
    public Guid? EmpresaId { get; set; }
    public CanalEntrega Canal { get; set; }
    /// <summary>
    /// Starts disabled, so a company row does not replace the global one until it is enabled.
    /// </summary>
    public bool Habilitado { get; set; } = false;
    public ModoEnvioEmail? ModoEmail { get; set; }

    /// <summary>JSON da parte não sensível.</summary>
    public string ConfiguracaoJson { get; set; } = "{}";

    /// <summary>Parte sensível protegida pelo sistema operacional (DPAPI).</summary>
    public byte[]? ConfiguracaoProtegida { get; set; }
}
