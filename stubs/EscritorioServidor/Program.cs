// Stands in for the accounting office's server on one loopback port: it refuses every licence request (ativar.php,
// licenca.php, codigo-senha.php), receives the malote deliveries (receber.php) and the shared notes
// (compartilhar.php), keeping what it receives in a folder, and serves the shared notes back by link.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var porta = int.TryParse(cfg["port"] ?? Environment.GetEnvironmentVariable("ESCRITORIO_PORT"), NumberStyles.None,
    CultureInfo.InvariantCulture, out var p) ? p : 5090;
var pasta = cfg["pasta"] ?? Environment.GetEnvironmentVariable("ESCRITORIO_PASTA")
            ?? Directory.CreateTempSubdirectory("escritorio-").FullName;
pasta = Path.GetFullPath(pasta);
var pastaMalote = Directory.CreateDirectory(Path.Combine(pasta, "malote")).FullName;
var pastaCompartilhados = Directory.CreateDirectory(Path.Combine(pasta, "compartilhados")).FullName;
var arquivoEmails = Path.Combine(pasta, "emails.jsonl");
var emails = new List<JsonObject>();

builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, porta);
    // The program sends whole PDFs and XMLs in Base64; no size is refused.
    k.Limits.MaxRequestBodySize = null;
});
var app = builder.Build();
app.Logger.LogInformation("Pasta do escritório: {Pasta}", pasta);

static IResult Erro(int status, string mensagem) => Results.Json(new { erro = mensagem }, statusCode: status);

static async Task<byte[]> LerCorpo(HttpRequest req)
{
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    return ms.ToArray();
}

// The body is signed with HMAC-SHA256, the X-Client-Token as key, in lowercase hex (WebhookCanal.Assinar).
static IResult? ConferirAssinatura(HttpRequest req, byte[] corpo)
{
    string token = req.Headers["X-Client-Token"].ToString();
    string assinatura = req.Headers["X-Signature-SHA256"].ToString().Trim();
    if (token.Length == 0 || assinatura.Length == 0)
        return Erro(StatusCodes.Status401Unauthorized, "Faltam os cabeçalhos X-Client-Token e X-Signature-SHA256.");
    string esperada = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), corpo)).ToLowerInvariant();
    return string.Equals(esperada, assinatura, StringComparison.OrdinalIgnoreCase)
        ? null
        : Erro(StatusCodes.Status403Forbidden, "Assinatura (X-Signature-SHA256) não confere com o corpo enviado.");
}

static string? Texto(JsonNode? no) => no is JsonValue v && v.TryGetValue(out string? s) ? s : null;

// Decodes one Base64 attachment and checks it against its SHA-256 (hex, any case); null when either fails.
static byte[]? Decodificar(string? base64, string? sha256)
{
    if (base64 is null || sha256 is null)
        return null;
    try
    {
        byte[] bytes = Convert.FromBase64String(base64);
        return string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase) ? bytes : null;
    }
    catch (FormatException) { return null; }
}

