// Substitui o modelo da DPS da biblioteca OpenAC.Net.NFSe.Nacional: as classes e propriedades que o motor
// fiscal preenche, a geração do Id, a gravação no leiaute nacional 1.01 e a leitura de volta.
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using OpenAC.Net.DFe.Core.Common;
using OpenAC.Net.NFSe.Nacional.Common.Types;
using static OpenAC.Net.NFSe.Nacional.Common.XmlLayout;

namespace OpenAC.Net.NFSe.Nacional.Common.Model;

/// <summary>Declaração de Prestação de Serviço.</summary>
public sealed class Dps
{
    public VersaoNFSe Versao { get; set; } = VersaoNFSe.ve101;

    public InfDps Informacoes { get; set; } = new();

    /// <summary>
    /// Monta o Id (45 caracteres): "DPS" + cLocEmi (7) + tipo de inscrição (1 CPF, 2 CNPJ) + documento (14)
    /// + série (5) + nDPS (15), os três últimos completados com zeros à esquerda.
    /// </summary>
    public void GerarId()
    {
        var inf = Informacoes;
        var cnpj = inf.Prestador.CNPJ;
        var (tipo, doc) = string.IsNullOrEmpty(cnpj) ? ("1", inf.Prestador.CPF) : ("2", cnpj);

        var municipio = Digitos(inf.LocalidadeEmitente, 7, 7, "código do município emissor");
        var documento = Digitos(doc, 11, 14, "documento do prestador");
        var serie = Digitos(inf.Serie, 1, 5, "série");
        var numero = Digitos(inf.NumeroDps, 1, 15, "número da DPS");

        inf.Id = "DPS" + municipio + tipo + documento.PadLeft(14, '0') + serie.PadLeft(5, '0') +
                 numero.PadLeft(15, '0');
    }

    private static string Digitos(string? valor, int minimo, int maximo, string campo) =>
        valor is { Length: > 0 } v && v.Length >= minimo && v.Length <= maximo && v.All(char.IsAsciiDigit)
            ? v
            : throw new FormatException($"DPS: {campo} '{valor}' deve ter de {minimo} a {maximo} dígitos.");

    /// <summary>O XML da DPS (sem assinatura), com a declaração da codificação pedida.</summary>
    public string GetXml(DFeSaveOptions opcoes, Encoding encoding) => GerarTexto(DpsXml.Gravar(this), opcoes, encoding);

    /// <summary>Lê uma DPS (raiz ou descendente DPS) do texto XML.</summary>
    public static Dps Load(string xml, Encoding encoding) => DpsXml.Ler(Achar(Carregar(xml), "DPS"));
}

public sealed class InfDps
{
    /// <summary>Início da vigência em produção do leiaute unificado 1.01.</summary>
    public static DateTime DataUnificacaoLayout101 { get; } = new(2026, 1, 1);

