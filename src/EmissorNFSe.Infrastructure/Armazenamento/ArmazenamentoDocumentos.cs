using System.Globalization;
using System.Security.Cryptography;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Armazenamento;

/// <summary>
/// Salva e recupera documentos organizados em
/// <c>{pasta da empresa}/{AAAA}/{MM}/{CATEGORIA}/arquivo</c>, dentro da pasta de documentos.
/// Notas são nomeadas pela chave de acesso, eventos por
/// <c>{chave}_{tipoEvento}_{seq}.xml</c>.
///
/// Os caminhos guardados no banco são relativos à pasta de documentos (independem de onde está instalado).
/// </summary>
public sealed class ArmazenamentoDocumentos
{
    private readonly CaminhosAplicativo _caminhos;

    public ArmazenamentoDocumentos(CaminhosAplicativo caminhos) => _caminhos = caminhos;

    public string Raiz => _caminhos.PastaDocumentos;

    /// Pasta relativa de uma nota.
    public static string PastaRelativa(Empresa empresa, DateOnly competencia, CategoriaDocumento categoria)
        => Path.Combine(empresa.NomePastaMalote(),
            competencia.Year.ToString("D4", CultureInfo.InvariantCulture),
            competencia.Month.ToString("D2", CultureInfo.InvariantCulture),
            categoria.ToString());

    public static string NomeArquivoNota(string chaveAcesso, string extensao)
        => $"{chaveAcesso}.{extensao}";

    public static string NomeArquivoEvento(string chaveAcesso, TipoEventoFiscal tipo, int seq)
        => $"{chaveAcesso}_{(int)tipo}_{seq.ToString("D3", CultureInfo.InvariantCulture)}.xml";

    /// <summary>Salva texto (UTF-8 sem BOM) e devolve o caminho relativo usado.</summary>
    public async Task<(string Caminho, string HashSha256)> SalvarTextoAsync(
        string pastaRelativa, string nomeArquivo, string conteudo, CancellationToken ct = default)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(conteudo);
        var caminho = await SalvarBytesAsync(pastaRelativa, nomeArquivo, bytes, ct).ConfigureAwait(false);
        // The hash is computed over the same UTF-8 bytes that were written, so it matches the file
        // on disk. GetBytes adds no BOM.
        return (caminho, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    public async Task<string> SalvarBytesAsync(
        string pastaRelativa, string nomeArquivo, byte[] conteudo, CancellationToken ct = default)
    {
        var rel = Path.Combine(pastaRelativa, nomeArquivo);
        var destino = Absoluto(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        // Escreve em arquivo temporário e move, para não deixar XML pela metade se cair a energia.
        var temporario = destino + ".tmp";
        await File.WriteAllBytesAsync(temporario, conteudo, ct).ConfigureAwait(false);
        // The move replaces any existing file of the same name, so saving the same invoice again
        // overwrites it.
        File.Move(temporario, destino, overwrite: true);
        return rel;
    }

    /// <summary>Caminho absoluto a partir do caminho relativo guardado no banco.</summary>
    public string Absoluto(string caminhoRelativo)
    {
        var completo = Path.GetFullPath(Path.Combine(Raiz, caminhoRelativo));
        // Impede que um caminho no banco escape da pasta de documentos.
        var raizCompleta = Path.GetFullPath(Raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The root gets a trailing separator before the prefix check, so a sibling folder such as
        // "documentos2" does not count as inside "documentos". Case is ignored.
        if (!completo.StartsWith(raizCompleta, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Caminho fora da pasta de documentos.");
        return completo;
    }

    /// <summary>
    /// A null path returns false. A path that escapes the root still throws from Absoluto.
    /// </summary>
    public bool Existe(string caminhoRelativo) => caminhoRelativo != null && File.Exists(Absoluto(caminhoRelativo));
}
