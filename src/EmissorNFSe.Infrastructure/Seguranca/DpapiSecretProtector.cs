using System.Security.Cryptography;
using System.Text;
using EmissorNFSe.Domain.Abstractions;

namespace EmissorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Proteção de segredos com DPAPI (<see cref="ProtectedData"/>).
/// Escopo padrão CurrentUser: os blobs são ligados ao perfil Windows de quem
/// protegeu. Copiar o banco para outra máquina ou outro usuário faz o material
/// protegido virar lixo ilegível.
/// A finalidade entra na entropia e impede que o blob de uma finalidade seja
/// aberto em outra.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private readonly DataProtectionScope _escopo;

    // Prefixa todo blob: versiona o formato e permite detectar lixo antes do DPAPI.
    private const byte VersaoFormato = 1;

    /// <summary>
    /// This is part of the entropy of every blob. Changing it makes every stored secret unreadable.
    /// </summary>
    private static readonly byte[] EntropiaBase = "EmissorNFSe/v1/9f3c1e7a-6d2b-4b8e-a1f0-5c7d2e9b4a63"u8.ToArray();

    public DpapiSecretProtector(DataProtectionScope escopo = DataProtectionScope.CurrentUser) =>
        _escopo = escopo;

    public byte[] Proteger(ReadOnlySpan<byte> dados, string finalidade)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalidade);

        byte[] claro = dados.ToArray(); // span -> array para o ProtectedData
        try
        {
            byte[] blob = ProtectedData.Protect(claro, Entropia(finalidade), _escopo);
            // The layout is [version byte][DPAPI blob]. A 200-byte DPAPI output becomes 201 bytes.
            var resultado = new byte[blob.Length + 1];
            resultado[0] = VersaoFormato;
            blob.CopyTo(resultado, 1);
            return resultado;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(claro); // limpeza barata da cópia local
        }
    }

    public byte[] Desproteger(byte[] blob, string finalidade)
    {
        ArgumentNullException.ThrowIfNull(blob);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalidade);

        // Fewer than 2 bytes means there is no DPAPI payload after the version byte.
        if (blob.Length < 2 || blob[0] != VersaoFormato)
        {
            throw new CryptographicException("Blob protegido em formato desconhecido.");
        }

        // A mismatched purpose, scope or Windows user throws CryptographicException here.
        return ProtectedData.Unprotect(blob.AsSpan(1).ToArray(), Entropia(finalidade), _escopo);
    }

    private static byte[] Entropia(string finalidade)
    {
        byte[] porFinalidade = Encoding.UTF8.GetBytes(finalidade);
        // Entropy is base + '|' + UTF-8 purpose. For "cert.pfx" that is the base length + 1 + 8
        // bytes.
        var entropia = new byte[EntropiaBase.Length + 1 + porFinalidade.Length];
        EntropiaBase.CopyTo(entropia, 0);
        entropia[EntropiaBase.Length] = (byte)'|';
        porFinalidade.CopyTo(entropia, EntropiaBase.Length + 1);
        return entropia;
    }
}