    public string Id { get; set; } = string.Empty;
    public DFeTipoAmbiente TipoAmbiente { get; set; } = DFeTipoAmbiente.Homologacao;
    public DateTimeOffset DhEmissao { get; set; }
    public string VersaoAplicacao { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string NumeroDps { get; set; } = string.Empty;
    public DateTime Competencia { get; set; }
    public EmitenteDps TipoEmitente { get; set; } = EmitenteDps.Prestador;
    public string LocalidadeEmitente { get; set; } = string.Empty;
    public DpsSubstituida? Substituida { get; set; }
    public PrestadorDps Prestador { get; set; } = new();
    public InfoPessoaNFSe? Tomador { get; set; }
    public ServicoNFSe Servico { get; set; } = new();
    public ValoresDps Valores { get; set; } = new();
    public RTCInfoIBSCBS? IBSCBS { get; set; }
}

public sealed class DpsSubstituida
{
    public string ChaveSubstituida { get; set; } = string.Empty;
    public MotivoSubstituicao CodigoMotivo { get; set; }
    public string? Motivo { get; set; }
}

public sealed class PrestadorDps
{
    public string? CNPJ { get; set; }
    public string? CPF { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string? Telefone { get; set; }
    public string? Email { get; set; }
    public RegimeTributario Regime { get; set; } = new();
}

public sealed class RegimeTributario
{
    public OptanteSimplesNacional OptanteSimplesNacional { get; set; } = OptanteSimplesNacional.NaoOptante;
    public RegimeApuracao? RegimeApuracao { get; set; }
    public RegimeEspecial RegimeEspecial { get; set; }
}

public sealed class InfoPessoaNFSe
{
    public string? CNPJ { get; set; }
    public string? CPF { get; set; }
    public string? Nif { get; set; }
    public string? Nome { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string? Telefone { get; set; }
    public string? Email { get; set; }
    public EnderecoNFSe? Endereco { get; set; }
}

public sealed class EnderecoNFSe
{
    public MunicipioNacional Municipio { get; set; } = new();
    public string Logradouro { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string? Complemento { get; set; }
    public string Bairro { get; set; } = string.Empty;
}

public sealed class MunicipioNacional
{
    public string CodMunicipio { get; set; } = string.Empty;
    public string CEP { get; set; } = string.Empty;
}

public sealed class ServicoNFSe
{
    public LocalidadeNFSe Localidade { get; set; } = new();
    public InformacoesServico Informacoes { get; set; } = new();
    public InformacoesComplementares? InformacoesComplementares { get; set; }
}

public sealed class LocalidadeNFSe
{
    public string CodMunicipioPrestacao { get; set; } = string.Empty;
}

public sealed class InformacoesServico
{
    public string CodTributacaoNacional { get; set; } = string.Empty;
    public string? CodTributacaoMunicipio { get; set; }
    public string? CodNBS { get; set; }
    public string Descricao { get; set; } = string.Empty;
}

public sealed class InformacoesComplementares
{
    public string Informacoes { get; set; } = string.Empty;
}

public sealed class ValoresDps
{
    public ValoresServico ValoresServico { get; set; } = new();
    public ValoresDesconto? ValoresDesconto { get; set; }
    public TributosNFSe Tributos { get; set; } = new();
}

public sealed class ValoresServico
{
    public decimal Valor { get; set; }
}

public sealed class ValoresDesconto
{
    public decimal ValorIncodicional { get; set; }
}

public sealed class TributosNFSe
{
    public TributoMunicipal Municipal { get; set; } = new();
    public TributoFederal? Federal { get; set; }
    public TotalTributos Total { get; set; } = new();
}

public sealed class TributoMunicipal
{
    public TributoISSQN ISSQN { get; set; } = TributoISSQN.OperacaoTributavel;
    public TipoRetencaoISSQN TipoRetencaoISSQN { get; set; } = TipoRetencaoISSQN.NaoRetido;
    public decimal? Aliquota { get; set; }
}

public sealed class TributoFederal
{
    public PisCofins? PisCofins { get; set; }
    public decimal? ValorCP { get; set; }
    public decimal? ValorIRRF { get; set; }
    public decimal? ValorCSLL { get; set; }
}

public sealed class PisCofins
{
    public TipoCST Cst { get; set; }
    public decimal? ValorBcCofins { get; set; }
    public decimal? AliquotaPis { get; set; }
    public decimal? AliquotaCofins { get; set; }
    public decimal? ValorPis { get; set; }
    public decimal? ValorCofins { get; set; }
    public TipoRetencaoPisCofinsCsll? TipoRetencao { get; set; }
}

/// <summary>totTrib: o percentual do Simples quando informado, senão o indicador (indTotTrib).</summary>
public sealed class TotalTributos
{
    public decimal? PercetualSimples { get; set; }
    public int? IndicadorTotal { get; set; }
}

public sealed class RTCInfoIBSCBS
{
    public RTCFinNFSe FinalidadeNFSe { get; set; }
    public RTCIndFinal IndicadorUsoFinal { get; set; }
    public string CodigoIndicadorOperacao { get; set; } = string.Empty;
    public RTCIndDest IndicadorDestinatario { get; set; }
    public RTCInfoValoresIBSCBS Valores { get; set; } = new();
}

public sealed class RTCInfoValoresIBSCBS
{
    public RTCInfoTributosIBSCBS Tributos { get; set; } = new();
}

public sealed class RTCInfoTributosIBSCBS
{
    public RTCInfoTributosSitClas GrupoIBSCBS { get; set; } = new();
}

public sealed class RTCInfoTributosSitClas
{
    public string CodigoSituacaoTributaria { get; set; } = string.Empty;
    public string CodigoClassificacaoTributaria { get; set; } = string.Empty;
}

/// <summary>Gravação e leitura da DPS no leiaute nacional.</summary>
internal static class DpsXml
{
    public static XElement Gravar(Dps dps)
    {
        var i = dps.Informacoes;
        var v = i.Valores;
        var t = v.Tributos;
        var s = i.Servico;

        return E("DPS", new XAttribute("versao", CodigoLayout.De(dps.Versao)),
            E("infDPS", new XAttribute("Id", i.Id),
                E("tpAmb", CodigoLayout.De(i.TipoAmbiente)),
                E("dhEmi", DataHora(i.DhEmissao)),
                E("verAplic", i.VersaoAplicacao),
                E("serie", i.Serie),
                E("nDPS", i.NumeroDps),
                E("dCompet", Data(i.Competencia)),
                E("tpEmit", CodigoLayout.De(i.TipoEmitente)),
                E("cLocEmi", i.LocalidadeEmitente),
                i.Substituida is { } sub
                    ? E("subst",
                        E("chSubstda", sub.ChaveSubstituida),
                        E("cMotivo", CodigoLayout.De(sub.CodigoMotivo)),
                        Opc("xMotivo", sub.Motivo))
                    : null,
                E("prest",
                    Documento(i.Prestador.CNPJ, i.Prestador.CPF, null),
                    Opc("IM", i.Prestador.InscricaoMunicipal),
                    Opc("fone", i.Prestador.Telefone),
                    Opc("email", i.Prestador.Email),
                    E("regTrib",
                        E("opSimpNac", CodigoLayout.De(i.Prestador.Regime.OptanteSimplesNacional)),
                        i.Prestador.Regime.RegimeApuracao is { } ap ? E("regApTribSN", CodigoLayout.De(ap)) : null,
                        E("regEspTrib", CodigoLayout.De(i.Prestador.Regime.RegimeEspecial)))),
                i.Tomador is { } toma
                    ? E("toma",
                        Documento(toma.CNPJ, toma.CPF, toma.Nif),
                        Opc("IM", toma.InscricaoMunicipal),
                        E("xNome", toma.Nome ?? string.Empty),
                        toma.Endereco is { } end
                            ? E("end",
                                E("endNac", E("cMun", end.Municipio.CodMunicipio), E("CEP", end.Municipio.CEP)),
                                E("xLgr", end.Logradouro),
                                E("nro", end.Numero),
                                Opc("xCpl", end.Complemento),
                                E("xBairro", end.Bairro))
                            : null,
                        Opc("fone", toma.Telefone),
                        Opc("email", toma.Email))
                    : null,
                E("serv",
                    E("locPrest", E("cLocPrestacao", s.Localidade.CodMunicipioPrestacao)),
                    E("cServ",
                        E("cTribNac", s.Informacoes.CodTributacaoNacional),
                        Opc("cTribMun", s.Informacoes.CodTributacaoMunicipio),
                        E("xDescServ", s.Informacoes.Descricao),
                        Opc("cNBS", s.Informacoes.CodNBS)),
                    s.InformacoesComplementares is { } compl ? E("infoCompl", E("xInfComp", compl.Informacoes)) : null),
                E("valores",
                    E("vServPrest", E("vServ", Valor(v.ValoresServico.Valor))),
                    v.ValoresDesconto is { } desc ? E("vDescCondIncond", E("vDescIncond", Valor(desc.ValorIncodicional))) : null,
                    E("trib",
                        E("tribMun",
                            E("tribISSQN", CodigoLayout.De(t.Municipal.ISSQN)),
                            E("tpRetISSQN", CodigoLayout.De(t.Municipal.TipoRetencaoISSQN)),
                            Percentual("pAliq", t.Municipal.Aliquota)),
                        t.Federal is { } fed
                            ? E("tribFed",
                                fed.PisCofins is { } pc
                                    ? E("piscofins",
                                        E("CST", CodigoLayout.De(pc.Cst)),
                                        Valor("vBCPisCofins", pc.ValorBcCofins),
                                        Percentual("pAliqPis", pc.AliquotaPis),
                                        Percentual("pAliqCofins", pc.AliquotaCofins),
                                        Valor("vPis", pc.ValorPis),
                                        Valor("vCofins", pc.ValorCofins),
                                        pc.TipoRetencao is { } ret ? E("tpRetPisCofins", CodigoLayout.De(ret)) : null)
                                    : null,
                                Valor("vRetCP", fed.ValorCP),
                                Valor("vRetIRRF", fed.ValorIRRF),
                                Valor("vRetCSLL", fed.ValorCSLL))
                            : null,
                        E("totTrib", t.Total.PercetualSimples is { } pSn
                            ? Percentual("pTotTribSN", pSn)
                            : E("indTotTrib", (t.Total.IndicadorTotal ?? 0).ToString(CultureInfo.InvariantCulture))))),
                i.IBSCBS is { } ibs
                    ? E("IBSCBS",
                        E("finNFSe", CodigoLayout.De(ibs.FinalidadeNFSe)),
                        E("indFinal", CodigoLayout.De(ibs.IndicadorUsoFinal)),
                        E("cIndOp", ibs.CodigoIndicadorOperacao),
                        E("indDest", CodigoLayout.De(ibs.IndicadorDestinatario)),
                        E("valores", E("trib", E("gIBSCBS",
                            E("CST", ibs.Valores.Tributos.GrupoIBSCBS.CodigoSituacaoTributaria),
                            E("cClassTrib", ibs.Valores.Tributos.GrupoIBSCBS.CodigoClassificacaoTributaria)))))
                    : null));
    }

