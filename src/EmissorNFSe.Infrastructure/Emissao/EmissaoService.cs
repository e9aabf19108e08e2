using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Services;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.FiscalEngine.OpenAc;
using EmissorNFSe.FiscalEngine.Xml;
using EmissorNFSe.Infrastructure.Adn;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Documentos;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
namespace EmissorNFSe.Infrastructure.Emissao;

/// <summary>O orquestrador de emissão — o caminho pelo qual uma NFS-e vira autorizada ou rejeitada.
///
/// A nota é gravada como pronta para envio antes da transmissão; quando a resposta do governo não volta, a consulta por ID de DPS descobre se o governo chegou a registrar a nota.</summary>
public sealed class EmissaoService
{
    private readonly IDbContextFactory<EmissorDbContext> _fabrica;

    private readonly INfseNacionalGateway _gateway;

    private readonly ICertificadoService _certificados;

    private readonly ArmazenamentoDocumentos _armazenamento;

    private readonly FiscalErrorTranslator _tradutor;

    private readonly IRelogio _relogio;

    private readonly AccountingSyncService? _malote;

    /// <summary>Teto, em caracteres, das informações complementares normalizadas.</summary>
    public const int MaximoObservacoes = 2000;

    /// <summary>A partir desta competência, serviço importado que ainda aguarda revisão de IBS/CBS não pode ser emitido.</summary>
    public static readonly DateOnly InicioObrigatoriedadeIbsCbs = new DateOnly(2027, 1, 1);

    /// <param name="fabrica">Fábrica de contextos do banco — um contexto por operação.</param>
    /// <param name="gateway">A API de DPS/SEFIN do governo.</param>
    /// <param name="certificados">A chave A1 da empresa — a assinatura e o mTLS nascem dela.</param>
    /// <param name="armazenamento">O acervo da empresa onde XML/PDF ficam.</param>
    /// <param name="tradutor">A conversão do alfabeto do governo em mensagem para a pessoa.</param>
    /// <param name="relogio">O relógio injetado — competência e data de emissão dependem de "agora".</param>
    /// <param name="malote">Sincronização com o escritório, acordada após cada autorização; opcional.</param>
    public EmissaoService(IDbContextFactory<EmissorDbContext> fabrica, INfseNacionalGateway gateway, ICertificadoService certificados, ArmazenamentoDocumentos armazenamento, FiscalErrorTranslator tradutor, IRelogio relogio, AccountingSyncService? malote = null)
    {
        _fabrica = fabrica;
        _gateway = gateway;
        _certificados = certificados;
        _armazenamento = armazenamento;
        _tradutor = tradutor;
        _relogio = relogio;
        _malote = malote;
    }

