using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Abstractions;

/// <summary>Relógio do sistema, trocável nos testes.</summary>
public interface IRelogio
{
    DateTime UtcAgora { get; }
}

/// <summary>Protege segredos locais; a <c>finalidade</c> amarra o blob ao seu uso.</summary>
public interface ISecretProtector
{
    byte[] Proteger(ReadOnlySpan<byte> dados, string finalidade);
    byte[] Desproteger(byte[] blob, string finalidade);
}

/// <summary>PFX e senha de um A1 importado, para o motor fiscal assinar. Quem recebe zera o PFX.</summary>
public sealed record MaterialA1(byte[] Pfx, string Senha);

public interface ICertificadoService
{
    CertificadoDigital ImportarA1(Guid empresaId, byte[] pfx, string senha);
    IReadOnlyList<CertificadoInfo> ListarRepositorioWindows();
    CertificadoDigital VincularRepositorio(Guid empresaId, string thumbprint);
    DisponibilidadeCertificado VerificarDisponibilidade(CertificadoDigital certificado);
    MaterialA1 ObterMaterialA1(CertificadoDigital certificado);
}
