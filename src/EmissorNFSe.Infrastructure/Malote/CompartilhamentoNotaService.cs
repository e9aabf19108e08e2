using System.Security.Cryptography;
using System.Text.Json;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Malote.Canais;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// "Enviar para escritório" de uma nota já emitida.
/// Reaproveita o protocolo do Malote: JSON assinado (SHA-256 do corpo com o
/// token) enviado ao site do escritório.
///
/// Envio pontual e síncrono: manda o JSON uma vez, lê a resposta do site,
/// pronto. O resultado é devolvido na hora para quem chamou.
/// </summary>
public sealed class CompartilhamentoNotaService
{
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;

    private readonly IHttpClientFactory _httpFactory;

    private readonly ISecretProtector _protetor;

    public CompartilhamentoNotaService(IDbContextFactory<EmissorDbContext> fabrica, IHttpClientFactory httpFactory, ISecretProtector protetor)
    {
        _fabrica = fabrica;
        _httpFactory = httpFactory;
        _protetor = protetor;
    }

    /// <summary>
    /// Endereço do compartilhar.php, na mesma pasta do endereço do webhook do
    /// Malote. Só HTTPS (ou HTTP em loopback); fora disso, null.
    /// </summary>
    internal static Uri EnderecoCompartilhar(string urlWebhook)
    {
        if (!Uri.TryCreate(urlWebhook, UriKind.Absolute, out Uri u) || (u.Scheme != Uri.UriSchemeHttps && (!u.IsLoopback || u.Scheme != Uri.UriSchemeHttp)))
            return null;

        string caminho = u.AbsolutePath;
        // Examples: "/malote/webhook.php" gives "/malote/", and "/malote" or "/malote/" also give
        // "/malote/". A bare "/" gives "/", so the result is "/compartilhar.php".
        string pasta = caminho.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
            ? caminho[..(caminho.LastIndexOf('/') + 1)]
            : caminho.TrimEnd('/') + "/";
        // The query is cleared so parameters of the webhook address are not carried to
        // compartilhar.php.
        return new UriBuilder(u) { Path = pasta + "compartilhar.php", Query = string.Empty }.Uri;
    }

    /// <summary>
    /// Corpo JSON do compartilhar.php: versão, tipo ("link" ou "email"),
    /// dados da empresa, chave, número, tomador, valor, anexos PDF/XML
    /// (Base64 + SHA-256) e, só no tipo "email", destinatário e mensagem.
    /// Sem nenhum anexo no disco, devolve null.
    /// </summary>
    internal static async Task<byte[]> MontarCorpoAsync(Empresa empresa, NotaFiscalBase nota, string caminhoPdf, string caminhoXml, string emailPara, string mensagem, CancellationToken ct)
    {
        object pdf = await LerAnexoAsync(caminhoPdf, ct).ConfigureAwait(false);
        object xml = await LerAnexoAsync(caminhoXml, ct).ConfigureAwait(false);
        // One missing attachment is allowed. It is serialized as null, and the call fails only
        // when both are missing.
        if (pdf == null && xml == null)
            return null;

        var corpo = new
        {
            versao = 1,
            tipo = string.IsNullOrWhiteSpace(emailPara) ? "link" : "email",
            empresa = new
            {
                cnpj = empresa.Documento,
                razao = empresa.RazaoSocial,
                email = empresa.Email
            },
            chave = nota.ChaveAcesso,
            nNFSe = nota.NumeroNFSe,
            tomador = nota.TomadorNome,
            valor = nota.ValorServico.ToString("N2", PtBr),
            pdf,
            xml,
            // Só no tipo "email".
            email = string.IsNullOrWhiteSpace(emailPara)
                ? null
                : new { para = emailPara.Trim(), mensagem = string.IsNullOrWhiteSpace(mensagem) ? null : mensagem.Trim() }
        };
        return JsonSerializer.SerializeToUtf8Bytes(corpo, Json);
    }

