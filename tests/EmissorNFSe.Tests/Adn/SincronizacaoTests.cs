/*
 * Tests the pull of fiscal documents from the national service by NSU. Each test builds its own
 * database, folder and services through InfraTeste and Cenario, and reaches the national service
 * through NFSE_NACIONAL_URL, which normally points at the fixture's local server. The tests cover
 * several paths: notes emitted in the program or straight through the gateway then synced for both
 * parties; throttling after a daily limit or after failures; a refused certificate; an unknown XML
 * kept aside; the status effect of single events; and the background loop that runs cycles and
 * wakes on demand.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Adn;

/// <summary>
/// xUnit runs the tests of one collection one at a time and hands each the shared SefinFixture.
/// This matters because one test here rewrites the process-wide NFSE_NACIONAL_URL while the others
/// rely on it.
/// </summary>
[Collection("Sefin")]
public class SincronizacaoTests(SefinFixture sefin) : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own InfraTeste, which
    /// Dispose releases afterwards.
    /// </summary>
    private readonly InfraTeste _infra = new();
    public void Dispose() => _infra.Dispose();

    private static PedidoEmissao Pedido(Cenario c) => new()
        { EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 800m, Discriminacao = "", InformacoesComplementares = "" };

    [Fact]
    public async Task Recebe_notas_e_eventos_do_adn_por_nsu()
    {
        // The same CNPJ is handed to both scenarios. The first uses it as its customer and the
        // second as its own company, so the prestador's notes reach the second company's sync as
        // taken notes.
        var cnpjTomador = Cenario.NovoCnpj();
        var prestador = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj(), cnpjTomador);
        var tomador = await Cenario.CriarAsync(_infra, cnpjTomador);
        await using var db = _infra.Db();
        db.CanaisEntrega.Add(new CanalEntregaConfig { Canal = CanalEntrega.Nuvem, Habilitado = true });
        await db.SaveChangesAsync();
        var emissao = _infra.Get<EmissaoService>();
        var primeira = (await emissao.EmitirAsync(Pedido(prestador))).Nota;
        Assert.True((await emissao.EmitirAsync(Pedido(prestador))).Sucesso);
        // A null result from CancelarAsync is what the test treats as a successful cancellation;
        // it turns the first note into the one cancellation event the tomador must receive.
        Assert.Null(await _infra.Get<EventosService>().CancelarAsync(primeira.Id, "2", "Serviço não foi prestado ao cliente"));
        // Uma nota emitida fora do programa (outra série, direto no serviço nacional).
        var fora = await _infra.Get<INfseNacionalGateway>().EmitirAsync(
            new ContextoFiscal(prestador.Empresa, prestador.Certificado, AmbienteFiscal.Homologacao),
            new DpsParaEmissao { Serie = "7", NumeroDps = 1, Competencia = primeira.Competencia, DataHoraEmissaoUtc = DateTime.UtcNow,
                Servico = prestador.Servico, Tomador = prestador.Tomador, ValorServico = 50m, Discriminacao = "Emitida no portal" });
        Assert.True(fora.Sucesso);
        var sincronizacao = _infra.Get<SincronizacaoAdnService>();

        // Both syncs run with forcar set, so neither is held back by a waiting time from an
        // earlier run.
        var doTomador = await sincronizacao.SincronizarEmpresaAsync(tomador.Empresa.Id, forcar: true, default);
        var doPrestador = await sincronizacao.SincronizarEmpresaAsync(prestador.Empresa.Id, forcar: true, default);

        // The tomador receives three taken notes: the two emitted in the program and the series-7
        // one. The prestador gets only one emitted note, because the other two were already stored
        // locally.
        Assert.Equal((StatusSincronizacao.Sucesso, 3, 1), (doTomador.Status, doTomador.NotasTomadas, doTomador.Eventos));
        Assert.Equal((StatusSincronizacao.Sucesso, 1, 0), (doPrestador.Status, doPrestador.NotasEmitidas, doPrestador.Eventos));
        var tomadas = await db.NotasTomadas.AsNoTracking().ToListAsync();
        Assert.All(tomadas, n => Assert.Equal(PapelRecebimento.Tomador, n.Papel));
        // The cancellation event must reach the tomador's copy of the first note, not just be
        // counted.
        Assert.Equal(SituacaoNFSe.Cancelada, tomadas.Single(n => n.ChaveAcesso == primeira.ChaveAcesso).Situacao);
        // CaminhoPdf is relative to the documentos folder under the test's Pasta, and a PDF must
        // exist for every taken note.
        Assert.All(tomadas, n => Assert.True(File.Exists(Path.Combine(_infra.Pasta, "documentos", n.CaminhoPdf!))));
        var noPortal = await db.NotasEmitidas.SingleAsync(n => n.ChaveAcesso == fora.Valor!.ChaveAcesso);
        Assert.Equal(OrigemDocumento.SincronizadoAdn, noPortal.Origem);
        // Three emitted notes means the synced series-7 note was added, and the two program notes
        // were not stored a second time.
        Assert.Equal(3, await db.NotasEmitidas.CountAsync());
        var controle = await db.ControlesNsu.SingleAsync(c => c.EmpresaId == tomador.Empresa.Id);
        Assert.True(controle.UltimoNsu > 0);
        Assert.Equal(StatusSincronizacao.Sucesso, controle.UltimoStatus);
        Assert.Equal(4, await db.AccountingSyncQueue.CountAsync(i => i.EmpresaId == tomador.Empresa.Id));

        // De novo: nada novo, o cursor fica.
        var denovo = await sincronizacao.SincronizarEmpresaAsync(tomador.Empresa.Id, forcar: true, default);
        Assert.Equal((StatusSincronizacao.SemNovosDocumentos, 0), (denovo.Status, denovo.NotasTomadas));
        // The row is re-read without tracking; a tracked query would hand back the already-tracked
        // controle instance with its old values and could not show whether the database changed.
        Assert.Equal(controle.UltimoNsu, (await db.ControlesNsu.AsNoTracking().SingleAsync(c => c.Id == controle.Id)).UltimoNsu);
    }

    [Fact]
    public async Task Limite_diario_e_erros_adiam_a_proxima_consulta()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var sincronizacao = _infra.Get<SincronizacaoAdnService>();
        await using var db = _infra.Db();
        // Each call reads the only control row afresh from the database, for the same reason as
        // the untracked read in the first test.
        async Task<ControleNsu> Controle() => await db.ControlesNsu.AsNoTracking().SingleAsync();
        // A local server started with a daily limit of 1 answers the first query and refuses the
        // next one.
        using var limitado = new ServidorLocal("SefinNacional", "--limite-diario", "1");
        try
        {
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", limitado.Url);
            await sincronizacao.SincronizarEmpresaAsync(c.Empresa.Id, true, default);
            var bloqueada = await sincronizacao.SincronizarEmpresaAsync(c.Empresa.Id, true, default);
            Assert.Equal(StatusSincronizacao.BloqueadoPorLimiteDiario, bloqueada.Status);
            var ctl = await Controle();
            // A hit limit pushes the next allowed query about an hour ahead. The 59 to 61 minute
            // range allows for the time the test itself takes.
            Assert.InRange(ctl.ProximaConsultaPermitidaUtc!.Value - DateTime.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));

            // The port comes from PortaLivre, and the test expects the call there to fail, giving
            // Erro.
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", $"http://127.0.0.1:{ServidorLocal.PortaLivre()}");
            Assert.Equal(StatusSincronizacao.Erro, (await sincronizacao.SincronizarEmpresaAsync(c.Empresa.Id, true, default)).Status);
            await sincronizacao.SincronizarEmpresaAsync(c.Empresa.Id, true, default);
            ctl = await Controle();
            Assert.Equal(2, ctl.FalhasConsecutivas);
            // After two failures in a row the wait is about ten minutes, checked with the same
            // one-minute slack.
            Assert.InRange(ctl.ProximaConsultaPermitidaUtc!.Value - DateTime.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(11));
            // Sem forçar, a empresa ainda na espera não é consultada.
            Assert.Equal(StatusSincronizacao.SemNovosDocumentos, (await sincronizacao.SincronizarEmpresaAsync(c.Empresa.Id, false, default)).Status);
            // The unchanged failure count shows that the unforced call made no query while the
            // wait was still running.
            Assert.Equal(2, (await Controle()).FalhasConsecutivas);
        }
        finally
        {
            // Restores the fixture's server, so later tests in the collection still reach it even
            // if an assertion above failed.
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", sefin.Servidor.Url);
        }
    }

    [Fact]
    public async Task Sem_certificado_utilizavel_nao_consulta()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        await using var db = _infra.Db();
        await db.Certificados.ExecuteUpdateAsync(s => s.SetProperty(x => x.ValidoAteUtc, DateTime.UtcNow.AddDays(-1)));
        var r = await _infra.Get<SincronizacaoAdnService>().SincronizarEmpresaAsync(c.Empresa.Id, true, default);
        Assert.Equal((StatusSincronizacao.CertificadoIndisponivel, "Certificado digital vencido."), (r.Status, r.Erro));
    }

    [Fact]
    public async Task Xml_nao_reconhecido_fica_guardado_a_parte()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        await using var db = _infra.Db();
        var empresa = await db.Empresas.SingleAsync();
        // The control row is built in memory only; ProcessarDocumentoAsync is handed it directly
        // rather than loading one.
        var controle = new ControleNsu { EmpresaId = empresa.Id, DocumentoConsultado = empresa.Documento };
        await _infra.Get<SincronizacaoAdnService>().ProcessarDocumentoAsync(db, empresa, controle,
            new DocumentoDistribuido(77, "x", TipoDocumentoDistribuido.Desconhecido, null, "<outro/>", null), new(), default);
        // The audit row is read back by a database query, which does not see entities that were
        // only added and not yet saved.
        await db.SaveChangesAsync();
        // The kept file goes under the company's NomePastaMalote folder, in NaoReconhecidos, and
        // is named after the document's NSU, here 77.
        Assert.True(File.Exists(Path.Combine(_infra.Pasta, "documentos", empresa.NomePastaMalote(), "NaoReconhecidos", "NSU_77.xml")));
        Assert.Equal("DocumentoNaoReconhecido", (await db.Auditoria.SingleAsync(a => a.Categoria == "ADN")).Acao);
    }

    [Theory]
    [InlineData(TipoEventoFiscal.ConfirmacaoIntermediario, StatusManifestacao.Confirmada)]
    [InlineData(TipoEventoFiscal.RejeicaoTomador, StatusManifestacao.Rejeitada)]
    [InlineData(TipoEventoFiscal.ConfirmacaoTacita, StatusManifestacao.ConfirmadaTacita)]
    [InlineData(TipoEventoFiscal.CancelamentoManifestacao, StatusManifestacao.Pendente)]
    public void Evento_recebido_muda_a_manifestacao(TipoEventoFiscal tipo, StatusManifestacao esperada)
    {
        // Every case starts from Rejeitada. For example, CancelamentoManifestacao must bring the
        // note back to Pendente, and ConfirmacaoTacita must move it to ConfirmadaTacita.
        var nota = new NotaTomada { Manifestacao = StatusManifestacao.Rejeitada };
        SincronizacaoAdnService.AplicarEfeito(nota, new EventoFiscal { Tipo = tipo, DataHoraEventoUtc = DateTime.UtcNow });
        Assert.Equal(esperada, nota.Manifestacao);
    }

    [Fact]
    public void Nota_cancelada_nao_volta_a_autorizada_por_evento_antigo()
    {
        var nota = new NotaEmitida { Situacao = SituacaoNFSe.Cancelada };
        // An undismissed-cancellation event arriving after the note was cancelled must leave
        // Cancelada in place. A later substitution event still moves it on to Substituida.
        SincronizacaoAdnService.AplicarEfeito(nota, new EventoFiscal { Tipo = TipoEventoFiscal.CancelamentoIndeferido });
        Assert.Equal(SituacaoNFSe.Cancelada, nota.Situacao);
        SincronizacaoAdnService.AplicarEfeito(nota, new EventoFiscal { Tipo = TipoEventoFiscal.CancelamentoPorSubstituicao });
        Assert.Equal(SituacaoNFSe.Substituida, nota.Situacao);
    }

    [Fact]
    public async Task Robo_roda_ciclos_e_acorda_quando_pedem()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        var robo = _infra.Get<AdnSyncBackgroundService>();
        var ciclos = new List<IReadOnlyList<ResultadoSincronizacao>>();
        var primeiro = new TaskCompletionSource();
        var segundo = new TaskCompletionSource();
        // Results are recorded under a lock because the cycles are reported through this event.
        // The first cycle completes primeiro and every later one completes segundo; TrySetResult
        // ignores extra cycles instead of throwing.
        robo.CicloConcluido += (_, r) => { lock (ciclos) { ciclos.Add(r); (ciclos.Count == 1 ? primeiro : segundo).TrySetResult(); } };
        // Um cancelamento que não vem do encerramento (como um tempo esgotado) não pode parar o robô.
        robo.CicloConcluido += (_, _) => { if (ciclos.Count == 1) throw new TaskCanceledException(); };
        await robo.StartAsync(default);
        try
        {
            // After the first cycle, SincronizarAgora must start another one within 20 seconds.
            // Every recorded cycle must hold exactly one result, for the test's only company.
            await primeiro.Task.WaitAsync(TimeSpan.FromSeconds(60));
            robo.SincronizarAgora();
            await segundo.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.All(ciclos, r => Assert.Equal(c.Empresa.Id, Assert.Single(r).EmpresaId));
        }
        finally
        {
            // Stopping in finally keeps the background loop from outliving the test's InfraTeste,
            // even when a wait above timed out.
            await robo.StopAsync(default);
        }
    }
}
