using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Malote.Canais;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace EmissorNFSe.Infrastructure.Seguranca;

/// <summary>
/// Credencial da licença deste computador (cópia local, protegida pelo <see cref="ISecretProtector"/>). O Token
/// também autentica o canal de malote do escritório.
/// </summary>
public sealed record DadosLicenca
{
    public required string Token { get; init; }
    public required string Documento { get; init; }
    public required string RazaoSocial { get; init; }
    public bool Escritorio { get; init; }
    public required string UrlServidor { get; init; }
    public required string MaquinaId { get; init; }
    public DateTime AtivadoEmUtc { get; init; }
    public DateTime UltimaValidacaoUtc { get; init; }
}

public sealed record ResultadoLicenca(StatusLicenca Status, string? Mensagem);

/// <summary>
/// Cliente de licença: ativa o programa com o código do escritório, valida quando há internet e deixa rodar até
/// <see cref="DiasSemConexao"/> dias sem conexão. O Token devolvido é o mesmo que autentica o canal de malote
/// (receber.php) — ativar já configura isso sozinho.
/// </summary>
public sealed class LicencaService
{
    /// <summary>Dias permitidos sem falar com o escritório antes de exigir nova conexão.</summary>
    public const int DiasSemConexao = 7;

    /// <summary>
    /// The Web defaults write camelCase names and read names case-insensitively. They serve both
    /// the server replies and the stored licence file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly CaminhosAplicativo _caminhos;
    private readonly ISecretProtector _protetor;
    private readonly IHttpClientFactory _http;
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;

    public LicencaService(CaminhosAplicativo caminhos, ISecretProtector protetor, IHttpClientFactory httpFactory, IDbContextFactory<EmissorDbContext> fabrica)
    {
        _caminhos = caminhos;
        _protetor = protetor;
        _http = httpFactory;
        _fabrica = fabrica;
    }

    private string Arquivo => Path.Combine(_caminhos.PastaDados, "licenca.dat");

    public DadosLicenca? Atual { get; private set; }

    public DadosLicenca? Carregar()
    {
        if (!File.Exists(Arquivo))
        {
            Atual = null;
            return null;
        }
        try
        {
            byte[] protegido = File.ReadAllBytes(Arquivo);
            byte[] aplicado = _protetor.Desproteger(protegido, "licenca");
            Atual = JsonSerializer.Deserialize<DadosLicenca>(aplicado, Json);
            return Atual;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // A licence file that can't be read, decrypted or parsed is treated as not activated,
            // not as an error.
            Atual = null;
            return null;
        }
    }

    private void Salvar(DadosLicenca d)
    {
        Directory.CreateDirectory(_caminhos.PastaDados);
        byte[] protegido = _protetor.Proteger(JsonSerializer.SerializeToUtf8Bytes(d, Json), "licenca");
        string tmp = Arquivo + ".tmp";
        File.WriteAllBytes(tmp, protegido);
        // Writing to a temporary file and then replacing the real one means an interrupted write
        // never leaves a half-written licence. Atual changes only after the move succeeds.
        File.Move(tmp, Arquivo, true);
        Atual = d;
    }

    /// <summary>
    /// Identificação estável desta máquina/usuário (não é segredo): hash do MachineGuid do Windows com o usuário,
    /// em 40 caracteres hexadecimais. Sem acesso ao registro, usa o nome do computador.
    /// </summary>
    public static string MaquinaId()
    {
        string guid;
        try
        {
            // The 64-bit registry view is used so that a 32-bit process reads the same MachineGuid
            // as a 64-bit one.
            using var chave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = chave?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException
            or PlatformNotSupportedException)
        {
            guid = Environment.MachineName;
        }
        // The Windows user is part of the hash, so two users on the same machine get different
        // ids. SHA-256 gives 64 hex characters, and only the first 40 are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"EmissorNFSe|{guid}|{Environment.UserName}")))
            .ToLowerInvariant().Substring(0, 40);
    }

