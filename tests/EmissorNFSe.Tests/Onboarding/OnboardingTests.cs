/*
 * Runs onboarding between two installations. _antiga emits real notes through the Sefin
 * collection, and _nova analyses their XML with IXmlOnboardingService. AnalisarAsync takes any mix
 * of files, folders and ZIP archives, and AnalisarPeloAdnAsync fetches documents with a
 * certificate instead. Both classify every document and propose the company, the DPS series,
 * services and takers, together with alerts. AplicarAsync writes the confirmed proposal, and the
 * tests check the filtering rules, that applying twice creates nothing new, and that a later
 * emission continues the numbering.
 */
using System.IO.Compression;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Seguranca;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Onboarding;

/// <summary>
/// "Configurar empresa": as notas de uma empresa são emitidas no substituto do SEFIN por uma instalação antiga
/// e uma instalação nova se configura a partir delas (arquivos, pasta, ZIP ou ADN).
/// </summary>
[Collection("Sefin")]
public class OnboardingTests : IDisposable
{
    private readonly InfraTeste _antiga = new();
    private readonly InfraTeste _nova = new();
    /// <summary>
    /// Input folders live under the new installation's "entrada" folder, are created on demand and
    /// are removed along with _nova.
    /// </summary>
    private string Pasta(string nome) => Directory.CreateDirectory(Path.Combine(_nova.Pasta, "entrada", nome)).FullName;

    public void Dispose()
    {
        _antiga.Dispose();
        _nova.Dispose();
    }

    /// <summary>Emite <paramref name="quantas"/> notas de uma empresa nova na instalação antiga; devolve os XML.</summary>
    private async Task<(Cenario C, List<NotaEmitida> Notas, List<string> Xmls)> EmitirAsync(
        string cnpj, int quantas, string cnpjTomador = "52998224725")
    {
        var c = await Cenario.CriarAsync(_antiga, cnpj, cnpjTomador);
        var notas = new List<NotaEmitida>();
        // Amounts of 100 + i make each note different.
        for (int i = 0; i < quantas; i++)
        {
            var r = await _antiga.Get<EmissaoService>().EmitirAsync(new PedidoEmissao
            {
                EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, TomadorId = c.Tomador.Id, Valor = 100m + i,
                Discriminacao = "",
            });
            Assert.True(r.Sucesso, r.Mensagem?.DetalheTecnico);
            notas.Add(r.Nota);
        }
        // Stored paths are relative, so they are resolved inside the old installation's documentos
        // folder.
        return (c, notas, notas.Select(n => Arquivo(n.CaminhoXml!)).ToList());
    }

    private string Arquivo(string relativo) => Path.Combine(_antiga.Pasta, "documentos", relativo);

    private static string Copiar(string origem, string pasta, string nome)
    {
        var destino = Path.Combine(pasta, nome);
        File.Copy(origem, destino);
        return destino;
    }

    private static string Zip(string pasta, string nome, params string[] xmls)
    {
        var caminho = Path.Combine(pasta, nome);
        using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
        // Entries go under "notas/" inside the archive. The analysis reports them as archive path,
        // "|" and entry.
        foreach (var x in xmls) zip.CreateEntryFromFile(x, "notas/" + Path.GetFileName(x));
        return caminho;
    }

    private static int Conta(OnboardingAnalise a, StatusArquivoOnboarding s) => a.Arquivos.Count(x => x.Status == s);