    /// <summary>CNPJ, senão CPF, senão NIF: o primeiro informado.</summary>
    private static XElement? Documento(string? cnpj, string? cpf, string? nif) =>
        !string.IsNullOrEmpty(cnpj) ? E("CNPJ", cnpj)
        : !string.IsNullOrEmpty(cpf) ? E("CPF", cpf)
        : Opc("NIF", nif);

    public static Dps Ler(XElement dps)
    {
        var inf = dps.Filho("infDPS") ?? throw new FormatException("DPS sem infDPS.");
        var prest = inf.Filho("prest") ?? throw new FormatException("DPS sem prest.");
        var regTrib = prest.Filho("regTrib");
        var serv = inf.Filho("serv");
        var cServ = serv.Filho("cServ");
        var valores = inf.Filho("valores");
        var trib = valores.Filho("trib");
        var tribMun = trib.Filho("tribMun");
        var tribFed = trib.Filho("tribFed");
        var totTrib = trib.Filho("totTrib");

        var info = new InfDps
        {
            Id = (string?)inf.Attribute("Id") ?? string.Empty,
            TipoAmbiente = CodigoLayout.Exigir<DFeTipoAmbiente>(inf.Texto("tpAmb")),
            DhEmissao = LerDataHora(inf.Exigir("dhEmi")),
            VersaoAplicacao = inf.Texto("verAplic") ?? string.Empty,
            Serie = inf.Exigir("serie"),
            NumeroDps = inf.Exigir("nDPS"),
            Competencia = LerData(inf.Exigir("dCompet")),
            TipoEmitente = CodigoLayout.Exigir<EmitenteDps>(inf.Texto("tpEmit")),
            LocalidadeEmitente = inf.Exigir("cLocEmi"),
            Prestador = new PrestadorDps
            {
                CNPJ = prest.Texto("CNPJ"),
                CPF = prest.Texto("CPF"),
                InscricaoMunicipal = prest.Texto("IM"),
                Telefone = prest.Texto("fone"),
                Email = prest.Texto("email"),
                Regime = new RegimeTributario
                {
                    OptanteSimplesNacional = CodigoLayout.Exigir<OptanteSimplesNacional>(regTrib.Texto("opSimpNac")),
                    RegimeApuracao = CodigoLayout.Para<RegimeApuracao>(regTrib.Texto("regApTribSN")),
                    RegimeEspecial = CodigoLayout.Exigir<RegimeEspecial>(regTrib.Texto("regEspTrib")),
                },
            },
            Tomador = LerTomador(inf.Filho("toma")),
            Servico = new ServicoNFSe
            {
                Localidade = new LocalidadeNFSe { CodMunicipioPrestacao = serv.Filho("locPrest").Exigir("cLocPrestacao") },
                Informacoes = new InformacoesServico
                {
                    CodTributacaoNacional = cServ.Exigir("cTribNac"),
                    CodTributacaoMunicipio = cServ.Texto("cTribMun"),
                    Descricao = cServ.Exigir("xDescServ"),
                    CodNBS = cServ.Texto("cNBS"),
                },
                InformacoesComplementares = serv.Filho("infoCompl") is { } compl
                    ? new InformacoesComplementares { Informacoes = compl.Texto("xInfComp") ?? string.Empty }
                    : null,
            },
            Valores = new ValoresDps
            {
                ValoresServico = new ValoresServico
                {
                    Valor = valores.Filho("vServPrest").Decimal("vServ") ?? throw new FormatException("DPS sem vServ."),
                },
                ValoresDesconto = valores.Filho("vDescCondIncond").Decimal("vDescIncond") is { } desc
                    ? new ValoresDesconto { ValorIncodicional = desc }
                    : null,
                Tributos = new TributosNFSe
                {
                    Municipal = new TributoMunicipal
                    {
                        ISSQN = CodigoLayout.Exigir<TributoISSQN>(tribMun.Texto("tribISSQN")),
                        TipoRetencaoISSQN = CodigoLayout.Exigir<TipoRetencaoISSQN>(tribMun.Texto("tpRetISSQN")),
                        Aliquota = tribMun.Decimal("pAliq"),
                    },
                    Federal = tribFed is null ? null : new TributoFederal
                    {
                        PisCofins = tribFed.Filho("piscofins") is { } pc
                            ? new PisCofins
                            {
                                Cst = CodigoLayout.Exigir<TipoCST>(pc.Texto("CST")),
                                ValorBcCofins = pc.Decimal("vBCPisCofins"),
                                AliquotaPis = pc.Decimal("pAliqPis"),
                                AliquotaCofins = pc.Decimal("pAliqCofins"),
                                ValorPis = pc.Decimal("vPis"),
                                ValorCofins = pc.Decimal("vCofins"),
                                TipoRetencao = CodigoLayout.Para<TipoRetencaoPisCofinsCsll>(pc.Texto("tpRetPisCofins")),
                            }
                            : null,
                        ValorCP = tribFed.Decimal("vRetCP"),
                        ValorIRRF = tribFed.Decimal("vRetIRRF"),
                        ValorCSLL = tribFed.Decimal("vRetCSLL"),
                    },
                    Total = new TotalTributos
                    {
                        PercetualSimples = totTrib.Decimal("pTotTribSN"),
                        IndicadorTotal = totTrib.Texto("indTotTrib") is { } ind
                            ? int.Parse(ind, NumberStyles.None, CultureInfo.InvariantCulture)
                            : null,
                    },
                },
            },
            IBSCBS = LerIbsCbs(inf.Filho("IBSCBS")),
        };

        if (inf.Filho("subst") is { } subst)
        {
            info.Substituida = new DpsSubstituida
            {
                ChaveSubstituida = subst.Exigir("chSubstda"),
                CodigoMotivo = CodigoLayout.Exigir<MotivoSubstituicao>(subst.Texto("cMotivo")),
                Motivo = subst.Texto("xMotivo"),
            };
        }

        return new Dps
        {
            Versao = CodigoLayout.Exigir<VersaoNFSe>((string?)dps.Attribute("versao")),
            Informacoes = info,
        };
    }

