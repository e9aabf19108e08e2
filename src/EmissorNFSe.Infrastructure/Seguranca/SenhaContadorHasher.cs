using System.Security.Cryptography;
using System.Text;
using EmissorNFSe.Domain.Entities;

namespace EmissorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Trava fiscal: senha do contador.
/// Só o hash/sal vivem no banco (em ConfiguracaoInstalacao). A senha em si
/// nunca é persistida nem retornada. Verificação em tempo constante.
/// </summary>
public static class SenhaContadorHasher
{
    /// <summary>Iterações do PBKDF2-SHA256.</summary>
    public const int IteracoesPadrao = 600_000;
    private const int TamanhoSalt = 16;
    private const int TamanhoHash = 32;
    public const int TamanhoMinimoSenha = 6;

    /// <summary>Define ou troca a senha do contador. Ativa a trava.</summary>
    public static void Definir(ConfiguracaoInstalacao config, string senha)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Only length is enforced here. Unlike the panel password, there is no letter-and-digit
        // rule.
        if (string.IsNullOrEmpty(senha) || senha.Length < TamanhoMinimoSenha)
            throw new ArgumentException($"A senha do contador deve ter ao menos {TamanhoMinimoSenha} caracteres.", nameof(senha));

        var salt = RandomNumberGenerator.GetBytes(TamanhoSalt);
        config.SenhaContadorSalt = salt;
        config.SenhaContadorIteracoes = IteracoesPadrao;
        config.SenhaContadorHash = Derivar(senha, salt, IteracoesPadrao);
        // Setting a password always turns the lock on, and nothing in this class turns it off.
        config.TravaFiscalAtiva = true;
    }

    /// <summary>Valida a senha contra o hash guardado. Tempo constante.</summary>
    public static bool Verificar(ConfiguracaoInstalacao config, string? senha)
    {
        ArgumentNullException.ThrowIfNull(config);
        // A missing hash or salt, or a non-positive count, means no password is set, so every
        // attempt fails.
        if (config.SenhaContadorHash is null || config.SenhaContadorSalt is null ||
            config.SenhaContadorIteracoes <= 0)
            return false;

        // A null attempt is hashed as the empty string, and Definir never stores a hash of one.
        var derivada = Derivar(senha ?? string.Empty, config.SenhaContadorSalt, config.SenhaContadorIteracoes);
        return CryptographicOperations.FixedTimeEquals(derivada, config.SenhaContadorHash);
    }

    /// <summary>
    /// UTF-8 bytes, SHA-256 and a 32-byte output. Only the iteration count is saved per record, so
    /// changing any of these makes every stored hash fail to verify.
    /// </summary>
    private static byte[] Derivar(string senha, byte[] salt, int iteracoes) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(senha), salt, iteracoes, HashAlgorithmName.SHA256, TamanhoHash);
}
