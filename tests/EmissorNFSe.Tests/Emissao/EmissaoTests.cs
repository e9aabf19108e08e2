/*
 * Integration tests for issuing, previewing, cancelling and manifesting notes against the shared
 * SefinNacional server. Each test has its own InfraTeste and usually a random CNPJ. Tests that
 * point NFSE_NACIONAL_URL at another server restore the fixture's URL in finally, because the
 * variable is process-wide and later tests in the collection read it.
 */
using System.Net;
using ClosedXML.Excel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Emissao;

[Collection("Sefin")]
public class EmissaoTests(SefinFixture sefin) : IDisposable
{
    private readonly InfraTeste _infra = new();
    public void Dispose() => _infra.Dispose();

    /// <summary>
    /// The empty Discriminacao makes the favourite service's template supply the description. The
    /// irregular complementary text must normalise to "Contrato 12 | pedido 7".
    /// </summary>
    private static PedidoEmissao Pedido(Cenario c, decimal valor = 1500m) => new()
    {
        EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = valor,
        Discriminacao = "", InformacoesComplementares = "Contrato 12\n\n  pedido   7 ",
    };

    /// <summary>
    /// Enables the cloud channel before any note exists, so issuing queues a delivery item for it.
    /// </summary>
    private async Task HabilitarPastaNuvemAsync()
    {
        await using var db = _infra.Db();
        db.CanaisEntrega.Add(new CanalEntregaConfig { Canal = CanalEntrega.Nuvem, Habilitado = true });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Previa_gera_pdf_sem_reservar_numero()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var previa = await _infra.Get<EmissaoService>().PreverAsync(Pedido(c));
        Assert.Null(previa.Mensagem);
        // Checks the PDF signature bytes. The series counter staying 0 shows that a preview
        // reserves no number.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(previa.Pdf, 0, 4));
        await using var db = _infra.Db();
        Assert.Equal(0, (await db.SeriesDps.SingleAsync()).UltimoNumero);
        Assert.Empty(db.NotasEmitidas);
    }

    [Fact]
    public async Task Emissao_autoriza_guarda_arquivos_audita_e_enfileira()
    {
        await HabilitarPastaNuvemAsync();
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var r = await _infra.Get<EmissaoService>().EmitirAsync(Pedido(c));

        Assert.True(r.Sucesso, r.Mensagem?.DetalheTecnico);
        await using var db = _infra.Db();
        var nota = await db.NotasEmitidas.SingleAsync();
        Assert.Equal((StatusTransmissao.Autorizada, SituacaoNFSe.Autorizada), (nota.StatusTransmissao, nota.Situacao));
        // The access key has 50 characters.
        Assert.Equal(50, nota.ChaveAcesso!.Length);
        Assert.False(string.IsNullOrEmpty(nota.NumeroNFSe));
        Assert.Equal("Contrato 12 | pedido 7", nota.InformacoesComplementares);
        Assert.Matches(@"^Consultoria em sistemas - compet.ncia \d\d/\d{4}$", nota.DescricaoServico);
        // The stored path may be relative to the documentos folder or absolute; either way the
        // file must exist.
        Assert.True(File.Exists(Path.Combine(_infra.Pasta, "documentos", nota.CaminhoXml!)) || File.Exists(nota.CaminhoXml));
        Assert.True(File.Exists(Path.Combine(_infra.Pasta, "documentos", nota.CaminhoPdf!)) || File.Exists(nota.CaminhoPdf));
        Assert.Equal(1, (await db.SeriesDps.SingleAsync()).UltimoNumero);
        Assert.Single(db.Auditoria.Where(a => a.Referencia == nota.ChaveAcesso));
        // Exactly one queue item, for the enabled Nuvem channel, pointing at the new note.
        var item = await db.AccountingSyncQueue.SingleAsync();
        Assert.Equal((CanalEntrega.Nuvem, TipoItemMalote.NotaEmitida, nota.Id), (item.Canal, item.TipoItem, item.ReferenciaId!.Value));
        Assert.NotNull((await db.Tomadores.SingleAsync()).UltimaEmissaoUtc);
    }

