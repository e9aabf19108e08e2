using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.ValueObjects;

/// <summary>
/// CPF (11 dígitos) ou CNPJ (14 posições; as 12 primeiras podem ser letras no CNPJ
/// alfanumérico), guardado só com dígitos e letras maiúsculas e com os dígitos verificadores
/// conferidos.
/// </summary>
public readonly record struct DocumentoFederal
{
    private DocumentoFederal(string valor, TipoDocumentoFederal tipo) => (Valor, Tipo) = (valor, tipo);

    /// <summary>Só dígitos e letras maiúsculas, sem pontuação.</summary>
    public string Valor { get; }
    public TipoDocumentoFederal Tipo { get; }
    public bool IsCnpj => Tipo == TipoDocumentoFederal.Cnpj;

    /// <summary>Tira pontuação e espaços e põe as letras em maiúsculas.</summary>
    public static string Normalizar(string? documento) =>
        new((documento ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static DocumentoFederal Parse(string? documento) =>
        TryParse(documento, out var doc) ? doc : throw new FormatException($"CPF/CNPJ inválido: '{documento}'.");

    public static bool TryParse(string? documento, out DocumentoFederal resultado)
    {
        resultado = default;
        string valor = Normalizar(documento);
        if (valor.Length == 11 && valor.All(char.IsAsciiDigit) && valor.Distinct().Count() > 1
            && DigitosConferem(valor, 9, 10))
        {
            resultado = new(valor, TipoDocumentoFederal.Cpf);
            return true;
        }
        if (valor.Length == 14 && valor[12..].All(char.IsAsciiDigit) && valor.Distinct().Count() > 1
            && DigitosConferem(valor, 12, 9))
        {
            resultado = new(valor, TipoDocumentoFederal.Cnpj);
            return true;
        }
        return false;
    }

    /// <summary>000.000.000-00 ou 00.000.000/0000-00.</summary>
    public string Formatado() => IsCnpj
        ? $"{Valor[..2]}.{Valor[2..5]}.{Valor[5..8]}/{Valor[8..12]}-{Valor[12..]}"
        : Valor is { Length: 11 } ? $"{Valor[..3]}.{Valor[3..6]}.{Valor[6..9]}-{Valor[9..]}" : Valor ?? string.Empty;

    public override string ToString() => Valor ?? string.Empty;

    /// <summary>
    /// Módulo 11 sobre as <paramref name="base"/> primeiras posições e depois sobre mais uma.
    /// No CPF os pesos começam em 10 e sobem a cada posição à esquerda; no CNPJ vão de 2 a 9 da
    /// direita para a esquerda e recomeçam. Cada posição vale o código ASCII menos 48 (letras do
    /// CNPJ alfanumérico incluídas).
    /// </summary>
    private static bool DigitosConferem(string valor, int @base, int pesoInicial)
    {
        for (int n = @base; n < @base + 2; n++)
        {
            int soma = 0;
            for (int i = 0; i < n; i++)
            {
                int peso = pesoInicial == 9 ? 2 + (n - 1 - i) % 8 : n + 1 - i;
                soma += (valor[i] - '0') * peso;
            }
            int resto = soma % 11;
            int dv = resto < 2 ? 0 : 11 - resto;
            if (valor[n] - '0' != dv) return false;
        }
        return true;
    }
}