    private static InfoPessoaNFSe? LerTomador(XElement? toma)
    {
        if (toma is null) return null;
        var end = toma.Filho("end");
        var endNac = end.Filho("endNac");
        return new InfoPessoaNFSe
        {
            CNPJ = toma.Texto("CNPJ"),
            CPF = toma.Texto("CPF"),
            Nif = toma.Texto("NIF"),
            InscricaoMunicipal = toma.Texto("IM"),
            Nome = toma.Texto("xNome"),
            Telefone = toma.Texto("fone"),
            Email = toma.Texto("email"),
            Endereco = end is null ? null : new EnderecoNFSe
            {
                Municipio = new MunicipioNacional
                {
                    CodMunicipio = endNac.Texto("cMun") ?? string.Empty,
                    CEP = endNac.Texto("CEP") ?? string.Empty,
                },
                Logradouro = end.Texto("xLgr") ?? string.Empty,
                Numero = end.Texto("nro") ?? string.Empty,
                Complemento = end.Texto("xCpl"),
                Bairro = end.Texto("xBairro") ?? string.Empty,
            },
        };
    }

    private static RTCInfoIBSCBS? LerIbsCbs(XElement? ibs)
    {
        if (ibs is null) return null;
        var g = ibs.Filho("valores").Filho("trib").Filho("gIBSCBS");
        return new RTCInfoIBSCBS
        {
            FinalidadeNFSe = CodigoLayout.Exigir<RTCFinNFSe>(ibs.Texto("finNFSe")),
            IndicadorUsoFinal = CodigoLayout.Exigir<RTCIndFinal>(ibs.Texto("indFinal")),
            CodigoIndicadorOperacao = ibs.Exigir("cIndOp"),
            IndicadorDestinatario = CodigoLayout.Exigir<RTCIndDest>(ibs.Texto("indDest")),
            Valores = new RTCInfoValoresIBSCBS
            {
                Tributos = new RTCInfoTributosIBSCBS
                {
                    GrupoIBSCBS = new RTCInfoTributosSitClas
                    {
                        CodigoSituacaoTributaria = g.Exigir("CST"),
                        CodigoClassificacaoTributaria = g.Exigir("cClassTrib"),
                    },
                },
            },
        };
    }
}