    [Fact]
    public async Task Recusa_do_governo_deixa_a_nota_rejeitada_com_a_mensagem_traduzida()
    {
        var cnpj = Cenario.NovoCnpj();
        var c = await Cenario.CriarAsync(_infra, cnpj);
        Assert.True((await _infra.Get<EmissaoService>().EmitirAsync(Pedido(c))).Sucesso);
        // O programa reinstalado do zero numera de novo a partir do 1: a mesma DPS vai outra vez e o governo recusa.
        using var reinstalado = new InfraTeste();
        // The same CNPJ in a fresh data folder restarts numbering at 1, so the shared server
        // receives a DPS Id it already registered.
        var c2 = await Cenario.CriarAsync(reinstalado, cnpj);

        var r = await reinstalado.Get<EmissaoService>().EmitirAsync(Pedido(c2));

        Assert.False(r.Sucesso || r.Pendente);
        // The server's E0014 is translated into a friendly title, while the raw code and message
        // stay on the note.
        Assert.Equal("Nota já enviada antes", r.Mensagem.Titulo);
        Assert.Equal(StatusTransmissao.Rejeitada, r.Nota.StatusTransmissao);
        Assert.Equal("E0014", r.Nota.UltimoCodigoRejeicao);
        Assert.Contains("E0014: ", r.Nota.UltimaMensagemRejeicao);
    }

    [Fact]
    public async Task Tentativa_rejeitada_fica_fora_do_total_da_planilha()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var emissao = _infra.Get<EmissaoService>();
        Assert.True((await emissao.EmitirAsync(Pedido(c, 1500m))).Sucesso);
        await using var db = _infra.Db();
        // With the template blanked and Discriminacao empty, the second note has no description
        // and ends Rejeitada.
        await db.ServicosFavoritos.ExecuteUpdateAsync(s => s.SetProperty(x => x.DescricaoModelo, ""));
        Assert.Equal(StatusTransmissao.Rejeitada, (await emissao.EmitirAsync(Pedido(c, 800m))).Nota.StatusTransmissao);

        var notas = await db.NotasEmitidas.OrderBy(n => n.NumeroDps).ToListAsync<NotaFiscalBase>();
        using var xlsx = new XLWorkbook(new MemoryStream(ExportacaoNotas.GerarPlanilha("Notas", notas)));

