/*
 * Offline unit tests for the rules the fiscal engine applies before and after talking to the
 * server. DpsMapperTests render a DPS through PreviaDps and query the resulting XML by local
 * element name. This checks ISS rate rules, federal tax values and how the taker is identified.
 * GatewayRegrasTests exercise the gateway's static helpers directly: event timestamps, refusal of
 * events only the tax authority may issue, and classification of HTTP failures. None of these
 * tests need the test server.
 */
using System.Net;
using System.Xml.Linq;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Services;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.FiscalEngine;
using EmissorNFSe.FiscalEngine.OpenAc;
using EmissorNFSe.FiscalEngine.Xml;
using EmissorNFSe.Infrastructure;
using EmissorNFSe.Infrastructure.Seguranca;
using OpenAC.Net.NFSe.Nacional.Common.Model;

namespace EmissorNFSe.Tests.FiscalEngine;

public class DpsMapperTests
{
    /// <summary>
    /// The preview is parsed back into XML so tests can read individual tags regardless of
    /// namespace.
    /// </summary>
    private static XElement Previa(Empresa empresa, DpsParaEmissao dps)
        => XDocument.Parse(PreviaDps.MontarXml(empresa, AmbienteFiscal.Homologacao, dps)).Root!;

    /// <summary>
    /// Returns the first matching descendant's text at any depth, or null when the tag is absent.
    /// Tests use null to prove a tag was omitted.
    /// </summary>
    private static string? V(XElement raiz, string nome)
        => raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value;

    [Fact]
    public void Previa_monta_a_dps_de_id_45_que_o_leitor_reconhece()
    {
        var empresa = Exemplos.Empresa("11222333000181");
        var xml = PreviaDps.MontarXml(empresa, AmbienteFiscal.Homologacao, Exemplos.Dps(numero: 42));

        var lida = NfseXmlReader.Ler(xml);
        // The id read from the XML must equal the one IdentificadorDps builds from municipality,
        // issuer document, series and number 42.
        Assert.Equal(IdentificadorDps.Montar("3550308", empresa.DocumentoFederal, "1", 42), lida.IdDps);
        Assert.Equal((TipoDocumentoXml.Dps, "1", 42L, "010101"), (lida.Tipo, lida.Serie, lida.NumeroDps, lida.CodigoTributacaoNacional));
        Assert.Equal(("11222333000181", 1000m), (lida.Prestador!.Documento, lida.ValorServico));
    }

    [Theory]
    [InlineData(OpcaoSimplesNacional.NaoOptante, null, 1, true)]
    [InlineData(OpcaoSimplesNacional.MeEpp, RegimeApuracaoSimples.Apuracao, 1, false)]
    [InlineData(OpcaoSimplesNacional.MeEpp, RegimeApuracaoSimples.Apuracao, 2, true)]
    [InlineData(OpcaoSimplesNacional.MeEpp, RegimeApuracaoSimples.Fixo, 1, true)]
    public void Aliquota_do_iss_so_vai_fora_do_simples_ou_com_retencao(
        OpcaoSimplesNacional opcao, RegimeApuracaoSimples? apuracao, int retencao, bool levaAliquota)
    {
        var regra = new RegraTributaria { AliquotaIss = 2.5m, TipoRetencaoIssqn = retencao, PercentualTotalTributosSimples = 6m };
        var dps = Previa(Exemplos.Empresa(opcao: opcao, apuracao: apuracao), Exemplos.Dps(regra));

        // Only the MeEpp company under Apuracao with retention 1 omits pAliq. Non-optants always
        // carry 2.50, and Simples companies carry it when retention is 2 or the regime is Fixo.
        Assert.Equal(levaAliquota ? "2.50" : null, V(dps, "pAliq"));
        Assert.Equal(retencao.ToString(), V(dps, "tpRetISSQN"));
        Assert.Equal(((int)opcao).ToString(), V(dps, "opSimpNac"));
        // The Simples total tax percentage appears only for MeEpp companies, formatted with two
        // decimals.
        Assert.Equal(opcao == OpcaoSimplesNacional.MeEpp ? "6.00" : null, V(dps, "pTotTribSN"));
    }

