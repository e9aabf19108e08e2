using System.Globalization;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Domain.Services;

/// <summary>
/// Id da DPS no leiaute nacional (45 posições): "DPS" + município emissor (7) + tipo de
/// inscrição (1 = CPF, 2 = CNPJ) + inscrição com zeros à esquerda (14) + série (5) + número (15).
/// </summary>
public static class IdentificadorDps
{
    public static string Montar(string codigoMunicipio, DocumentoFederal documento, string serie, long numero)
    {
        if (codigoMunicipio is not { Length: 7 } || !codigoMunicipio.All(char.IsAsciiDigit))
            throw new ArgumentException("O código IBGE do município tem 7 dígitos.", nameof(codigoMunicipio));
        if (string.IsNullOrWhiteSpace(serie) || serie.Trim().Length > 5)
            throw new ArgumentException("A série tem de 1 a 5 posições.", nameof(serie));
        if (numero is < 1 or > 999_999_999_999_999)
            throw new ArgumentOutOfRangeException(nameof(numero));

        return "DPS" + codigoMunicipio + (documento.IsCnpj ? "2" : "1") + documento.Valor.PadLeft(14, '0')
            + serie.Trim().PadLeft(5, '0') + numero.ToString(CultureInfo.InvariantCulture).PadLeft(15, '0');
    }
}