    [Fact]
    public async Task Analise_de_arquivo_pasta_e_zip_propoe_empresa_serie_servico_e_cliente()
    {
        const string cnpj = "61000000000186";
        var (c, notas, xmls) = await EmitirAsync(cnpj, 3);
        // Cancelling the first note creates an event whose XML becomes the fourth input.
        Assert.Null(await _antiga.Get<EventosService>().CancelarAsync(notas[0].Id, "1", "Serviço cobrado em duplicidade"));
        await using (var db = _antiga.Db())
            xmls.Add(Arquivo((await db.EventosFiscais.SingleAsync()).CaminhoXml!));
        var pasta = Pasta("pasta");
        Copiar(xmls[0], pasta, "a.xml");
        // Putting one file in a subfolder shows that folders are searched recursively. The .txt
        // file is not counted, since only 4 documents appear.
        Copiar(xmls[1], Directory.CreateDirectory(Path.Combine(pasta, "2026")).FullName, "b.xml");
        File.WriteAllText(Path.Combine(pasta, "leia-me.txt"), "fora da análise");
        var zip = Zip(Pasta("zip"), "notas.zip", xmls[2]);
        var progresso = new List<OnboardingProgresso>();

        // The folder supplies two XML files, the ZIP one and the event file one, for 4 documents.
        var a = await _nova.Get<IXmlOnboardingService>().AnalisarAsync([pasta, zip, xmls[3]], new OnboardingOpcoes(),
            new SincronoProgresso(progresso.Add));

        Assert.Equal(4, Conta(a, StatusArquivoOnboarding.Importado));
        Assert.Equal(4, a.Arquivos.Count);
        // Progress is reported once per document, in order. The synchronous reporter fills the
        // list before AnalisarAsync returns.
        Assert.Equal([1, 2, 3, 4], progresso.Select(p => p.Processados));
        Assert.True(a.PodeAplicar);
        Assert.Equal((cnpj, "12345", "3550308"), (a.Empresa!.Documento.Valor, a.Empresa.InscricaoMunicipal, a.Empresa.CodigoMunicipioEmissor));
        Assert.Equal(AmbienteFiscal.Homologacao, a.Empresa.AmbienteDetectado);
        // Notes 1 to 3 of series 900 lead to a suggested next number of 4.
        Assert.Equal(("900", 4L), (a.SugestaoSerie!.Serie, a.SugestaoSerie.ProximoNumero));
        var servico = Assert.Single(a.Servicos);
        // All three notes use the same service, so they merge into one entry with 3 occurrences,
        // and its description ends with the {COMPETENCIA} placeholder.
        Assert.Equal(("010101", 3), (servico.CodigoTributacaoNacional, servico.Ocorrencias));
        Assert.EndsWith("{COMPETENCIA}", servico.Descricao);
        var tomador = Assert.Single(a.Tomadores);
        Assert.Equal((c.Tomador.Documento, 3), (tomador.Documento, tomador.Ocorrencias));
        // The cancellation gives an informative NotasCanceladas alert, and homologation data gives
        // AmbienteRestrito.
        Assert.Contains(a.Alertas, x => x is { Codigo: CodigoAlertaOnboarding.NotasCanceladas, Severidade: SeveridadeAlerta.Informativo });
        Assert.Contains(a.Alertas, x => x.Codigo == CodigoAlertaOnboarding.AmbienteRestrito);
    }

    [Fact]
    public async Task Analise_pelo_adn_usa_so_as_notas_que_a_empresa_emitiu()
    {
        const string cnpj = "62000000000149";
        var (_, notas, _) = await EmitirAsync(cnpj, 2);
        Assert.Null(await _antiga.Get<EventosService>().CancelarAsync(notas[1].Id, "1", "Serviço cobrado em duplicidade"));
        // Another company issues a note with this company as the taker, and the ADN analysis must
        // leave it out.
        await EmitirAsync("63000000000101", 1, cnpjTomador: cnpj);
        // O certificado como a tela o passa: importado, sem empresa e ainda não gravado.
        var certificado = _nova.Get<ICertificadoService>().ImportarA1(Guid.Empty, CertificadoTeste.Pfx("Empresa Nova", cnpj), CertificadoTeste.Senha);

        var a = await _nova.Get<IXmlOnboardingService>().AnalisarPeloAdnAsync(certificado, AmbienteFiscal.Homologacao);

        Assert.True(a.PodeAplicar, string.Join("; ", a.Alertas.Select(x => x.Mensagem)));
        Assert.Equal(cnpj, a.Empresa!.Documento.Valor);
        // Only the company's two issued notes count as Nfse documents, and the cancelled note's
        // event is also picked up.
        Assert.Equal(notas.Select(n => n.ChaveAcesso).Order(), a.Arquivos.Where(x => x.Tipo == TipoDocumentoXml.Nfse).Select(x => x.ChaveOuIdDps).Order());
        Assert.Single(a.Arquivos, x => x.Tipo == TipoDocumentoXml.Evento && x.ChaveOuIdDps == notas[1].ChaveAcesso);
        Assert.All(a.Arquivos, x => Assert.Equal(StatusArquivoOnboarding.Importado, x.Status));
        // Two issued notes lead to a next number of 3.
        Assert.Equal(("900", 3L), (a.SugestaoSerie!.Serie, a.SugestaoSerie.ProximoNumero));
        Assert.Contains(a.Alertas, x => x.Codigo == CodigoAlertaOnboarding.NotasCanceladas);
    }

