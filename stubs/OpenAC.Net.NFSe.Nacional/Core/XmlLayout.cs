// Substitui as rotinas internas de XML da biblioteca OpenAC.Net.NFSe.Nacional: nomes no namespace do
// leiaute nacional, formatação de números e datas e o tratamento de texto de DFeSaveOptions.
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using OpenAC.Net.DFe.Core.Common;

namespace OpenAC.Net.NFSe.Nacional.Common;

internal static class XmlLayout
{
    public static readonly XNamespace Ns = "http://www.sped.fazenda.gov.br/nfse";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Elemento no namespace do leiaute; conteúdo nulo é ignorado.</summary>
    public static XElement E(string nome, params object?[] conteudo) => new(Ns + nome, conteudo);

    /// <summary>Elemento opcional: nulo quando o valor é nulo ou vazio.</summary>
    public static XElement? Opc(string nome, string? valor) =>
        string.IsNullOrEmpty(valor) ? null : E(nome, valor);

    /// <summary>Valor monetário com duas casas.</summary>
    public static string Valor(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);

    public static XElement? Valor(string nome, decimal? v) => v is { } x ? E(nome, Valor(x)) : null;

    /// <summary>Percentual com duas a quatro casas.</summary>
    public static XElement? Percentual(string nome, decimal? v) => v is { } x ? E(nome, x.ToString("0.00##", Inv)) : null;

    public static string DataHora(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);

    public static string Data(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>Texto do documento com a declaração da codificação pedida.</summary>
    public static string GerarTexto(XElement raiz, DFeSaveOptions opcoes, Encoding encoding)
    {
        if (opcoes != 0)
        {
            foreach (var t in raiz.DescendantNodes().OfType<XText>())
                t.Value = TratarTexto(t.Value, opcoes);
        }

        return $"<?xml version=\"1.0\" encoding=\"{encoding.WebName.ToUpperInvariant()}\"?>" +
               raiz.ToString(SaveOptions.DisableFormatting);
    }

    public static string TratarTexto(string texto, DFeSaveOptions opcoes)
    {
        if (opcoes.HasFlag(DFeSaveOptions.RemoveAccents))
        {
            var sb = new StringBuilder(texto.Length);
            foreach (var c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            texto = sb.ToString().Normalize(NormalizationForm.FormC);
        }

        if (opcoes.HasFlag(DFeSaveOptions.RemoveSpaces))
            texto = string.Join(' ', texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        return texto;
    }

    /// <summary>Carrega o texto sem DTD nem resolução externa.</summary>
    public static XElement Carregar(string xml)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var texto = new StringReader(xml.TrimStart('\uFEFF'));
        using var reader = XmlReader.Create(texto, settings);
        return XDocument.Load(reader).Root ?? throw new FormatException("XML vazio.");
    }

    /// <summary>O próprio elemento ou o primeiro descendente com o nome local dado.</summary>
    public static XElement Achar(XElement raiz, string nomeLocal) =>
        raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == nomeLocal)
        ?? throw new FormatException($"Elemento {nomeLocal} não encontrado.");

    public static XElement? Filho(this XElement? pai, string nomeLocal) =>
        pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nomeLocal);

    public static string? Texto(this XElement? pai, string nomeLocal) => pai.Filho(nomeLocal)?.Value;

    public static string Exigir(this XElement? pai, string nomeLocal) =>
        pai.Texto(nomeLocal) ?? throw new FormatException($"Elemento {nomeLocal} ausente.");

    public static decimal? Decimal(this XElement? pai, string nomeLocal) =>
        pai.Texto(nomeLocal) is { } s ? decimal.Parse(s, NumberStyles.Number, Inv) : null;

    public static DateTimeOffset LerDataHora(string s) => DateTimeOffset.Parse(s, Inv, DateTimeStyles.None);

    public static DateTime LerData(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", Inv);
}
