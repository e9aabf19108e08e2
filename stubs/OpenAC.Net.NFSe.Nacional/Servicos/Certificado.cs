// Substitui o tratamento de certificado da biblioteca OpenAC.Net.NFSe.Nacional: carrega o A1 (PFX) ou o
// certificado do repositório do usuário e assina infDPS / infPedReg (XML-DSig envelopada, RSA-SHA256).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace OpenAC.Net.NFSe.Nacional.Servicos;

/// <summary>
/// Loads the configured certificate, preferring PFX bytes over a thumbprint looked up in the
/// current user's personal store, and rejects one without a private key. Assinar then signs the
/// root's direct child with the given local name through its Id and appends the enveloped signature
/// as the root's last child.
/// </summary>
internal static class Certificado
{
    /// <summary>O certificado configurado, com chave privada. Problemas saem como CryptographicException.</summary>
    public static X509Certificate2 Carregar(ConfiguracoesCertificados cfg)
    {
        X509Certificate2 cert;
        if (cfg.CertificadoBytes is { Length: > 0 } pfx)
        {
            try
            {
                cert = X509CertificateLoader.LoadPkcs12(pfx, cfg.Senha);
            }
            catch (CryptographicException ex)
            {
                throw new CryptographicException(
                    "Não foi possível abrir o certificado A1: senha incorreta ou arquivo PFX inválido.", ex);
            }
        }
        else if (!string.IsNullOrWhiteSpace(cfg.Certificado))
        {
            cert = DoRepositorio(cfg.Certificado);
        }
        else
        {
            throw new CryptographicException("Nenhum certificado configurado (PFX ou impressão digital).");
        }

        if (!cert.HasPrivateKey)
        {
            cert.Dispose();
            throw new CryptographicException("O certificado não tem chave privada.");
        }

        return cert;
    }

    private static X509Certificate2 DoRepositorio(string impressao)
    {
        // Only ASCII hex digits are kept and then uppercased, so a thumbprint typed with spaces or
        // colons still matches.
        var digital = new string(impressao.Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();
        X509Certificate2Collection achados;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            achados = store.Certificates.Find(X509FindType.FindByThumbprint, digital, validOnly: false);
        }
        catch (CryptographicException ex)
        {
            throw new CryptographicException(
                $"Não foi possível abrir o repositório do usuário para buscar o certificado {digital}.", ex);
        }

        if (achados.Count == 0)
            throw new CryptographicException($"Certificado {digital} não encontrado no repositório do usuário.");
        // When several store entries share the thumbprint, all but the first are disposed and the
        // first is returned.
        for (var i = 1; i < achados.Count; i++) achados[i].Dispose();
        return achados[0];
    }

    /// <summary>
    /// Assina o elemento <paramref name="tagInfo"/> pelo seu Id e põe a Signature como último filho da raiz.
    /// </summary>
    public static string Assinar(string xml, string tagInfo, X509Certificate2 cert)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(xml);
        var info = doc.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == tagInfo)
                   ?? throw new InvalidOperationException($"Elemento {tagInfo} não encontrado para assinar.");
        var id = info.GetAttribute("Id");
        if (string.IsNullOrEmpty(id))
            throw new InvalidOperationException($"{tagInfo} sem o atributo Id.");

        using var rsa = cert.GetRSAPrivateKey()
                        ?? throw new CryptographicException("O certificado não tem chave privada RSA para assinar.");
        var assinatura = new SignedXml(doc) { SigningKey = rsa };
        assinatura.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

        var referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        referencia.AddTransform(new XmlDsigC14NTransform());
        assinatura.AddReference(referencia);

        var chave = new KeyInfo();
        chave.AddClause(new KeyInfoX509Data(cert));
        assinatura.KeyInfo = chave;

        assinatura.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
        return doc.OuterXml;
    }
}
