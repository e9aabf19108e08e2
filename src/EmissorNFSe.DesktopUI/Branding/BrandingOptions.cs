using System.Text.Json;

namespace EmissorNFSe.DesktopUI.Branding;

/// <summary>
/// Marca do escritório lida de branding.json, ao lado do programa: nome, cores, imagens e os endereços do
/// servidor do escritório e das atualizações.
/// </summary>
public sealed record BrandingOptions
{
    private const string NomePadrao = "Emissor NFS-e";

    /// <summary>Names the data and log folders, so it always has a value.</summary>
    public string NomeAplicativo { get; init; } = NomePadrao;
    public string? NomeEscritorio { get; init; }
    /// <summary>"#RRGGBB"; empty or unreadable keeps the default blue.</summary>
    public string? CorPrincipal { get; init; }
    public string? CorDestaque { get; init; }
    /// <summary>Relative to the program folder.</summary>
    public string? CaminhoLogotipo { get; init; }
    public string? CaminhoIcone { get; init; }
    /// <summary>Servidor do escritório (ativação e licença), preenchido na tela de ativação.</summary>
    public string? UrlServidor { get; init; }
    /// <summary>Feed do Velopack; vazio desliga as atualizações.</summary>
    public string? UrlAtualizacoes { get; init; }

    /// <summary>Lê o arquivo; sem ele, a marca padrão.</summary>
    public static BrandingOptions Carregar(string caminho)
    {
        if (!File.Exists(caminho)) return new BrandingOptions();
        var lido = JsonSerializer.Deserialize<BrandingOptions>(File.ReadAllBytes(caminho),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new BrandingOptions();
        // A blank name would leave the data folder without a name.
        return string.IsNullOrWhiteSpace(lido.NomeAplicativo) ? lido with { NomeAplicativo = NomePadrao } : lido;
    }
}