    private static async Task<object> LerAnexoAsync(string caminho, CancellationToken ct)
    {
        // A null or nonexistent path means "no attachment", not an error.
        if (caminho == null || !File.Exists(caminho))
            return null;

        byte[] bytes = await File.ReadAllBytesAsync(caminho, ct).ConfigureAwait(false);
        return new
        {
            dados = Convert.ToBase64String(bytes),
            hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
    }

    /// <summary>
    /// Web defaults do not drop null properties, so a "link" body still carries "email": null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The value is formatted for pt-BR whatever the machine's culture, so 1234.5 becomes
    /// "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public async Task<ResultadoCompartilhamento> CompartilharAsync(NotaFiscalBase nota, string caminhoPdf, string caminhoXml, string emailPara = null, string mensagem = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(nota);
        // Só nota autorizada (com chave de acesso) pode ser compartilhada.
        if (nota.ChaveAcesso == null)
            return ResultadoCompartilhamento.Falha("Esta nota ainda não foi autorizada.");

        await using EmissorDbContext ctx = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        // SingleAsync throws if the note's company is not in the database.
        Empresa empresa = await ctx.Empresas.AsNoTracking().SingleAsync(e => e.Id == nota.EmpresaId, ct).ConfigureAwait(false);
        var canais = await ctx.CanaisEntrega.AsNoTracking().Where(c => c.Canal == EmissorNFSe.Domain.Enums.CanalEntrega.Webhook && (c.EmpresaId == empresa.Id || c.EmpresaId == null)).ToListAsync(ct).ConfigureAwait(false);
        // A channel for this company wins over a shared one (EmpresaId null).
        CanalEntregaConfig canal = canais.FirstOrDefault(c => c.EmpresaId == empresa.Id) ?? canais.FirstOrDefault();
        Uri url = canal == null ? null : EnderecoCompartilhar(CanalConfigSerializer.Ler<ConfigWebhook>(canal).Url);
        if (url == null)
            return ResultadoCompartilhamento.Falha("O envio pelo site do escritório não está configurado. Em \"Envio ao escritório\", preencha o endereço e o token do site.");

        // Token cifrado na empresa; sem ele, o dos segredos do canal.
        string token;
        try
        {
            // A token that cannot be decrypted counts as missing, so the user gets the
            // configuration message instead of an exception.
            token = empresa.TokenWebhookProtegido is { } cifrado
                ? System.Text.Encoding.UTF8.GetString(_protetor.Desproteger(cifrado, "webhook.token"))
                : CanalConfigSerializer.LerSegredos<SegredosWebhook>(canal, _protetor).Token;
        }
        catch (CryptographicException)
        {
            token = null;
        }
        if (string.IsNullOrWhiteSpace(token))
            return ResultadoCompartilhamento.Falha("Token do site do escritório não configurado (Envio ao escritório).");

        byte[] corpo = await MontarCorpoAsync(empresa, nota, caminhoPdf, caminhoXml, emailPara, mensagem, ct).ConfigureAwait(false);
        if (corpo == null)
            return ResultadoCompartilhamento.Falha("PDF e XML desta nota não foram encontrados no computador.");

        // The signature and the request use the same byte array. Serializing the body again after
        // signing could change the bytes and break the check.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(corpo)
        };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        req.Headers.Add("X-Client-Token", token);
        req.Headers.Add("X-Signature-SHA256", WebhookCanal.Assinar(corpo, token));

        try
        {
            using HttpClient http = _httpFactory.CreateClient(WebhookCanal.NomeHttpClient);
            http.Timeout = TimeSpan.FromSeconds(90); // XML+PDF em Base64 podem ser grandes
            using HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            (string link, string erro) = LerResposta(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // Success needs both a 2xx status and a string "link". A 2xx reply without a link is
            // reported as a failure.
            if (resp.IsSuccessStatusCode && link != null)
                return new ResultadoCompartilhamento(true, link, null);
            // The site's own "erro" text is preferred. The status code is the fallback.
            return ResultadoCompartilhamento.Falha(erro ?? $"O site respondeu HTTP {(int)resp.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers the 90-second timeout and cancellation through ct.
            // Both are reported as no connection.
            return ResultadoCompartilhamento.Falha("Sem conexão com o site do escritório. Verifique a internet e tente de novo.");
        }
    }

    /// <summary>"link" ou "erro" da resposta do compartilhar.php. Resposta que não é JSON vira mensagem segura.</summary>
    private static (string Link, string Erro) LerResposta(string texto)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(texto);
            JsonElement raiz = doc.RootElement;
            return (
                raiz.TryGetProperty("link", out JsonElement l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null,
                raiz.TryGetProperty("erro", out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null);
        }
        catch (JsonException)
        {
            // An empty or non-JSON reply, such as an HTML error page, ends up here.
            return (null, "Resposta inesperada do site (verifique se os arquivos novos do servidor foram enviados).");
        }
    }
}