        // Row 6 holds the rejected 800 note in strikethrough. Total row 7 counts one valid note
        // and sums only its 1500 in column 12.
        var ws = xlsx.Worksheet("Notas");
        Assert.True(ws.Cell(6, 1).Style.Font.Strikethrough);
        Assert.Equal(("TOTAL (válidas)", 1, 1500m), (ws.Cell(7, 1).GetString(), ws.Cell(7, 3).GetValue<int>(), ws.Cell(7, 12).GetValue<decimal>()));
    }

    [Fact]
    public async Task Resposta_perdida_fica_pendente_e_e_resolvida_depois_sem_emitir_de_novo()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var opcoes = _infra.Get<FiscalEngineOptions>();
        // The options object from the container is changed in place, and the test relies on the
        // service reading it on each request. A 5 s server delay against a 2 s timeout loses the
        // reply after the DPS has been received.
        opcoes.TimeoutRequisicao = TimeSpan.FromSeconds(2);
        using var lento = new ServidorLocal("SefinNacional", "--atraso-ms", "5000");
        // One untimed request reaches the slow server before the timed emission.
        using (var aquecer = new HttpClient()) await aquecer.GetAsync(lento.Url + "/SefinNacional/dps/x");
        Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", lento.Url);
        try
        {
            var servico = _infra.Get<EmissaoService>();
            var r = await servico.EmitirAsync(Pedido(c));
            Assert.True(r.Pendente, r.Mensagem?.DetalheTecnico);
            Assert.Equal("Sem resposta do governo", r.Mensagem.Titulo);
            Assert.Equal(StatusTransmissao.PendenteComunicacao, r.Nota.StatusTransmissao);

            // 2 s of timeout plus 3.5 s of waiting exceeds the 5 s delay, so the server has
            // finished registering the DPS before the lookup.
            await Task.Delay(3500);
            opcoes.TimeoutRequisicao = TimeSpan.FromSeconds(30);
            // The first call settles the one pending note by lookup and the second finds nothing
            // left. NFSe number 1 and UltimoNumero 1 show that nothing was sent again.
            Assert.Equal(1, await servico.ResolverPendentesAsync(c.Empresa.Id));
            Assert.Equal(0, await servico.ResolverPendentesAsync(c.Empresa.Id));

            await using var db = _infra.Db();
            var nota = await db.NotasEmitidas.SingleAsync();
            Assert.Equal(StatusTransmissao.Autorizada, nota.StatusTransmissao);
            Assert.Equal("1", nota.NumeroNFSe);
            Assert.Equal(1, (await db.SeriesDps.SingleAsync()).UltimoNumero);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", sefin.Servidor.Url);
        }
    }

    [Fact]
    public async Task Envio_sem_resposta_de_dps_que_o_governo_nao_registrou_nao_fica_pendente()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        // O envio volta 503 sem conteúdo e a consulta pelo Id da DPS, 404: a DPS não chegou ao governo.
        using var fora = new HttpListener();
        var url = $"http://127.0.0.1:{ServidorLocal.PortaLivre()}";
        fora.Prefixes.Add(url + "/");
        fora.Start();
        // Serves requests until the listener is disposed at the end of the test. The task is not
        // awaited.
        _ = Task.Run(async () =>
        {
            while (fora.IsListening)
            {
                var contexto = await fora.GetContextAsync();
                // The submission POST gets 503 with no body. Anything else, such as the lookup by
                // DPS Id, gets 404.
                contexto.Response.StatusCode = contexto.Request.HttpMethod == "POST" ? 503 : 404;
                contexto.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", url);
        try
        {
            var r = await _infra.Get<EmissaoService>().EmitirAsync(Pedido(c));
            // Because the lookup reports the DPS as unknown, the note closes as Rejeitada instead
            // of staying pending.
            Assert.Equal((false, false, StatusTransmissao.Rejeitada), (r.Sucesso, r.Pendente, r.Nota.StatusTransmissao));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", sefin.Servidor.Url);
        }
    }

    [Fact]
    public async Task Cancelamento_registra_o_evento_e_cancela_a_nota()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var nota = (await _infra.Get<EmissaoService>().EmitirAsync(Pedido(c))).Nota;
        var eventos = _infra.Get<EventosService>();

        // A too-short justification is refused with a message. A null result means the event was
        // registered.
        Assert.Equal("Justificativa curta", (await eventos.CancelarAsync(nota.Id, "1", "erro"))!.Titulo);
        Assert.Null(await eventos.CancelarAsync(nota.Id, "1", "Serviço cobrado em duplicidade"));

        await using var db = _infra.Db();
        Assert.Equal(SituacaoNFSe.Cancelada, (await db.NotasEmitidas.SingleAsync()).Situacao);
        var evento = await db.EventosFiscais.SingleAsync();
        Assert.Equal((TipoEventoFiscal.Cancelamento, 1), (evento.Tipo, evento.NumeroSequencial));
        // The event XML is stored under an Eventos folder.
        Assert.Contains("Eventos", evento.CaminhoXml);
        // Cancelar de novo: o governo recusa e nada muda.
        Assert.NotNull(await eventos.CancelarAsync(nota.Id, "1", "Serviço cobrado em duplicidade"));
        Assert.Single(db.EventosFiscais);
    }

    [Fact]
    public async Task Tomador_confirma_uma_nota_recebida_e_rejeita_outra()
    {
        // The prestador issues to a CNPJ that then becomes a second company in the same database,
        // which receives both notes as NotaTomada rows.
        var cnpjTomador = Cenario.NovoCnpj();
        var prestador = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj(), cnpjTomador);
        var emissao = _infra.Get<EmissaoService>();
        var notas = new[] { (await emissao.EmitirAsync(Pedido(prestador))).Nota, (await emissao.EmitirAsync(Pedido(prestador))).Nota };
        var tomador = await Cenario.CriarAsync(_infra, cnpjTomador);
        await using var db = _infra.Db();
        var recebidas = notas.Select(n => new NotaTomada
        {
            EmpresaId = tomador.Empresa.Id, ChaveAcesso = n.ChaveAcesso, NumeroNFSe = n.NumeroNFSe, Competencia = n.Competencia,
            PrestadorDocumento = prestador.Empresa.Documento, PrestadorNome = prestador.Empresa.RazaoSocial, Nsu = 1,
        }).ToList();
        db.NotasTomadas.AddRange(recebidas);
        await db.SaveChangesAsync();
        var eventos = _infra.Get<EventosService>();

        // Confirmation accepts an empty justification. Rejection needs one, so the null call fails
        // and the call with text succeeds.
        Assert.Null(await eventos.ManifestarAsync(recebidas[0].Id, true, "", null));
        Assert.NotNull(await eventos.ManifestarAsync(recebidas[1].Id, false, "5", null));
        Assert.Null(await eventos.ManifestarAsync(recebidas[1].Id, false, "5", "Valor diferente do contratado"));

        // The assertion expects ConfirmacaoTomador to sort before RejeicaoTomador by Tipo.
        var registrados = await db.EventosFiscais.OrderBy(e => e.Tipo).Select(e => e.Tipo).ToListAsync();
        Assert.Equal([TipoEventoFiscal.ConfirmacaoTomador, TipoEventoFiscal.RejeicaoTomador], registrados);
        var manifestacoes = await db.NotasTomadas.AsNoTracking().OrderBy(n => n.NumeroNFSe).Select(n => n.Manifestacao).ToListAsync();
        Assert.Equal([StatusManifestacao.Confirmada, StatusManifestacao.Rejeitada], manifestacoes);
    }
}
