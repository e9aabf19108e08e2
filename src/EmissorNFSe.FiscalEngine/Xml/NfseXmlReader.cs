/*
 * Turns a fiscal XML string into an NfseLida record, accepting a Padrão Nacional NFS-e, DPS or
 * event. Ler parses the text with restricted reader settings, looks for the first matching element
 * anywhere in the tree, and sends it to LerNfse, LerDps or LerEvento. For NFS-e and DPS it also
 * asks the OpenAC library to load the same element, keeping only whether that worked. LerNfse
 * reads the embedded DPS through LerDps and then overlays NFS-e values. Fields are read through
 * Filho and Valor, which match by local name and so ignore namespaces, and through Dec and Int,
 * which turn unparsable text into null.
 */
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Domain.ValueObjects;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using OAc = OpenAC.Net.NFSe.Nacional.Common.Model;

namespace EmissorNFSe.FiscalEngine.Xml;

/// <summary>
/// Thrown by Ler for malformed XML, a document of no known kind, or an NFS-e or DPS without its inf
/// block; the parser's exception is kept as the inner exception.
/// </summary>
public sealed class XmlNaoReconhecidoException : Exception
{
    public XmlNaoReconhecidoException(string mensagem, Exception? inner = null) : base(mensagem, inner) { }
}

