/*
 * Tests the office-side services: recurring contracts and spreadsheets feeding the emission lot
 * under idempotency keys, lot processing with progress and recovery of unanswered items, the
 * portfolio panel with certificate and sync lights, and export of each company's files. Each test
 * has its own InfraTeste. Tests that switch to a slow server restore NFSE_NACIONAL_URL in finally.
 */
using ClosedXML.Excel;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Escritorio;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Escritorio;

[Collection("Sefin")]
public class EscritorioTests(SefinFixture sefin) : IDisposable
{
    private readonly InfraTeste _infra = new();
    public void Dispose() => _infra.Dispose();

    private LoteEmissaoService Lote => _infra.Get<LoteEmissaoService>();
    /// <summary>
    /// Computed once from the UTC date. Items generated for it get the first day of that month as
    /// competency.
    /// </summary>
    private static readonly DateOnly MesPassado = DateOnly.FromDateTime(DateTime.UtcNow).AddMonths(-1);

    private string Csv(string nome, params string[] linhas)
    {
        // The file goes in the test's data folder and is deleted with it.
        var caminho = Path.Combine(_infra.Pasta, nome);
        File.WriteAllLines(caminho, linhas);
        return caminho;
    }

    private async Task<ContratoRecorrente> ContratoAsync(Cenario c, Action<ContratoRecorrente>? ajustar = null)
    {
        var contrato = new ContratoRecorrente { EmpresaId = c.Empresa.Id, TomadorId = c.Tomador.Id, ServicoFavoritoId = c.Servico.Id, Valor = 800m, Discriminacao = "Suporte mensal" };
        ajustar?.Invoke(contrato);
        await using var db = _infra.Db();
        db.ContratosRecorrentes.Add(contrato);
        await db.SaveChangesAsync();
        return contrato;
    }

    /// <summary>
    /// Records reports synchronously and in order, unlike Progress&lt;T&gt;, so the list can be
    /// checked as soon as ProcessarAsync returns.
    /// </summary>
    private sealed class Registro : IProgress<ProgressoLote>
    {
        public List<ProgressoLote> Itens { get; } = [];
        public void Report(ProgressoLote value) => Itens.Add(value);
    }

    /// <summary>
    /// Null or fewer than 7 days is red, 7 to 29 is yellow, and 30 or more is green.
    /// </summary>
    [Theory]
    [InlineData(null, Farol.Vermelho)]
    [InlineData(-1, Farol.Vermelho)]
    [InlineData(6, Farol.Vermelho)]
    [InlineData(7, Farol.Amarelo)]
    [InlineData(29, Farol.Amarelo)]
    [InlineData(30, Farol.Verde)]
    public void Farol_do_certificado_pelos_dias_que_faltam(int? dias, Farol farol) =>
        Assert.Equal(farol, PainelCarteiraService.FarolCertificado(dias));

    [Fact]
    public async Task Recorrentes_geram_um_item_por_contrato_ativo_no_mes()
    {
        var c = await Cenario.CriarAsync(_infra, "11222333000181");
        // Only the first contract qualifies. The others are inactive, ended before the month, or
        // start after it.
        var ativo = await ContratoAsync(c);
        await ContratoAsync(c, k => k.Ativo = false);
        await ContratoAsync(c, k => k.Fim = MesPassado.AddMonths(-1));
        await ContratoAsync(c, k => k.Inicio = MesPassado.AddMonths(1));

        Assert.Equal(1, await Lote.GerarRecorrentesAsync(c.Empresa.Id, MesPassado));

        await using var db = _infra.Db();
        var item = await db.LoteEmissao.SingleAsync();
        Assert.Equal((OrigemItemLote.Recorrencia, ativo.Id, StatusItemLote.Rascunho), (item.Origem, item.ContratoId!.Value, item.Status));
        Assert.Equal((c.Tomador.Id, c.Tomador.Nome, 800m, "Suporte mensal"), (item.TomadorId!.Value, item.TomadorNome, item.Valor, item.Discriminacao));
        Assert.Equal(new DateOnly(MesPassado.Year, MesPassado.Month, 1), item.Competencia);
    }