    [Fact]
    public async Task Aplicar_duas_vezes_configura_a_empresa_sem_duplicar_e_a_emissao_segue_a_numeracao()
    {
        const string cnpj = "64000000000174";
        var (c, _, xmls) = await EmitirAsync(cnpj, 2);
        var servico = _nova.Get<IXmlOnboardingService>();
        var a = await servico.AnalisarAsync(xmls, new OnboardingOpcoes());
        var confirmacao = new OnboardingConfirmacao
        {
            ServicosSelecionados = a.Servicos.Select(s => s.HashDeduplicacao).ToHashSet(),
            Serie = a.SugestaoSerie!.Serie, ProximoNumeroDps = a.SugestaoSerie.ProximoNumero,
            Modo = ModoOperacao.Escritorio, SenhaContador = "contador1",
        };

        var r1 = await servico.AplicarAsync(a, confirmacao);
        // A second, fresh analysis applied without a password creates nothing new, only updates
        // the taker, and does not switch the lock again.
        var r2 = await servico.AplicarAsync(await servico.AnalisarAsync(xmls, new OnboardingOpcoes()), confirmacao with { SenhaContador = null });

        // The first run creates the service and the taker, proposes DPS 3 and turns the fiscal
        // lock on. The lock is still on after the second run.
        Assert.Equal((1, 1, 0, 3L, true), (r1.ServicosCriados, r1.TomadoresCriados, r1.TomadoresAtualizados, r1.ProximoNumeroDps, r1.TravaFiscalAtivada));
        Assert.Equal((r1.EmpresaId, 0, 0, 1, false), (r2.EmpresaId, r2.ServicosCriados, r2.TomadoresCriados, r2.TomadoresAtualizados, r2.TravaFiscalAtivada));
        await using (var db = _nova.Db())
        {
            var empresa = await db.Empresas.SingleAsync();
            Assert.Equal((cnpj, AmbienteFiscal.Homologacao, true), (empresa.Documento, empresa.Ambiente, empresa.Ativa));
            var serie = await db.SeriesDps.SingleAsync();
            // The series stores the last number used, which is 2, one less than the proposed next
            // number.
            Assert.Equal(("900", 2L), (serie.Serie, serie.UltimoNumero));
            Assert.Single(db.ServicosFavoritos);
            Assert.Equal(c.Tomador.Documento, (await db.Tomadores.SingleAsync()).Documento);
            var nsu = await db.ControlesNsu.SingleAsync();
            // An NSU control starts at 0 for the company's document and environment.
            Assert.Equal((cnpj, AmbienteFiscal.Homologacao, 0L), (nsu.DocumentoConsultado, nsu.Ambiente, nsu.UltimoNsu));
            var config = await db.ConfiguracaoInstalacao.SingleAsync();
            Assert.Equal((ModoOperacao.Escritorio, empresa.Id, true), (config.Modo, config.EmpresaSelecionadaId, config.TravaFiscalAtiva));
            Assert.True(SenhaContadorHasher.Verificar(config, "contador1"));
            // Each application writes one Onboarding audit entry.
            Assert.Equal(2, db.Auditoria.Count(x => x.Categoria == "Onboarding" && x.EmpresaId == empresa.Id));
            // Como a tela faz depois de aplicar: o certificado vai para a empresa criada.
            var certificado = _nova.Get<ICertificadoService>().ImportarA1(empresa.Id, CertificadoTeste.Pfx("Empresa", cnpj), CertificadoTeste.Senha);
            db.Certificados.Add(certificado);
            await db.SaveChangesAsync();
        }

        // A instalação nova continua a série: a DPS 3 é aceita pelo governo (a 1 e a 2 já existem lá).
        await using var leitura = _nova.Db();
        var emitida = await _nova.Get<EmissaoService>().EmitirAsync(new PedidoEmissao
        {
            EmpresaId = r1.EmpresaId, ServicoFavoritoId = (await leitura.ServicosFavoritos.SingleAsync()).Id,
            TomadorId = (await leitura.Tomadores.SingleAsync()).Id, Valor = 50m, Discriminacao = "",
        });
        Assert.True(emitida.Sucesso, emitida.Mensagem?.DetalheTecnico);
        // The new installation continues the series, and the government accepts DPS 3.
        Assert.Equal(3L, emitida.Nota.NumeroDps);
    }

