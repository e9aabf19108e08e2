// Substitui o cliente OpenNFSeNacional da biblioteca OpenAC.Net.NFSe.Nacional: assina e valida a DPS e o
// pedido de evento e conversa com o Sefin Nacional e o ADN por HTTP/JSON (XML em GZip + base64).
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenAC.Net.DFe.Core.Common;
using OpenAC.Net.NFSe.Nacional.Common;
using OpenAC.Net.NFSe.Nacional.Common.Model;
using OpenAC.Net.NFSe.Nacional.Common.Types;
using OpenAC.Net.NFSe.Nacional.Servicos;

namespace OpenAC.Net.NFSe.Nacional;

/// <summary>
/// Cliente dos webservices nacionais da NFS-e. Endereços: os nacionais do ambiente configurado ou, com a
/// variável NFSE_NACIONAL_URL, {url}/SefinNacional, {url}/contribuintes e {url}/danfse.
/// Falha de conexão sai como a HttpRequestException do HttpClient (StatusCode nulo); respostas não 2xx
/// com JSON voltam em <see cref="NFSeResponse{T}"/> com Sucesso falso.
/// </summary>
public sealed class OpenNFSeNacional
{
    private const string ArquivoSchemaDps = "DPS_v1.01.xsd";
    private const string ArquivoSchemaEvento = "pedRegEvento_v1.01.xsd";

    /// <summary>Tratamento de texto da DPS enviada (o mesmo da prévia do motor fiscal).</summary>
    private const DFeSaveOptions OpcoesEnvio = DFeSaveOptions.RemoveAccents | DFeSaveOptions.RemoveSpaces;

    public ConfiguracoesNFSe Configuracoes { get; } = new();

    /// <summary>Transmite a DPS (POST {Sefin}/nfse).</summary>
    public async Task<NFSeResponse<RespostaEnvioDps>> EnviarAsync(Dps dps, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dps);
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        var xml = Preparar(dps.GetXml(OpcoesEnvio, Encoding.UTF8), "infDPS", ArquivoSchemaDps, cert);

