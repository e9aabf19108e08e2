/*
 * Tests the checks that stop an emission before a DPS number is reserved, the normalisation of
 * complementary text, which pending notes are retried, and the preconditions of fiscal events. The
 * discarded SefinFixture parameter only places the class in the "Sefin" collection, so the server
 * URL is set.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Tests.Apoio;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.Tests.Emissao;

[Collection("Sefin")]
public class RegrasEmissaoTests(SefinFixture _) : IDisposable
{
    private readonly InfraTeste _infra = new();
    public void Dispose() => _infra.Dispose();

    [Fact]
    public async Task Pedido_invalido_e_recusado_antes_de_reservar_numero()
    {
        // MeEpp makes the Simples Nacional tributes percentage required for the last emission in
        // this test.
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj(), ajustar: e => e.OpcaoSimplesNacional = OpcaoSimplesNacional.MeEpp);
        var emissao = _infra.Get<EmissaoService>();
        PedidoEmissao Pedido(decimal valor, DateOnly? competencia = null) => new()
            { EmpresaId = c.Empresa.Id, ServicoFavoritoId = c.Servico.Id, Valor = valor, Competencia = competencia, Discriminacao = "", InformacoesComplementares = "" };

        Assert.Equal("Valor inválido", (await emissao.EmitirAsync(Pedido(0))).Mensagem.Titulo);
        Assert.Equal("Valor inválido", (await emissao.PreverAsync(Pedido(-1))).Mensagem.Titulo);
        // An unknown favourite service throws instead of returning a message.
        await Assert.ThrowsAsync<InvalidOperationException>(() => emissao.EmitirAsync(Pedido(10) with { ServicoFavoritoId = Guid.NewGuid() }));

        await using var db = _infra.Db();
        await db.ServicosFavoritos.ExecuteUpdateAsync(s => s.SetProperty(x => x.RequerRevisaoIbsCbs, true));
        // With RequerRevisaoIbsCbs set, a December 2026 competency still previews, while January
        // 2027 is blocked on emission.
        Assert.Null((await emissao.PreverAsync(Pedido(10, new DateOnly(2026, 12, 1)))).Mensagem);
        Assert.Equal("Serviço aguardando revisão do escritório", (await emissao.EmitirAsync(Pedido(10, new DateOnly(2027, 1, 1)))).Mensagem.Titulo);

        await db.ServicosFavoritos.ExecuteUpdateAsync(s => s.SetProperty(x => x.RequerRevisaoIbsCbs, false).SetProperty(x => x.RegraTributariaJson, "{}"));
        // An empty rule lacks PercentualTotalTributosSimples. After all these refusals the series
        // counter must still be 0.
        Assert.Equal("Falta o % de tributos do Simples Nacional", (await emissao.EmitirAsync(Pedido(10))).Mensagem.Titulo);
        Assert.Equal(0, (await db.SeriesDps.SingleAsync()).UltimoNumero);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(" \r\n ", null)]
    [InlineData("  a   b \r\n\r\n c ", "a b | c")]
    public void Observacoes_sao_normalizadas(string? texto, string? esperado)
        => Assert.Equal(esperado, EmissaoService.NormalizarObservacoes(texto));

    [Fact]
    public void Observacoes_longas_sao_cortadas()
        => Assert.Equal(EmissaoService.MaximoObservacoes, EmissaoService.NormalizarObservacoes(new string('x', 2500))!.Length);

    [Fact]
    public async Task Pendentes_retentadas_sao_as_sem_resposta_e_as_prontas_ha_mais_de_dois_minutos()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        // Builds notes whose DPS Ids the server never received.
        NotaEmitida Nota(StatusTransmissao status, long numero) => new()
        {
            EmpresaId = c.Empresa.Id, StatusTransmissao = status,
            IdDps = $"DPS35503082707070700001600090000000000000000{numero:00}", NumeroDps = numero, SerieDps = "900",
        };
        await using var db = _infra.Db();
        db.NotasEmitidas.AddRange(Nota(StatusTransmissao.PendenteComunicacao, 1), Nota(StatusTransmissao.ProntaParaEnvio, 2),
            Nota(StatusTransmissao.ProntaParaEnvio, 3), Nota(StatusTransmissao.Rejeitada, 4));
        await db.SaveChangesAsync();
        // Notes 2 and 4 are backdated five minutes, and note 3 stays recent.
        await db.NotasEmitidas.Where(n => n.NumeroDps == 2 || n.NumeroDps == 4)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.CriadoEmUtc, DateTime.UtcNow.AddMinutes(-5)));

        // O governo não conhece nenhuma dessas DPS: as retentadas fecham como rejeitadas.
        Assert.Equal(0, await _infra.Get<EmissaoService>().ResolverPendentesAsync(c.Empresa.Id));

        var status = await db.NotasEmitidas.AsNoTracking().OrderBy(n => n.NumeroDps).Select(n => new { n.StatusTransmissao, n.UltimaMensagemRejeicao }).ToListAsync();
        // Notes 1 (pending) and 2 (ready for more than two minutes) are retried and closed as
        // Rejeitada. Note 3 is too recent, and note 4 was already rejected and keeps a null
        // message. The 0 returned means none was authorised.
        Assert.Equal([StatusTransmissao.Rejeitada, StatusTransmissao.Rejeitada, StatusTransmissao.ProntaParaEnvio, StatusTransmissao.Rejeitada],
            status.Select(s => s.StatusTransmissao));
        Assert.All(status.Take(2), s => Assert.StartsWith("A DPS não chegou ao governo", s.UltimaMensagemRejeicao));
        Assert.Null(status[3].UltimaMensagemRejeicao);
    }

    [Fact]
    public async Task Evento_exige_nota_autorizada_e_justificativa_na_rejeicao()
    {
        var c = await Cenario.CriarAsync(_infra, Cenario.NovoCnpj());
        await using var db = _infra.Db();
        var semChave = new NotaEmitida { EmpresaId = c.Empresa.Id, IdDps = "DPS-sem-chave", StatusTransmissao = StatusTransmissao.PendenteComunicacao };
        var tomada = new NotaTomada { EmpresaId = c.Empresa.Id, ChaveAcesso = new string('1', 50), Nsu = 3 };
        db.AddRange(semChave, tomada);
        await db.SaveChangesAsync();
        var eventos = _infra.Get<EventosService>();

        Assert.Equal("Nota sem chave de acesso", (await eventos.CancelarAsync(semChave.Id, "1", "Emitida para o cliente errado"))!.Titulo);
        Assert.Equal("Justificativa curta", (await eventos.ManifestarAsync(tomada.Id, false, "1", null))!.Titulo);
        // A NotaTomada id is not an emitted note, so cancelling it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => eventos.CancelarAsync(tomada.Id, "1", "Emitida para o cliente errado"));
        // None of the refused requests recorded an event.
        Assert.Empty(db.EventosFiscais);
    }
}