    [Fact]
    public async Task Chaves_de_idempotencia_nao_deixam_o_mesmo_item_entrar_duas_vezes()
    {
        var c = await Cenario.CriarAsync(_infra, "11222333000181");
        var contrato = await ContratoAsync(c);
        var mes = new DateOnly(MesPassado.Year, MesPassado.Month, 1);
        // Any day of a month maps to the same contract:{id}:{yyyy-MM} key, so the 15th and then
        // the 1st add one item. The previous month is a new key.
        Assert.Equal(1, await Lote.GerarRecorrentesAsync(c.Empresa.Id, mes.AddDays(14)));
        Assert.Equal(0, await Lote.GerarRecorrentesAsync(c.Empresa.Id, mes));
        Assert.Equal(1, await Lote.GerarRecorrentesAsync(c.Empresa.Id, mes.AddMonths(-1)));

        // Two identical rows both enter because the planilha key ends with the line number (2 and
        // 3). Importing the same file again finds both keys.
        var csv = Csv("lote.csv", "CPF/CNPJ;Valor", "529.982.247-25;100", "529.982.247-25;100");
        Assert.Equal(2, (await Lote.ImportarPlanilhaAsync(c.Empresa.Id, csv)).Importados);
        var denovo = await Lote.ImportarPlanilhaAsync(c.Empresa.Id, csv);
        Assert.Equal((0, 2), (denovo.Importados, denovo.JaExistentes));

        await using var db = _infra.Db();
        var chaves = await db.LoteEmissao.Select(i => i.ChaveIdempotencia).ToListAsync();
        Assert.Equal(4, chaves.Count);
        Assert.Contains($"contrato:{contrato.Id:N}:{mes:yyyy-MM}", chaves);
        Assert.Contains($"contrato:{contrato.Id:N}:{mes.AddMonths(-1):yyyy-MM}", chaves);
        Assert.Equal(2, chaves.Count(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^planilha:[0-9A-F]{16}:[23]$")));
    }

    [Fact]
    public async Task Planilha_csv_le_virgula_decimal_competencia_e_aponta_linhas_com_erro()
    {
        var c = await Cenario.CriarAsync(_infra, "11222333000181");
        var csv = Csv("clientes.csv",
            "Cliente;CPF/CNPJ;Valor;Serviço;Competência;Discriminação",
            "Ana;529.982.247-25;R$ 1.234,56;010101;03/2026;Aula de março",
            "Bia;111.111.111-11;10;;;",
            "Bia;529.982.247-25;abc;;;",
            "",
            "Bia;529.982.247-25;10;Pintura;;",
            "Bia;529.982.247-25;10;;2026-03;",
            ";111.444.777-35;10;;;");

        var r = await Lote.ImportarPlanilhaAsync(c.Empresa.Id, csv);

        Assert.Equal((1, 0), (r.Importados, r.TomadoresCriados));
        Assert.Equal([3, 4, 6, 7, 8], r.Erros.Select(e => e.Linha));
        Assert.StartsWith("CPF/CNPJ", r.Erros[0].Motivo);
        Assert.Contains("Pintura", r.Erros[2].Motivo);
        await using var db = _infra.Db();
        var item = await db.LoteEmissao.SingleAsync();
        Assert.Equal((1234.56m, new DateOnly(2026, 3, 1), c.Servico.Id, "Aula de março"), (item.Valor, item.Competencia, item.ServicoFavoritoId, item.Discriminacao));
    }

    [Fact]
    public async Task Planilha_xlsx_cria_os_tomadores_e_le_documentos_digitados_como_numero()
    {
        var c = await Cenario.CriarAsync(_infra, "11222333000181");
        var caminho = Path.Combine(_infra.Pasta, "clientes.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.Worksheets.Add("Notas");
            // Documents typed as numbers lose leading zeros: 1234567890 comes back as CPF
            // 01234567890 and 394460005887 as CNPJ 00394460005887. The service is found by apelido
            // regardless of case, and the competency by date cell or 04/2026 text. The last row
            // reuses the seeded customer despite its empty name, with 2.000,00 read as 2000.
            object[][] dados =
            [
                ["CNPJ/CPF", "Nome", "Valor", "Serviço", "Competência"],
                [1234567890, "Ana", 1500.5, "consultoria", new DateTime(2026, 3, 1)],
                [394460005887, "Órgão", 99, "010101", "04/2026"],
                ["529.982.247-25", "", "2.000,00", "", ""],
            ];
            for (var l = 0; l < dados.Length; l++)
                for (var k = 0; k < dados[l].Length; k++)
                    ws.Cell(l + 1, k + 1).Value = XLCellValue.FromObject(dados[l][k]);
            wb.SaveAs(caminho);
        }

        var r = await Lote.ImportarPlanilhaAsync(c.Empresa.Id, caminho);

        Assert.Empty(r.Erros);
        Assert.Equal((3, 2), (r.Importados, r.TomadoresCriados));
        await using var db = _infra.Db();
        // Ordering by key follows the sheet rows.
        var itens = await db.LoteEmissao.OrderBy(i => i.ChaveIdempotencia).ToListAsync();
        var tomadores = await db.Tomadores.ToDictionaryAsync(t => t.Id);
        // Two new customers are created, and the third row maps to the one seeded by Cenario.
        Assert.Equal([("01234567890", TipoIdentificacaoPessoa.Cpf, "Ana"), ("00394460005887", TipoIdentificacaoPessoa.Cnpj, "Órgão"), (c.Tomador.Documento, TipoIdentificacaoPessoa.Cpf, c.Tomador.Nome)],
            itens.Select(i => tomadores[i.TomadorId!.Value]).Select(t => (t.Documento, t.TipoIdentificacao, t.Nome)));
        Assert.Equal([1500.5m, 99m, 2000m], itens.Select(i => i.Valor));
        Assert.Equal([new DateOnly(2026, 3, 1), new DateOnly(2026, 4, 1)], itens.Take(2).Select(i => i.Competencia));
    }

    [Fact]
    public async Task Processar_emite_os_rascunhos_e_deixa_cada_item_emitido_aguardando_ou_com_falha()
    {
        // MeEpp combined with a second service whose rule is {} makes that service's contract item
        // fail before transmission.
        var c = await Cenario.CriarAsync(_infra, "71000000000130", ajustar: e => e.OpcaoSimplesNacional = OpcaoSimplesNacional.MeEpp);
        var semTributos = new ServicoFavorito { EmpresaId = c.Empresa.Id, Apelido = "Sem tributos", CodigoTributacaoNacional = "010101", DescricaoModelo = "Serviço", RegraTributariaJson = "{}", HashDeduplicacao = "sem-tributos" };
        await using (var db = _infra.Db()) { db.ServicosFavoritos.Add(semTributos); await db.SaveChangesAsync(); }
        await ContratoAsync(c);
        await ContratoAsync(c, k => k.ServicoFavoritoId = semTributos.Id);
        await Lote.GerarRecorrentesAsync(c.Empresa.Id, MesPassado);
        var progresso = new Registro();

        var r = await Lote.ProcessarAsync(c.Empresa.Id, progresso);

        // One item emitted and one failed. The middle count is the items left waiting, as the
        // second round shows.
        Assert.Equal(new ResultadoLote(1, 0, 1), r);
        // Progress is reported before each item and once at the end, as 0, 1 and 2 of 2, and the
        // first report names the customer.
        Assert.Equal([(0, 2), (1, 2), (2, 2)], progresso.Itens.Select(p => (p.Processados, p.Total)));
        Assert.Contains(c.Tomador.Nome, progresso.Itens[0].Atual);
        await using (var db = _infra.Db())
        {
            var itens = await db.LoteEmissao.ToListAsync();
            var emitido = itens.Single(i => i.Status == StatusItemLote.Emitida);
            Assert.Equal((await db.NotasEmitidas.SingleAsync()).NumeroNFSe, emitido.NumeroNFSe);
            Assert.StartsWith("Falta o % de tributos do Simples Nacional: ", itens.Single(i => i.Status == StatusItemLote.Falhou).UltimoErro);
        }

        // Sem resposta do governo: o item aguarda e a próxima rodada o resolve pela consulta, sem emitir de novo.
        await Lote.GerarRecorrentesAsync(c.Empresa.Id, MesPassado.AddMonths(-1));
        // Drops the earlier month's item for the failing service, so only one item is processed.
        await using (var db = _infra.Db()) await db.LoteEmissao.Where(i => i.ServicoFavoritoId == semTributos.Id).ExecuteDeleteAsync();
        var opcoes = _infra.Get<FiscalEngineOptions>();
        // A 1 s timeout against a 4 s delay leaves the item Aguardando. After another 3.5 s the
        // server has registered the DPS, so the next round settles the item by lookup, counts
        // nothing new, and leaves two notes in total.
        opcoes.TimeoutRequisicao = TimeSpan.FromSeconds(1);
        using var lento = new ServidorLocal("SefinNacional", "--atraso-ms", "4000");
        Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", lento.Url);
        try
        {
            Assert.Equal(new ResultadoLote(0, 1, 0), await Lote.ProcessarAsync(c.Empresa.Id));
            await using (var db = _infra.Db())
                Assert.Equal("Sem resposta do governo", (await db.LoteEmissao.SingleAsync(i => i.Status == StatusItemLote.Aguardando)).UltimoErro);
            await Task.Delay(3500);
            opcoes.TimeoutRequisicao = TimeSpan.FromSeconds(30);
            Assert.Equal(new ResultadoLote(0, 0, 0), await Lote.ProcessarAsync(c.Empresa.Id));
            await using (var db = _infra.Db())
            {
                Assert.All(await db.LoteEmissao.ToListAsync(), i => Assert.Equal(StatusItemLote.Emitida, i.Status));
                Assert.Equal(2, await db.NotasEmitidas.CountAsync());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", sefin.Servidor.Url);
        }
    }

    [Fact]
    public async Task Painel_mostra_cada_empresa_ativa_com_certificado_sincronizacao_notas_e_pendencias()
    {
        // The prestador issues to 74000000000128, which is also seeded as a company, so its ADN
        // sync brings both notes in as received.
        var prestador = await Cenario.CriarAsync(_infra, "72000000000100", "74000000000128");
        var tomador = await Cenario.CriarAsync(_infra, "74000000000128");
        var vencida = await Cenario.CriarAsync(_infra, "75000000000190");
        await Cenario.CriarAsync(_infra, "30303030000138", ajustar: e => e.Ativa = false);
        await using var db = _infra.Db();
        // An IRRF retention of 1.5% on 1000 gives 15 retained per note.
        await db.ServicosFavoritos.Where(s => s.Id == prestador.Servico.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.RegraTributariaJson,
            new RegraTributaria { AliquotaIss = 2m, PercentualTotalTributosSimples = 6m, PercentualRetencaoIrrf = 1.5m }.ToJson()));
        var emissao = _infra.Get<EmissaoService>();
        var pedido = new PedidoEmissao { EmpresaId = prestador.Empresa.Id, ServicoFavoritoId = prestador.Servico.Id, TomadorId = prestador.Tomador.Id, Valor = 1000m, Discriminacao = "", InformacoesComplementares = "" };
        var notas = new[] { (await emissao.EmitirAsync(pedido)).Nota, (await emissao.EmitirAsync(pedido)).Nota };
        Assert.Null(await _infra.Get<EventosService>().CancelarAsync(notas[1].Id, "1", "Serviço cobrado em duplicidade"));
        // One definitive queue failure and four lot items in different statuses feed the pending
        // counters.
        db.AccountingSyncQueue.Add(new AccountingSyncQueueItem { EmpresaId = prestador.Empresa.Id, ChaveIdempotencia = "falha", Status = StatusFila.FalhaDefinitiva });
        db.LoteEmissao.AddRange(new[] { StatusItemLote.Falhou, StatusItemLote.Aguardando, StatusItemLote.Emitida, StatusItemLote.Rascunho }.Select(s =>
            new ItemLoteEmissao { EmpresaId = prestador.Empresa.Id, ChaveIdempotencia = s.ToString(), TomadorNome = "x", ServicoFavoritoId = prestador.Servico.Id, Status = s }));
        await db.SaveChangesAsync();
        var adn = _infra.Get<SincronizacaoAdnService>();
        // The first sync for tomador and vencida must succeed or find nothing new.
        foreach (var c in new[] { tomador, vencida })
            Assert.Contains((await adn.SincronizarEmpresaAsync(c.Empresa.Id, true, default)).Status, new[] { StatusSincronizacao.Sucesso, StatusSincronizacao.SemNovosDocumentos });
        // O certificado da terceira vence depois de uma captura boa: a sincronização seguinte para.
        await db.Certificados.Where(x => x.Id == vencida.Certificado.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ValidoAteUtc, DateTime.UtcNow.AddDays(-2)));
        // 10.5 days left shows as 10, in the yellow range.
        await db.Certificados.Where(x => x.Id == tomador.Certificado.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ValidoAteUtc, DateTime.UtcNow.AddDays(10.5)));
        Assert.Equal(StatusSincronizacao.CertificadoIndisponivel, (await adn.SincronizarEmpresaAsync(vencida.Empresa.Id, true, default)).Status);

        // The reference date is the UTC date taken three hours earlier.
        var linhas = await _infra.Get<PainelCarteiraService>().CarregarAsync(DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-3)));

        // The inactive company is not listed.
        Assert.Equal([prestador.Empresa.Id, tomador.Empresa.Id, vencida.Empresa.Id], linhas.Select(l => l.EmpresaId));
        var (p, t, v) = (linhas[0], linhas[1], linhas[2]);
        Assert.Equal((Farol.Verde, StatusSincronizacao.NuncaSincronizado, Farol.Vermelho), (p.FarolCertificado, p.StatusSincronizacao, p.FarolSincronizacao));
        // Two notes issued, one cancelled, one failed delivery and two of the four lot items
        // pending. A company that was never synced shows red.
        Assert.Equal((2, 0, 1, 1, 2), (p.Emitidas, p.Tomadas, p.Canceladas, p.FalhasMalote, p.PendentesLote));
        Assert.Equal((10, Farol.Amarelo, "A1 · 10 dia(s)"), (t.DiasCertificado, t.FarolCertificado, t.Certificado));
        Assert.Equal((StatusSincronizacao.Sucesso, Farol.Verde), (t.StatusSincronizacao, t.FarolSincronizacao));
        // Received: two notes, one of them cancelled, and 15 retained, which is the IRRF of one
        // note only.
        Assert.Equal((0, 2, 1, 15m), (t.Emitidas, t.Tomadas, t.Canceladas, t.RetencoesTomadas));
        Assert.Equal((Farol.Vermelho, StatusSincronizacao.CertificadoIndisponivel, Farol.Vermelho), (v.FarolCertificado, v.StatusSincronizacao, v.FarolSincronizacao));
        Assert.StartsWith("VENCIDO em ", v.Certificado);
    }

    [Fact]
    public async Task Exportar_carteira_faz_os_resumos_e_copia_os_arquivos_de_cada_empresa()
    {
        var c = await Cenario.CriarAsync(_infra, "73000000000165");
        var vazia = await Cenario.CriarAsync(_infra, "40404040000113");
        var nota = (await _infra.Get<EmissaoService>().EmitirAsync(new PedidoEmissao { EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 10m, Discriminacao = "", InformacoesComplementares = "" })).Nota;
        var destino = Path.Combine(_infra.Pasta, "pacote");

        // Returns how many companies and files were copied into destino, one folder per company
        // named by NomePastaMalote.
        var (empresas, arquivos) = await _infra.Get<PainelCarteiraService>().ExportarCarteiraAsync(nota.Competencia, destino);

        var copiados = Directory.GetFiles(destino, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(destino, f)).ToList();
        // Two companies and six files in total. The company with a note gets its XML, PDF and a
        // monthly summary CSV that contains the key, and the company without notes still gets a
        // spreadsheet.
        Assert.Equal((2, 6), (empresas, arquivos));
        Assert.Equal(6, copiados.Count);
        Assert.Contains(copiados, f => f.EndsWith(nota.ChaveAcesso + ".xml") && f.StartsWith(c.Empresa.NomePastaMalote()));
        Assert.Contains(copiados, f => f.EndsWith(nota.ChaveAcesso + ".pdf"));
        var resumo = copiados.Single(f => f.StartsWith(c.Empresa.NomePastaMalote()) && f.EndsWith($"Resumo_{nota.Competencia:yyyy-MM}.csv"));
        Assert.Contains(nota.ChaveAcesso!, File.ReadAllText(Path.Combine(destino, resumo)));
        Assert.Contains(copiados, f => f.StartsWith(vazia.Empresa.NomePastaMalote()) && f.EndsWith(".xlsx"));
    }
}
