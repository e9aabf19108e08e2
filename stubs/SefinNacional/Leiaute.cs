// Stands in for the national NFS-e services (SEFIN Nacional and ADN): reads and checks the signed DPS and event
// requests, and builds the NFS-e and event documents of layout 1.01 that they answer with.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SefinNacional;

public sealed record Erro(string Codigo, string Descricao, string? Complemento);

/// <summary>A refused request: the error list that goes back with HTTP 400.</summary>
internal sealed class Recusa(int tpAmb, string? idDps, List<Erro> erros) : Exception(erros[0].Descricao)
{
    public int TpAmb { get; } = tpAmb;
    public string? IdDps { get; } = idDps;
    public List<Erro> Erros { get; } = erros;
}

/// <summary>Documents (CNPJ/CPF) of the parties of a note; the issuer is the party named by tpEmit.</summary>
internal sealed record Partes(string Emitente, string Prestador, string? Tomador, string? Intermediario,
    string? NomeEmitente, string? NomeTomador);

internal sealed record DpsLida(string Id, int TpAmb, XElement Dps, XElement Inf, XElement ParteEmitente, Partes Partes,
    decimal ValorServico);

internal sealed record PedidoLido(string Id, int TpAmb, string Tipo, string Autor, XElement Pedido);

internal static class Leiaute
{
    public const string VerAplic = "SefinNacional-standin";
    public static readonly XNamespace Ns = "http://www.sped.fazenda.gov.br/nfse";
    public static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly XmlReaderSettings Seguro = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
    private static readonly HashSet<string> TiposEvento =
        ["101101", "105102", "101103", "202201", "202205", "203202", "203206", "204203", "204207"];

    public static string Agora() => DateTimeOffset.UtcNow.ToOffset(Brasilia).ToString("yyyy-MM-ddTHH:mm:sszzz", Inv);

