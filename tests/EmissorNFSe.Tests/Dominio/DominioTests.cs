/*
 * Unit tests for domain rules that need no database or server: CPF/CNPJ parsing and formatting,
 * the DPS identifier layout, description templates, DPS series suggestion, tax rule JSON,
 * translation of government errors, and how fiscal events and received notes affect situation and
 * totals.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Services;
using EmissorNFSe.Domain.ValueObjects;

namespace EmissorNFSe.Tests.Dominio;

public class DocumentoFederalTests
{
    /// <summary>
    /// Punctuation is stripped for Valor, and the letters of an alphanumeric CNPJ come back in
    /// upper case in the formatted form.
    /// </summary>
    [Theory]
    [InlineData("529.982.247-25", TipoDocumentoFederal.Cpf, "529.982.247-25")]
    [InlineData("11222333000181", TipoDocumentoFederal.Cnpj, "11.222.333/0001-81")]
    [InlineData("12.abc.345/01de-35", TipoDocumentoFederal.Cnpj, "12.ABC.345/01DE-35")]
    public void Aceita_documentos_validos_e_formata(string entrada, TipoDocumentoFederal tipo, string formatado)
    {
        Assert.True(DocumentoFederal.TryParse(entrada, out var doc));
        Assert.Equal(tipo, doc.Tipo);
        Assert.Equal(formatado, doc.Formatado());
        Assert.Equal(DocumentoFederal.Normalizar(entrada), doc.Valor);
    }

    /// <summary>
    /// Every case must fail both ways: TryParse returns false and Parse throws FormatException,
    /// including null.
    /// </summary>
    [Theory]
    [InlineData("529.982.247-24")]   // DV errado
    [InlineData("111.111.111-11")]   // dígitos repetidos
    [InlineData("11222333000182")]
    [InlineData("12ABC34501DE36")]
    [InlineData("12ABC34501DEAB")]   // DV do CNPJ é sempre numérico
    [InlineData("1234")]
    [InlineData(null)]
    public void Recusa_documentos_invalidos(string? entrada)
    {
        Assert.False(DocumentoFederal.TryParse(entrada, out _));
        Assert.Throws<FormatException>(() => DocumentoFederal.Parse(entrada));
    }
}

public class IdentificadorDpsTests
{
    [Fact]
    public void Monta_o_id_de_45_posicoes()
    {
        var id = IdentificadorDps.Montar("3550308", DocumentoFederal.Parse("11.222.333/0001-81"), "900", 42);
        // 45 characters: DPS, the 7-digit municipality, a type digit (2 for a CNPJ), 14 document
        // digits, the series padded to 5 and the number padded to 15.
        Assert.Equal("DPS" + "3550308" + "2" + "11222333000181" + "00900" + "000000000000042", id);
        Assert.Equal(45, id.Length);
        // Index 10 is the type digit right after the municipality, and a CPF gives 1.
        Assert.Equal('1', IdentificadorDps.Montar("3550308", DocumentoFederal.Parse("52998224725"), "1", 1)[10]);
    }

    [Fact]
    public void Recusa_municipio_e_serie_fora_do_leiaute()
    {
        var doc = DocumentoFederal.Parse("11222333000181");
        // A 6-digit municipality code and a 6-character series do not fit the layout.
        Assert.Throws<ArgumentException>(() => IdentificadorDps.Montar("355030", doc, "1", 1));
        Assert.Throws<ArgumentException>(() => IdentificadorDps.Montar("3550308", doc, "123456", 1));
    }
}

public class DiscriminacaoTemplateTests
{
    [Fact]
    public void Troca_as_variaveis_pela_competencia_e_pela_data()
    {
        // The issue date comes before the competency. {COMPETENCIA} becomes 03/2026, {DATA}
        // becomes 05/04/2026 and {MES} becomes the Portuguese month name.
        var texto = DiscriminacaoTemplate.Aplicar("Honorários {COMPETENCIA} ({MES}/{ANO}) emitida {DATA}",
            new DateOnly(2026, 4, 5), new DateOnly(2026, 3, 1));
        Assert.Equal("Honorários 03/2026 (março/2026) emitida 05/04/2026", texto);
        // Each listed variable must disappear when applied alone.
        Assert.All(DiscriminacaoTemplate.Variaveis, v => Assert.DoesNotContain(v,
            DiscriminacaoTemplate.Aplicar(v, new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 1))));
    }
}

public class SerieDpsAdvisorTests
{
    [Fact]
    public void Continua_a_serie_do_aplicativo_do_contribuinte()
    {
        // The series seen through the taxpayer's own process wins over the newer portal series and
        // continues after 120, giving 121.
        var s = SerieDpsAdvisor.Sugerir([
            new SerieObservada("900", ProcessoEmissao.ViaSitePrefeitura, 30, 30, new DateTime(2026, 5, 1)),
            new SerieObservada("5", ProcessoEmissao.ViaContribuinte, 120, 80, new DateTime(2026, 4, 1)),
        ]);
        Assert.Equal(("5", 121L), (s.Serie, s.ProximoNumero));
    }

    [Fact]
    public void Sem_serie_propria_escolhe_uma_900_livre_no_numero_1()
    {
        var s = SerieDpsAdvisor.Sugerir([
            new SerieObservada("00900", ProcessoEmissao.ViaSitePrefeitura, 30, 30, null),
        ]);
        // The observed 00900 counts as 900, so the suggestion moves to 901 starting at 1. With
        // nothing observed it is 900.
        Assert.Equal(("901", 1L), (s.Serie, s.ProximoNumero));
        Assert.Equal("900", SerieDpsAdvisor.Sugerir([]).Serie);
    }
}

public class RegraTributariaTests
{
    [Fact]
    public void Json_vai_e_volta_e_o_iss_retido_vem_do_tipo_de_retencao()
    {
        // Retention type 2 by itself makes IssRetido true. The round trip keeps record equality,
        // and the JSON uses camelCase names.
        var regra = new RegraTributaria { TipoRetencaoIssqn = 2, AliquotaIss = 2.5m, PisCofinsCst = "01" };
        var lida = RegraTributaria.FromJson(regra.ToJson());
        Assert.Equal(regra, lida);
        Assert.True(lida.IssRetido);
        Assert.Contains("\"tipoRetencaoIssqn\":2", regra.ToJson());
        // An empty object and null both read as the default rule.
        Assert.Equal(new RegraTributaria(), RegraTributaria.FromJson("{}"));
        Assert.False(RegraTributaria.FromJson(null).IssRetido);
    }
}

public class FiscalErrorTranslatorTests
{
    [Fact]
    public void Codigo_do_catalogo_do_escritorio_vence()
    {
        var arquivo = Path.GetTempFileName();
        // The catalog file may contain comments and a trailing comma and still load.
        File.WriteAllText(arquivo, """
            { // catálogo editado à mão
              "E0014": { "titulo": "DPS repetida", "explicacao": "Já enviada.", "procurarContador": true },
            }
            """);
        var tradutor = FiscalErrorTranslator.CarregarArquivo(arquivo);
        // Codes match regardless of case, so e0014 finds the E0014 entry even though an unknown
        // code comes first. The detail keeps the code as received.
        var m = tradutor.Traduzir(TipoFalhaFiscal.XmlRejeitado,
            [new MensagemFiscal("X1", "valor inválido"), new MensagemFiscal("e0014", "Conjunto de dados ja existe")]);
        Assert.Equal("DPS repetida", m.Titulo);
        Assert.True(m.ProcurarContador);
        Assert.Contains("e0014 — Conjunto de dados ja existe", m.DetalheTecnico);
    }

    [Fact]
    public void Sem_catalogo_cai_na_falha_e_nas_palavras()
    {
        // Without a catalog, the title comes from the failure type. For rejections and invalid
        // data it comes from words in the message, such as tomador or a schema file, and anything
        // else falls back to the generic refusal.
        var t = new FiscalErrorTranslator();
        Assert.Equal("Sem resposta do governo", t.Traduzir(TipoFalhaFiscal.ServicoIndisponivel, []).Titulo);
        Assert.Equal("Muitas consultas seguidas", t.Traduzir(TipoFalhaFiscal.LimiteDiarioAtingido, []).Titulo);
        Assert.Equal("Certificado digital indisponível", t.Traduzir(TipoFalhaFiscal.CertificadoInvalido, []).Titulo);
        Assert.Equal("Dados do cliente (tomador)",
            t.Traduzir(TipoFalhaFiscal.XmlRejeitado, [new MensagemFiscal("E1", "CNPJ do tomador inválido")]).Titulo);
        Assert.Equal("Instalação incompleta", t.Traduzir(TipoFalhaFiscal.DadosInvalidos,
            [new MensagemFiscal("XSD", "O schema não encontrou o arquivo C:\\app\\Schemas\\DPS.xsd")]).Titulo);
        Assert.Equal("Nota recusada pelo governo",
            t.Traduzir(TipoFalhaFiscal.XmlRejeitado, [new MensagemFiscal("E9", "Falha geral")]).Titulo);
    }
}

public class EfeitoDeEventosTests
{
    /// <summary>
    /// CancelamentoIndeferido returns the note to Autorizada. ConfirmacaoTomador maps to null and
    /// leaves the situation unchanged.
    /// </summary>
    [Theory]
    [InlineData(TipoEventoFiscal.Cancelamento, SituacaoNFSe.Cancelada)]
    [InlineData(TipoEventoFiscal.CancelamentoPorSubstituicao, SituacaoNFSe.Substituida)]
    [InlineData(TipoEventoFiscal.SolicitacaoAnaliseCancelamento, SituacaoNFSe.CancelamentoEmAnalise)]
    [InlineData(TipoEventoFiscal.CancelamentoIndeferido, SituacaoNFSe.Autorizada)]
    [InlineData(TipoEventoFiscal.BloqueioOficio, SituacaoNFSe.Bloqueada)]
    [InlineData(TipoEventoFiscal.ConfirmacaoTomador, null)]
    public void Evento_muda_a_situacao_da_nota(TipoEventoFiscal tipo, SituacaoNFSe? esperada)
        => Assert.Equal(esperada, new EventoFiscal { Tipo = tipo }.EfeitoSobreSituacao);

    [Fact]
    public void So_autorizada_ou_em_analise_e_escrituravel_e_retencoes_somam()
    {
        var nota = new NotaTomada { ValorIssRetido = 10m, ValorIrrfRetido = 15m, ValorPisRetido = 6.5m };
        // 10 + 15 + 6.5 = 31.5. A new note is bookable and has retention until it is set to
        // Cancelada.
        Assert.Equal(31.5m, nota.TotalRetido);
        Assert.True(nota.Escrituravel && nota.PossuiRetencao);
        nota.Situacao = SituacaoNFSe.Cancelada;
        Assert.False(nota.Escrituravel);
    }
}