    /// <summary>Normaliza o texto de observações: em cada linha os espaços repetidos viram um só, linhas vazias somem e as restantes são unidas por " | ".</summary>
    /// <returns>O texto inteiro, até <see cref="MaximoObservacoes"/> caracteres; <c>null</c> quando não sobra nada (vazio ou só espaço em branco).</returns>
    public static string? NormalizarObservacoes(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) { return null; }
        // Only spaces are collapsed. Tabs and other whitespace stay inside a line. Example: "  a
        // b \r\n\r\n c " yields "a b | c".
        IEnumerable<string> linhas = texto
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n')
            .Select(l => string.Join(' ', l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Where(l => l.Length > 0);
        string juntas = string.Join(" | ", linhas);
        // The cut is a plain character slice at 2000, so it can end partway through a " | "
        // separator.
        return juntas.Length <= MaximoObservacoes ? juntas : juntas[..MaximoObservacoes];
    }

    /// <summary>Fuso civil da emissão — Brasília.</summary>
    private static readonly TimeZoneInfo Brasilia = FusoBrasilia();

    /// <summary>
    /// This is shared by preview and emission so both refuse the same requests. It returns null
    /// when the request may proceed.
    /// </summary>
    private ResultadoEmissao? ValidarAntesDeEnviar(PedidoEmissao pedido, Empresa empresa, ServicoFavorito servico)
    {
        if (pedido.Valor <= 0)
        {
            return Falha("Valor inválido", "O valor do serviço precisa ser maior que zero.", "Informe o valor da nota.");
        }

        // Today's date is used here rather than the first of the month. The threshold is itself a
        // first-of-month date, so the comparison gives the same result either way.
        DateOnly competencia = pedido.Competencia ?? DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(_relogio.UtcAgora, Brasilia));
        if (servico.RequerRevisaoIbsCbs && competencia >= InicioObrigatoriedadeIbsCbs)
        {
            return Falha("Serviço aguardando revisão do escritório",
                $"A partir de {InicioObrigatoriedadeIbsCbs:MM/yyyy} a nota precisa informar IBS/CBS, e este serviço (importado de nota antiga, layout 1.00) ainda não foi revisado.",
                "Peça ao escritório para revisar o serviço em \"Serviços favoritos\".",
                contador: true);
        }

        if (empresa.OpcaoSimplesNacional == OpcaoSimplesNacional.MeEpp)
        {
            // The tax rule JSON is parsed only for ME/EPP companies. Other regimes never read it
            // here.
            RegraTributaria regra = RegraTributaria.FromJson(servico.RegraTributariaJson);
            if (regra.PercentualTotalTributosSimples is null)
            {
                return Falha("Falta o % de tributos do Simples Nacional",
                    $"A empresa é ME/EPP do Simples Nacional e o serviço \"{servico.Apelido}\" não tem o percentual aproximado de tributos do Simples (pTotTribSN). O governo recusa a nota sem ele (E0712).",
                    "Peça ao escritório para informar o percentual em \"Serviços favoritos\" → \"Tributos aproximados\".",
                    contador: true);
            }
        }

        return null;
    }

    /// <summary>Monta a DPS e gera o PDF de prévia para conferência, sem reservar número, assinar nem transmitir.</summary>
    /// <param name="ct">Cancelamento.</param>
    public async Task<ResultadoPrevia> PreverAsync(PedidoEmissao pedido, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        await using EmissorDbContext db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        Empresa empresa = await db.Empresas.AsNoTracking().SingleAsync(e => e.Id == pedido.EmpresaId, ct).ConfigureAwait(false);
        ServicoFavorito servico = await db.ServicosFavoritos.AsNoTracking().SingleAsync(s => s.Id == pedido.ServicoFavoritoId && s.EmpresaId == empresa.Id, ct).ConfigureAwait(false);
        Tomador? tomador = pedido.TomadorId is { } tid ? await db.Tomadores.AsNoTracking().SingleAsync(t => t.Id == tid && t.EmpresaId == empresa.Id, ct).ConfigureAwait(false) : null;

        ResultadoEmissao? invalido = ValidarAntesDeEnviar(pedido, empresa, servico);
        if (invalido is not null)
        {
            // Validation failures come back as a message in the preview result, not as an
            // exception.
            return new ResultadoPrevia(null, invalido.Mensagem);
        }

        SerieDps? previaSerie = await db.SeriesDps.AsNoTracking()
            .Where(s => s.EmpresaId == empresa.Id && s.Ativa).OrderBy(s => s.CriadoEmUtc).FirstOrDefaultAsync(ct).ConfigureAwait(false);

        DateTime agora = _relogio.UtcAgora;
        DateOnly hoje = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(agora, Brasilia));
        DateOnly competencia = pedido.Competencia ?? new DateOnly(hoje.Year, hoje.Month, 1);

        // The number shown is the series' last number plus one, but it is not reserved. A
        // concurrent emission can take it, so the real note may get a different number. With no
        // active series the preview uses series "1" and number 1.
        DpsParaEmissao dps = new()
        {
            Serie = previaSerie?.Serie ?? "1",
            NumeroDps = (previaSerie?.UltimoNumero ?? 0) + 1,
            Competencia = competencia,
            DataHoraEmissaoUtc = agora,
            Servico = servico,
            Tomador = tomador,
            ValorServico = pedido.Valor,
            ValorDescontoIncondicionado = pedido.DescontoIncondicionado,
            Discriminacao = DiscriminacaoTemplate.Aplicar(
                string.IsNullOrWhiteSpace(pedido.Discriminacao) ? servico.DescricaoModelo : pedido.Discriminacao,
                hoje,
                competencia),
            InformacoesComplementares = NormalizarObservacoes(pedido.InformacoesComplementares),
            ChaveSubstituida = pedido.ChaveSubstituida,
        };