/// <summary>
/// Leitor de XML fiscal em duas camadas: a <c>OpenAC.Net.NFSe.Nacional</c> tenta interpretar o documento pelo
/// modelo oficial, e <c>System.Xml.Linq</c> lê os campos por nome local.
/// </summary>
public static class NfseXmlReader
{
    /// <summary>
    /// Prohibiting DTDs and leaving no resolver stops entity declarations and external references
    /// from being processed; the cap is 20 × 1024 × 1024 = 20,971,520 characters, and comments are
    /// dropped while loading.
    /// </summary>
    private static readonly XmlReaderSettings Seguro = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = 20 * 1024 * 1024,
        IgnoreComments = true
    };

    /// <exception cref="XmlNaoReconhecidoException"/>
    public static NfseLida Ler(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        XDocument documento;
        try
        {
            // TrimStart removes every leading U+FEFF character, not just the first one, before the
            // reader sees the text.
            using var texto = new StringReader(xml.TrimStart('\uFEFF'));
            using var reader = XmlReader.Create(texto, Seguro);
            documento = XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            // Only XmlException is turned into XmlNaoReconhecidoException; any other exception
            // from loading propagates unchanged.
            throw new XmlNaoReconhecidoException("XML malformado: " + e.Message, e);
        }

        var raiz = documento.Root ?? throw new XmlNaoReconhecidoException("XML vazio.");
        // Order matters: an NFS-e contains its DPS, so NFS-e is searched first, and a document
        // holding both is read as an NFS-e. DescendantsAndSelf walks in document order, so the
        // first match is used.
        var nfse = raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "NFSe");
        if (nfse is not null)
            return LerNfse(nfse, TentarOpenAc(() => OAc.NotaFiscalServico.Load(nfse.ToString(SaveOptions.DisableFormatting), Encoding.UTF8)));
        var dps = raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "DPS");
        if (dps is not null)
            return LerDps(dps, TentarOpenAc(() => OAc.Dps.Load(dps.ToString(SaveOptions.DisableFormatting), Encoding.UTF8)));
        // An event is recognised by either the evento or the pedRegEvento element; the first one
        // in document order is passed on.
        var evento = raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName is "evento" or "pedRegEvento");
        if (evento is not null)
            return LerEvento(evento);

        throw new XmlNaoReconhecidoException(
            $"Elemento raiz '{raiz.Name.LocalName}' não é NFS-e, DPS nem evento do Padrão Nacional.");
    }

    /// <summary>
    /// Any exception from the loader becomes false; true only when the loader returns a non-null
    /// object.
    /// </summary>
    private static bool TentarOpenAc(Func<object?> carregar)
    {
        try { return carregar() is not null; }
        catch (Exception) { return false; }
    }

    private static NfseLida LerNfse(XElement nfse, bool lidaPelaOpenAc)
    {
        // Filho and Valor accept a null parent, so a missing emit, valores or IBSCBS block just
        // leaves the matching fields to fall back to the DPS values.
        var inf = nfse.Filho("infNFSe") ?? throw new XmlNaoReconhecidoException("NFS-e sem infNFSe.");
        var dps = inf.Filho("DPS");
        var emit = inf.Filho("emit");
        var valores = inf.Filho("valores");
        var blocoIbsCbs = inf.Filho("IBSCBS");

        // The embedded DPS is read with false for the OpenAC flag because the overlay below sets
        // the flag from the NFS-e check; with no DPS the record starts empty.
        var leitura = dps is null ? new NfseLida { Tipo = TipoDocumentoXml.Nfse } : LerDps(dps, false);
        var idNfse = (string?)inf.Attribute("Id");
        // vISSQN is read once because it feeds both ValorIss and ValorIssRetido. In the overlay,
        // an Id such as "NFS" + 50 characters loses its prefix to give the access key; any other
        // Id, or null, is kept as-is. Retained ISS is the NFS-e vISSQN, else the DPS value, only
        // when the DPS flagged retention; otherwise it is 0, including when there is no DPS.
        var valorIssNfse = Dec(valores.Valor("vISSQN"));

        // valores da NFS-e têm precedência sobre DPS, mas os campos ausentes da NFS-e preservam o histórico da DPS.
        return leitura with
        {
            Tipo = TipoDocumentoXml.Nfse,
            VersaoLayout = (string?)nfse.Attribute("versao") ?? leitura.VersaoLayout,
            LidaPelaBibliotecaFiscal = lidaPelaOpenAc,
            ChaveAcesso = idNfse is { Length: 53 } && idNfse.StartsWith("NFS", StringComparison.Ordinal)
                ? idNfse[3..] : idNfse,
            NumeroNFSe = inf.Valor("nNFSe"),
            ProcessoEmissao = Int(inf.Valor("procEmi")) is int procEmi
                ? (ProcessoEmissao)procEmi : leitura.ProcessoEmissao,
            CodigoMunicipioIncidencia = inf.Valor("cLocIncid"),
            Emitente = LerPessoa(emit, "enderNac") ?? leitura.Prestador,
            ValorIss = valorIssNfse ?? leitura.ValorIss,
            AliquotaIss = Dec(valores.Valor("pAliqAplic")) ?? leitura.AliquotaIss,
            ValorLiquido = Dec(valores.Valor("vLiq")) ?? leitura.ValorLiquido,
            ValorIssRetido = leitura.IssRetido ? valorIssNfse ?? leitura.ValorIssRetido : 0m,
            ValorIbs = Dec(blocoIbsCbs?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vIBSTot")?.Value)
                ?? leitura.ValorIbs,
            ValorCbs = Dec(blocoIbsCbs?.Descendants().FirstOrDefault(e => e.Name.LocalName == "vCBS")?.Value)
                ?? leitura.ValorCbs,
            PossuiIbsCbs = leitura.PossuiIbsCbs || blocoIbsCbs is not null
        };
    }

    private static NfseLida LerDps(XElement dps, bool lidaPelaOpenAc)
    {
        // Only infDPS is required; every other block below may be absent, and its children then
        // read as null.
        var inf = dps.Filho("infDPS") ?? throw new XmlNaoReconhecidoException("DPS sem infDPS.");
        var versao = (string?)dps.Attribute("versao");
        var prest = inf.Filho("prest");
        var regTrib = prest.Filho("regTrib");
        var serv = inf.Filho("serv");
        var cServ = serv.Filho("cServ");
        var valores = inf.Filho("valores");
        var trib = valores.Filho("trib");
        var tribMun = trib.Filho("tribMun");
        var tribFed = trib.Filho("tribFed");
        var pisCofins = tribFed.Filho("piscofins");
        var blocoIbsCbs = inf.Filho("IBSCBS");

        // A missing or unparsable vServ counts as 0, so the ISS values and retention percentages
        // below come out as 0 or null.
        var servico = Dec(valores.Filho("vServPrest").Valor("vServ")) ?? 0m;
        // A missing tpRetISSQN defaults to 1; only codes 2 and 3 mark the ISS as retained.
        var retencaoIssqn = Int(tribMun.Valor("tpRetISSQN")) ?? 1;
        var aliquotaIss = Dec(tribMun.Valor("pAliq"));
        var issRetido = retencaoIssqn is 2 or 3;
        // `3` é retenção por PIS/COFINS, não apenas COFINS. `5` e `9` retêm só PIS.
        var (retemPis, retemCofins) = RetencaoPisCofins(Int(pisCofins.Valor("tpRetPisCofins")));
        // Federal retentions default to 0 so that Percentual returns null for them instead of
        // failing.
        var valorIrrfRetido = Dec(tribFed.Valor("vRetIRRF")) ?? 0m;
        var valorCpRetido = Dec(tribFed.Valor("vRetCP")) ?? 0m;
        var valorCsllRetido = Dec(tribFed.Valor("vRetCSLL")) ?? 0m;

        RegraIbsCbs? regraIbsCbs = null;
        if (blocoIbsCbs is not null)
        {
            // gIBSCBS can be nested at any depth inside IBSCBS; if it is missing, CST and
            // cClassTrib read as null but the rule is still built.
            var ibsCbs = blocoIbsCbs.Descendants().FirstOrDefault(e => e.Name.LocalName == "gIBSCBS");
            regraIbsCbs = new RegraIbsCbs
            {
                Cst = ibsCbs.Valor("CST"),
                ClassificacaoTributaria = ibsCbs.Valor("cClassTrib"),
                CodigoIndicadorOperacao = blocoIbsCbs.Valor("cIndOp"),
                IndicadorFinal = Int(blocoIbsCbs.Valor("indFinal")) ?? 0,
                TipoOperacao = Int(blocoIbsCbs.Valor("tpOper"))
            };
        }

        // The IRRF, CP and CSLL retentions are kept as percentages of vServ, not as amounts,
        // derived by Percentual.
        var regra = new RegraTributaria
        {
            VersaoOrigem = versao,
            TributacaoIssqn = Int(tribMun.Valor("tribISSQN")) ?? 1,
            TipoRetencaoIssqn = retencaoIssqn,
            AliquotaIss = aliquotaIss,
            TipoImunidade = Int(tribMun.Valor("tpImunidade")),
            CodigoPaisResultado = tribMun.Valor("cPaisResult"),
            PisCofinsCst = pisCofins.Valor("CST"),
            AliquotaPis = Dec(pisCofins.Valor("pAliqPis")),
            AliquotaCofins = Dec(pisCofins.Valor("pAliqCofins")),
            TipoRetencaoPisCofins = Int(pisCofins.Valor("tpRetPisCofins")),
            PercentualRetencaoIrrf = Percentual(valorIrrfRetido, servico),
            PercentualRetencaoCp = Percentual(valorCpRetido, servico),
            PercentualRetencaoCsll = Percentual(valorCsllRetido, servico),
            PercentualTotalTributosSimples = Dec(trib.Filho("totTrib").Valor("pTotTribSN")),
            IbsCbs = regraIbsCbs
        };

        // The provider's address element is named end here, while the NFS-e emitter uses enderNac;
        // the provider is also used as the emitter.
        var prestador = LerPessoa(prest, "end");
        // Serie loses leading zeros ("007" becomes "7"), but an all-zero series like "000" is kept
        // unchanged. nDPS uses NumberStyles.None, so signs and spaces give null. tpAmb other than
        // 1 or 2 gives null. dhEmi is converted to UTC. dCompet must be exactly yyyy-MM-dd. ISS is
        // computed from the rate: 1000.00 at 2.5 gives 25.00, with halves rounded away from zero.
        // PIS and COFINS amounts count only when RetencaoPisCofins says that tax is retained.
        return new NfseLida
        {
            Tipo = TipoDocumentoXml.Dps,
            VersaoLayout = versao,
            LidaPelaBibliotecaFiscal = lidaPelaOpenAc,
            IdDps = (string?)inf.Attribute("Id"),
            Serie = inf.Valor("serie")?.TrimStart('0') is { Length: > 0 } serie ? serie : inf.Valor("serie"),
            NumeroDps = long.TryParse(inf.Valor("nDPS"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null,
            Ambiente = Int(inf.Valor("tpAmb")) switch
            {
                1 => AmbienteFiscal.Producao,
                2 => AmbienteFiscal.Homologacao,
                _ => null
            },
            DataEmissaoUtc = DateTimeOffset.TryParse(inf.Valor("dhEmi"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dh) ? dh.UtcDateTime : null,
            Competencia = DateOnly.TryParseExact(inf.Valor("dCompet"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var comp) ? comp : null,
            CodigoMunicipioEmissor = inf.Valor("cLocEmi"),
            Prestador = prestador,
            Emitente = prestador,
            Tomador = LerPessoa(inf.Filho("toma"), "end"),
            Intermediario = LerPessoa(inf.Filho("interm"), "end"),
            OpcaoSimplesNacional = Int(regTrib.Valor("opSimpNac")) is >= 1 and <= 3
                ? (OpcaoSimplesNacional)Int(regTrib.Valor("opSimpNac"))! : null,
            RegimeApuracaoSimples = Int(regTrib.Valor("regApTribSN")) is >= 1 and <= 3
                ? (RegimeApuracaoSimples)Int(regTrib.Valor("regApTribSN"))! : null,
            RegimeEspecial = Int(regTrib.Valor("regEspTrib")) is { } re
                && Enum.IsDefined(typeof(RegimeEspecialTributacao), re)
                ? (RegimeEspecialTributacao)re : null,
            CodigoTributacaoNacional = cServ.Valor("cTribNac"),
            CodigoTributacaoMunicipal = cServ.Valor("cTribMun"),
            CodigoNbs = cServ.Valor("cNBS"),
            CodigoLocalPrestacao = serv.Filho("locPrest").Valor("cLocPrestacao"),
            DescricaoServico = cServ.Valor("xDescServ"),
            ValorServico = servico,
            ValorDescontoIncondicionado = Dec(valores.Filho("vDescCondIncond").Valor("vDescIncond")) ?? 0m,
            AliquotaIss = aliquotaIss,
            ValorIss = aliquotaIss is decimal a ? decimal.Round(servico * a / 100m, 2, MidpointRounding.AwayFromZero) : null,
            IssRetido = issRetido,
            ValorIssRetido = issRetido && aliquotaIss is decimal b
                ? decimal.Round(servico * b / 100m, 2, MidpointRounding.AwayFromZero) : 0m,
            ValorIrrfRetido = valorIrrfRetido,
            ValorPisRetido = retemPis ? Dec(pisCofins.Valor("vPis")) ?? 0m : 0m,
            ValorCofinsRetido = retemCofins ? Dec(pisCofins.Valor("vCofins")) ?? 0m : 0m,
            ValorCsllRetido = valorCsllRetido,
            ValorInssRetido = valorCpRetido,
            PossuiIbsCbs = blocoIbsCbs is not null,
            Regra = regra
        };
    }

    private static NfseLida LerEvento(XElement evento)
    {
        // infPedReg may be missing; the key, Id and tag fallback then all read as null.
        var inf = evento.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infPedReg");
        var idEvento = (string?)inf?.Attribute("Id");
        var chave = inf.Valor("chNFSe");
        TipoEventoFiscal? tipo = null;
        int? sequencial = null;

        // O identificador oficial do evento tem 62 caracteres: "PRE" + chave (50 dígitos) + TTTTTT + NNN.
        if (idEvento is { Length: 62 } && idEvento.StartsWith("PRE", StringComparison.Ordinal))
        {
            // The key embedded in the Id (characters 3 to 52) is used only when chNFSe is absent.
            chave ??= idEvento[3..53];
            // The six characters after the key are the event type code, accepted only if
            // TipoEventoFiscal defines it.
            if (int.TryParse(idEvento.AsSpan(53, 6), NumberStyles.None, CultureInfo.InvariantCulture, out var codigo)
                && Enum.IsDefined(typeof(TipoEventoFiscal), codigo))
                tipo = (TipoEventoFiscal)codigo;
            // The last three characters are the sequence number; if they do not parse, the
            // sequence falls back to 1 below.
            if (int.TryParse(idEvento.AsSpan(59, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
                sequencial = seq;
        }

        // Fallback when the Id gives no type: the first child of infPedReg whose name is seven
        // characters starting with 'e', for example e123456 giving 123456, used only if the enum
        // defines that value.
        tipo ??= inf?.Elements()
            .FirstOrDefault(e => e.Name.LocalName.Length == 7 && e.Name.LocalName[0] == 'e') is { } tag
            && int.TryParse(tag.Name.LocalName.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var cod)
            && Enum.IsDefined(typeof(TipoEventoFiscal), cod) ? (TipoEventoFiscal)cod : null;

        // Whichever of dhProc and dhEvento comes first in document order is used as the event
        // date.
        var dh = evento.Descendants()
            .FirstOrDefault(e => e.Name.LocalName is "dhProc" or "dhEvento")?.Value;

        return new NfseLida
        {
            Tipo = TipoDocumentoXml.Evento,
            VersaoLayout = (string?)evento.Attribute("versao"),
            ChaveAcesso = chave,
            TipoEvento = tipo,
            NumeroSequencialEvento = sequencial ?? 1,
            DataEmissaoUtc = DateTimeOffset.TryParse(dh, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var moment) ? moment.UtcDateTime : null,
            MotivoEvento = evento.Descendants().FirstOrDefault(e => e.Name.LocalName == "xMotivo")?.Value
        };
    }

    /// <summary>
    /// Shared by provider, taker, intermediary and emitter; a missing element gives null, not an
    /// empty person.
    /// </summary>
    private static PessoaLida? LerPessoa(XElement? p, string nomeEndereco)
    {
        if (p is null) return null;
        var cnpj = p.Valor("CNPJ");
        var cpf = p.Valor("CPF");
        // Precedence is CNPJ, then CPF, then NIF, and the identification type follows the same
        // order; with none of them the type is NaoInformado.
        string? documento = cnpj ?? cpf ?? p.Valor("NIF");
        var tipo = cnpj is null
            ? (cpf is null ? (p.Valor("NIF") is null ? TipoIdentificacaoPessoa.NaoInformado : TipoIdentificacaoPessoa.Estrangeiro) : TipoIdentificacaoPessoa.Cpf)
            : TipoIdentificacaoPessoa.Cnpj;
        // A foreign NIF is only trimmed; CPF and CNPJ go through DocumentoFederal.Normalizar.
        if (documento is not null)
            documento = tipo == TipoIdentificacaoPessoa.Estrangeiro ? documento.Trim() : DocumentoFederal.Normalizar(documento);

        Endereco? endereco = null;
        string? pais = null;
        var e = p.Filho(nomeEndereco);
        if (e is not null)
        {
            // When an endNac wrapper exists, municipality and CEP come from it; street, number,
            // complement, district and UF are always read directly under the address element. The
            // country comes only from endExt.
            var end = e.Filho("endNac") ?? e;
            var ext = e.Filho("endExt");
            pais = ext.Valor("cPais");
            endereco = new Endereco
            {
                Logradouro = e.Valor("xLgr"),
                Numero = e.Valor("nro"),
                Complemento = e.Valor("xCpl"),
                Bairro = e.Valor("xBairro"),
                CodigoMunicipioIbge = end.Valor("cMun"),
                Uf = e.Valor("UF"),
                Cep = end.Valor("CEP")
            };
        }

        return new PessoaLida
        {
            TipoIdentificacao = tipo,
            Documento = documento,
            Nome = p.Valor("xNome"),
            NomeFantasia = p.Valor("xFant"),
            InscricaoMunicipal = p.Valor("IM"),
            Endereco = endereco,
            CodigoPais = pais,
            Telefone = p.Valor("fone"),
            Email = p.Valor("email")
        };
    }

    /// <summary>
    /// Interpreta o valor numérico de `tpRetPisCofins` pelos significados da retenção conjunta.
    /// </summary>
    internal static (bool Pis, bool Cofins) RetencaoPisCofins(int? codigo) => codigo switch
    {
        1 or 3 or 4 => (true, true),
        5 or 9 => (true, false),
        6 or 7 => (false, true),
        _ => (false, false)
    };

    /// <summary>
    /// Null when either value is zero or negative. Example: 15.00 retained on a 1000.00 service
    /// gives 1.5000, rounded to four places.
    /// </summary>
    private static decimal? Percentual(decimal valor, decimal baseCalculo)
        => valor > 0 && baseCalculo > 0
            ? decimal.Round(valor / baseCalculo * 100m, 4, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// `decimal.TryParse` com `NumberStyles.Number` e cultura invariante (separador decimal `.`).
    /// </summary>
    internal static decimal? Dec(string? s) => decimal.TryParse(s,
        NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign; overflow or text
    /// gives null.
    /// </summary>
    private static int? Int(string? s) => int.TryParse(s,
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Looks only at direct children and takes the first match by local name; a null parent gives
    /// null, which lets lookups chain.
    /// </summary>
    private static XElement? Filho(this XElement? pai, string nomeLocal)
        => pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nomeLocal);

    private static string? Valor(this XElement? pai, string nomeLocal)
    {
        // The trimmed text of the whole subtree is used, so a child with nested elements returns
        // their text joined together.
        var texto = pai.Filho(nomeLocal)?.Value.Trim();
        // Ausente, "" e espaços são a mesma leitura.
        return string.IsNullOrEmpty(texto) ? null : texto;
    }
}
