using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.ValueObjects;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QRCoder;

namespace EmissorNFSe.Infrastructure.Documentos;

/// <summary>
/// DANFSe v2.0 (NT008 r2) desenhado localmente com PDFsharp v6.3
/// — sem depender de serviço externo. Layout em retrato no formato A4.
/// O QR Code leva a <see cref="UrlConsultaPublica"/> + chave de acesso.
/// </summary>
public static partial class DanfseLocal
{
    /// <summary>Página de consulta pública — informada ao QR Code do DANFSe.</summary>
    public const string UrlConsultaPublica = "https://www.nfse.gov.br/ConsultaPublica/?tpc=1&chave=";

    /// <summary>
    /// Lazy caches shared by every call. _fontesConfiguradas and _municipios are set only under
    /// Trava, and _municipios is assigned only after its dictionary is complete.
    /// </summary>
    private static bool _fontesConfiguradas;
    private static Dictionary<string, (string NomeMunicipio, string Uf)>? _municipios;
    private static byte[]? _logoNfse;

    /// <summary>Marca (em ASCII puro) do leiaute do DANFSe v2.0 embutida no documento,
    /// no campo Keywords das propriedades do PDF.</summary>
    private const string MarcaLeiaute = "DN-DANFSe-v2.0-NT008-r2";

