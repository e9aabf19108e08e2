/*
 * Exercises the malote, the queue that delivers notes, events and monthly summaries to the
 * accountant. Items enter AccountingSyncQueue through emission and cancellation, through
 * MaloteEnfileirador, or through the processor itself in the weekly e-mail mode.
 * MaloteProcessador.ProcessarAsync then sends each due item through the ICanalEntrega that matches
 * the configured channel: a folder, e-mail or webhook. Each test gets a new InfraTeste and a
 * temporary destination, stores channels with CanalAsync and notes with files with NotaAsync, and
 * runs the processor. It then checks the queue item's status, attempts and receipt together with
 * what arrived in the folder, the SMTP Maildir or the office server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Malote.Canais;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;

namespace EmissorNFSe.Tests.Malote;

/// <summary>O servidor SMTP do Debian (python3-aiosmtpd, no Python do sistema) numa porta livre de 127.0.0.1, guardando as mensagens numa Maildir.</summary>
public sealed class ServidorSmtp : IDisposable
{
    /// <summary>
    /// The python3 process running aiosmtpd. Dispose kills it together with its children.
    /// </summary>
    private readonly Process _processo;
    /// <summary>
    /// The port is chosen before launch and passed to the server on its command line.
    /// </summary>
    public int Porta { get; } = ServidorLocal.PortaLivre();
    /// <summary>
    /// A unique folder per instance, so parallel servers never share a Maildir.
    /// </summary>
    public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "smtp-teste-" + Guid.NewGuid().ToString("N"));

    public ServidorSmtp()
    {
        // Both output streams are redirected and drained by the empty handlers below, so the child
        // never blocks on a full pipe.
        var inicio = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{Porta}", "-c", "aiosmtpd.handlers.Mailbox", Pasta })
            inicio.ArgumentList.Add(a);
        _processo = Process.Start(inicio)!;
        _processo.OutputDataReceived += (_, _) => { };
        _processo.ErrorDataReceived += (_, _) => { };
        _processo.BeginOutputReadLine();
        _processo.BeginErrorReadLine();
        // Polls every 100 ms until a TCP connection succeeds. The exception filter stops
        // swallowing SocketException after 15 s or once the process has exited, so a server that
        // fails to start throws from the constructor instead of hanging.
        for (var limite = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(100))
        {
            try { using var tcp = new TcpClient("127.0.0.1", Porta); break; }
            catch (SocketException) when (DateTime.UtcNow < limite && !_processo.HasExited) { }
        }
    }

    /// <summary>
    /// aiosmtpd's Mailbox handler writes each delivered message as a file in the Maildir "new"
    /// folder. Before the first delivery that folder is absent and the list is empty.
    /// </summary>
    public List<MimeMessage> Mensagens() => Directory.Exists(Path.Combine(Pasta, "new"))
        ? Directory.GetFiles(Path.Combine(Pasta, "new")).Select(f => MimeMessage.Load(f)).ToList() : [];

    public void Dispose()
    {
        // InvalidOperationException is ignored for a process that has already exited, and an
        // IOException during cleanup is tolerated.
        try { _processo.Kill(true); _processo.WaitForExit(5000); } catch (InvalidOperationException) { }
        _processo.Dispose();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}

[Collection("Sefin")]
public partial class MaloteTests(SefinFixture _) : IDisposable
{
    /// <summary>
    /// Every test gets its own installation and destination folder, and Dispose removes both.
    /// </summary>
    private readonly InfraTeste _infra = new();
    private readonly string _destino = Directory.CreateTempSubdirectory("malote-destino-").FullName;
    public void Dispose()
    {
        _infra.Dispose();
        Directory.Delete(_destino, true);
    }

    /// <summary>O mês corrente no horário de Brasília, como o processador o calcula.</summary>
    private static DateOnly MesAtual()
    {
        // Uses a fixed UTC-3 offset, so shortly after midnight UTC on the first of a month the
        // result is still the previous month.
        var hoje = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-3));
        return new DateOnly(hoje.Year, hoje.Month, 1);
    }

    private async Task<CanalEntregaConfig> CanalAsync<T>(Guid? empresaId, CanalEntrega canal, T config, object? segredos = null,
        ModoEnvioEmail? modo = null, bool habilitado = true)
    {
        // A null empresaId makes a channel that applies to all companies. ModoEmail only matters
        // for e-mail channels.
        var c = new CanalEntregaConfig { EmpresaId = empresaId, Canal = canal, Habilitado = habilitado, ModoEmail = modo };
        // Gravar serialises the settings into the entity's ConfiguracaoJson. Secrets are stored
        // separately through ISecretProtector.
        CanalConfigSerializer.Gravar(c, config);
        if (segredos is not null) CanalConfigSerializer.GravarSegredos(c, segredos, _infra.Get<ISecretProtector>());
        // Saved through its own context, so the processor's contexts see the channel.
        await using var db = _infra.Db();
        db.CanaisEntrega.Add(c);
        await db.SaveChangesAsync();
        return c;
    }

    private Task<Cenario> EmpresaAsync(string cnpj) => Cenario.CriarAsync(_infra, cnpj);

    /// <summary>Uma nota (emitida ou recebida) com o XML e o PDF no armazenamento, como a emissão ou a sincronização a deixa.</summary>
    private async Task<T> NotaAsync<T>(Empresa empresa, DateOnly competencia, decimal valor, string numero) where T : NotaFiscalBase, new()
    {
        // The access key is a fixed 7-character prefix, the 14-digit company document and the
        // number left-padded to 29 digits, for 50 characters in all. Different numbers for the
        // same company therefore give different keys.
        var chave = "3550308" + empresa.Documento + numero.PadLeft(29, '0');
        // The category chooses the subfolder of the document store.
        var categoria = typeof(T) == typeof(NotaTomada) ? CategoriaDocumento.Tomadas : CategoriaDocumento.Emitidas;
        var pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, competencia, categoria);
        var armazenamento = _infra.Get<ArmazenamentoDocumentos>();
        // The 2000-space padding makes the XML, and likewise the PDF, just over 2000 bytes. Under
        // the 4000-byte attachment limit used below, the two files together do not fit in one
        // message.
        var (xml, hash) = await armazenamento.SalvarTextoAsync(pasta, chave + ".xml", $"<NFSe><chave>{chave}</chave>{new string(' ', 2000)}</NFSe>");
        var pdf = await armazenamento.SalvarBytesAsync(pasta, chave + ".pdf", Encoding.ASCII.GetBytes("%PDF-1.4 " + new string('x', 2000)));
        // Both emitted and received notes put the company in the taker fields.
        var nota = new T
        {
            EmpresaId = empresa.Id, ChaveAcesso = chave, NumeroNFSe = numero, Competencia = competencia, ValorServico = valor,
            ValorLiquido = valor, DataEmissaoUtc = competencia.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc),
            PrestadorDocumento = "11222333000181", PrestadorNome = "Prestador", TomadorDocumento = empresa.Documento, TomadorNome = empresa.RazaoSocial,
            CaminhoXml = xml, CaminhoPdf = pdf, HashXmlSha256 = hash,
        };
        await using var db = _infra.Db();
        db.Add(nota);
        await db.SaveChangesAsync();
        return nota;
    }

    /// <summary>
    /// Uses a default token, so the run is never cancelled.
    /// </summary>
    private Task<int> ProcessarAsync() => _infra.Get<MaloteProcessador>().ProcessarAsync(default);

    private async Task<AccountingSyncQueueItem> ItemAsync(TipoItemMalote tipo)
    {
        await using var db = _infra.Db();
        // SingleAsync fails if the queue holds more than one item of that type, which makes every
        // caller also check for duplicates.
        return await db.AccountingSyncQueue.SingleAsync(i => i.TipoItem == tipo);
    }

    [Fact]
    public async Task Nota_autorizada_vai_para_a_pasta_da_empresa_e_nao_para_a_compartilhada()
    {
        var compartilhada = Directory.CreateDirectory(Path.Combine(_destino, "compartilhada")).FullName;
        var daEmpresa = Directory.CreateDirectory(Path.Combine(_destino, "empresa")).FullName;
        var c = await EmpresaAsync("71000001000184");
        // A channel for all companies and a channel for this company, of the same kind. The
        // company's own channel wins, and the shared one receives nothing.
        await CanalAsync(null, CanalEntrega.Nuvem, new ConfigPastaNuvem { PastaDestino = compartilhada });
        await CanalAsync(c.Empresa.Id, CanalEntrega.Nuvem, new ConfigPastaNuvem { PastaDestino = daEmpresa });
        // Emitting through EmissaoService queues the note itself, so no call to
        // EnfileirarPendentesAsync is needed here.
        var nota = (await _infra.Get<EmissaoService>().EmitirAsync(new PedidoEmissao
        {
            EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 800m, Discriminacao = "",
        })).Nota;

        await ProcessarAsync();

        Assert.Empty(Directory.EnumerateFiles(compartilhada, "*", SearchOption.AllDirectories));
        // The files keep their key.pdf and key.xml names, possibly inside subfolders.
        var copiados = Directory.EnumerateFiles(daEmpresa, nota.ChaveAcesso + ".*", SearchOption.AllDirectories).Select(Path.GetFileName).Order();
        Assert.Equal([nota.ChaveAcesso + ".pdf", nota.ChaveAcesso + ".xml"], copiados);
        var item = await ItemAsync(TipoItemMalote.NotaEmitida);
        Assert.Equal(StatusFila.Enviado, item.Status);
        await using var db = _infra.Db();
        // A successful delivery also stamps EnviadoEscritorioEmUtc on the note.
        Assert.NotNull((await db.NotasEmitidas.SingleAsync()).EnviadoEscritorioEmUtc);
    }

    [Fact]
    public async Task Nota_recebida_vai_por_email_com_os_anexos_divididos_pelo_tamanho()
    {
        using var smtp = new ServidorSmtp();
        var c = await EmpresaAsync("71000002000129");
        await CanalAsync(c.Empresa.Id, CanalEntrega.Email, new ConfigEmail
        {
            Host = "127.0.0.1", Porta = smtp.Porta, Remetente = "emissor@empresa.test", Destinatarios = ["contador@escritorio.test"],
            TamanhoMaximoAnexosBytes = 4000,
        }, modo: ModoEnvioEmail.Imediato);
        var nota = await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 350m, "77");
        await using (var db = _infra.Db())
            Assert.Equal(1, await MaloteEnfileirador.EnfileirarPendentesAsync(db));

        await ProcessarAsync();

        Assert.Equal(StatusFila.Enviado, (await ItemAsync(TipoItemMalote.NotaTomada)).Status);
        // Sorting by subject puts part 1 first, which fixes the expected attachment order: XML,
        // then PDF.
        var partes = smtp.Mensagens().Where(m => m.Subject.StartsWith("[NFS-e tomada]")).OrderBy(m => m.Subject).ToList();
        Assert.Equal(2, partes.Count);
        Assert.EndsWith("(parte 1/2)", partes[0].Subject);
        Assert.Equal("contador@escritorio.test", partes[0].To.Mailboxes.Single().Address);
        Assert.Equal([nota.ChaveAcesso + ".xml", nota.ChaveAcesso + ".pdf"], partes.Select(m => m.Attachments.Single().ContentDisposition.FileName));
    }

    [Fact]
    public async Task Email_com_usuario_nao_manda_a_senha_sem_TLS()
    {
        // Um servidor SMTP que não oferece STARTTLS e aceita AUTH em texto puro.
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        var comandos = new ConcurrentQueue<string>();
        // Accepts connections one after another and records every command line. It answers EHLO by
        // offering AUTH without STARTTLS and rejects everything else with 535.
        var servidor = Task.Run(async () =>
        {
            while (true)
            {
                using var conexao = await escuta.AcceptTcpClientAsync();
                using var leitor = new StreamReader(conexao.GetStream());
                await using var escritor = new StreamWriter(conexao.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await escritor.WriteLineAsync("220 smtp.test");
                while (await leitor.ReadLineAsync() is { } linha)
                {
                    comandos.Enqueue(linha);
                    // The two-line EHLO reply is written in one call, with the CRLF between the
                    // lines included.
                    await escritor.WriteLineAsync(linha.StartsWith("EHLO") ? "250-smtp.test\r\n250 AUTH PLAIN LOGIN" : "535 recusado");
                }
            }
        });
        var c = await EmpresaAsync(Cenario.NovoCnpj());
        await CanalAsync(c.Empresa.Id, CanalEntrega.Email, new ConfigEmail
        {
            Host = "127.0.0.1", Porta = ((IPEndPoint)escuta.LocalEndpoint).Port, Usuario = "emissor@empresa.test",
            Remetente = "emissor@empresa.test", Destinatarios = ["contador@escritorio.test"],
        }, new SegredosEmail { Senha = "senha-do-email" }, ModoEnvioEmail.Imediato);
        await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 40m, "8");
        await using (var db = _infra.Db())
            await MaloteEnfileirador.EnfileirarPendentesAsync(db);

        await ProcessarAsync();
        // Stopping the listener makes the pending accept fail, which ends the server loop. That
        // task is never awaited.
        escuta.Stop();

        // The item is not sent, and no AUTH command ever reached the server, so the credentials
        // were never sent over the unencrypted connection.
        Assert.NotEqual(StatusFila.Enviado, (await ItemAsync(TipoItemMalote.NotaTomada)).Status);
        Assert.DoesNotContain(comandos, l => l.StartsWith("AUTH"));
    }

    /// <summary>Um canal que entrega e, logo depois, vê o serviço parar.</summary>
    private sealed class CanalQueParaAoEntregar(CancellationTokenSource parar) : ICanalEntrega
    {
        public CanalEntrega Canal => CanalEntrega.Nuvem;
        public Task<string> EnviarAsync(PacoteEntrega pacote, CanalEntregaConfig config, CancellationToken ct)
        {
            // Cancels the very token the processor was given, right after a successful send.
            parar.Cancel();
            return Task.FromResult("entregue");
        }
    }

    [Fact]
    public async Task Entrega_feita_fica_gravada_mesmo_com_o_servico_parando()
    {
        var c = await EmpresaAsync(Cenario.NovoCnpj());
        await CanalAsync(c.Empresa.Id, CanalEntrega.Nuvem, new ConfigPastaNuvem { PastaDestino = _destino });
        await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 70m, "9");
        await using (var db = _infra.Db())
            await MaloteEnfileirador.EnfileirarPendentesAsync(db);
        using var parar = new CancellationTokenSource();
        // The explicit list replaces the registered channels with this single one, while every
        // other dependency still comes from the container.
        var processador = ActivatorUtilities.CreateInstance<MaloteProcessador>(_infra.Servicos,
            (IEnumerable<ICanalEntrega>)[new CanalQueParaAoEntregar(parar)]);

        // Os itens reservados que ainda não foram entregues ficam para depois.
        try { await processador.ProcessarAsync(parar.Token); } catch (OperationCanceledException) { }

        await using var fila = _infra.Db();
        // The delivered item is stored as Enviado with the receipt that EnviarAsync returned, even
        // though the token was cancelled during that send.
        Assert.Single(await fila.AccountingSyncQueue.Where(i => i.Status == StatusFila.Enviado && i.ComprovanteEntrega == "entregue").ToListAsync());
    }

    [Fact]
    public async Task Nota_e_cancelamento_chegam_assinados_ao_escritorio()
    {
        var pasta = Path.Combine(_destino, "escritorio");
        using var escritorio = new ServidorLocal("EscritorioServidor", "--pasta", pasta);
        var c = await EmpresaAsync("71000003000173");
        // A webhook channel for all companies, carrying the office token.
        await CanalAsync(null, CanalEntrega.Webhook, new ConfigWebhook { Url = escritorio.Url + "/malote/receber.php" },
            new SegredosWebhook { Token = "token-do-escritorio" });
        var nota = (await _infra.Get<EmissaoService>().EmitirAsync(new PedidoEmissao
        {
            EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 900m, Discriminacao = "",
        })).Nota;
        // CancelarAsync returns null on success, and the cancellation event is queued as an
        // EventoNota item.
        Assert.Null(await _infra.Get<EventosService>().CancelarAsync(nota.Id, "1", "Serviço cobrado em duplicidade"));

        await ProcessarAsync();

        var itens = new[] { await ItemAsync(TipoItemMalote.NotaEmitida), await ItemAsync(TipoItemMalote.EventoNota) };
        Assert.All(itens, i => Assert.Equal((StatusFila.Enviado, CanalEntrega.Webhook), (i.Status, i.Canal)));
        // The receipt records the server's HTTP status.
        Assert.All(itens, i => Assert.StartsWith("HTTP 200", i.ComprovanteEntrega));
        var recebidos = Directory.EnumerateFiles(Path.Combine(pasta, "malote"), "*", SearchOption.AllDirectories)
            .Select(Path.GetFileName).Where(f => f!.StartsWith(nota.ChaveAcesso!)).Order().ToList();
        // Three files start with the key: the note's XML, its PDF and the cancellation event's
        // file, named with the key followed by _101101_.
        Assert.Equal(3, recebidos.Count);
        Assert.Contains(nota.ChaveAcesso + ".pdf", recebidos);
        Assert.Contains(recebidos, f => f!.StartsWith(nota.ChaveAcesso + "_101101_"));
    }

    [Fact]
    public async Task Modo_malote_semanal_manda_um_zip_da_competencia_em_vez_de_um_email_por_nota()
    {
        using var smtp = new ServidorSmtp();
        var c = await EmpresaAsync("71000004000118");
        await CanalAsync(null, CanalEntrega.Email, new ConfigEmail
        {
            Host = "127.0.0.1", Porta = smtp.Porta, Remetente = "emissor@empresa.test", Destinatarios = ["contador@escritorio.test"],
        }, modo: ModoEnvioEmail.EmailMaloteSemanal);
        var tomada = await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 120m, "5");
        var emitida = await NotaAsync<NotaEmitida>(c.Empresa, MesAtual(), 480m, "6");
        await using (var db = _infra.Db())
            Assert.Equal(0, await MaloteEnfileirador.EnfileirarPendentesAsync(db));

        await ProcessarAsync();

        // The package message is identified by the malote tag and the MM/yyyy of the current
        // month.
        var malote = smtp.Mensagens().Single(m => m.Subject.Contains($"{MesAtual():MM/yyyy}") && m.Subject.StartsWith("[Malote NFS-e]"));
        var anexo = (MimePart)malote.Attachments.Single();
        Assert.Equal($"Malote_{c.Empresa.Documento}_{MesAtual():yyyy-MM}.zip", anexo.FileName);
        using var conteudo = new MemoryStream();
        // DecodeTo removes the attachment's transfer encoding. The stream is then rewound so the
        // ZIP reader starts at the beginning.
        anexo.Content.DecodeTo(conteudo);
        conteudo.Position = 0;
        using var zip = new ZipArchive(conteudo);
        var nomes = zip.Entries.Select(e => e.Name).ToList();
        Assert.Contains(tomada.ChaveAcesso + ".pdf", nomes);
        Assert.Contains(emitida.ChaveAcesso + ".xml", nomes);
        Assert.Contains($"Resumo_{MesAtual():yyyy-MM}.xlsx", nomes);
        // No per-note message was sent alongside the package.
        Assert.DoesNotContain(smtp.Mensagens(), m => m.Subject.StartsWith("[NFS-e"));
    }

    [Fact]
    public async Task Resumo_do_mes_anterior_vai_em_xlsx_e_csv_para_os_outros_canais()
    {
        var c = await EmpresaAsync("71000005000162");
        await CanalAsync(c.Empresa.Id, CanalEntrega.Nuvem, new ConfigPastaNuvem { PastaDestino = _destino });
        var anterior = MesAtual().AddMonths(-1);
        await NotaAsync<NotaEmitida>(c.Empresa, anterior, 1000m, "10");
        var cancelada = await NotaAsync<NotaEmitida>(c.Empresa, anterior, 300m, "11");
        await NotaAsync<NotaTomada>(c.Empresa, anterior, 250m, "12");
        await using (var db = _infra.Db())
        {
            // ExecuteUpdateAsync writes straight to the database, so the in-memory cancelada
            // object keeps its old status.
            await db.NotasEmitidas.Where(n => n.Id == cancelada.Id).ExecuteUpdateAsync(s => s.SetProperty(n => n.Situacao, SituacaoNFSe.Cancelada));
            // O que o processador pede a partir do dia 3 para o mês anterior.
            Assert.True(await MaloteEnfileirador.EnfileirarPeriodoAsync(db, c.Empresa.Id, CanalEntrega.Nuvem,
                TipoItemMalote.ResumoCompetencia, anterior, "M"));
            await db.SaveChangesAsync();
        }

        await ProcessarAsync();

        Assert.Equal(StatusFila.Enviado, (await ItemAsync(TipoItemMalote.ResumoCompetencia)).Status);
        var pasta = Path.Combine(_destino, ArmazenamentoDocumentos.PastaRelativa(c.Empresa, anterior, CategoriaDocumento.Resumos));
        // The CSV separates fields with ';' and formats amounts with a decimal comma, as in
        // 250,00.
        var csv = File.ReadAllLines(Path.Combine(pasta, $"Resumo_{anterior:yyyy-MM}.csv"));
        Assert.Equal(4, csv.Length);
        Assert.Contains(csv, l => l.StartsWith("Tomada;") && l.Contains(";250,00;"));
        using var xlsx = new XLWorkbook(Path.Combine(pasta, $"Resumo_{anterior:yyyy-MM}.xlsx"));
        var resumo = xlsx.Worksheet("Resumo");
        // In the Resumo sheet, row 4 holds the valid emitted notes (1 note, 1000) and row 6 the
        // cancelled ones (1 note, 300), so cancelled notes are reported apart.
        Assert.Equal((1, 1000m), (resumo.Cell(4, 2).GetValue<int>(), resumo.Cell(4, 3).GetValue<decimal>()));
        Assert.Equal((1, 300m), (resumo.Cell(6, 2).GetValue<int>(), resumo.Cell(6, 3).GetValue<decimal>()));
    }

    [Fact]
    public async Task Falha_temporaria_fica_para_depois_e_e_enviada_na_nova_tentativa()
    {
        // The destination does not exist yet, so the first delivery must fail.
        var pasta = Path.Combine(_destino, "ainda-nao-sincronizada");
        var c = await EmpresaAsync("71000006000107");
        await CanalAsync(c.Empresa.Id, CanalEntrega.Nuvem, new ConfigPastaNuvem { PastaDestino = pasta });
        await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 90m, "3");
        await using (var db = _infra.Db())
            await MaloteEnfileirador.EnfileirarPendentesAsync(db);

        await ProcessarAsync();
        var item = await ItemAsync(TipoItemMalote.NotaTomada);
        Assert.Equal((StatusFila.FalhaTemporaria, 1), (item.Status, item.Tentativas));
        Assert.Contains(pasta, item.UltimoErro);
        // A temporary failure counts one attempt, keeps the error text with the path, and
        // schedules the retry between 30 seconds and 2 minutes ahead.
        Assert.InRange(item.ProximaTentativaUtc, DateTime.UtcNow.AddSeconds(30), DateTime.UtcNow.AddMinutes(2));

        Directory.CreateDirectory(pasta);
        // The folder now exists, but the item is not due yet, so nothing is retried.
        await ProcessarAsync();
        Assert.Equal(StatusFila.FalhaTemporaria, (await ItemAsync(TipoItemMalote.NotaTomada)).Status);
        // Passa o minuto de espera.
        await using (var db = _infra.Db())
            await db.AccountingSyncQueue.Where(i => i.Id == item.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.ProximaTentativaUtc, DateTime.UtcNow.AddSeconds(-1)));
        await ProcessarAsync();

        Assert.Equal(StatusFila.Enviado, (await ItemAsync(TipoItemMalote.NotaTomada)).Status);
        // The two files are the note's XML and PDF.
        Assert.Equal(2, Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).Count());
    }

    [Fact]
    public async Task Falha_definitiva_para_com_a_mensagem_e_volta_com_tentar_novamente()
    {
        var pasta = Path.Combine(_destino, "escritorio");
        using var escritorio = new ServidorLocal("EscritorioServidor", "--pasta", pasta);
        var c = await EmpresaAsync("71000007000151");
        // The server answers this URL with HTTP 404.
        var canal = await CanalAsync(c.Empresa.Id, CanalEntrega.Webhook, new ConfigWebhook { Url = escritorio.Url + "/malote/enviar.php" },
            new SegredosWebhook { Token = "token" });
        await NotaAsync<NotaTomada>(c.Empresa, MesAtual(), 60m, "4");
        await using (var db = _infra.Db())
            await MaloteEnfileirador.EnfileirarPendentesAsync(db);

        await ProcessarAsync();
        // The second run leaves Tentativas at 1, because a 404 marks the item FalhaDefinitiva at
        // once and it is never retried.
        await ProcessarAsync();
        var item = await ItemAsync(TipoItemMalote.NotaTomada);
        Assert.Equal((StatusFila.FalhaDefinitiva, 1), (item.Status, item.Tentativas));
        Assert.Equal("Webhook recusou o envio (HTTP 404). Verifique URL e token.", item.UltimoErro);

        await using (var db = _infra.Db())
        {
            // Gravar only changes canal.ConfiguracaoJson in memory, and the update below copies it
            // into the database.
            CanalConfigSerializer.Gravar(canal, new ConfigWebhook { Url = escritorio.Url + "/malote/receber.php" });
            await db.CanaisEntrega.Where(x => x.Id == canal.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ConfiguracaoJson, canal.ConfiguracaoJson));
            // O que o "Tentar novamente" da tela Canais grava.
            await db.AccountingSyncQueue.Where(i => i.Status == StatusFila.FalhaDefinitiva)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, StatusFila.Pendente).SetProperty(i => i.Tentativas, 0)
                    .SetProperty(i => i.ProximaTentativaUtc, DateTime.MinValue));
        }
        await ProcessarAsync();

        Assert.Equal(StatusFila.Enviado, (await ItemAsync(TipoItemMalote.NotaTomada)).Status);
        // The server keeps each delivery in its own Webhook_NotaTomada_* folder, so Single shows
        // the item arrived exactly once.
        Assert.Single(Directory.GetDirectories(Path.Combine(pasta, "malote"), "Webhook_NotaTomada_*"));
    }
}
