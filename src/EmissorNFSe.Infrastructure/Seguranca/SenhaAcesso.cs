/*
 * Hashes and checks the panel password stored on ConfiguracaoInstalacao with PBKDF2-SHA256.
 * Definir checks password strength, then stores a new 16-byte salt, the iteration count, a 32-byte
 * hash and the trimmed recovery e-mail. Verificar derives the hash again with the stored salt and
 * count and compares the two in constant time.
 */
using System.Security.Cryptography;
using EmissorNFSe.Domain.Entities;

namespace EmissorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Senha de acesso ao painel. PBKDF2-SHA256 com 600k iterações e salt aleatório
/// gerado a cada definição de senha.
/// </summary>
public static class SenhaAcesso
{
    public const int TamanhoMinimo = 6;
    private const int Iteracoes = 600_000;

    /// <summary>
    /// A password counts as set only when both the hash and the salt are non-empty.
    /// </summary>
    public static bool Configurada(ConfiguracaoInstalacao c) =>
        c.SenhaAcessoHash is { Length: > 0 } && c.SenhaAcessoSalt is { Length: > 0 };

    /// <summary>Valida regras de senha (mínimo 6, com letra E número). Retorna mensagem de erro ou null.</summary>
    public static string? ValidarForca(string? senha)
    {
        if (string.IsNullOrEmpty(senha) || senha.Length < TamanhoMinimo)
            return $"A senha precisa ter pelo menos {TamanhoMinimo} caracteres.";
        // Example: "abcdef" fails this check, while "abc123" passes.
        if (!senha.Any(char.IsLetter) || !senha.Any(char.IsDigit))
            return "Use letras e números na senha.";
        return null;
    }

    public static void Definir(ConfiguracaoInstalacao c, string senha, string email)
    {
        ArgumentNullException.ThrowIfNull(c);
        var erro = ValidarForca(senha);
        if (erro != null) throw new ArgumentException(erro, nameof(senha));

        var salt = RandomNumberGenerator.GetBytes(16);
        c.SenhaAcessoSalt = salt;
        // The iteration count is saved with the hash, so Verificar keeps working for older hashes
        // if Iteracoes changes later.
        c.SenhaAcessoIteracoes = Iteracoes;
        c.SenhaAcessoHash = Rfc2898DeriveBytes.Pbkdf2(senha, salt, Iteracoes, HashAlgorithmName.SHA256, 32);
        c.EmailRecuperacaoSenha = email.Trim();
    }

    public static bool Verificar(ConfiguracaoInstalacao c, string senha)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (!Configurada(c) || c.SenhaAcessoIteracoes <= 0) return false;
        // A null password is treated as empty. An empty password can never match, because Definir
        // rejects it.
        var derivado = Rfc2898DeriveBytes.Pbkdf2(senha ?? string.Empty, c.SenhaAcessoSalt!, c.SenhaAcessoIteracoes, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(derivado, c.SenhaAcessoHash!);
    }

    /// <summary>u***t@dominio.example</summary>
    public static string MascararEmail(string? email)
    {
        // A result of at < 1 covers both a missing '@' (-1) and an '@' in the first position.
        if (string.IsNullOrWhiteSpace(email) || email.IndexOf('@') is var at && at < 1)
            return "(e-mail não cadastrado)";
        var local = email[..at];
        var nome = local.Length <= 2 ? $"{local[0]}*" : $"{local[0]}{new string('*', local.Length - 2)}{local[^1]}";
        return nome + email[at..];
    }
}