    /// <summary>
    /// Indica se o arquivo é o DANFSe v2.0 deste aplicativo: <c>true</c> quando o PDF traz a
    /// marca do leiaute; <c>false</c> quando for outro PDF — por exemplo, o que a prefeitura
    /// entrega junto do XML baixado por download direto, que traz só o extrato curto do v1.0.
    /// </summary>
    public static bool EhLeiauteAtual(string caminhoPdf)
    {
        // The whole file is read into memory and scanned for the raw marker bytes. Previews carry
        // a different marker, so they also return false here.
        try
        {
            // A missing file means "not this layout" rather than an exception, as do the I/O and
            // permission failures caught below.
            if (!File.Exists(caminhoPdf))
            {
                return false;
            }

            // PDFsharp grava a marca ASCII sem modificação no campo /Keywords.
            return File.ReadAllBytes(caminhoPdf).AsSpan()
                       .IndexOf(Encoding.ASCII.GetBytes(MarcaLeiaute)) >= 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gera o DANFSe v2.0 a partir do arquivo de XML da NFS-e, lendo os dados que constam
    /// <b>no próprio documento</b> — situação, municípios por extenso, líquido, IBS/CBS e
    /// "Totais Aproximados dos Tributos" —, que o arquivo do provedor não traz.
    /// </summary>
    /// <param name="caminhoXml">Caminho do arquivo XML da NFS-e.</param>
    /// <param name="situacao">Situação da nota, quando conhecida (cancelada, substituída…).</param>
    /// <returns>Os bytes do PDF, ou <c>null</c> se o XML não existir ou não contiver NFS-e.</returns>
    public static byte[]? GerarDoArquivo(string caminhoXml, SituacaoNFSe? situacao = null)
    {
        // A missing file returns null before any parsing is attempted.
        if (!File.Exists(caminhoXml))
        {
            return null;
        }

        // Only malformed XML and InvalidOperationException (no NFSe, or NFSe without infNFSe)
        // become null; any other exception reaches the caller.
        try
        {
            return Gerar(File.ReadAllText(caminhoXml), situacao);
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gera o DANFSe v2.0 a partir do XML da NFS-e autorizada, lendo os dados que constam
    /// <b>no próprio documento</b> — situação, municípios por extenso, líquido, IBS/CBS e
    /// "Totais Aproximados dos Tributos" —, que o arquivo do provedor não traz.
    /// </summary>
    /// <param name="situacao">
    /// Situação da nota, quando conhecida (cancelada, substituída…). Define a marca d'água
    /// do documento.
    /// </param>
    public static byte[] Gerar(string xml, SituacaoNFSe? situacao = null)
    {
        ArgumentNullException.ThrowIfNull(xml);
        // This has to run before anything creates an XFont, including the static fonts that
        // Desenho builds when its type is first used.
        ConfigurarFontes();

        // A leading byte-order mark left in the string would make the parse fail, so it is
        // stripped first.
        var doc = XDocument.Parse(xml.TrimStart('\uFEFF'), LoadOptions.None);
        // The match is by local name at any depth, so the NFSe may be wrapped in other elements
        // and any namespace matches. The first occurrence wins.
        var nfse = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "NFSe")
                   ?? throw new InvalidOperationException("XML não contém uma NFS-e.");

        return Desenhar(new Dados(nfse), situacao, previa: false);
    }

    /// <summary>
    /// Gera uma prévia com o mesmo leiaute do DANFSe v2.0, antes da transmissão da DPS.
    /// O documento é marcado como SEM VALOR FISCAL: não contém chave, número oficial,
    /// eventos nem valores fiscais definidos pelo município.
    /// </summary>
    /// <param name="xmlDps">XML da DPS versão 1.01.</param>
    public static byte[] GerarPrevia(string xmlDps, Empresa empresa, DateTimeOffset agoraBrasilia)
    {
        ArgumentNullException.ThrowIfNull(xmlDps);
        ArgumentNullException.ThrowIfNull(empresa);
        ConfigurarFontes();

        // Same rules as in Gerar: the BOM is stripped, and the first infDPS at any depth is used,
        // including the root itself.
        var dps = XElement.Parse(xmlDps.TrimStart('\uFEFF'));
        var inf = dps.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "infDPS")
                  ?? throw new InvalidOperationException("XML não contém uma DPS.");

        // Amounts are written back in invariant form so Dados reads them the same way, e.g. 1234.5
        // becomes "1234.50".
        static string F(decimal v)
            => v.ToString("0.00", CultureInfo.InvariantCulture);

        var valores = Dados.Filho(inf, "valores");
        var trib = Dados.Filho(valores, "trib");
        var tribMun = Dados.Filho(trib, "tribMun");
        var tribFed = Dados.Filho(trib, "tribFed");
        var servico = ValorEm(valores, "vServPrest", "vServ");
        var descontoTotal = ValorEm(valores, "vDescCondIncond", "vDescIncond");
        var descontoPorFora = ValorEm(valores, "vDescCondIncond", "vDescCond");
        // The base excludes only the unconditional discount: 1000 service − 100 discount = 900.
        var baseCalculo = DecimalOuZero(servico) - DecimalOuZero(descontoTotal);
        var aliquotaIssqn = ValorEm(tribMun, "pAliq");
        // ISSQN is computed only when the DPS has a rate: 900 × 2.5 / 100 = 22.50. A midpoint such
        // as 22.505 rounds away from zero to 22.51.
        decimal? issqn = aliquotaIssqn is null
            ? null
            : Math.Round(baseCalculo * DecimalOuZero(aliquotaIssqn) / 100m, 2, MidpointRounding.AwayFromZero);
        var reteIssqn = ValorEm(tribMun, "tpRetISSQN");
        // ISSQN counts as a retention only for tpRetISSQN 2 or 3. The three federal retentions are
        // always added, with absent ones counted as zero.
        var totalRetencoes = (reteIssqn is "2" or "3" ? issqn ?? 0m : 0m)
            + DecimalOuZero(ValorEm(tribFed, "vRetIRRF")) + DecimalOuZero(ValorEm(tribFed, "vRetCP")) + DecimalOuZero(ValorEm(tribFed, "vRetCSLL"));
        var empresaEnd = empresa.Endereco;
        var documento = empresa.DocumentoFederal;
        // Builds an emit element in the shape of an authorized NFS-e, so Dados and Desenho read
        // the preview through the same paths. Null children are simply skipped by XElement.
        var emit = new XElement("emit",
            new XElement(documento.IsCnpj ? "CNPJ" : "CPF", documento.Valor),
            string.IsNullOrWhiteSpace(empresa.InscricaoMunicipal) ? null : new XElement("IM", empresa.InscricaoMunicipal),
            new XElement("xNome", empresa.RazaoSocial),
            new XElement("enderNac",
                new XElement("xLgr", empresaEnd.Logradouro),
                new XElement("nro", empresaEnd.Numero),
                string.IsNullOrWhiteSpace(empresaEnd.Complemento) ? null : new XElement("xCpl", empresaEnd.Complemento),
                new XElement("xBairro", empresaEnd.Bairro),
                new XElement("cMun", empresaEnd.CodigoMunicipioIbge ?? empresa.CodigoMunicipioEmissor),
                new XElement("UF", empresaEnd.Uf),
                new XElement("CEP", empresaEnd.Cep)),
            string.IsNullOrWhiteSpace(empresa.Telefone) ? null : new XElement("fone", empresa.Telefone),
            string.IsNullOrWhiteSpace(empresa.Email) ? null : new XElement("email", empresa.Email));
        var cMun = ValorEm(inf, "cLocEmi");
        var cPrestacao = ValorEm(inf, "serv", "locPrest", "cLocPrestacao");
        // The synthetic infNFSe has no nNFSe or key. The parsed DPS root is appended as is, and
        // Dados then looks for a DPS child holding infDPS.
        var infNfse = new XElement("infNFSe",
            new XAttribute("Id", "PREVIA"),
            new XElement("xLocEmi", NomeMunicipio(cMun)),
            new XElement("xLocPrestacao", NomeMunicipio(cPrestacao)),
            new XElement("dhProc", agoraBrasilia.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
            emit,
            new XElement("valores",
                new XElement("vBC", F(baseCalculo)),
                aliquotaIssqn is null ? null : new XElement("pAliqAplic", aliquotaIssqn),
                issqn is null ? null : new XElement("vISSQN", F(issqn.Value)),
                new XElement("vTotalRet", F(totalRetencoes)),
                new XElement("vLiq", F(DecimalOuZero(servico) - DecimalOuZero(descontoTotal) - DecimalOuZero(descontoPorFora) - totalRetencoes))),
            dps);

        // situacao is null on purpose: the preview watermark comes from the previa flag alone.
        return Desenhar(new Dados(new XElement("NFSe", infNfse)), situacao: null, previa: true);
    }

    /// <summary>
    /// A null or unknown code gives null. The resulting empty element is treated as absent by V, so
    /// the drawing falls back to the table or the code.
    /// </summary>
    private static string? NomeMunicipio(string? cMun)
        => cMun is not null && Municipios().TryGetValue(cMun, out var m) ? m.NomeMunicipio : null;

    /// <summary>Desenha o leiaute DANFSe v2.0 sobre um documento já populado.</summary>
    private static byte[] Desenhar(Dados dados, SituacaoNFSe? situacao, bool previa)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = previa
            ? "Pré-visualização SEM VALOR FISCAL"
            : "DANFSe v2.0 — NFS-e " + dados.V(dados.Inf, "nNFSe");
        // EhLeiauteAtual looks for this Keywords value. Previews get their own marker so they are
        // never taken for a real DANFSe.
        doc.Info.Keywords = previa ? "DN-PREVIA-SEM-VALOR-FISCAL" : MarcaLeiaute;

        var pagina = doc.AddPage();
        pagina.Size = PageSize.A4;
        pagina.Orientation = PageOrientation.Portrait;

        // The graphics object is disposed before Save so the page content is complete when
        // written.
        using (var g = XGraphics.FromPdfPage(pagina))
        {
            new Desenho(g, dados, situacao, previa).Executar();
        }

        using var ms = new MemoryStream();
        // False leaves the stream open. ToArray would work either way.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static string? Truncar(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }

        s = s.Trim();
        // The result keeps max − 3 characters plus "...": for example, "abcdefghijkl" with max 10
        // becomes "abcdefg...". Null and empty input come back unchanged, and other input is
        // trimmed before measuring.
        return s.Length <= max ? s : s[..(max - 3)].TrimEnd() + "...";
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly object Trava = new();

    /// <summary>Valor do elemento no caminho informado, ou <c>null</c> se ausente ou vazio.</summary>
    internal static string? ValorEm(XElement? pai, params string[] caminho)
    {
        // If any step of the path is missing, the whole lookup yields null.
        var atual = pai;
        foreach (var nome in caminho)
        {
            atual = Dados.Filho(atual, nome);
        }

        var v = atual?.Value.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>Número no formato invariante, ou zero quando ausente ou inválido.</summary>
    internal static decimal DecimalOuZero(string? s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>Municípios do IBGE (código → nome; UF). Lido do recurso incorporado ao assembly.</summary>
    private static Dictionary<string, (string NomeMunicipio, string Uf)> Municipios()
    {
        // Double-checked lock: the fast path skips the lock once the table has been published.
        if (_municipios is not null)
        {
            return _municipios;
        }

        lock (Trava)
        {
            if (_municipios is not null)
            {
                return _municipios;
            }

            // Keys are compared ordinally. A later line with the same code overwrites an earlier
            // one, and lines without exactly three fields are ignored. A missing resource leaves
            // the table empty, so names fall back to codes.
            var lista = new Dictionary<string, (string, string)>(5600, StringComparer.Ordinal);
            using var s = Recurso("municipios-ibge.csv");
            if (s is not null)
            {
                using var r = new StreamReader(s, Encoding.UTF8);
                while (r.ReadLine() is { } linha)
                {
                    var p = linha.Split(';');
                    if (p.Length == 3)
                    {
                        lista[p[0]] = (p[1], p[2]);
                    }
                }
            }

            return _municipios = lista;
        }
    }

    /// <summary>Logotipo institucional do DANFSe (recurso incorporado ao assembly).</summary>
    private static byte[]? LogoNfse()
    {
        // Without the resource this returns null on every call and the header is drawn without a
        // logo. Nothing is cached in that case.
        if (_logoNfse is not null)
        {
            return _logoNfse;
        }

        using var s = Recurso("logo-nfse.jpg");
        if (s is null)
        {
            return null;
        }

        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return _logoNfse = ms.ToArray();
    }

    /// <summary>
    /// Recurso incorporado — pelo final do nome, para não exigir o RootNamespace exato.
    /// </summary>
    private static Stream? Recurso(string nome)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Matching by "." plus the name avoids hitting a longer resource name that merely ends
        // with the same text. The first match wins.
        var nomeCompleto = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + nome, StringComparison.Ordinal));
        return nomeCompleto is not null ? asm.GetManifestResourceStream(nomeCompleto) : null;
    }

    private static void ConfigurarFontes()
    {
        lock (Trava)
        {
            if (_fontesConfiguradas)
            {
                return;
            }

            // ??= keeps any resolver already set elsewhere in the process. The flag limits the
            // check to one run.
            GlobalFontSettings.FontResolver ??= new FontesWindows();
            _fontesConfiguradas = true;
        }
    }
}
