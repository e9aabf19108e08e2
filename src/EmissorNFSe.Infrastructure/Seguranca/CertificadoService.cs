/*
 * Turns certificates into CertificadoDigital entities and later reopens them as X509Certificate2
 * for signing. There are two kinds: an imported PFX, whose bytes and password are stored encrypted
 * through ISecretProtector under separate purposes, and a certificate in the CurrentUser My store,
 * where only the thumbprint is kept and the lookup is repeated each time. ImportarA1 and
 * VincularRepositorio build entities through MontarEntidade, while Abrir, VerificarDisponibilidade
 * and ObterMaterialA1 read them back. Certificates returned to callers are theirs to dispose, and
 * expiry checks use the injected IRelogio rather than the machine clock.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Certificados A1 (PFX importado, guardado cifrado com DPAPI) e A1 do repositório
/// do Windows (só o thumbprint no banco — o Windows custodia a chave).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
#pragma warning disable SYSLIB0057, SYSLIB5006
public sealed partial class CertificadoService : ICertificadoService
{
    /// <summary>
    /// Each purpose string must be the same on Proteger and Desproteger, so renaming one makes the
    /// material of already saved entities unreadable.
    /// </summary>
    private const string FinalidadePfx = "cert.pfx";
    private const string FinalidadeSenha = "cert.senha";

    private readonly ISecretProtector _protetor;
    private readonly IRelogio _relogio;

    public CertificadoService(ISecretProtector protetor, IRelogio relogio)
    {
        _protetor = protetor;
        _relogio = relogio;
    }

    public CertificadoDigital ImportarA1(Guid empresaId, byte[] pfx, string senha)
    {
        ArgumentNullException.ThrowIfNull(pfx);
        ArgumentNullException.ThrowIfNull(senha);

        X509Certificate2 cert;
        try
        {
            // Loaded only to validate and read metadata; the certificate is disposed when the
            // using block ends and only the encrypted original bytes are kept.
            cert = CarregarPfx(pfx, senha);
        }
        catch (CryptographicException ex)
        {
            // Senha errada e PFX corrompido dão a mesma exceção genérica.
            throw new InvalidOperationException(
                "Não foi possível abrir o certificado: senha incorreta ou arquivo corrompido.", ex);
        }

        using (cert)
        {
            if (!cert.HasPrivateKey)
            {
                throw new InvalidOperationException(
                    "O arquivo não contém a chave privada do certificado.");
            }
            // The comparison is <=, so a certificate expiring exactly at the current instant is
            // already refused; NotAfter is local time and is converted before comparing.
            if (cert.NotAfter.ToUniversalTime() <= _relogio.UtcAgora)
            {
                throw new InvalidOperationException(
                    $"Certificado vencido em {cert.NotAfter:dd/MM/yyyy}.");
            }

            var entidade = MontarEntidade(empresaId, cert, TipoCertificado.A1Importado);
            // The original PFX bytes are stored, not a re-export, so Abrir later loads exactly
            // what the user supplied.
            entidade.PfxProtegido = _protetor.Proteger(pfx, FinalidadePfx);
            entidade.SenhaProtegida = _protetor.Proteger(Encoding.UTF8.GetBytes(senha), FinalidadeSenha);
            return entidade;
        }
    }

    public IReadOnlyList<CertificadoInfo> ListarRepositorioWindows()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly makes a missing store throw instead of being created.
        store.Open(OpenFlags.OpenExistingOnly);

        var lista = new List<CertificadoInfo>();
        foreach (var cert in store.Certificates)
        {
            // Each store certificate is disposed after its data is copied, because only the
            // CertificadoInfo records leave this method.
            using (cert)
            {
                if (!cert.HasPrivateKey)
                {
                    continue; // sem chave não é A1 utilizável para assinar
                }

                lista.Add(new CertificadoInfo(
                    cert.Thumbprint,
                    cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                    ExtrairDocumento(cert),
                    cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
                    cert.NotBefore.ToUniversalTime(),
                    cert.NotAfter.ToUniversalTime(),
                    cert.HasPrivateKey));
            }
        }

        // Sorted by holder name, case-insensitive in the current culture.
        return lista.OrderBy(c => c.Titular, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public CertificadoDigital VincularRepositorio(Guid empresaId, string thumbprint)
    {
        using var cert = BuscarNoRepositorio(thumbprint)
            ?? throw new InvalidOperationException("Certificado não encontrado no repositório do Windows.");
        // Only the thumbprint and metadata are stored; no key material is saved for this kind.
        return MontarEntidade(empresaId, cert, TipoCertificado.A1RepositorioWindows);
    }

    public X509Certificate2 Abrir(CertificadoDigital certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);

        switch (certificado.Tipo)
        {
            case TipoCertificado.A1Importado:
                if (certificado.PfxProtegido is null || certificado.SenhaProtegida is null)
                {
                    throw new InvalidOperationException("Certificado A1 sem material protegido.");
                }

                byte[] pfx = _protetor.Desproteger(certificado.PfxProtegido, FinalidadePfx);
                byte[] senha = _protetor.Desproteger(certificado.SenhaProtegida, FinalidadeSenha);
                try
                {
                    // The password is decoded as UTF-8, matching how ImportarA1 encoded it before
                    // protecting.
                    return CarregarPfx(pfx, Encoding.UTF8.GetString(senha));
                }
                finally
                {
                    // Limpa as cópias em claro na saída do bloco.
                    CryptographicOperations.ZeroMemory(pfx);
                    CryptographicOperations.ZeroMemory(senha);
                }

            case TipoCertificado.A1RepositorioWindows:
                // A missing entry becomes an exception here, whereas VerificarDisponibilidade
                // calls BuscarNoRepositorio directly so it can report NaoEncontrado instead.
                return BuscarNoRepositorio(certificado.Thumbprint)
                    ?? throw new InvalidOperationException(
                        "Certificado não encontrado no repositório do Windows.");

            default:
                throw new NotSupportedException($"Tipo de certificado {certificado.Tipo} não suportado.");
        }
    }

    // Abre o certificado e testa o acesso à chave privada RSA. Para chaves CNG,
    // ler o provedor da chave confirma que ela pode ser aberta.
    public DisponibilidadeCertificado VerificarDisponibilidade(CertificadoDigital certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);

        // Uses the stored ValidoAteUtc, so an expired certificate is reported without opening it
        // or touching the store.
        if (certificado.ValidoAteUtc <= _relogio.UtcAgora)
        {
            return DisponibilidadeCertificado.Vencido;
        }

        X509Certificate2? cert;
        try
        {
            // Any CryptographicException while unprotecting or loading the PFX is reported as
            // SenhaInvalida; the InvalidOperationException that Abrir throws for missing material
            // is not caught and reaches the caller.
            cert = certificado.Tipo == TipoCertificado.A1RepositorioWindows
                ? BuscarNoRepositorio(certificado.Thumbprint)
                : Abrir(certificado);
        }
        catch (CryptographicException)
        {
            return DisponibilidadeCertificado.SenhaInvalida;
        }

        // Only the store path can reach here with null: the entry is not in the store.
        if (cert is null)
        {
            return DisponibilidadeCertificado.NaoEncontrado;
        }

        using (cert)
        {
            if (!cert.HasPrivateKey)
            {
                return DisponibilidadeCertificado.SemChavePrivada;
            }

            try
            {
                // GetRSAPrivateKey returns null for a key that is not RSA, which is then reported
                // as SemChavePrivada.
                using var chave = cert.GetRSAPrivateKey();
                if (chave is RSACng cng)
                {
                    // Reading Key opens the CNG key handle, so an unreachable key throws here and
                    // maps to ChaveInacessivel; other RSA implementations pass with no further
                    // probe.
                    _ = cng.Key.Provider;
                }
                else if (chave is null)
                {
                    return DisponibilidadeCertificado.SemChavePrivada;
                }
            }
            catch (CryptographicException)
            {
                return DisponibilidadeCertificado.ChaveInacessivel;
            }
        }

        return DisponibilidadeCertificado.Disponivel;
    }

    public MaterialA1 ObterMaterialA1(CertificadoDigital certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);

        if (certificado.Tipo != TipoCertificado.A1Importado
            || certificado.PfxProtegido is null
            || certificado.SenhaProtegida is null)
        {
            throw new InvalidOperationException(
                "Material A1 disponível apenas para certificados A1 importados.");
        }

        // Only the temporary password bytes are cleared; the decrypted PFX goes to the caller
        // inside MaterialA1 and is not zeroed here.
        byte[] senha = _protetor.Desproteger(certificado.SenhaProtegida, FinalidadeSenha);
        try
        {
            return new MaterialA1(
                _protetor.Desproteger(certificado.PfxProtegido, FinalidadePfx),
                Encoding.UTF8.GetString(senha));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(senha);
        }
    }

    private static X509Certificate2 CarregarPfx(byte[] pfx, string senha) =>
        X509CertificateLoader.LoadPkcs12(
            pfx,
            senha,
            // EphemeralKeySet: a chave fica na memória do processo — não suja o
            // repositório de certificados do usuário na máquina.
            X509KeyStorageFlags.EphemeralKeySet);

    private static X509Certificate2? BuscarNoRepositorio(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // validOnly: false also finds expired or chain-invalid certificates; expiry is checked
        // elsewhere against the injected clock.
        var encontrados = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);

        X509Certificate2? escolhido = null;
        foreach (var cert in encontrados)
        {
            // The first match holding a private key is kept and every other match is disposed, so
            // the result is null when the thumbprint exists only without a key.
            if (escolhido is null && cert.HasPrivateKey)
            {
                escolhido = cert;
            }
            else
            {
                cert.Dispose();
            }
        }

        return escolhido; // caller é dono e dispõe
    }

    private static CertificadoDigital MontarEntidade(Guid empresaId, X509Certificate2 cert, TipoCertificado tipo) =>
        new()
        {
            EmpresaId = empresaId,
            Tipo = tipo,
            Thumbprint = cert.Thumbprint,
            Titular = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            DocumentoTitular = ExtrairDocumento(cert),
            Emissor = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            NumeroSerie = cert.SerialNumber,
            ValidoDeUtc = cert.NotBefore.ToUniversalTime(),
            ValidoAteUtc = cert.NotAfter.ToUniversalTime(),
        };

    // ICP-Brasil põe o documento do titular no fim do CN:
    // "EMPRESA LTDA:12345678000195". Exige o sufixo numérico após ":".
    internal static string? ExtrairDocumento(X509Certificate2 cert)
    {
        string nomeSimples = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? string.Empty;
        Match match = DocumentoNoCn().Match(nomeSimples);
        if (!match.Success)
        {
            return null;
        }
        // For "EMPRESA LTDA:12345678000195" the group holds "12345678000195";
        // DocumentoFederal.TryParse then decides, and a rejected value gives null just like a CN
        // without a suffix.
        return DocumentoFederal.TryParse(match.Groups["doc"].Value, out DocumentoFederal doc)
            ? doc.Valor
            : null;
    }

    /// <summary>
    /// Accepts either 12 uppercase alphanumerics followed by 2 digits, or 11 digits, right after a
    /// colon and allowing only trailing whitespace; "EMPRESA:123" or a lowercase letter does not
    /// match.
    /// </summary>
    [GeneratedRegex(":(?<doc>[0-9A-Z]{12}\\d{2}|\\d{11})\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DocumentoNoCn();
}
#pragma warning restore SYSLIB0057, SYSLIB5006