    /// <summary>
    /// Ativa o programa com o código do escritório. Devolve (false, mensagem) quando o servidor recusa ou não
    /// está acessível. Em caso de sucesso grava a licença e deixa o canal de malote configurado.
    /// </summary>
    public async Task<(bool ok, string? erro)> AtivarAsync(string urlServidor, string codigo, string versao, CancellationToken ct = default)
    {
        Uri? baseUrl = NormalizarBase(urlServidor);
        if (baseUrl is null)
        {
            return (false, "Endereço do servidor do escritório inválido.");
        }
        string maquina = MaquinaId();
        byte[] corpo = JsonSerializer.SerializeToUtf8Bytes(new
        {
            codigo = codigo.Trim(),
            dispositivoId = maquina,
            nome = $"{Environment.MachineName} ({Environment.UserName})",
            versao,
        }, Json);

        // Activation is not signed, because there is no Token before the server answers.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "ativar.php"))
        {
            Content = new ByteArrayContent(corpo),
        };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        var (status, doc, erro) = await EnviarAsync(req, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return (false, erro);
        }
        using (doc)
        {
            JsonElement r = doc.RootElement;
            // Success needs both HTTP 200 and a "token" field. Otherwise the server's "erro" text
            // is shown when it has one.
            if (status != 200 || !r.TryGetProperty("token", out JsonElement tok))
            {
                return (false, Texto(r, "erro") ?? $"O servidor recusou a ativação (HTTP {status}).");
            }
            var d = new DadosLicenca
            {
                Token = tok.GetString()!,
                Documento = Texto(r, "documento") ?? string.Empty,
                RazaoSocial = Texto(r, "razaoSocial") ?? string.Empty,
                Escritorio = r.TryGetProperty("escritorio", out var esc) && esc.ValueKind == JsonValueKind.True,
                UrlServidor = baseUrl.ToString(),
                MaquinaId = maquina,
                AtivadoEmUtc = DateTime.UtcNow,
                UltimaValidacaoUtc = DateTime.UtcNow,
            };
            // The licence is saved before the delivery channel is set up. If that setup throws,
            // the copy is still activated.
            Salvar(d);
            await ConfigurarEnvioEscritorioAsync(d, ct).ConfigureAwait(false);
            return (true, null);
        }
    }

