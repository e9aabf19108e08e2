/*
 * Copies each package file from staging into a synced folder, at its standardized relative path
 * under the configured root. Configuration errors and paths leaving the root are permanent
 * failures. A missing root folder raises a plain IOException instead. The returned text reports
 * the file count and folder.
 */
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Malote.Canais;

/// <summary>Entrega por pasta sincronizada (OneDrive/Drive/Dropbox do escritório):
/// copia os arquivos materializados para a pasta de destino. O destino de cada
/// arquivo é <see cref="ArquivoEntrega.CaminhoPadronizado"/> sob a pasta configurada,
/// e nunca sai dela.</summary>
public sealed class PastaNuvemCanal : ICanalEntrega
{
    public CanalEntrega Canal => CanalEntrega.Nuvem;

    public async Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken ct)
    {
        var cfg = CanalConfigSerializer.Ler<ConfigPastaNuvem>(config);
        if (string.IsNullOrWhiteSpace(cfg.PastaDestino) || !Path.IsPathFullyQualified(cfg.PastaDestino))
            throw new EntregaPermanenteException("Pasta de destino na nuvem não configurada.");
        if (!Directory.Exists(cfg.PastaDestino))
            throw new IOException($"Pasta de destino indisponível: {cfg.PastaDestino}");

        // The trailing separator makes the prefix check exact: with root C:\Dest, a path inside
        // C:\Destino would otherwise pass.
        var raiz = Path.GetFullPath(cfg.PastaDestino).TrimEnd(Path.DirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        foreach (var arq in pacote.Arquivos)
        {
            // GetFullPath resolves '..' segments, and a rooted standardized path replaces the root
            // in Combine, so both are caught by the prefix check.
            var destino = Path.GetFullPath(Path.Combine(raiz, arq.CaminhoPadronizado));
            if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new EntregaPermanenteException("Caminho de destino inválido.");

            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // Writing a .partial file and renaming it after the streams close lets the sync client
            // see only complete files; overwrite lets a repeated delivery replace an earlier copy.
            var parcial = destino + ".partial";
            await using (var origem = File.OpenRead(arq.CaminhoAbsoluto))
            await using (var saida = File.Create(parcial))
                await origem.CopyToAsync(saida, ct).ConfigureAwait(false);
            File.Move(parcial, destino, overwrite: true);
        }
        return $"{pacote.Arquivos.Count} arquivo(s) copiados para {cfg.PastaDestino}";
    }
}
