using System.Text.Json;
using System.Text.Json.Serialization;

namespace EmissorNFSe.Domain.Fiscal;

/// <summary>
/// Conjunto de parâmetros tributários sugeridos durante o preenchimento
/// de documentos fiscais, serializável em JSON.
/// </summary>
public sealed record RegraTributaria
{
    /// <summary>Identifica a versão do esquema na serialização.</summary>
    public const string SchemaAtual = "regra-tributaria/v1";

    /// <summary>
    /// These options are shared by ToJson and FromJson, so stored JSON keys must stay camelCase
    /// (for example "tipoRetencaoIssqn"). Null rates are left out of the output. The non-nullable
    /// ints are always written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>Versão do esquema.</summary>
    public string? Schema { get; init; } = SchemaAtual;

    /// <summary>Versão de origem da regra.</summary>
    public string? VersaoOrigem { get; init; }

    /// <summary>Tributação pelo ISSQN.</summary>
    public int TributacaoIssqn { get; init; } = 1;

    /// <summary>Tipo de retenção do ISSQN; 2 e 3 indicam ISS retido.</summary>
    public int TipoRetencaoIssqn { get; init; } = 1;

    /// <summary>Alíquota do ISS.</summary>
    public decimal? AliquotaIss { get; init; }

    /// <summary>Tipo de imunidade.</summary>
    public int? TipoImunidade { get; init; }

    /// <summary>Código do país no qual o resultado do serviço ocorre.</summary>
    public string? CodigoPaisResultado { get; init; }

    /// <summary>Código da Situação Tributária do PIS e da COFINS.</summary>
    public string? PisCofinsCst { get; init; }

    /// <summary>Alíquota do PIS.</summary>
    public decimal? AliquotaPis { get; init; }

    /// <summary>Alíquota da COFINS.</summary>
    public decimal? AliquotaCofins { get; init; }

    /// <summary>Tipo de retenção do PIS e da COFINS.</summary>
    public int? TipoRetencaoPisCofins { get; init; }

    /// <summary>Percentual de retenção do IRRF.</summary>
    public decimal? PercentualRetencaoIrrf { get; init; }

    /// <summary>Percentual de retenção da CP.</summary>
    public decimal? PercentualRetencaoCp { get; init; }

    /// <summary>Percentual de retenção da CSLL.</summary>
    public decimal? PercentualRetencaoCsll { get; init; }

    /// <summary>Percentual total de tributos no Simples Nacional.</summary>
    public decimal? PercentualTotalTributosSimples { get; init; }

    /// <summary>Regra de IBS/CBS aplicável.</summary>
    public RegraIbsCbs? IbsCbs { get; init; }

    /// <summary>Derivado de <see cref="TipoRetencaoIssqn"/>.</summary>
    public bool IssRetido => TipoRetencaoIssqn is 2 or 3;

    /// <summary>
    /// The output includes "schema" and the computed "issRetido", because System.Text.Json writes
    /// get-only properties. When the JSON is read back, "issRetido" is skipped.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Null, blank, "{}" or the literal null all yield a default instance. Missing keys keep the
    /// initializer defaults (1 for the ISSQN fields). Malformed JSON throws JsonException.
    /// </summary>
    public static RegraTributaria FromJson(string? json) =>
        string.IsNullOrWhiteSpace(json) || json.Trim() == "{}"
            ? new RegraTributaria()
            : JsonSerializer.Deserialize<RegraTributaria>(json, Json) ?? new RegraTributaria();
}

/// <summary>Informações de IBS e CBS.</summary>
public sealed record RegraIbsCbs
{
    /// <summary>CST do IBS e da CBS.</summary>
    public string? Cst { get; init; }

    /// <summary>Classificação tributária do tributo.</summary>
    public string? ClassificacaoTributaria { get; init; }

    /// <summary>Código do indicador de operação.</summary>
    public string? CodigoIndicadorOperacao { get; init; }

    /// <summary>Indicador de operação final.</summary>
    public int IndicadorFinal { get; init; }

    /// <summary>Tipo de operação.</summary>
    public int? TipoOperacao { get; init; }
}