        try
        {
            string xml = PreviaDps.MontarXml(empresa, empresa.Ambiente, dps);
            // SpecifyKind is needed because a DateTimeOffset built from an Unspecified DateTime
            // takes the machine's local offset, not zero.
            DateTimeOffset emitidaEm = TimeZoneInfo.ConvertTime(new DateTimeOffset(DateTime.SpecifyKind(agora, DateTimeKind.Utc)), Brasilia);
            return new ResultadoPrevia(DanfseLocal.GerarPrevia(xml, empresa, emitidaEm), null);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or FormatException or InvalidOperationException or System.Xml.XmlException)
        {
            // The exception message is carried as the technical detail of the friendly message.
            return new ResultadoPrevia(null, new MensagemAmigavel("Não foi possível montar a prévia", "Algum dado da nota não pôde ser montado no formato do governo.", "Confira cliente, serviço e valor. Se persistir, fale com o escritório.", ex.Message));
        }
    }

    /// <summary>Roda o ciclo completo de emissão — validação, numeração, transmissão e gravação do resultado — num único contexto do banco.</summary>
    /// <param name="ct">Cancelamento.</param>
    public async Task<ResultadoEmissao> EmitirAsync(PedidoEmissao pedido, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        // Repeating the value check here rejects a non-positive amount before any database context
        // is opened.
        if (pedido.Valor <= 0)
        {
            return Falha("Valor inválido", "O valor do serviço precisa ser maior que zero.", "Informe o valor da nota.");
        }

        await using EmissorDbContext db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        Empresa empresa = await db.Empresas.SingleAsync(e => e.Id == pedido.EmpresaId, ct).ConfigureAwait(false);
        // Filtering by EmpresaId makes SingleAsync throw when the service belongs to another
        // company, not just when it is missing.
        ServicoFavorito servico = await db.ServicosFavoritos.SingleAsync(s => s.Id == pedido.ServicoFavoritoId && s.EmpresaId == empresa.Id, ct).ConfigureAwait(false);
        Tomador? tomador = pedido.TomadorId is { } tid ? await db.Tomadores.SingleAsync(t => t.Id == tid && t.EmpresaId == empresa.Id, ct).ConfigureAwait(false) : null;

        ResultadoEmissao? invalido = ValidarAntesDeEnviar(pedido, empresa, servico);
        if (invalido is not null)
        {
            return invalido;
        }

        // Among the company's principal certificates, the one valid the longest is used.
        CertificadoDigital? certificado = await db.Certificados
            .Where(c => c.EmpresaId == empresa.Id && c.Principal)
            .OrderByDescending(c => c.ValidoAteUtc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // This check runs before any number is reserved, so a missing or unusable certificate
        // consumes no numbering.
        if (certificado is null || _certificados.VerificarDisponibilidade(certificado) != DisponibilidadeCertificado.Disponivel)
        {
            return new ResultadoEmissao(false, false, null, _tradutor.Traduzir(TipoFalhaFiscal.CertificadoInvalido, []));
        }

        SerieDps? serie = await db.SeriesDps
            .Where(s => s.EmpresaId == empresa.Id && s.Ativa)
            .OrderBy(s => s.CriadoEmUtc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (serie is null)
        {
            return Falha("Série da DPS não configurada", "A empresa não tem série de numeração ativa.", "Peça ao escritório para concluir a configuração inicial.", contador: true);
        }

        // Recupera pendências antigas antes de consumir numeração nova.
        await ResolverPendentesAsync(empresa.Id, ct).ConfigureAwait(false);

        DateTime agora = _relogio.UtcAgora;
        DateOnly hoje = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(agora, Brasilia));
        string discriminacao = DiscriminacaoTemplate.Aplicar(
            string.IsNullOrWhiteSpace(pedido.Discriminacao) ? servico.DescricaoModelo : pedido.Discriminacao,
            hoje,
            pedido.Competencia ?? new DateOnly(hoje.Year, hoje.Month, 1));
        string? observacoes = NormalizarObservacoes(pedido.InformacoesComplementares);

        long numero = await new NumeracaoDpsRepository(db).ReservarProximoNumeroAsync(serie.Id, ct).ConfigureAwait(false);
        // The DPS identifier is built from the municipality, the company's federal document, the
        // series and the just-reserved number. Recovery later looks the note up by this value
        // alone.
        string idDps = IdentificadorDps.Montar(empresa.CodigoMunicipioEmissor, DocumentoFederal.Parse(empresa.Documento), serie.Serie, numero);

        NotaEmitida nota = new()
        {
            EmpresaId = empresa.Id,
            Origem = OrigemDocumento.Emitida,
            StatusTransmissao = StatusTransmissao.ProntaParaEnvio,
            Ambiente = empresa.Ambiente,
            IdDps = idDps,
            SerieDps = serie.Serie,
            NumeroDps = numero,
            ProcessoEmissao = ProcessoEmissao.ViaContribuinte,
            DataEmissaoUtc = agora,
            Competencia = pedido.Competencia ?? new DateOnly(hoje.Year, hoje.Month, 1),
            PrestadorDocumento = empresa.Documento,
            PrestadorNome = empresa.RazaoSocial,
            TomadorDocumento = tomador?.Documento,
            TomadorNome = tomador?.Nome,
            TomadorId = tomador?.Id,
            ServicoFavoritoId = servico.Id,
            CodigoTributacaoNacional = servico.CodigoTributacaoNacional,
            DescricaoServico = discriminacao,
            ValorServico = pedido.Valor,
            ValorDescontos = pedido.DescontoIncondicionado,
            ChaveSubstituida = pedido.ChaveSubstituida,
            InformacoesComplementares = observacoes,
        };
        db.NotasEmitidas.Add(nota);
        // Saving as ProntaParaEnvio before transmitting is what makes a crash or lost reply
        // recoverable. The row exists even if the process dies mid-send. ResolverPendentesAsync
        // picks it up once it is more than two minutes old.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        ContextoFiscal contexto = new(empresa, certificado, empresa.Ambiente);
        DpsParaEmissao dps = new()
        {
            Serie = serie.Serie,
            NumeroDps = numero,
            Competencia = nota.Competencia,
            DataHoraEmissaoUtc = agora,
            Servico = servico,
            Tomador = tomador,
            ValorServico = pedido.Valor,
            ValorDescontoIncondicionado = pedido.DescontoIncondicionado,
            Discriminacao = discriminacao,
            InformacoesComplementares = observacoes,
            ChaveSubstituida = pedido.ChaveSubstituida,
        };
        ResultadoFiscal<NfseAutorizada> resultado = await _gateway.EmitirAsync(contexto, dps, ct).ConfigureAwait(false);

        if (resultado.Sucesso && resultado.Valor is not null)
        {
            await FinalizarAutorizadaAsync(db, empresa, nota, resultado.Valor.XmlNfse, contexto, ct).ConfigureAwait(false);
            if (tomador is not null)
            {
                // The tomador is tracked by this context, so the save below persists this
                // timestamp too.
                tomador.UltimaEmissaoUtc = agora;
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // The sync is woken only after the save, so the queued item is already in the database
            // when it runs.
            _malote?.Acordar();
            return new ResultadoEmissao(true, false, nota, null);
        }

        if (resultado.Falha == TipoFalhaFiscal.ServicoIndisponivel)
        {
            // A DPS saiu mas a confirmação não voltou: a consulta pelo ID da DPS descobre se o governo registrou a nota.
            nota.StatusTransmissao = StatusTransmissao.PendenteComunicacao;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            if (await TentarRecuperarAsync(db, empresa, nota, contexto, ct).ConfigureAwait(false))
            {
                _malote?.Acordar();
                return new ResultadoEmissao(true, false, nota, null);
            }

            // The second flag is true only on this path, while the note is still pending. It
            // separates "outcome unknown" from a rejection, which the lookup may have just recorded.
            return new ResultadoEmissao(false, nota.StatusTransmissao == StatusTransmissao.PendenteComunicacao, nota,
                _tradutor.Traduzir(resultado.Falha, resultado.Mensagens));
        }

        nota.StatusTransmissao = StatusTransmissao.Rejeitada;
        // Only the first code is kept as the rejection code, while the message joins all of them
        // as "code: description | ...". If there are no messages, the code is null and the text is
        // empty.
        nota.UltimoCodigoRejeicao = resultado.Mensagens.FirstOrDefault()?.Codigo;
        nota.UltimaMensagemRejeicao = string.Join(" | ", resultado.Mensagens.Select(m => m.Codigo + ": " + m.Descricao));
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return new ResultadoEmissao(false, false, nota, _tradutor.Traduzir(resultado.Falha, resultado.Mensagens));
    }

    /// <summary>Tenta resolver as notas desta empresa em <see cref="StatusTransmissao.PendenteComunicacao"/>, além das que ficaram prontas para envio há mais de dois minutos, consultando o governo pelo ID da DPS.</summary>
    /// <param name="empresaId">Empresa dona das notas.</param>
    /// <param name="ct">Cancelamento.</param>
    /// <returns>Quantas notas foram finalizadas como autorizadas.</returns>
    public async Task<int> ResolverPendentesAsync(Guid empresaId, CancellationToken ct = default)
    {
        await using EmissorDbContext db = await _fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        DateTime limite = _relogio.UtcAgora.AddMinutes(-2);
        // The two-minute margin keeps a note that another emission has just saved, and may still
        // be sending, out of the recovery query. PendenteComunicacao notes are taken regardless of
        // age.
        List<NotaEmitida> pendentes = await db.NotasEmitidas.Where(n => n.EmpresaId == empresaId && (n.StatusTransmissao == StatusTransmissao.PendenteComunicacao || (n.StatusTransmissao == StatusTransmissao.ProntaParaEnvio && n.CriadoEmUtc < limite))).ToListAsync(ct).ConfigureAwait(false);
        if (pendentes.Count == 0)
        {
            return 0;
        }

        Empresa empresa = await db.Empresas.SingleAsync(e => e.Id == empresaId, ct).ConfigureAwait(false);
        CertificadoDigital? certificado = await db.Certificados
            .Where(c => c.EmpresaId == empresaId && c.Principal)
            .OrderByDescending(c => c.ValidoAteUtc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // Without a principal certificate the pending notes are left as they are and reported as
        // zero resolved. Here only existence is checked, not availability.
        if (certificado is null)
        {
            return 0;
        }

        ContextoFiscal contexto = new(empresa, certificado, empresa.Ambiente);
        int resolvidas = 0;
        // The notes are handled one by one in the same context, and each successful recovery is
        // saved before the next query.
        foreach (NotaEmitida nota in pendentes)
        {
            if (await TentarRecuperarAsync(db, empresa, nota, contexto, ct).ConfigureAwait(false))
            {
                resolvidas++;
            }
        }

        return resolvidas;
    }

    /// <summary>Descobre a chave da nota pelo <c>idDps</c>, baixa o XML autorizado e finaliza a nota. Se o governo não registrou a DPS, a nota fica marcada como rejeitada com a orientação de emitir novamente.</summary>
    /// <param name="db">Contexto da etapa atual.</param>
    /// <param name="empresa">Empresa dona do documento.</param>
    /// <param name="nota">Documento a completar com chave, número e totais.</param>
    /// <param name="contexto">Contexto fiscal da chamada, inclusive ambiente e certificado.</param>
    /// <param name="ct">Cancelamento da consulta e da persistência.</param>
    private async Task<bool> TentarRecuperarAsync(EmissorDbContext db, Empresa empresa, NotaEmitida nota, ContextoFiscal contexto, CancellationToken ct)
    {
        ResultadoFiscal<string?> descoberta = await _gateway.ConsultarChavePorIdDpsAsync(contexto, nota.IdDps, ct).ConfigureAwait(false);
        // A failed query leaves the status untouched, so the note is retried on a later pass.
        if (!descoberta.Sucesso)
        {
            return false;
        }

        // A successful query with no key means the government has no record of this DPS. The note
        // is closed as rejected and leaves the recovery set for good.
        if (descoberta.Valor is null)
        {
            nota.StatusTransmissao = StatusTransmissao.Rejeitada;
            nota.UltimaMensagemRejeicao = "A DPS não chegou ao governo (falha de comunicação). Emita novamente.";
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return false;
        }

        ResultadoFiscal<DocumentoDistribuido?> baixado = await _gateway.ConsultarPorChaveAsync(contexto, descoberta.Valor, ct).ConfigureAwait(false);
        // If the download fails, the key is not kept and the status stays as it was. The next pass
        // repeats both queries.
        if (!baixado.Sucesso || baixado.Valor is null)
        {
            return false;
        }

        await FinalizarAutorizadaAsync(db, empresa, nota, baixado.Valor.Xml, contexto, ct).ConfigureAwait(false);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Lê a NFS-e autorizada, preenche a nota com os dados do XML, grava XML e PDF no acervo, enfileira o documento para o escritório e registra a auditoria.</summary>
    /// <param name="xml">XML autorizado da NFS-e.</param>
    private async Task FinalizarAutorizadaAsync(EmissorDbContext db, Empresa empresa, NotaEmitida nota, string xml, ContextoFiscal contexto, CancellationToken ct)
    {
        var lido = NfseXmlReader.Ler(xml);
        // This is the fallback competence when the XML has none: the first day of the note's
        // current competence month.
        DateOnly competenciaNota = new DateOnly(nota.Competencia.Year, nota.Competencia.Month, 1);
        NotaFiscalPreenchimento.Preencher(nota, lido, lido.Competencia ?? competenciaNota);
        nota.StatusTransmissao = StatusTransmissao.Autorizada;
        nota.Situacao = SituacaoNFSe.Autorizada;
        nota.UltimoCodigoRejeicao = null;
        nota.UltimaMensagemRejeicao = null;

        // The folder is computed after Preencher, so it uses whatever competence the note holds
        // once filled from the XML.
        string pasta = ArmazenamentoDocumentos.PastaRelativa(empresa, nota.Competencia, CategoriaDocumento.Emitidas);
        (nota.CaminhoXml, nota.HashXmlSha256) = await _armazenamento.SalvarTextoAsync(pasta, ArmazenamentoDocumentos.NomeArquivoNota(nota.ChaveAcesso, "xml"), xml, ct).ConfigureAwait(false);
        byte[] pdf = DanfseLocal.Gerar(xml);
        nota.CaminhoPdf = await _armazenamento.SalvarBytesAsync(pasta, ArmazenamentoDocumentos.NomeArquivoNota(nota.ChaveAcesso, "pdf"), pdf, ct).ConfigureAwait(false);

        await MaloteEnfileirador.EnfileirarDocumentoAsync(db, empresa.Id, TipoItemMalote.NotaEmitida, nota.Id, nota.ChaveAcesso, nota.Competencia, nota.HashXmlSha256, ct).ConfigureAwait(false);
        // Nothing is saved here. Every caller calls SaveChangesAsync right after, which persists
        // the note, queue item and audit record together.
        db.Auditoria.Add(new RegistroAuditoria
        {
            EmpresaId = empresa.Id,
            Categoria = "Emissao",
            Acao = "Autorizada",
            Descricao = $"NFS-e nº {nota.NumeroNFSe} autorizada — {nota.TomadorNome} — {nota.ValorServico:C}",
            Referencia = nota.ChaveAcesso,
            UsuarioWindows = Environment.UserName,
        });
    }

    /// <summary>Monta um resultado de falha já traduzido em mensagem para a pessoa.</summary>
    private static ResultadoEmissao Falha(string titulo, string explicacao, string fazer, bool contador = false) => new(false, false, null, new MensagemAmigavel(titulo, explicacao, fazer, string.Empty, contador));

    private static TimeZoneInfo FusoBrasilia()
    {
        // If the system lacks this zone ID, a fixed UTC−3 zone with no daylight saving rule is
        // used instead.
        try { return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone("BRT", TimeSpan.FromHours(-3), "BRT", "BRT"); }
    }
}