    [Fact]
    public void Pis_cofins_leva_cst_base_sem_desconto_e_valores()
    {
        var regra = new RegraTributaria
        {
            PisCofinsCst = "1", AliquotaPis = 0.65m, AliquotaCofins = 3m, TipoRetencaoPisCofins = 3, PercentualRetencaoIrrf = 1.5m,
        };
        var dps = Previa(Exemplos.Empresa(), Exemplos.Dps(regra, desconto: 100m));
        var pc = dps.Descendants().Single(e => e.Name.LocalName == "piscofins");
        // CST "1" is padded to "01". The base is 1000 minus the 100 discount, giving 900. PIS is
        // 0.65% of 900 = 5.85 and COFINS is 3% of 900 = 27.00, followed by retention type 3.
        Assert.Equal(["01", "900.00", "0.65", "3.00", "5.85", "27.00", "3"], pc.Elements().Select(e => e.Value));
        // IRRF is computed on the gross 1000 rather than the discounted base: 1.5% of 1000 =
        // 15.00.
        Assert.Equal("15.00", V(dps, "vRetIRRF"));

        // CST que a biblioteca não conhece: só as retenções; sem nada federal, nem tribFed.
        var semCst = Previa(Exemplos.Empresa(), Exemplos.Dps(new RegraTributaria { PisCofinsCst = "99", PercentualRetencaoCsll = 1m }));
        // CSLL retention is 1% of 1000 = 10.00 even though the unknown CST drops the piscofins
        // group.
        Assert.Equal(("10.00", null), (V(semCst, "vRetCSLL"), V(semCst, "piscofins")));
        // With the default rule, which has no federal fields, the whole tribFed group is absent.
        Assert.Null(V(Previa(Exemplos.Empresa(), Exemplos.Dps()), "tribFed"));
    }

    [Theory]
    [InlineData(TipoIdentificacaoPessoa.Cpf, "52998224725", "CPF")]
    [InlineData(TipoIdentificacaoPessoa.Cnpj, "11222333000181", "CNPJ")]
    [InlineData(TipoIdentificacaoPessoa.Estrangeiro, "PT501234567", "NIF")]
    public void Tomador_vai_pelo_tipo_de_identificacao(TipoIdentificacaoPessoa tipo, string documento, string elemento)
    {
        var toma = Previa(Exemplos.Empresa(), Exemplos.Dps(tomador: Exemplos.Tomador(tipo, documento)))
            .Descendants().Single(e => e.Name.LocalName == "toma");
        // Exactly one identification element must exist, named after the taker's type and carrying
        // the document unchanged.
        var identificacao = toma.Elements().Where(e => e.Name.LocalName is "CPF" or "CNPJ" or "NIF");
        Assert.Equal((elemento, documento), Assert.Single(identificacao.Select(e => (e.Name.LocalName, e.Value))));
    }
}

public class GatewayRegrasTests
{
    [Fact]
    public void Hora_do_evento_e_brasilia_dois_minutos_antes_sem_fracao()
    {
        // 15:00:30.789 UTC minus three hours is 12:00:30. Two minutes earlier is 11:58:30 at
        // offset -03:00, and the milliseconds are dropped.
        var h = OpenAcNfseNacionalGateway.HoraEvento(new DateTime(2026, 5, 10, 15, 0, 30, 789, DateTimeKind.Utc));
        Assert.Equal(new DateTimeOffset(2026, 5, 10, 11, 58, 30, TimeSpan.FromHours(-3)), h);
        Assert.Equal((TimeSpan.FromHours(-3), 0), (h.Offset, h.Millisecond));

        // An unspecified kind is treated as UTC. 03:01:59 becomes 00:01:59 in Brasília, and the
        // two-minute shift crosses into 23:59:59 of the previous day and year.
        var virada = OpenAcNfseNacionalGateway.HoraEvento(new DateTime(2026, 1, 1, 3, 1, 59, DateTimeKind.Unspecified));
        Assert.Equal(new DateTime(2025, 12, 31, 23, 59, 59), virada.DateTime);
    }