        return await Chamar(HttpMethod.Post, Enderecos().Sefin + "/nfse", cert, xml, "dpsXmlGZipB64", e =>
        {
            var xmlNfse = Descompactar(Texto(e, "nfseXmlGZipB64"));
            return Base(e, new RespostaEnvioDps
            {
                ChaveAcesso = Texto(e, "chaveAcesso"),
                IdDps = Texto(e, "idDps"),
                XmlNFSe = xmlNfse,
                NFSe = LerNfse(xmlNfse),
            });
        }, r => r?.XmlNFSe, ct).ConfigureAwait(false);
    }

    /// <summary>Chave de acesso da NFS-e gerada a partir da DPS (GET {Sefin}/dps/{id}).</summary>
    public async Task<NFSeResponse<RespostaConsultaChaveDps>> ConsultaChaveDpsAsync(
        string idDps, CancellationToken ct = default)
    {
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        return await Chamar(HttpMethod.Get, Enderecos().Sefin + "/dps/" + Uri.EscapeDataString(idDps), cert,
            null, null, e => Base(e, new RespostaConsultaChaveDps { Chave = Texto(e, "chaveAcesso") }),
            _ => null, ct).ConfigureAwait(false);
    }

    /// <summary>Se a DPS já foi processada (HEAD {Sefin}/dps/{id}): 200 sim, 404 não, outro status lança.</summary>
    public async Task<bool> ConsultaExisteDpsAsync(string idDps, CancellationToken ct = default)
    {
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        var (status, _) = await Http(HttpMethod.Head, Enderecos().Sefin + "/dps/" + Uri.EscapeDataString(idDps),
            cert, null, ct).ConfigureAwait(false);
        return status switch
        {
            HttpStatusCode.OK => true,
            HttpStatusCode.NotFound => false,
            _ => throw new HttpRequestException($"A consulta da DPS devolveu HTTP {(int)status}.", null, status),
        };
    }

    /// <summary>Documentos de uma chave: a NFS-e e seus eventos (GET {Adn}/NFSe/{chave}/DFe).</summary>
    public async Task<NFSeResponse<RespostaConsultaDFe>> ConsultaChaveAsync(
        string chave, CancellationToken ct = default)
    {
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        return await Chamar(HttpMethod.Get, Enderecos().Adn + "/NFSe/" + Uri.EscapeDataString(chave) + "/DFe", cert,
            null, null, LerDistribuicao, _ => null, ct).ConfigureAwait(false);
    }

    /// <summary>Distribuição a partir do NSU (GET {Adn}/DFe/{nsu}?cnpjConsulta=...&amp;lote=true).</summary>
    public async Task<NFSeResponse<RespostaConsultaDFe>> ConsultaNsuAsync(
        int nsu, string cnpjConsulta, CancellationToken ct = default)
    {
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        var url = Enderecos().Adn + "/DFe/" + nsu.ToString(CultureInfo.InvariantCulture) + "?" +
                  (string.IsNullOrEmpty(cnpjConsulta) ? "" : "cnpjConsulta=" + Uri.EscapeDataString(cnpjConsulta) + "&") +
                  "lote=true";
        return await Chamar(HttpMethod.Get, url, cert, null, null, LerDistribuicao, _ => null, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Registra o evento na NFS-e do pedido (POST {Sefin}/nfse/{chave}/eventos).</summary>
    public async Task<NFSeResponse<RespostaEnvioEvento>> EnviarEventoAsync(
        PedidoRegistroEvento pedido, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        var xml = Preparar(XmlLayout.GerarTexto(pedido.Gravar(), OpcoesEnvio, Encoding.UTF8), "infPedReg",
            ArquivoSchemaEvento, cert);
        var url = Enderecos().Sefin + "/nfse/" + Uri.EscapeDataString(pedido.Informacoes.ChNFSe) + "/eventos";

        return await Chamar(HttpMethod.Post, url, cert, xml, "pedidoRegistroEventoXmlGZipB64",
            e => Base(e, new RespostaEnvioEvento { XmlEvento = Descompactar(Texto(e, "eventoXmlGZipB64")) }),
            r => r?.XmlEvento, ct).ConfigureAwait(false);
    }

    /// <summary>PDF do DANFSe (GET {Danfse}/{chave}): 200 os bytes, 404 nulo, outro status lança.</summary>
    public async Task<byte[]?> DownloadDANFSeAsync(string chave, CancellationToken ct = default)
    {
        using var cert = Certificado.Carregar(Configuracoes.Certificados);
        var (status, corpo) = await Http(HttpMethod.Get, Enderecos().Danfse + "/" + Uri.EscapeDataString(chave),
            cert, null, ct).ConfigureAwait(false);
        return status switch
        {
            HttpStatusCode.OK => corpo,
            HttpStatusCode.NotFound => null,
            _ => throw new HttpRequestException($"O download do DANFSe devolveu HTTP {(int)status}.", null, status),
        };
    }

    // ---------------------------------------------------------------------

    /// <summary>Assina (se configurado) e valida (se configurado) o XML a enviar.</summary>
    private string Preparar(string xml, string tagInfo, string arquivoSchema, X509Certificate2 cert)
    {
        if (Configuracoes.Geral.AssinarXml)
            xml = Certificado.Assinar(xml, tagInfo, cert);
        if (Configuracoes.WebServices.ValidarSchemas)
            ValidadorSchema.Validar(xml, Configuracoes.Arquivos.PathSchemas, arquivoSchema);
        return xml;
    }

    private (string Sefin, string Adn, string Danfse) Enderecos()
    {
        var url = Environment.GetEnvironmentVariable("NFSE_NACIONAL_URL");
        if (!string.IsNullOrWhiteSpace(url))
        {
            var raiz = url.Trim().TrimEnd('/');
            return (raiz + "/SefinNacional", raiz + "/contribuintes", raiz + "/danfse");
        }

        return Configuracoes.WebServices.Ambiente == DFeTipoAmbiente.Producao
            ? ("https://sefin.nfse.gov.br/SefinNacional", "https://adn.nfse.gov.br/contribuintes",
                "https://adn.nfse.gov.br/danfse")
            : ("https://sefin.producaorestrita.nfse.gov.br/SefinNacional",
                "https://adn.producaorestrita.nfse.gov.br/contribuintes",
                "https://adn.producaorestrita.nfse.gov.br/danfse");
    }

    /// <summary>
    /// Faz a chamada e monta a resposta. Com <paramref name="xmlEnvio"/>, o corpo é o JSON
    /// {campo: GZip+base64 do XML}. Um corpo que não é objeto JSON deixa Resultado nulo.
    /// </summary>
    private static async Task<NFSeResponse<T>> Chamar<T>(
        HttpMethod metodo, string url, X509Certificate2 cert, string? xmlEnvio, string? campo,
        Func<JsonElement, T> ler, Func<T?, string?> xmlRetorno, CancellationToken ct)
        where T : class, new()
    {
        string? json = xmlEnvio is null ? null : new JsonObject { [campo!] = Compactar(xmlEnvio) }.ToJsonString();
        var (status, corpo) = await Http(metodo, url, cert, json, ct).ConfigureAwait(false);
        var texto = corpo.Length == 0 ? null : Encoding.UTF8.GetString(corpo);

        T? resultado = null;
        if (texto is not null)
        {
            JsonDocument? documento = null;
            try
            {
                documento = JsonDocument.Parse(texto);
            }
            catch (JsonException)
            {
                // Corpo que não é JSON (página de erro de um proxy, por exemplo): fica só no XmlRetorno.
            }

            using (documento)
            {
                if (documento?.RootElement.ValueKind == JsonValueKind.Object)
                    resultado = ler(documento.RootElement);
            }
        }

        return new NFSeResponse<T>
        {
            Sucesso = (int)status is >= 200 and <= 299,
            Resultado = resultado,
            XmlEnvio = xmlEnvio,
            XmlRetorno = xmlRetorno(resultado) ?? texto,
            StatusHttp = status,
        };
    }

    /// <summary>Uma requisição com o certificado do cliente; a falha de conexão passa como veio.</summary>
    private static async Task<(HttpStatusCode Status, byte[] Corpo)> Http(
        HttpMethod metodo, string url, X509Certificate2 cert, string? json, CancellationToken ct)
    {
        using var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
        handler.ClientCertificates.Add(cert);
        using var http = new HttpClient(handler);
        using var requisicao = new HttpRequestMessage(metodo, url);
        if (json is not null)
            requisicao.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var resposta = await http.SendAsync(requisicao, ct).ConfigureAwait(false);
        var corpo = await resposta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return (resposta.StatusCode, corpo);
    }

    private static RespostaConsultaDFe LerDistribuicao(JsonElement e)
    {
        var r = Base(e, new RespostaConsultaDFe());
        r.StatusProcessamento = CodigoLayout.Para<StatusProcessamentoDistribuicao>(Texto(e, "statusProcessamento"))
            ?? (r.Erros.Count > 0
                ? StatusProcessamentoDistribuicao.Erro
                : StatusProcessamentoDistribuicao.NenhumDocumentoLocalizado);

        if (e.TryGetProperty("loteDFe", out var lote) && lote.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in lote.EnumerateArray())
            {
                r.Lote.Add(new Common.Model.DFe
                {
                    NSU = long.Parse(Texto(item, "nsu") ?? "0", NumberStyles.None, CultureInfo.InvariantCulture),
                    ChaveAcesso = Texto(item, "chaveAcesso"),
                    TipoDocumento = CodigoLayout.Para<TipoDocumento>(Texto(item, "tipoDocumento")) ?? TipoDocumento.Nenhum,
                    TipoEvento = CodigoLayout.Para<TipoEvento>(Texto(item, "tipoEvento")),
                    ArquivoXml = Descompactar(Texto(item, "arquivoXml")),
                    DataHoraGeracao = DataHora(Texto(item, "dataHoraGeracao")),
                    DataHoraRecebimento = DataHora(Texto(item, "dataHoraRecebimento")),
                });
            }
        }

        return r;
    }

    /// <summary>Campos comuns: dataHoraProcessamento e erros.</summary>
    private static T Base<T>(JsonElement e, T r) where T : RespostaBase
    {
        r.DataHoraProcessamento = DataHora(Texto(e, "dataHoraProcessamento"));
        if (e.TryGetProperty("erros", out var erros) && erros.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in erros.EnumerateArray())
            {
                r.Erros.Add(new MensagemProcessamento
                {
                    Codigo = Texto(m, "codigo"),
                    Descricao = Texto(m, "descricao"),
                    Mensagem = Texto(m, "mensagem"),
                    Complemento = Texto(m, "complemento"),
                });
            }
        }

        return r;
    }

    /// <summary>Texto de uma propriedade (número vira o seu texto); nulo quando ausente ou null.</summary>
    private static string? Texto(JsonElement e, string nome) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null,
            }
            : null;

    private static DateTimeOffset DataHora(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : default;

    private static NotaFiscalServico? LerNfse(string? xml)
    {
        if (string.IsNullOrEmpty(xml)) return null;
        try
        {
            return NotaFiscalServico.Load(xml, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException or OverflowException)
        {
            // A NFS-e autorizada vale mesmo sem o número legível; o XML segue em XmlNFSe.
            return null;
        }
    }

    private static string Compactar(string xml)
    {
        using var saida = new MemoryStream();
        using (var gzip = new GZipStream(saida, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(xml));
        return Convert.ToBase64String(saida.ToArray());
    }

    private static string? Descompactar(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        using var entrada = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        using var texto = new StreamReader(entrada, Encoding.UTF8);
        return texto.ReadToEnd();
    }
}
