namespace EmissorNFSe.Domain.ValueObjects;

/// <summary>Endereço nacional de uma empresa ou tomador (colunas End* do dono).</summary>
public sealed class Endereco
{
    public string? Cep { get; set; }
    public string? Logradouro { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Bairro { get; set; }
    public string? CodigoMunicipioIbge { get; set; }
    public string? NomeMunicipio { get; set; }
    public string? Uf { get; set; }

    /// <summary>Tem o que a DPS exige: logradouro, número, bairro, CEP e município IBGE.</summary>
    public bool Completo =>
        !string.IsNullOrWhiteSpace(Logradouro) && !string.IsNullOrWhiteSpace(Numero)
        && !string.IsNullOrWhiteSpace(Bairro) && !string.IsNullOrWhiteSpace(Cep)
        && CodigoMunicipioIbge is { Length: 7 };
}