    [Fact]
    public async Task Analise_recusa_ilegivel_zip_quebrado_duplicado_outro_emitente_grande_e_alem_do_limite()
    {
        var (_, _, nossas) = await EmitirAsync("65000000000137", 2);
        var (_, _, deOutro) = await EmitirAsync("66000000000108", 1);
        var pasta = Pasta("regras");
        var ilegivel = Path.Combine(pasta, "ilegivel.xml");
        // Truncated XML is reported as NaoReconhecido.
        File.WriteAllText(ilegivel, "<NFSe><infNFSe>");
        var quebrado = Path.Combine(pasta, "quebrado.zip");
        // A .zip that cannot be opened is reported as Inválido.
        File.WriteAllBytes(quebrado, [0x50, 0x4B, 1, 2, 3]);
        var grande = Path.Combine(pasta, "grande.xml");
        File.WriteAllText(grande, "<x>" + new string('a', 40_000) + "</x>");
        var duplicado = Zip(pasta, "copia.zip", nossas[0]);
        // The 40 000-character file is over the 30 000-byte limit. Eight inputs against a limit of
        // 7 leave the repeated nossas[1] beyond the limit, so Ignorado counts 2.
        var opcoes = new OnboardingOpcoes { TamanhoMaximoArquivoBytes = 30_000, MaximoArquivos = 7 };
        var servico = _nova.Get<IXmlOnboardingService>();

        var a = await servico.AnalisarAsync([.. nossas, deOutro[0], ilegivel, quebrado, grande, duplicado, nossas[1]], opcoes);

        Assert.Equal(StatusArquivoOnboarding.NaoReconhecido, a.Arquivos.Single(x => x.Caminho == ilegivel).Status);
        Assert.Equal(StatusArquivoOnboarding.Inválido, a.Arquivos.Single(x => x.Caminho == quebrado).Status);
        Assert.Equal(StatusArquivoOnboarding.OutroEmitente, a.Arquivos.Single(x => x.Caminho == deOutro[0]).Status);
        Assert.Equal(StatusArquivoOnboarding.Duplicado, a.Arquivos.Single(x => x.Caminho.StartsWith(duplicado + "|")).Status);
        Assert.Equal("Arquivo grande demais.", a.Arquivos.Single(x => x.Caminho == grande).Detalhe);
        Assert.Contains(a.Arquivos, x => x.Caminho == nossas[1] && x.Detalhe == "Limite de arquivos atingido.");
        Assert.Equal(2, Conta(a, StatusArquivoOnboarding.Ignorado));
        Assert.Equal(2, Conta(a, StatusArquivoOnboarding.Importado));
        // Two issuers are seen, but 2 notes against 1 decide the company, so a warning is raised
        // and applying is still allowed.
        Assert.Contains(a.Alertas, x => x is { Codigo: CodigoAlertaOnboarding.EmitenteAmbiguo, Severidade: SeveridadeAlerta.Aviso });
        Assert.True(a.PodeAplicar);

        // Um arquivo de cada emitente: empate, nada é aceito e o alerta de erro impede aplicar.
        var empate = await servico.AnalisarAsync([nossas[0], deOutro[0]], opcoes);
        Assert.Equal(2, Conta(empate, StatusArquivoOnboarding.OutroEmitente));
        Assert.False(empate.PodeAplicar);
        await Assert.ThrowsAsync<InvalidOperationException>(() => servico.AplicarAsync(empate,
            new OnboardingConfirmacao { ServicosSelecionados = new HashSet<string>(), Serie = "900", ProximoNumeroDps = 1 }));
    }

    [Fact]
    public async Task Serie_vista_so_em_notas_do_emissor_publico_nao_e_continuada()
    {
        var (_, _, xmls) = await EmitirAsync("67000000000162", 2);
        var pasta = Pasta("site");
        // As mesmas notas como o site da prefeitura as emitiria (procEmi 2) na série 900.
        foreach (var x in xmls)
            File.WriteAllText(Path.Combine(pasta, Path.GetFileName(x)), File.ReadAllText(x).Replace("<procEmi>1</procEmi>", "<procEmi>2</procEmi>"));

        var a = await _nova.Get<IXmlOnboardingService>().AnalisarAsync([pasta], new OnboardingOpcoes());

        var observada = Assert.Single(a.SeriesObservadas);
        Assert.Equal(("900", ProcessoEmissao.ViaSitePrefeitura, 2L), (observada.Serie, observada.Processo, observada.UltimoNumero));
        // A series seen only in site-issued notes is not continued, so the proposal is series 901
        // starting at 1.
        Assert.Equal(("901", 1L), (a.SugestaoSerie!.Serie, a.SugestaoSerie.ProximoNumero));
    }

    /// <summary>Progress que informa na hora, sem passar por um contexto de sincronização.</summary>
    private sealed class SincronoProgresso(Action<OnboardingProgresso> informar) : IProgress<OnboardingProgresso>
    {
        /// <summary>
        /// Calls the callback directly. Progress&lt;T&gt; posts to a captured context or the thread
        /// pool, so its calls could still be pending when the asserts run.
        /// </summary>
        public void Report(OnboardingProgresso valor) => informar(valor);
    }
}