    public static string Compactar(string xml)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
            gz.Write(Encoding.UTF8.GetBytes(xml));
        return Convert.ToBase64String(ms.ToArray());
    }

    public static DpsLida LerDps(string? b64)
    {
        var erros = new List<Erro>();
        var (dps, inf) = Carregar(b64, "DPS", "infDPS", erros);
        var id = (string?)inf.Attribute("Id") ?? "";
        var tpAmb = V(inf, "tpAmb") == "1" ? 1 : 2;
        void Exigir(bool ok, string campo, string regra)
        {
            if (!ok) erros.Add(new Erro("E0003", $"Campo {campo} ausente ou invalido ({regra}).", campo));
        }

        Exigir(V(inf, "tpAmb") is "1" or "2", "tpAmb", "1 ou 2");
        Exigir(DateTimeOffset.TryParse(V(inf, "dhEmi"), Inv, DateTimeStyles.None, out _), "dhEmi", "data e hora com fuso");
        Exigir(Casa(V(inf, "serie"), @"^\d{1,5}$"), "serie", "1 a 5 digitos");
        Exigir(Casa(V(inf, "nDPS"), @"^[1-9]\d{0,14}$"), "nDPS", "1 a 15 digitos");
        Exigir(DateOnly.TryParseExact(V(inf, "dCompet"), "yyyy-MM-dd", Inv, DateTimeStyles.None, out _), "dCompet", "AAAA-MM-DD");
        Exigir(Casa(V(inf, "cLocEmi"), @"^\d{7}$"), "cLocEmi", "codigo IBGE de 7 digitos");
        var prest = inf.Element(Ns + "prest");
        var toma = inf.Element(Ns + "toma");
        var interm = inf.Element(Ns + "interm");
        var docPrest = Doc(prest);
        Exigir(docPrest is not null, "prest/CNPJ|CPF", "CNPJ de 14 ou CPF de 11 digitos");
        Exigir(Casa(V(inf, "serv", "cServ", "cTribNac"), @"^\d{6}$"), "serv/cServ/cTribNac", "6 digitos");
        Exigir(V(inf, "serv", "cServ", "xDescServ") is not null, "serv/cServ/xDescServ", "descricao do servico");
        var vServ = Dec(V(inf, "valores", "vServPrest", "vServ")) ?? 0m;
        Exigir(vServ > 0, "valores/vServPrest/vServ", "valor maior que zero");
        var tpEmit = V(inf, "tpEmit") ?? "1";
        Exigir(tpEmit is "1" or "2" or "3", "tpEmit", "1, 2 ou 3");
        var parteEmit = tpEmit switch { "2" => toma, "3" => interm, _ => prest };
        if (tpEmit is "2" or "3")
            Exigir(Doc(parteEmit) is not null, tpEmit == "2" ? "toma/CNPJ|CPF" : "interm/CNPJ|CPF", "emitente identificado");

        if (erros.Count == 0)
        {
            var esperado = "DPS" + V(inf, "cLocEmi") + (prest!.Element(Ns + "CNPJ") is null ? "1" : "2") + docPrest!.PadLeft(14, '0')
                           + V(inf, "serie")!.PadLeft(5, '0') + V(inf, "nDPS")!.PadLeft(15, '0');
            if (id != esperado)
                erros.Add(new Erro("E0004", "Id da DPS nao confere com o conteudo (45 caracteres).", "esperado " + esperado));
        }

        if (erros.Count > 0)
            throw new Recusa(tpAmb, id.Length > 0 ? id : null, erros);
        var partes = new Partes(Doc(parteEmit)!, docPrest!, Doc(toma), Doc(interm),
            V(parteEmit, "xNome"), V(toma, "xNome"));
        return new DpsLida(id, tpAmb, dps, inf, parteEmit!, partes, vServ);
    }

    public static PedidoLido LerPedidoEvento(string? b64, string chave)
    {
        var erros = new List<Erro>();
        var (pedido, inf) = Carregar(b64, "pedRegEvento", "infPedReg", erros);
        var id = (string?)inf.Attribute("Id") ?? "";
        var tpAmb = V(inf, "tpAmb") == "1" ? 1 : 2;
        var grupo = inf.Elements().FirstOrDefault(e => Regex.IsMatch(e.Name.LocalName, @"^e\d{6}$"));
        var tipo = grupo?.Name.LocalName[1..] ?? "";
        var autor = Casa(V(inf, "CNPJAutor"), @"^\d{14}$") ? V(inf, "CNPJAutor")
            : Casa(V(inf, "CPFAutor"), @"^\d{11}$") ? V(inf, "CPFAutor") : null;

        if (!TiposEvento.Contains(tipo))
            erros.Add(new Erro("E0008", "Grupo do evento ausente ou tipo de evento nao aceito.", tipo));
        if (V(inf, "chNFSe") != chave)
            erros.Add(new Erro("E0003", "chNFSe ausente ou diferente da chave do endereco.", V(inf, "chNFSe")));
        if (!Regex.IsMatch(id, "^PRE" + Regex.Escape(chave) + Regex.Escape(tipo) + @"\d{3}$"))
            erros.Add(new Erro("E0004", "Id do pedido deve ser PRE + chave (50) + tipo do evento (6) + sequencia (3).", id));
        if (V(inf, "tpAmb") is not ("1" or "2"))
            erros.Add(new Erro("E0003", "Campo tpAmb ausente ou invalido (1 ou 2).", "tpAmb"));
        if (!DateTimeOffset.TryParse(V(inf, "dhEvento"), Inv, DateTimeStyles.None, out _))
            erros.Add(new Erro("E0003", "Campo dhEvento ausente ou invalido (data e hora com fuso).", "dhEvento"));
        if (autor is null)
            erros.Add(new Erro("E0003", "Campo CNPJAutor|CPFAutor ausente ou invalido.", "CNPJAutor|CPFAutor"));
        if (tipo == "105102" && !Casa(V(grupo, "chSubstituta"), @"^\d{50}$"))
            erros.Add(new Erro("E0003", "Campo chSubstituta ausente ou invalido (50 digitos).", "chSubstituta"));
        if (erros.Count > 0)
            throw new Recusa(tpAmb, null, erros);
        return new PedidoLido(id, tpAmb, tipo, autor!, pedido);
    }

    /// <summary>
    /// Access key: cMun(7) + ambGer(1) + tpInsc(1) + issuer document(14) + nNFSe(13) + AAMM(4) + cNum(9 random)
    /// + DV (modulo 11 over the first 49 digits).
    /// </summary>
    public static string ChaveAcesso(DpsLida dps, long numero, string dhProc)
    {
        var corpo = V(dps.Inf, "cLocEmi") + "2" + (dps.ParteEmitente.Element(Ns + "CNPJ") is null ? "1" : "2")
                    + dps.Partes.Emitente.PadLeft(14, '0') + numero.ToString("D13", Inv)
                    + dhProc[2..4] + dhProc[5..7] + RandomNumberGenerator.GetInt32(1_000_000_000).ToString("D9", Inv);
        int soma = 0, peso = 2;
        for (var i = corpo.Length - 1; i >= 0; i--)
        {
            soma += (corpo[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }

        var dv = 11 - soma % 11;
        return corpo + (dv >= 10 ? 0 : dv).ToString(Inv);
    }

    /// <summary>The NFS-e wrapping the whole signed DPS; also gives back the net value (vLiq) it computed.</summary>
    public static (string Xml, decimal ValorLiquido) MontarNfse(DpsLida dps, string chave, long numero, long nsu, string dhProc)
    {
        var inf = dps.Inf;
        var valores = inf.Element(Ns + "valores");
        var tribMun = valores?.Element(Ns + "trib")?.Element(Ns + "tribMun");
        var tribFed = valores?.Element(Ns + "trib")?.Element(Ns + "tribFed");
        decimal Num(XElement? pai, params string[] caminho) => Dec(V(pai, caminho)) ?? 0m;

        var descIncond = Num(valores, "vDescCondIncond", "vDescIncond");
        var descCond = Num(valores, "vDescCondIncond", "vDescCond");
        var baseCalculo = dps.ValorServico - descIncond - Num(valores, "vDedRed", "vDR");
        var tribIssqn = V(tribMun, "tribISSQN") ?? "1";
        var aliquota = Dec(V(tribMun, "pAliq"));
        decimal? iss = tribIssqn == "1" && aliquota is { } a
            ? Math.Round(baseCalculo * a / 100m, 2, MidpointRounding.AwayFromZero) : null;
        var retencoes = (V(tribMun, "tpRetISSQN") is "2" or "3" ? iss ?? 0m : 0m)
                        + Num(tribFed, "vRetIRRF") + Num(tribFed, "vRetCP") + Num(tribFed, "vRetCSLL");
        var liquido = dps.ValorServico - descIncond - descCond - retencoes;
        var cLocEmi = V(inf, "cLocEmi")!;
        static string F(decimal v) => v.ToString("0.00", Inv);

        var nfse = new XElement(Ns + "NFSe", new XAttribute("versao", "1.01"),
            new XElement(Ns + "infNFSe", new XAttribute("Id", "NFS" + chave),
                new XElement(Ns + "nNFSe", numero),
                // Incidence at the issuer's establishment; none for export (3) or non-incidence (4).
                tribIssqn is "3" or "4" ? null : new XElement(Ns + "cLocIncid", cLocEmi),
                new XElement(Ns + "verAplic", VerAplic),
                new XElement(Ns + "ambGer", 2),
                new XElement(Ns + "tpEmis", 1),
                new XElement(Ns + "procEmi", 1),
                new XElement(Ns + "cStat", inf.Element(Ns + "subst") is null ? 100 : 101),
                new XElement(Ns + "dhProc", dhProc),
                new XElement(Ns + "nDFSe", nsu),
                Emitente(dps.ParteEmitente, cLocEmi),
                new XElement(Ns + "valores",
                    new XElement(Ns + "vBC", F(baseCalculo)),
                    iss is null ? null : new XElement(Ns + "pAliqAplic", F(aliquota!.Value)),
                    iss is null ? null : new XElement(Ns + "vISSQN", F(iss.Value)),
                    new XElement(Ns + "vTotalRet", F(retencoes)),
                    new XElement(Ns + "vLiq", F(liquido))),
                dps.Dps));
        return (Texto(nfse), liquido);
    }

    public static string MontarEvento(PedidoLido ped, string chave, int sequencia, long nsu, string dhProc)
        => Texto(new XElement(Ns + "evento", new XAttribute("versao", "1.01"),
            new XElement(Ns + "infEvento", new XAttribute("Id", $"EVT{chave}{ped.Tipo}{sequencia:D3}"),
                new XElement(Ns + "verAplic", VerAplic),
                new XElement(Ns + "ambGer", 2),
                new XElement(Ns + "nSeqEvento", sequencia),
                new XElement(Ns + "dhProc", dhProc),
                new XElement(Ns + "nDFe", nsu),
                ped.Pedido)));

    /// <summary>
    /// emit: the issuing party with its national address, from the DPS. This server keeps no taxpayer register, so a
    /// DPS without xNome or address gives the document as xNome and the issuing municipality as address.
    /// </summary>
    private static XElement Emitente(XElement parte, string cLocEmi)
    {
        static XElement? C(XElement? de, string nome) => V(de, nome) is { } v ? new XElement(Ns + nome, v) : null;
        var end = parte.Element(Ns + "end");
        var endNac = end?.Element(Ns + "endNac");
        var cMun = V(endNac, "cMun") ?? cLocEmi;
        return new XElement(Ns + "emit",
            C(parte, "CNPJ") ?? C(parte, "CPF"),
            C(parte, "IM"),
            new XElement(Ns + "xNome", V(parte, "xNome") ?? Doc(parte)),
            new XElement(Ns + "enderNac",
                C(end, "xLgr"), C(end, "nro"), C(end, "xCpl"), C(end, "xBairro"),
                new XElement(Ns + "cMun", cMun),
                Ufs.TryGetValue(cMun[..2], out var uf) ? new XElement(Ns + "UF", uf) : null,
                C(endNac, "CEP")),
            C(parte, "fone"),
            C(parte, "email"));
    }

    /// <summary>
    /// Decodes base64 + GZip, parses, and checks the enveloped XML-DSig over the child <paramref name="inf"/> of the
    /// root <paramref name="raiz"/> with the certificate in KeyInfo. An unreadable payload throws; a signature
    /// problem is added to <paramref name="erros"/>.
    /// </summary>
    private static (XElement Raiz, XElement Inf) Carregar(string? b64, string raiz, string inf, List<Erro> erros)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        string texto;
        try
        {
            if (string.IsNullOrEmpty(b64)) throw new FormatException("Conteudo ausente.");
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(b64)), CompressionMode.Decompress))
            using (var leitor = new StreamReader(gz, new UTF8Encoding(false, true)))
                texto = leitor.ReadToEnd();
            using var r = XmlReader.Create(new StringReader(texto), Seguro);
            doc.Load(r);
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or XmlException or DecoderFallbackException)
        {
            throw new Recusa(2, null, [new Erro("E0001", "Conteudo nao e um XML legivel (UTF-8, GZip, base64).", e.Message)]);
        }

        var elemento = doc.DocumentElement!;
        var infEl = elemento.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == inf && e.NamespaceURI == Ns.NamespaceName);
        if (elemento.LocalName != raiz || elemento.NamespaceURI != Ns.NamespaceName || infEl is null)
            throw new Recusa(2, null, [new Erro("E0001", $"Esperado {raiz}/{inf} no namespace {Ns.NamespaceName}.", elemento.Name)]);
        if (ErroAssinatura(doc, elemento, infEl.GetAttribute("Id")) is { } erro)
            erros.Add(new Erro("E0002", erro, null));

        using var r2 = XmlReader.Create(new StringReader(texto), Seguro);
        var raizX = XDocument.Load(r2, LoadOptions.PreserveWhitespace).Root!;
        return (raizX, raizX.Element(Ns + inf)!);
    }

    private static string? ErroAssinatura(XmlDocument doc, XmlElement raiz, string id)
    {
        var assinatura = raiz.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
        if (assinatura is null) return "Assinatura ausente.";
        try
        {
            var sx = new SignedXml(doc);
            sx.LoadXml(assinatura);
            if (id.Length == 0 || sx.SignedInfo!.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]!).Uri != "#" + id)
                return $"A assinatura deve referenciar somente #{id}.";
            var certificado = sx.KeyInfo.OfType<KeyInfoX509Data>()
                .SelectMany(d => d.Certificates?.OfType<X509Certificate2>() ?? []).FirstOrDefault();
            if (certificado is null) return "Assinatura sem certificado em KeyInfo.";
            // With verifySignatureOnly set, CheckSignature only tests the signature value against
            // the key of the KeyInfo certificate, so an expired or self-signed certificate passes
            // here, unlike the national service, which requires a valid ICP-Brasil certificate.
            return sx.CheckSignature(certificado, verifySignatureOnly: true) ? null : "Assinatura invalida.";
        }
        catch (CryptographicException e)
        {
            return "Assinatura invalida: " + e.Message;
        }
    }

    private static string Texto(XElement raiz)
        => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + raiz.ToString(SaveOptions.DisableFormatting);

    /// <summary>CNPJ (14 digits) or CPF (11 digits) of a party, or null.</summary>
    private static string? Doc(XElement? parte)
        => Casa(V(parte, "CNPJ"), @"^\d{14}$") ? V(parte, "CNPJ") : Casa(V(parte, "CPF"), @"^\d{11}$") ? V(parte, "CPF") : null;

    private static bool Casa(string? valor, string padrao) => valor is not null && Regex.IsMatch(valor, padrao);

    private static decimal? Dec(string? s)
        => decimal.TryParse(s, NumberStyles.Number, Inv, out var v) ? v : null;

    /// <summary>Trimmed text at the path of child local names, or null when absent or empty.</summary>
    private static string? V(XElement? pai, params string[] caminho)
    {
        var atual = pai;
        foreach (var nome in caminho)
            atual = atual?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);
        var v = atual?.Value.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>State by the first two digits of the IBGE municipality code.</summary>
    private static readonly Dictionary<string, string> Ufs = new()
    {
        ["11"] = "RO", ["12"] = "AC", ["13"] = "AM", ["14"] = "RR", ["15"] = "PA", ["16"] = "AP", ["17"] = "TO",
        ["21"] = "MA", ["22"] = "PI", ["23"] = "CE", ["24"] = "RN", ["25"] = "PB", ["26"] = "PE", ["27"] = "AL",
        ["28"] = "SE", ["29"] = "BA", ["31"] = "MG", ["32"] = "ES", ["33"] = "RJ", ["35"] = "SP", ["41"] = "PR",
        ["42"] = "SC", ["43"] = "RS", ["50"] = "MS", ["51"] = "MT", ["52"] = "GO", ["53"] = "DF"
    };
}