// Letters, digits, '-' and '_' only, so a key can never name a path outside its folder.
static string NomeSeguro(string s) => new(s.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

// receber.php: one malote item per POST, stored once per Idempotency-Key under malote/{key}/.
async Task<IResult> Receber(HttpRequest req)
{
    byte[] corpo = await LerCorpo(req);
    if (ConferirAssinatura(req, corpo) is { } recusa)
        return recusa;
    string chave = req.Headers["Idempotency-Key"].ToString();
    if (string.IsNullOrWhiteSpace(chave))
        return Erro(StatusCodes.Status400BadRequest, "Falta o cabeçalho Idempotency-Key.");
    string destino = Path.Combine(pastaMalote, NomeSeguro(chave));
    if (Directory.Exists(destino))
        return Erro(StatusCodes.Status409Conflict, "Este envio (Idempotency-Key) já foi recebido.");

    JsonNode? envelope;
    try { envelope = JsonNode.Parse(corpo); }
    catch (JsonException) { return Erro(StatusCodes.Status400BadRequest, "O corpo não é JSON."); }
    if (envelope?["arquivos"] is not JsonArray arquivos)
        return Erro(StatusCodes.Status400BadRequest, "O envio não traz a lista \"arquivos\".");

    // Written to a temporary folder and moved into place at the end, so a key is taken only by a complete delivery.
    string tmp = Path.Combine(pastaMalote, ".recebendo-" + Guid.NewGuid().ToString("N"));
    try
    {
        foreach (JsonNode? a in arquivos)
        {
            string? relativo = Texto(a?["caminhoRelativo"]) ?? Texto(a?["nome"]);
            byte[]? bytes = Decodificar(Texto(a?["conteudoBase64"]), Texto(a?["sha256"]));
            if (relativo is null || bytes is null)
                return Erro(StatusCodes.Status400BadRequest, $"Arquivo \"{relativo}\" sem conteúdo ou com SHA-256 que não confere.");
            string caminho = Path.GetFullPath(Path.Combine(tmp, relativo));
            if (!caminho.StartsWith(tmp + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return Erro(StatusCodes.Status400BadRequest, $"Caminho inválido: \"{relativo}\".");
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            await File.WriteAllBytesAsync(caminho, bytes);
            a!.AsObject().Remove("conteudoBase64");
        }
        Directory.CreateDirectory(tmp);
        envelope["recebidoEmUtc"] = DateTime.UtcNow;
        await File.WriteAllTextAsync(Path.Combine(tmp, "_envio.json"), envelope.ToJsonString());
        try { Directory.Move(tmp, destino); }
        catch (IOException) when (Directory.Exists(destino))
        {
            return Erro(StatusCodes.Status409Conflict, "Este envio (Idempotency-Key) já foi recebido.");
        }
    }
    finally
    {
        if (Directory.Exists(tmp))
            Directory.Delete(tmp, true);
    }
    return Results.Json(new { recebido = true, chaveIdempotencia = chave, arquivos = arquivos.Count });
}

// compartilhar.php: stores the note's PDF/XML under compartilhados/{id}/ and answers with a link to it; an "email"
// request is also recorded in memory and in emails.jsonl.
async Task<IResult> Compartilhar(HttpRequest req)
{
    byte[] corpo = await LerCorpo(req);
    if (ConferirAssinatura(req, corpo) is { } recusa)
        return recusa;
    JsonNode? nota;
    try { nota = JsonNode.Parse(corpo); }
    catch (JsonException) { return Erro(StatusCodes.Status400BadRequest, "O corpo não é JSON."); }
    if (nota is not JsonObject)
        return Erro(StatusCodes.Status400BadRequest, "O corpo não é um objeto JSON.");

    string? tipo = Texto(nota["tipo"]);
    string? para = Texto(nota["email"]?["para"]);
    if (tipo is not ("link" or "email"))
        return Erro(StatusCodes.Status400BadRequest, "Tipo deve ser \"link\" ou \"email\".");
    if (tipo == "email" && string.IsNullOrWhiteSpace(para))
        return Erro(StatusCodes.Status400BadRequest, "Falta o destinatário do e-mail.");

    var anexos = new Dictionary<string, byte[]>();
    foreach (string ext in new[] { "pdf", "xml" })
    {
        if (nota[ext] is null)
            continue;
        byte[]? bytes = Decodificar(Texto(nota[ext]?["dados"]), Texto(nota[ext]?["hash"]));
        if (bytes is null)
            return Erro(StatusCodes.Status400BadRequest, $"O anexo {ext.ToUpperInvariant()} está sem dados ou o hash não confere.");
        anexos[ext] = bytes;
    }
    if (anexos.Count == 0)
        return Erro(StatusCodes.Status400BadRequest, "Nenhum anexo (PDF ou XML) recebido.");

    string id = Guid.NewGuid().ToString("N");
    string destino = Directory.CreateDirectory(Path.Combine(pastaCompartilhados, id)).FullName;
    foreach (var (ext, bytes) in anexos)
    {
        await File.WriteAllBytesAsync(Path.Combine(destino, "nota." + ext), bytes);
        nota[ext] = null;
    }
    string link = $"{req.Scheme}://{req.Host}/compartilhado/{id}";
    nota["link"] = link;
    nota["recebidoEmUtc"] = DateTime.UtcNow;
    await File.WriteAllTextAsync(Path.Combine(destino, "nota.json"), nota.ToJsonString());

    if (tipo == "email")
    {
        var pedido = new JsonObject
        {
            ["recebidoEmUtc"] = DateTime.UtcNow,
            ["para"] = para,
            ["mensagem"] = Texto(nota["email"]?["mensagem"]),
            ["chave"] = Texto(nota["chave"]),
            ["cnpj"] = Texto(nota["empresa"]?["cnpj"]),
            ["link"] = link,
        };
        lock (emails)
        {
            emails.Add(pedido);
            File.AppendAllText(arquivoEmails, pedido.ToJsonString() + "\n");
        }
        return Results.Json(new { link, email = para });
    }
    return Results.Json(new { link });
}

// Every office request is a POST; the file name at the end of the path picks it, whatever folder the address has.
app.MapPost("/{**caminho}", async (string? caminho, HttpRequest req) => Path.GetFileName(caminho ?? "") switch
{
    // There is no licence here: activation, validation and the password code are always refused.
    "ativar.php" or "licenca.php" or "codigo-senha.php"
        => Erro(StatusCodes.Status403Forbidden, "Licença não reconhecida por este servidor."),
    "receber.php" => await Receber(req),
    "compartilhar.php" => await Compartilhar(req),
    _ => Erro(StatusCodes.Status404NotFound, "Endereço desconhecido."),
});

// The shared note's link: the PDF (or the XML when there is no PDF); ?arquivo=xml or ?arquivo=pdf picks one.
app.MapGet("/compartilhado/{id}", (string id, string? arquivo) =>
{
    if (!Guid.TryParseExact(id, "N", out _))
        return Results.NotFound();
    string pdf = Path.Combine(pastaCompartilhados, id, "nota.pdf");
    string xml = Path.Combine(pastaCompartilhados, id, "nota.xml");
    string? escolhido = arquivo switch
    {
        "pdf" => File.Exists(pdf) ? pdf : null,
        "xml" => File.Exists(xml) ? xml : null,
        _ => File.Exists(pdf) ? pdf : File.Exists(xml) ? xml : null,
    };
    if (escolhido is null)
        return Results.NotFound();
    return escolhido == pdf ? Results.File(pdf, "application/pdf") : Results.File(xml, "application/xml", "nota.xml");
});

// The e-mail requests received since start, for checking what the program asked to send.
app.MapGet("/emails", () =>
{
    lock (emails)
        return Results.Json(emails.ToArray());
});

app.Run();
