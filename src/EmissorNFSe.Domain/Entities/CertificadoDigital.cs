using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Metadados de um certificado ICP-Brasil. O material privado (PFX) é guardado
/// protegido pelo sistema operacional; aqui só ficam as referências e a senha
/// cifrada localmente.
/// </summary>
public sealed class CertificadoDigital : EntidadeDaEmpresa
{
    public TipoCertificado Tipo { get; set; }
    public string Thumbprint { get; set; } = string.Empty;
    public string Titular { get; set; } = string.Empty;
    public string? DocumentoTitular { get; set; }
    public string? Emissor { get; set; }
    public string? NumeroSerie { get; set; }
    public DateTime ValidoDeUtc { get; set; }
    public DateTime ValidoAteUtc { get; set; }
    /// <summary>
    /// Starts as the main certificate.
    /// </summary>
    public bool Principal { get; set; } = true;

    /// <summary>PFX protegido com DPAPI (CurrentUser + AdditionalEntropy fixa do app).</summary>
    public byte[]? PfxProtegido { get; set; }

    /// <summary>Senha adicional protegida, quando o operador a informar.</summary>
    public byte[]? SenhaProtegida { get; set; }

    /// <summary>
    /// Rounds down. Expiring in 1.5 days gives 1, and expired half a day ago gives -1, so the
    /// result is negative once the certificate has expired.
    /// </summary>
    public int DiasParaVencer(DateTime agoraUtc) => (int)Math.Floor((ValidoAteUtc - agoraUtc).TotalDays);
}
