namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Atalho operacional de um serviço já parametrizado para a empresa. <c>cTribNac</c>
/// (6 dígitos) nunca é o único campo tributário: municipalidades capitais usam
/// subitens municipais nos itens 14.05 e 16.01.
/// </summary>
public sealed class ServicoFavorito : EntidadeDaEmpresa
{
    public string Apelido { get; set; } = string.Empty;
    /// <summary>
    /// Six-digit national code. The municipal code can still be required alongside it.
    /// </summary>
    public string CodigoTributacaoNacional { get; set; } = string.Empty;
    public string? CodigoTributacaoMunicipal { get; set; }
    public string DescricaoModelo { get; set; } = string.Empty;
    public string? CodigoNbs { get; set; }

    /// <summary>Código de Local da Prestação, quando ≠ domicílio do prestador.</summary>
    public string? CodigoLocalPrestacao { get; set; }

    /// <summary>Regra tributária completa e versionada em JSON próprio deste app.</summary>
    public string RegraTributariaJson { get; set; } = "{}";

    /// <summary>Versão da regra, para auditoria.</summary>
    public int VersaoRegraTributaria { get; set; } = 1;

    public bool RequerRevisaoIbsCbs { get; set; }

    /// <summary>Hash da regra, para detectar duplicidade antes de salvar "como modelo desta empresa".</summary>
    public string HashDeduplicacao { get; set; } = string.Empty;

    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Display order among the company's templates.
    /// </summary>
    public int Ordem { get; set; }
}
