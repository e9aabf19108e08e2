// Stands in for the national NFS-e services (SEFIN Nacional for issuing and events, ADN for distribution, and the
// DANFSe download) on one loopback port, from its own in-memory state, for local runs and the project's tests.
using System.Globalization;
using System.Net;
using System.Text.Json;
using SefinNacional;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
int Inteiro(string arg, string env, int padrao)
    => int.TryParse(cfg[arg] ?? Environment.GetEnvironmentVariable(env), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : padrao;

var porta = Inteiro("port", "SEFIN_PORT", 5080);
var atrasoMs = Inteiro("atraso-ms", "SEFIN_ATRASO_EMISSAO_MS", 0);
builder.Services.AddSingleton(new Estado(Inteiro("limite-diario", "SEFIN_LIMITE_DIARIO", 1000)));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, porta));
var app = builder.Build();

// Reads one string property of the JSON body; null when the body is not JSON or lacks it.
static async Task<string?> CampoJson(HttpRequest req, string nome)
{
    try
    {
        using var json = await JsonDocument.ParseAsync(req.Body);
        return json.RootElement.ValueKind == JsonValueKind.Object
               && json.RootElement.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
    }
    catch (JsonException) { return null; }
}

static IResult Json(Resposta r) => Results.Json(r.Corpo, statusCode: r.Status);

// 1. Issue: the note is stored before the optional delay, so a client that gives up still leaves it authorised.
// While that answer is held back the service is slow for the key queries too.
var lentoAte = DateTime.MinValue;
app.MapPost("/SefinNacional/nfse", async (HttpRequest req, Estado estado) =>
{
    var resposta = estado.Emitir(await CampoJson(req, "dpsXmlGZipB64"));
    if (resposta.Status == StatusCodes.Status201Created && atrasoMs > 0)
    {
        lentoAte = DateTime.UtcNow.AddMilliseconds(atrasoMs);
        await Task.Delay(atrasoMs);
    }
    return Json(resposta);
});

// 2-3. Key by DPS Id, and whether the DPS exists.
app.MapGet("/SefinNacional/dps/{idDps}", async (string idDps, Estado estado) =>
{
    if (lentoAte > DateTime.UtcNow) await Task.Delay(lentoAte - DateTime.UtcNow);
    return Json(estado.ChavePorDps(idDps));
});
app.MapMethods("/SefinNacional/dps/{idDps}", ["HEAD"], (string idDps, Estado estado)
    => Results.StatusCode(estado.ChavePorDps(idDps).Status));

// 4. Event registration.
app.MapPost("/SefinNacional/nfse/{chave}/eventos", async (string chave, HttpRequest req, Estado estado)
    => Json(estado.RegistrarEvento(chave, await CampoJson(req, "pedidoRegistroEventoXmlGZipB64"))));

// 5-6. ADN: documents of a key, distribution by NSU.
app.MapGet("/contribuintes/NFSe/{chave}/DFe", (string chave, Estado estado) => Json(estado.DocumentosDaChave(chave)));
app.MapGet("/contribuintes/DFe/{nsu}", (string nsu, string? cnpjConsulta, Estado estado)
    => Json(estado.Distribuir(nsu, cnpjConsulta)));

// 7. DANFSe.
app.MapGet("/danfse/{chave}", (string chave, Estado estado)
    => estado.Danfse(chave) is { } pdf ? Results.File(pdf, "application/pdf", chave + ".pdf") : Results.NotFound());

app.Run();