    /// <summary>
    /// Aponta/garante o canal de malote (webhook) para o servidor do escritório, usando o mesmo Token que
    /// autentica a licença.
    /// </summary>
    private async Task ConfigurarEnvioEscritorioAsync(DadosLicenca d, CancellationToken ct)
    {
        await using EmissorDbContext db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Webhook da empresa-mãe = EmpresaId nulo.
        List<EmissorNFSe.Domain.Entities.CanalEntregaConfig> linhas = await db.CanaisEntrega.Where(c => c.Canal == CanalEntrega.Webhook).ToListAsync(ct).ConfigureAwait(false);
        // This only guarantees the parent-company row. Every existing webhook row, whatever its
        // company, is then pointed at the office with the licence Token.
        if (!linhas.Any(c => c.EmpresaId is null))
        {
            var nova = new EmissorNFSe.Domain.Entities.CanalEntregaConfig { Canal = CanalEntrega.Webhook };
            db.CanaisEntrega.Add(nova);
            linhas.Add(nova);
        }
        // This relies on UrlServidor ending in '/'. That way the relative name replaces nothing,
        // and "/app/" becomes "/app/receber.php".
        string url = new Uri(new Uri(d.UrlServidor), "receber.php").ToString();
        foreach (EmissorNFSe.Domain.Entities.CanalEntregaConfig c in linhas)
        {
            c.Habilitado = true;
            CanalConfigSerializer.Gravar(c, new ConfigWebhook { Url = url });
            CanalConfigSerializer.GravarSegredos(c, new SegredosWebhook { Token = d.Token }, _protetor);
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Valida a licença (e renova o "ainda funciona" local). Se o servidor revogar esta máquina, apaga a
    /// credencial — a partir dali o programa pede nova ativação.
    /// Sem conexão: permite até <see cref="DiasSemConexao"/> dias a contar da última validação bem-sucedida.
    /// </summary>
    public async Task<ResultadoLicenca> ValidarAsync(string versao, CancellationToken ct = default)
    {
        // The cached licence is used first. The file is read only when nothing has been loaded
        // yet.
        DadosLicenca? d = Atual ?? Carregar();
        if (d is null)
        {
            return new(StatusLicenca.NaoAtivada, null);
        }

        using HttpRequestMessage req = Assinado("licenca.php", d, new { dispositivoId = d.MaquinaId, versao });

        var (status, doc, erro) = await EnviarAsync(req, ct, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // A non-200 reply counts as being offline, just like having no connection. A server error
        // therefore never blocks or revokes. Only a 200 reply with a "status" field decides that.
        if (doc is null || status != 200)
        {
            doc?.Dispose();
            // The grace period counts from the last "ativa" reply, because nothing else moves
            // UltimaValidacaoUtc. For example, 6.5 days gives AtivaSemConexao and 7.2 days gives
            // SemConexaoPrazoVencido. Exactly 7.0 days still passes.
            double dias = (DateTime.UtcNow - d.UltimaValidacaoUtc).TotalDays;
            return dias <= DiasSemConexao
                ? new(StatusLicenca.AtivaSemConexao, null)
                : new(StatusLicenca.SemConexaoPrazoVencido, $"O programa está há mais de {DiasSemConexao} dias sem conferir a licença com o escritório. Conecte-se à internet e abra de novo.");
        }
        using (doc)
        {
            JsonElement r = doc.RootElement;
            string? st = Texto(r, "status");
            string? mensagem = Texto(r, "mensagem");
            if (st == "ativa")
            {
                // If the reply leaves out "escritorio" or "razaoSocial", the stored values are
                // kept.
                Salvar(d with
                {
                    UltimaValidacaoUtc = DateTime.UtcNow,
                    Escritorio = r.TryGetProperty("escritorio", out var esc) ? esc.ValueKind == JsonValueKind.True : d.Escritorio,
                    RazaoSocial = Texto(r, "razaoSocial") ?? d.RazaoSocial,
                });
                return new(StatusLicenca.Ativa, null);
            }
            // The credential file is kept here, so once the office unblocks this copy, the next
            // validation works without a new activation.
            if (st == "bloqueada")
            {
                return new(StatusLicenca.Bloqueada, mensagem ?? "O uso do programa está bloqueado pelo escritório de contabilidade.");
            }
            // revogada / desconhecida: a credencial não vale mais nesta máquina — apaga e pede reativação.
            try { File.Delete(Arquivo); } catch (IOException) { }
            // Clearing Atual makes the next call go back to Carregar, which finds no file and
            // reports NaoAtivada.
            Atual = null;
            return new(StatusLicenca.Revogada, mensagem ?? "Este computador foi desativado pelo escritório. Peça um novo código de ativação.");
        }
    }

    /// <summary>Pede ao servidor do escritório que envie o código de senha para o e-mail informado.</summary>
    public async Task<(bool ok, string? erro)> EnviarCodigoSenhaAsync(string email, string codigo, CancellationToken ct = default)
    {
        DadosLicenca? d = Atual ?? Carregar();
        if (d is null)
        {
            return (false, "Programa não ativado.");
        }
        using HttpRequestMessage req = Assinado("codigo-senha.php", d, new { email, codigo });

        var (status, doc, erro) = await EnviarAsync(req, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return (false, erro);
        }

        using (doc)
        {
            return status == 200
                ? (true, null)
                : (false, Texto(doc.RootElement, "erro") ?? $"Falha ao enviar o código (HTTP {status}).");
        }
    }

    /// <summary>
    /// Monta uma requisição assinada para um endpoint do servidor do escritório — o mesmo contrato de
    /// <see cref="ValidarAsync"/> e <see cref="EnviarCodigoSenhaAsync"/>: Content-Type JSON, X-Client-Token e a
    /// assinatura do corpo no X-Signature-SHA256. Centraliza a montagem que cada endpoint repetiria.
    /// </summary>
    private static HttpRequestMessage Assinado(string endpoint, DadosLicenca d, object payload)
    {
        byte[] corpo = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(d.UrlServidor), endpoint))
        {
            Content = new ByteArrayContent(corpo),
        };
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        req.Headers.Add("X-Client-Token", d.Token);
        // The signature covers exactly the bytes sent as the body, with the Token as its key.
        // Serializing the payload again would break it.
        req.Headers.Add("X-Signature-SHA256", WebhookCanal.Assinar(corpo, d.Token));
        return req;
    }

    private async Task<(int status, JsonDocument? doc, string? erro)> EnviarAsync(HttpRequestMessage req, CancellationToken ct, TimeSpan? timeout = null)
    {
        try
        {
            using HttpClient http = _http.CreateClient("malote-webhook");
            // Validation passes 10 seconds so the check can't hold things up for long. Other calls
            // use 30 seconds.
            http.Timeout = timeout ?? TimeSpan.FromSeconds(30);
            using HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read whatever the status, so error replies can still supply their "erro"
            // or "mensagem" text.
            string texto = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            try
            {
                return ((int)resp.StatusCode, JsonDocument.Parse(texto), null);
            }
            catch (JsonException)
            {
                return ((int)resp.StatusCode, null, $"Resposta inesperada do servidor do escritório (HTTP {(int)resp.StatusCode}).");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (0, null, "Sem conexão com o servidor do escritório. Verifique a internet e tente de novo.");
        }
    }

    /// <summary>Normaliza o endereço base do servidor: exige HTTPS (HTTP só em loopback) e tira o arquivo .php final.</summary>
    internal static Uri? NormalizarBase(string? url)
    {
        // Only HTTPS is accepted. Plain HTTP is allowed only for loopback addresses.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? u) ||
            (u.Scheme != Uri.UriSchemeHttps && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)))
        {
            return null;
        }
        // Examples: "/app/ativar.php" becomes "/app/", "/app" becomes "/app/", and "/" stays "/".
        // The query is always dropped.
        string path = u.AbsolutePath.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
            ? u.AbsolutePath[..(u.AbsolutePath.LastIndexOf('/') + 1)]
            : u.AbsolutePath.TrimEnd('/') + "/";
        return new UriBuilder(u) { Path = path, Query = string.Empty }.Uri;
    }

    /// <summary>
    /// This returns null when the root is not an object or the value is not a string, so callers
    /// fall back to their own messages.
    /// </summary>
    private static string? Texto(JsonElement r, string prop)
        => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