    [Fact]
    public async Task Evento_exclusivo_do_fisco_e_recusado_sem_ir_ao_servidor()
    {
        var oficio = new PedidoEvento
        {
            ChaveAcesso = new string('1', 50), Tipo = TipoEventoFiscal.CancelamentoOficio, Justificativa = "Cancelamento pelo fisco municipal",
        };
        // Both ex officio cancellation and cancellation by substitution are refused when the event
        // is built, with or without a motive code.
        Assert.Throws<NotSupportedException>(() => OpenAcNfseNacionalGateway.MontarEvento(oficio));
        Assert.Throws<NotSupportedException>(() => OpenAcNfseNacionalGateway.MontarEvento(
            oficio with { Tipo = TipoEventoFiscal.CancelamentoPorSubstituicao, CodigoMotivo = "1" }));

        // Sem certificado: se o pedido chegasse ao cliente, a falha seria outra.
        var gateway = new OpenAcNfseNacionalGateway(
            new CertificadoService(new DpapiSecretProtector(), new RelogioSistema()), new FiscalEngineOptions());
        // The refusal surfaces as DadosInvalidos with a single LOCAL message rather than an
        // exception.
        var r = await gateway.RegistrarEventoAsync(new ContextoFiscal(Exemplos.Empresa(), null, AmbienteFiscal.Homologacao), oficio);
        Assert.Equal(TipoFalhaFiscal.DadosInvalidos, r.Falha);
        Assert.Equal("LOCAL", Assert.Single(r.Mensagens).Codigo);
    }

    private static ResultadoFiscal<string> Falha(HttpStatusCode status, params string[] codigos)
    {
        var resposta = new NFSeResponse<RespostaConsultaDFe>();
        // StatusHttp is set through reflection rather than a direct assignment.
        typeof(NFSeResponse<RespostaConsultaDFe>).GetProperty(nameof(resposta.StatusHttp))!.SetValue(resposta, status);
        var r = new RespostaConsultaDFe();
        // Each code becomes a server error whose text is "motivo" plus the code, so tests can
        // check messages are carried over one to one.
        r.Erros.AddRange(codigos.Select(c => new MensagemProcessamento { Codigo = c, Mensagem = "motivo " + c }));
        return OpenAcNfseNacionalGateway.Falha<string, RespostaConsultaDFe>(resposta, r);
    }

    [Fact]
    public void Falha_se_classifica_pelo_status_e_pelas_mensagens()
    {
        var limite = Falha(HttpStatusCode.TooManyRequests, "E429");
        // HTTP 429 maps to the daily limit with a one-hour wait before retrying.
        Assert.Equal((TipoFalhaFiscal.LimiteDiarioAtingido, TimeSpan.FromHours(1)), (limite.Falha, limite.AguardarAntesDeRetentar));

        var rejeitada = Falha(HttpStatusCode.BadRequest, "E0003", "E0004");
        Assert.Equal(TipoFalhaFiscal.XmlRejeitado, rejeitada.Falha);
        Assert.Null(rejeitada.AguardarAntesDeRetentar);
        // A 400 is a rejection with no suggested wait, and all server messages are kept in order.
        Assert.Equal([new MensagemFiscal("E0003", "motivo E0003"), new MensagemFiscal("E0004", "motivo E0004")], rejeitada.Mensagens);

        var indisponivel = Falha(HttpStatusCode.ServiceUnavailable, "E0003");
        // 503 means the service is unavailable, yet the server's message is still passed through.
        Assert.Equal((TipoFalhaFiscal.ServicoIndisponivel, "E0003"), (indisponivel.Falha, Assert.Single(indisponivel.Mensagens).Codigo));

        var muda = Falha(HttpStatusCode.InternalServerError);
        // With no server messages, the HTTP status code itself becomes the single message code.
        Assert.Equal((TipoFalhaFiscal.ServicoIndisponivel, "500"), (muda.Falha, Assert.Single(muda.Mensagens).Codigo));
    }
}
