/*
 * Integration tests that drive the NFS-e gateway against the test server shared through the Sefin
 * collection fixture, which xUnit runs one test at a time. Exemplos builds a company, a service
 * taker and a DPS; Contexto pairs a company with an imported A1 certificate; Emitir chains these
 * into a checked emission that later steps reuse. The tests cover the note's lifecycle from
 * emission through key lookup, events, NSU distribution and DANFSe download, plus the daily limit,
 * network and timeout failures.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.FiscalEngine.OpenAc;
using EmissorNFSe.FiscalEngine.Xml;
using EmissorNFSe.Infrastructure;
using EmissorNFSe.Infrastructure.Seguranca;
using EmissorNFSe.Tests.Apoio;

namespace EmissorNFSe.Tests.FiscalEngine;

/// <summary>Empresas, tomadores e DPS de teste; cada empresa nova tem um CNPJ próprio e válido.</summary>
internal static class Exemplos
{
    /// <summary>
    /// A fresh CNPJ per call matters because Emitir always sends DPS number 1, and the duplicate
    /// test shows the server rejects a repeated number for the same issuer; callers pass a fixed
    /// CNPJ only when the test reads it back.
    /// </summary>
    public static Empresa Empresa(string? cnpj = null, OpcaoSimplesNacional opcao = OpcaoSimplesNacional.NaoOptante,
        RegimeApuracaoSimples? apuracao = null) => new()
    {
        Documento = cnpj ?? Cenario.NovoCnpj(), TipoDocumento = TipoDocumentoFederal.Cnpj, RazaoSocial = "Oficina Teste Ltda",
        CodigoMunicipioEmissor = "3550308", OpcaoSimplesNacional = opcao, RegimeApuracaoSimples = apuracao,
        Endereco = new Endereco { Logradouro = "Rua A", Numero = "10", Bairro = "Centro", Cep = "01001000", CodigoMunicipioIbge = "3550308", Uf = "SP" },
    };

    /// <summary>
    /// The default taker is a CNPJ holder. Passing a company's document here lets that company act
    /// as the recipient in event tests.
    /// </summary>
    public static Tomador Tomador(TipoIdentificacaoPessoa tipo = TipoIdentificacaoPessoa.Cnpj, string? documento = null) => new()
    {
        TipoIdentificacao = tipo, Documento = documento ?? "11222333000181", Nome = "Cliente Teste SA",
        Endereco = new Endereco { Logradouro = "Av B", Numero = "200", Bairro = "Vila", Cep = "20040002", CodigoMunicipioIbge = "3304557" },
    };

    /// <summary>
    /// The default rule carries 2% ISS on 1000, which the emission test expects to come back as 20.
    /// Competence and emission time follow the current UTC clock.
    /// </summary>
    public static DpsParaEmissao Dps(RegraTributaria? regra = null, Tomador? tomador = null, long numero = 1,
        decimal desconto = 0m) => new()
    {
        Serie = "1", NumeroDps = numero, Competencia = DateOnly.FromDateTime(DateTime.UtcNow), DataHoraEmissaoUtc = DateTime.UtcNow,
        Servico = new ServicoFavorito
        {
            CodigoTributacaoNacional = "010101",
            RegraTributariaJson = (regra ?? new RegraTributaria { AliquotaIss = 2m }).ToJson(),
        },
        Tomador = tomador ?? Tomador(), ValorServico = 1000m, ValorDescontoIncondicionado = desconto,
        Discriminacao = "Desenvolvimento de sistema sob encomenda",
    };
}

[Collection("Sefin")]
public class GatewayTests(SefinFixture _)
{
    /// <summary>
    /// Static so every test and every gateway instance shares one certificate service.
    /// </summary>
    private static readonly CertificadoService Certificados = new(new DpapiSecretProtector(), new RelogioSistema());
    private readonly OpenAcNfseNacionalGateway _gateway = new(Certificados, new FiscalEngineOptions());

    private static ContextoFiscal Contexto(Empresa empresa)
    {
        // Each company gets a test PFX built from its own name and document, so the signer matches
        // the issuer in the DPS.
        var certificado = Certificados.ImportarA1(empresa.Id,
            CertificadoTeste.Pfx(empresa.RazaoSocial, empresa.Documento), CertificadoTeste.Senha);
        return new ContextoFiscal(empresa, certificado, AmbienteFiscal.Homologacao);
    }

    private async Task<(ContextoFiscal Contexto, NfseAutorizada Nota)> Emitir(Tomador? tomador = null)
    {
        var contexto = Contexto(Exemplos.Empresa());
        var r = await _gateway.EmitirAsync(contexto, Exemplos.Dps(tomador: tomador));
        // The server's messages are joined into the failure text, so a rejected emission shows its
        // reasons.
        Assert.True(r.Sucesso, string.Join("; ", r.Mensagens));
        return (contexto, r.Valor!);
    }

    /// <summary>
    /// The motive code defaults to "1". The taker rejection test overrides it with "5".
    /// </summary>
    private static PedidoEvento Pedido(string chave, TipoEventoFiscal tipo, string? motivo = null) => new()
    {
        ChaveAcesso = chave, Tipo = tipo, CodigoMotivo = motivo ?? "1", Justificativa = "Servico lancado em duplicidade",
    };

    [Fact]
    public async Task Emite_a_dps_e_le_a_nfse_autorizada()
    {
        var (contexto, nota) = await Emitir();
        Assert.Matches("^[0-9]{50}$", nota.ChaveAcesso);
        Assert.Equal("1", nota.NumeroNFSe);
        // The DPS id must be exactly 45 characters, the same length the DpsMapper tests expect
        // from the preview.
        Assert.Equal(45, nota.IdDps.Length);

        var lida = NfseXmlReader.Ler(nota.XmlNfse);
        Assert.Equal((TipoDocumentoXml.Nfse, nota.ChaveAcesso, "1"), (lida.Tipo, lida.ChaveAcesso, lida.NumeroNFSe));
        Assert.Equal((1000m, 20m), (lida.ValorServico, lida.ValorIss));
        Assert.Equal(("11222333000181", "Cliente Teste SA"), (lida.Tomador!.Documento, lida.Tomador.Nome));

        // A second DPS number from the same issuer is authorized with the next NFS-e number.
        var segunda = await _gateway.EmitirAsync(contexto, Exemplos.Dps(numero: 2));
        Assert.Equal("2", segunda.Valor!.NumeroNFSe);
    }

    [Fact]
    public async Task Dps_repetida_volta_rejeitada_com_as_mensagens_do_servidor()
    {
        var (contexto, _) = await Emitir();
        // The same DPS number is sent again under the same context, so the server answers with
        // E0014 and the sent XML stays available for diagnosis.
        var r = await _gateway.EmitirAsync(contexto, Exemplos.Dps());
        Assert.Equal(TipoFalhaFiscal.XmlRejeitado, r.Falha);
        Assert.Contains(r.Mensagens, m => m.Codigo == "E0014" && m.Descricao.Contains("DPS ja existe"));
        Assert.NotNull(r.XmlEnviado);
    }

    [Fact]
    public async Task Acha_a_chave_pela_id_da_dps_e_id_desconhecida_volta_vazia()
    {
        var (contexto, nota) = await Emitir();
        Assert.Equal(nota.ChaveAcesso, (await _gateway.ConsultarChavePorIdDpsAsync(contexto, nota.IdDps)).Valor);

        // Changing the last character of a known id yields an id the server has never seen. An
        // unknown id counts as a successful query with a null key, not a failure.
        var desconhecida = await _gateway.ConsultarChavePorIdDpsAsync(contexto, nota.IdDps[..^1] + "9");
        Assert.True(desconhecida.Sucesso);
        Assert.Null(desconhecida.Valor);
    }

    [Fact]
    public async Task Cancela_e_a_consulta_da_chave_traz_a_nota_e_o_evento()
    {
        var (contexto, nota) = await Emitir();
        var documento = (await _gateway.ConsultarPorChaveAsync(contexto, nota.ChaveAcesso)).Valor!;
        Assert.Equal((TipoDocumentoDistribuido.Nfse, nota.ChaveAcesso), (documento.Tipo, documento.ChaveAcesso));

        var cancelamento = await _gateway.RegistrarEventoAsync(contexto, Pedido(nota.ChaveAcesso, TipoEventoFiscal.Cancelamento));
        Assert.True(cancelamento.Sucesso, string.Join("; ", cancelamento.Mensagens));
        // The event id is "PRE", then the access key, then a fixed suffix for a first
        // cancellation.
        Assert.Equal("PRE" + nota.ChaveAcesso + "101101001", cancelamento.Valor!.IdEvento);
        var lido = NfseXmlReader.Ler(cancelamento.Valor.XmlEvento);
        Assert.Equal((TipoDocumentoXml.Evento, TipoEventoFiscal.Cancelamento, nota.ChaveAcesso, 1),
            (lido.Tipo, lido.TipoEvento, lido.ChaveAcesso, lido.NumeroSequencialEvento));

        // After cancellation, the events query for the key returns exactly that one event.
        var evento = Assert.Single((await _gateway.ConsultarEventosAsync(contexto, nota.ChaveAcesso)).Valor!);
        Assert.Equal((TipoEventoFiscal.Cancelamento, nota.ChaveAcesso), (evento.Tipo, evento.ChaveAcesso));
    }

    [Fact]
    public async Task Tomador_confirma_e_rejeita_a_nota_recebida()
    {
        var tomador = Exemplos.Empresa();
        var (_, nota) = await Emitir(Exemplos.Tomador(documento: tomador.Documento));
        // The recipient signs with its own certificate, so both events are registered by the taker
        // rather than the issuer.
        var contextoTomador = Contexto(tomador);

        var confirmacao = await _gateway.RegistrarEventoAsync(contextoTomador, Pedido(nota.ChaveAcesso, TipoEventoFiscal.ConfirmacaoTomador));
        var rejeicao = await _gateway.RegistrarEventoAsync(contextoTomador, Pedido(nota.ChaveAcesso, TipoEventoFiscal.RejeicaoTomador, "5"));
        Assert.True(confirmacao.Sucesso && rejeicao.Sucesso, string.Join("; ", confirmacao.Mensagens.Concat(rejeicao.Mensagens)));
        Assert.Equal(TipoEventoFiscal.RejeicaoTomador, NfseXmlReader.Ler(rejeicao.Valor!.XmlEvento).TipoEvento);
    }

    [Fact]
    public async Task Distribui_por_nsu_e_sem_novidade_mantem_o_cursor()
    {
        var (contexto, nota) = await Emitir();
        // Distribution starts at NSU 0 for the issuer's own document. The cursor advances to the
        // NSU of the single document returned.
        var lote = (await _gateway.DistribuirPorNsuAsync(contexto, 0, contexto.Empresa.Documento)).Valor!;
        var documento = Assert.Single(lote.Documentos);
        Assert.Equal((nota.ChaveAcesso, documento.Nsu, true), (documento.ChaveAcesso, lote.MaiorNsuRecebido, lote.HaMaisDocumentos));

        // Asking again from the last NSU returns no documents and leaves MaiorNsuRecebido
        // unchanged, so a caller can store it as-is.
        var vazio = await _gateway.DistribuirPorNsuAsync(contexto, lote.MaiorNsuRecebido, contexto.Empresa.Documento);
        Assert.True(vazio.Sucesso);
        Assert.Equal((0, lote.MaiorNsuRecebido, false),
            (vazio.Valor!.Documentos.Count, vazio.Valor.MaiorNsuRecebido, vazio.Valor.HaMaisDocumentos));
    }

    [Fact]
    public async Task Passar_do_limite_diario_da_distribuicao_pede_espera()
    {
        var contexto = Contexto(Exemplos.Empresa());
        ResultadoFiscal<LoteDistribuicao> r;
        int consultas = 0;
        // The counter only increments after a success, because && short-circuits on a failure.
        // With limit L, L calls succeed and call L+1 fails, leaving consultas at L. If the server
        // never refused, consultas would reach L+1 and the assertion would fail.
        do r = await _gateway.DistribuirPorNsuAsync(contexto, 0, contexto.Empresa.Documento);
        while (r.Sucesso && ++consultas <= SefinFixture.LimiteDiario);

        Assert.Equal(SefinFixture.LimiteDiario, consultas);
        Assert.Equal(TipoFalhaFiscal.LimiteDiarioAtingido, r.Falha);
        Assert.Equal(TimeSpan.FromHours(1), r.AguardarAntesDeRetentar);
    }

    [Fact]
    public async Task Sem_servidor_no_endereco_o_servico_fica_indisponivel()
    {
        var contexto = Contexto(Exemplos.Empresa());
        var url = Environment.GetEnvironmentVariable("NFSE_NACIONAL_URL");
        try
        {
            // The gateway was built before this change, so the test relies on the address being
            // read at call time. The port is free, so the connection fails and the result is
            // classified as a network error.
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", $"http://127.0.0.1:{ServidorLocal.PortaLivre()}");
            var r = await _gateway.ConsultarPorChaveAsync(contexto, new string('1', 50));
            Assert.Equal(TipoFalhaFiscal.ServicoIndisponivel, r.Falha);
            Assert.Equal("REDE", Assert.Single(r.Mensagens).Codigo);
        }
        finally
        {
            // The previous value is restored even when an assertion throws, so later tests keep
            // the real server address.
            Environment.SetEnvironmentVariable("NFSE_NACIONAL_URL", url);
        }
    }

    [Fact]
    public async Task Envio_que_passa_do_tempo_limite_e_abandonado_e_nao_gera_nota_depois()
    {
        var contexto = Contexto(Exemplos.Empresa());
        var dps = Exemplos.Dps();
        // A zero request timeout makes the send give up before any answer, which is reported as
        // TIMEOUT.
        var semTempo = new OpenAcNfseNacionalGateway(Certificados, new FiscalEngineOptions { TimeoutRequisicao = TimeSpan.Zero });
        Assert.Equal("TIMEOUT", Assert.Single((await semTempo.EmitirAsync(contexto, dps)).Mensagens).Codigo);
        await Task.Delay(1000);

        // The same DPS is sent again after the abandoned attempt. If the timed-out send had
        // created a note, this would be rejected as a duplicate instead of succeeding.
        var r = await _gateway.EmitirAsync(contexto, dps);
        Assert.True(r.Sucesso, string.Join("; ", r.Mensagens));
    }

    [Fact]
    public async Task Baixa_o_danfse_em_pdf()
    {
        var (contexto, nota) = await Emitir();
        var pdf = (await _gateway.BaixarDanfseAsync(contexto, nota.ChaveAcesso)).Valor!;
        // The first four bytes must be the PDF signature.
        Assert.Equal("%PDF"u8.ToArray(), pdf[..4]);
    }
}
