using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EmissorNFSe.Tests.Apoio;

/// <summary>Certificado A1 feito pelo teste, com o documento no fim do CN, como na ICP-Brasil.</summary>
public static class CertificadoTeste
{
    public const string Senha = "senha-teste";

    public static byte[] Pfx(string titular, string documento, int diasValidade = 365)
    {
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest($"CN={titular}:{documento}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(diasValidade));
        return cert.Export(X509ContentType.Pfx, Senha);
    }
}
