/*
 * Delivers a package as one signed HTTPS POST whose JSON body embeds every file. EnviarAsync
 * checks the URL, resolves the client token, and builds the body with MontarCorpoAsync. Assinar
 * then signs those exact bytes. Finally the response status becomes a returned summary, an
 * EntregaPermanenteException, or an HttpRequestException carrying the status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Infrastructure.Malote.Canais;

/// <summary>Entrega por webhook HTTPS: um POST por item, JSON
/// autocontido (Base64 + SHA-256 por arquivo), cabeçalhos X-Client-Token,
/// Idempotency-Key e X-Signature-SHA256. A resposta define o ciclo de vida do
/// item: 2xx e 409 ⇒ concluído; 401/403/404/410 e demais 4xx (exceto 408 e 429)
/// ⇒ permanente; 408/429/5xx ⇒ retentativa.</summary>
public sealed class WebhookCanal : ICanalEntrega
{
    /// <summary>Nome do HttpClient dedicado ao malote.</summary>
    public const string NomeHttpClient = "malote-webhook";

    /// <summary>
    /// Web defaults use camelCase property names, which the anonymous types below already match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly ISecretProtector _protetor;

    public WebhookCanal(IHttpClientFactory httpFactory, ISecretProtector protetor)
    {
        _httpFactory = httpFactory;
        _protetor = protetor;
    }

    public CanalEntrega Canal => CanalEntrega.Webhook;

    public async Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken ct)
    {
        var cfg = CanalConfigSerializer.Ler<ConfigWebhook>(config);
        // Plain HTTP is accepted only for loopback hosts; any other non-HTTPS URL, or one that
        // does not parse as absolute, is a permanent failure.
        if (!Uri.TryCreate(cfg.Url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)))
            throw new EntregaPermanenteException("URL do webhook inválida (é obrigatório HTTPS).");

        // A null result means neither the company nor the channel secrets hold a token.
        var token = ResolverToken(pacote.Empresa, config)
                    ?? throw new EntregaPermanenteException("Token do cliente (X-Client-Token) não configurado.");

        var corpo = await MontarCorpoAsync(pacote, ct).ConfigureAwait(false);

        using var req = new HttpRequestMessage(HttpMethod.Post, uri)
        { Content = new ByteArrayContent(corpo) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        req.Headers.Add("X-Client-Token", token);
        req.Headers.Add("Idempotency-Key", pacote.Item.ChaveIdempotencia);
        // The signature covers the same byte array sent as content, so the receiver can recompute
        // it from the raw body.
        req.Headers.Add("X-Signature-SHA256", Assinar(corpo, token));

        using var http = _httpFactory.CreateClient(NomeHttpClient);
        // Clamped to 5–600 seconds: a configured 0 becomes 5 and 1000 becomes 600.
        http.Timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSegundos, 5, 600));
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // Read for every status, because both the success summary and the content-rejection
        // message include the start of it.
        var respostaTexto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // A 409 counts as delivered alongside 2xx; the summary keeps at most 200 characters of the
        // response.
        if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.Conflict)
            return $"HTTP {(int)resp.StatusCode} {Recortar(respostaTexto, 200)}";

        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
            throw new EntregaPermanenteException(
                $"Webhook recusou o envio (HTTP {(int)resp.StatusCode}). Verifique URL e token.");

        // Reached only for the remaining 4xx codes. 408 and 429 are excluded so they fall through
        // to the HttpRequestException below, like 5xx and any other status.
        if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500
            && resp.StatusCode != HttpStatusCode.TooManyRequests
            && resp.StatusCode != HttpStatusCode.RequestTimeout)
            throw new EntregaPermanenteException(
                $"Webhook rejeitou o conteúdo (HTTP {(int)resp.StatusCode}): {Recortar(respostaTexto, 300)}");

        throw new HttpRequestException($"Webhook indisponível (HTTP {(int)resp.StatusCode}).",
            null, resp.StatusCode);
    }

    private string? ResolverToken(Empresa empresa, CanalEntregaConfig config)
    {
        // A token stored on the company takes precedence over the channel secrets; its bytes are
        // unprotected with the "webhook.token" purpose and decoded as UTF-8.
        if (empresa.TokenWebhookProtegido is { } bruto)
            return Encoding.UTF8.GetString(_protetor.Desproteger(bruto, "webhook.token"));
        return CanalConfigSerializer.LerSegredos<SegredosWebhook>(config, _protetor).Token;
    }

    /// <summary>Constrói o corpo do envio: metadados + os arquivos do item, cada um
    /// embutido como Base64 com seu SHA-256 (o cliente valida a integridade sem
    /// precisar de um segundo canal de acesso aos arquivos).</summary>
    internal static async Task<byte[]> MontarCorpoAsync(PacoteEntrega p, CancellationToken ct)
    {
        var arquivos = new List<object>();
        foreach (var f in p.Arquivos)
        {
            // Each file is read whole, then hashed and encoded from the same bytes, so the entire
            // body sits in memory before sending.
            var bytes = await File.ReadAllBytesAsync(f.CaminhoAbsoluto, ct).ConfigureAwait(false);
            // The relative path swaps backslashes for forward slashes, and the hash is uppercase
            // hex from Convert.ToHexString.
            arquivos.Add(new
            {
                nome = f.Nome,
                caminhoRelativo = f.CaminhoPadronizado.Replace('\\', '/'),
                contentType = f.ContentType,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                conteudoBase64 = Convert.ToBase64String(bytes)
            });
        }
        // Competencia is rendered as yyyy-MM in the invariant culture, or null when absent.
        // geradoEmUtc makes the bytes, and so the signature, differ on each call.
        var envelope = new
        {
            versao = 1,
            tipoItem = p.Item.TipoItem.ToString(),
            chaveIdempotencia = p.Item.ChaveIdempotencia,
            empresa = new { cnpj = p.Empresa.Documento, razaoSocial = p.Empresa.RazaoSocial, nomeFantasia = p.Empresa.NomeFantasia },
            chaveAcesso = p.Item.ChaveAcesso,
            competencia = p.Item.Competencia?.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            geradoEmUtc = DateTime.UtcNow,
            metadados = p.Metadados,
            arquivos
        };
        return JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
    }

    /// <summary>
    /// HMAC-SHA256 keyed with the token's UTF-8 bytes, as 64 lowercase hex characters.
    /// </summary>
    internal static string Assinar(byte[] corpo, string token)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), corpo)).ToLowerInvariant();

    /// <summary>
    /// Keeps the first max characters; shorter text is returned unchanged.
    /// </summary>
    private static string Recortar(string s, int max) => s.Length <= max ? s : s[..max];
}
