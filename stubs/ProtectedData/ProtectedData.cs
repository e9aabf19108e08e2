// Substitui o DPAPI do Windows (ProtectedData) nas compilações fora do Windows: AES-GCM com uma chave
// aleatória de 32 bytes guardada no perfil do usuário, criada no primeiro uso com permissão 0600.
namespace System.Security.Cryptography;

/// <summary>Escopo da proteção: a chave do usuário ou a chave da máquina.</summary>
public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>
/// Protege e desprotege bytes com AES-GCM. A entropia entra como dado associado, então entropia
/// errada ou blob alterado lançam <see cref="CryptographicException"/>.
/// Blob: [versão 1 byte][nonce 12][tag 16][texto cifrado].
/// </summary>
public static class ProtectedData
{
    private const byte Versao = 1;
    private const int TamanhoChave = 32;
    private const int TamanhoNonce = 12;
    private const int TamanhoTag = 16;
    private const int Cabecalho = 1 + TamanhoNonce + TamanhoTag;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);

        byte[] chave = Chave(scope);
        try
        {
            var blob = new byte[Cabecalho + userData.Length];
            blob[0] = Versao;
            var nonce = blob.AsSpan(1, TamanhoNonce);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(chave, TamanhoTag);
            aes.Encrypt(nonce, userData, blob.AsSpan(Cabecalho), blob.AsSpan(1 + TamanhoNonce, TamanhoTag), optionalEntropy);
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chave);
        }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);

        if (encryptedData.Length < Cabecalho || encryptedData[0] != Versao)
        {
            throw new CryptographicException("Dados protegidos em formato desconhecido.");
        }

        byte[] chave = Chave(scope);
        try
        {
            var claro = new byte[encryptedData.Length - Cabecalho];
            using var aes = new AesGcm(chave, TamanhoTag);
            // Tag que não confere (entropia, escopo, usuário ou bytes diferentes) lança
            // AuthenticationTagMismatchException, que é uma CryptographicException.
            aes.Decrypt(
                encryptedData.AsSpan(1, TamanhoNonce),
                encryptedData.AsSpan(Cabecalho),
                encryptedData.AsSpan(1 + TamanhoNonce, TamanhoTag),
                claro,
                optionalEntropy);
            return claro;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chave);
        }
    }

    /// <summary>
    /// Chave do escopo, em LocalApplicationData/EmissorNFSe-dpapi: chave.bin (usuário) ou
    /// chave-maquina.bin (máquina). Criada no primeiro uso.
    /// </summary>
    private static byte[] Chave(DataProtectionScope escopo)
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "EmissorNFSe-dpapi");
        var arquivo = Path.Combine(pasta, escopo == DataProtectionScope.LocalMachine ? "chave-maquina.bin" : "chave.bin");

        if (!File.Exists(arquivo))
        {
            Directory.CreateDirectory(pasta);
            CriarChave(arquivo);
        }

        byte[] chave = File.ReadAllBytes(arquivo);
        if (chave.Length != TamanhoChave)
        {
            CryptographicOperations.ZeroMemory(chave);
            throw new CryptographicException($"Chave de proteção inválida em {arquivo}.");
        }

        return chave;
    }

    // A chave é escrita num temporário 0600 e movida sem sobrescrever: dois processos no primeiro
    // uso ficam com a mesma chave (o que perde a corrida apaga o seu temporário).
    private static void CriarChave(string arquivo)
    {
        var temporario = arquivo + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var opcoes = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            opcoes.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        byte[] chave = RandomNumberGenerator.GetBytes(TamanhoChave);
        try
        {
            using (var fs = new FileStream(temporario, opcoes))
            {
                fs.Write(chave);
            }

            File.Move(temporario, arquivo, overwrite: false);
        }
        catch (IOException) when (File.Exists(arquivo))
        {
            File.Delete(temporario);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chave);
        }
    }
}
