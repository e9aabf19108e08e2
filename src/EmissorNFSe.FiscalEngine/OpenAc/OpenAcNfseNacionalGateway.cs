/*
 * Sends service-invoice declarations (DPS) and taxpayer events to the national NFS-e web services
 * through the OpenAC.Net client, and queries and downloads documents, events and the DANFSe PDF.
 * Each public method hands a lambda to Executar, which builds and configures a new client, applies
 * a request timeout and turns exceptions into ResultadoFiscal errors. Inside the lambda,
 * successful responses become Ok results, and rejected ones go through Falha, which picks the
 * failure kind from the HTTP status and the returned messages. Request and response XML are kept
 * in the result where the response provides them. For an imported A1 certificate, the PFX bytes
 * are zeroed after every call.
 */
using System.Globalization;
using System.Net;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.FiscalEngine.Xml;
using OpenAC.Net.NFSe.Nacional;
using OpenAC.Net.NFSe.Nacional.Common.Model;
using OpenAC.Net.NFSe.Nacional.Common.Types;
#nullable enable

namespace EmissorNFSe.FiscalEngine.OpenAc;

/// <summary>
/// Gateway OpenAC.Net. Stateless: cada chamada cria um <see cref="OpenNFSeNacional"/>
/// próprio. O certificado A1 é recarregado a cada uso e os bytes do PFX passam por
/// <c>CryptographicOperations.ZeroMemory</c> ao sair do escopo.
/// </summary>
public sealed class OpenAcNfseNacionalGateway : INfseNacionalGateway
{
    /// <summary>
    /// Identifica o aplicativo na versão do layout.
    /// </summary>
    public const string VersaoAplicacao = "EmissorNFSe/0.2";

    /// <summary>
    /// Used only in Configurar, to load the PFX and password when the certificate is an imported
    /// A1.
    /// </summary>
    private readonly ICertificadoService _certificados;
    /// <summary>
    /// Supplies the request timeout, whether schemas are validated, and the schema folder for each
    /// environment and document date.
    /// </summary>
    private readonly FiscalEngineOptions _opcoes;

    public OpenAcNfseNacionalGateway(
        ICertificadoService certificados, FiscalEngineOptions opcoes)
    {
        _certificados = certificados;
        _opcoes = opcoes;
    }

    // ---------------------------------------------------------------------
    // Emissão
    // ---------------------------------------------------------------------
    public async Task<ResultadoFiscal<NfseAutorizada>> EmitirAsync(
        ContextoFiscal contexto, DpsParaEmissao dps, CancellationToken ct = default)
    {
        // Mapping runs before any network call, so bad input fails locally and never reaches the
        // web service.
        OpenAC.Net.NFSe.Nacional.Common.Model.Dps dpsOpenAc;
        try
        {
            dpsOpenAc = DpsMapper.Montar(
                contexto.Empresa, contexto.Ambiente, dps, VersaoAplicacao);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or FormatException
                or InvalidOperationException)
        {
            // Mapping exceptions of these four types are reported as DadosInvalidos under code
            // LOCAL, with no XML attached; any other exception type propagates to the caller.
            return ResultadoFiscal<NfseAutorizada>.Erro(TipoFalhaFiscal.DadosInvalidos,
                [new MensagemFiscal("LOCAL", ex.Message)]);
        }

        // The issue date is passed so that Configurar can ask PastaSchemas for the schema folder
        // matching the document's date.
        return await Executar(contexto, dpsOpenAc.Informacoes.DhEmissao.Date, async (cliente, ct) =>
        {
            NFSeResponse<RespostaEnvioDps> resp = await cliente
                .EnviarAsync(dpsOpenAc, ct)
                .ConfigureAwait(false);

            RespostaEnvioDps? r = resp.Resultado;
            // Authorization counts only when the call succeeded and a non-empty access key came
            // back; anything else is classified by Falha.
            if (resp.Sucesso && r is not null &&
                !string.IsNullOrEmpty(r.ChaveAcesso))
            {
                // When the response omits them, the invoice number falls back to an empty string
                // and the DPS Id falls back to the locally built one. The XML falls back first to
                // the returned response XML, then to an empty string.
                return ResultadoFiscal<NfseAutorizada>.Ok(
                    new NfseAutorizada(
                        r.ChaveAcesso,
                        r.NFSe?.Informacoes?.NumeroNFSe.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                        r.IdDps ?? dpsOpenAc.Informacoes.Id,
                        r.DataHoraProcessamento.UtcDateTime,
                        r.XmlNFSe ?? resp.XmlRetorno ?? string.Empty),
                    resp.XmlEnvio, resp.XmlRetorno);
            }

            return Falha<NfseAutorizada, RespostaEnvioDps>(resp, r);
        }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------------
    // Consultas no Sefin
    // ---------------------------------------------------------------------

    /// <summary>
    /// Descobre a chave de quem já transmitiu uma DPS, a partir do identificador
    /// da própria DPS. Útil para reconciliar pedidos cujo retorno se perdeu.
    /// </summary>
    public Task<ResultadoFiscal<string>> ConsultarChavePorIdDpsAsync(
        ContextoFiscal contexto, string idDps, CancellationToken ct = default) =>
        Executar<string>(contexto, async (cliente, ct) =>
        {
            // Looks up the access key assigned to a DPS Id.
            NFSeResponse<RespostaConsultaChaveDps> resp =
                await cliente.ConsultaChaveDpsAsync(idDps, ct).ConfigureAwait(false);

            // A successful response with an empty key is not an Ok result; it falls through to the
            // 404 check and then to Falha.
            if (resp.Sucesso && resp.Resultado?.Chave?.Length > 0)
            {
                return ResultadoFiscal<string>.Ok(resp.Resultado.Chave, resp.XmlEnvio, resp.XmlRetorno);
            }

            // O portal devolve 404 quando a DPS nunca foi processada — o que não é erro.
            if (resp.StatusHttp == HttpStatusCode.NotFound)
            {
                // A 404 yields an Ok result with a null key and no XML, so callers must check for
                // null rather than for an error.
                return ResultadoFiscal<string>.Ok(null, null, null);
            }

            return Falha<string, RespostaConsultaChaveDps>(resp, resp.Resultado);
        }, ct);

    /// <summary>Verifica se uma DPS já está na base do ADN, autorizada ou não.</summary>
    public Task<ResultadoFiscal<bool>> ExisteDpsAsync(
        ContextoFiscal contexto, string idDps, CancellationToken ct = default) =>
        Executar<bool>(contexto, async (cliente, ct) =>
        {
            // The client returns a plain boolean here, so there is no response XML to keep and no
            // Falha path; exceptions are handled by Executar.
            bool existe = await cliente.ConsultaExisteDpsAsync(idDps, ct)
                .ConfigureAwait(false);
            return ResultadoFiscal<bool>.Ok(existe, null, null);
        }, ct);

    // ---------------------------------------------------------------------
    // API de Distribuição Nacional (ADN)
    // ---------------------------------------------------------------------
    public Task<ResultadoFiscal<DocumentoDistribuido?>> ConsultarPorChaveAsync(
        ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default) =>
        Executar<DocumentoDistribuido?>(contexto, async (cliente, ct) =>
        {
            // A 404 means the key is unknown and gives Ok(null), with the exchanged XML kept.
            NFSeResponse<RespostaConsultaDFe> resp =
                await cliente.ConsultaChaveAsync(chaveAcesso, ct).ConfigureAwait(false);

            if (resp.StatusHttp == HttpStatusCode.NotFound)
            {
                return ResultadoFiscal<DocumentoDistribuido?>.Ok(null, resp.XmlEnvio, resp.XmlRetorno);
            }

            if (!resp.Sucesso)
            {
                return Falha<DocumentoDistribuido?, RespostaConsultaDFe>(resp, resp.Resultado);
            }

            // The lot can hold events as well as the invoice. Only the first entry classified as
            // Nfse is returned, and doc is null when there is none.
            DocumentoDistribuido? doc = resp.Resultado?.Lote?
                .Select(Converter)
                .FirstOrDefault(d => d.Tipo == TipoDocumentoDistribuido.Nfse);

            return ResultadoFiscal<DocumentoDistribuido?>.Ok(doc, resp.XmlEnvio, resp.XmlRetorno);
        }, ct);

    public Task<ResultadoFiscal<LoteDistribuicao>> DistribuirPorNsuAsync(
        ContextoFiscal contexto, long ultimoNsu, string? documentoConsulta,
        CancellationToken ct = default) =>
        Executar<LoteDistribuicao>(contexto, async (cliente, ct) =>
        {
            // checked makes an NSU above int.MaxValue throw OverflowException, which Executar's
            // last catch reports as a ServicoIndisponivel failure.
            NFSeResponse<RespostaConsultaDFe> resp = await cliente.ConsultaNsuAsync(
                checked((int)ultimoNsu), documentoConsulta ?? string.Empty, ct)
                .ConfigureAwait(false);

            RespostaConsultaDFe? r = resp.Resultado;

            // An empty 404 is only accepted when the status is not DocumentosLocalizados. The
            // cursor then stays at ultimoNsu and the lot is empty.
            if (r is null ||
                r.StatusProcessamento != StatusProcessamentoDistribuicao.DocumentosLocalizados)
            {
                if (resp.StatusHttp == HttpStatusCode.NotFound &&
                    !(r?.Erros?.Count > 0))
                {
                    // 404 sem erros = base atualizada; tratamos como lote vazio.
                    return ResultadoFiscal<LoteDistribuicao>.Ok(
                        new LoteDistribuicao([], ultimoNsu, false),
                        resp.XmlEnvio, resp.XmlRetorno);
                }
            }

            // && binds tighter than ||: the call fails when the response was unsuccessful, or when
            // a parsed result reports status Erro.
            if (!resp.Sucesso || r is not null &&
                r.StatusProcessamento == StatusProcessamentoDistribuicao.Erro)
            {
                return Falha<LoteDistribuicao, RespostaConsultaDFe>(resp, r);
            }

            // Keeps only entries above the cursor, sorted by NSU. For example, with ultimoNsu 10
            // and lot NSUs 12, 9 and 11, documents become 11 and 12.
            var documentos = (r?.Lote ?? [])
                .Select(Converter)
                .Where(d => d.Nsu > ultimoNsu)
                .OrderBy(d => d.Nsu)
                .ToList();

            // In that example the new cursor is 12 and the flag is true. With no newer entries,
            // the cursor stays 10 and the flag is false.
            long novoUltimo = documentos.Count > 0 ? documentos[^1].Nsu : ultimoNsu;
            return ResultadoFiscal<LoteDistribuicao>.Ok(
                new LoteDistribuicao(documentos, novoUltimo, documentos.Count > 0),
                resp.XmlEnvio, resp.XmlRetorno);
        }, ct);

    /// <summary>
    /// Uses the same per-key query as ConsultarPorChaveAsync, but collects the lot's events instead
    /// of the invoice.
    /// </summary>
    public Task<ResultadoFiscal<IReadOnlyList<EventoDistribuido>>> ConsultarEventosAsync(
        ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default) =>
        Executar<IReadOnlyList<EventoDistribuido>>(contexto, async (cliente, ct) =>
        {
            NFSeResponse<RespostaConsultaDFe> resp = await cliente
                .ConsultaChaveAsync(chaveAcesso, ct).ConfigureAwait(false);

            // A 404 is treated as a key with no events, giving an empty list with no XML.
            if (resp.StatusHttp == HttpStatusCode.NotFound)
            {
                return ResultadoFiscal<IReadOnlyList<EventoDistribuido>>.Ok(
                    Array.Empty<EventoDistribuido>(), null, null);
            }

            if (!resp.Sucesso)
            {
                return Falha<IReadOnlyList<EventoDistribuido>, RespostaConsultaDFe>(resp, resp.Resultado);
            }

            var eventos = new List<EventoDistribuido>();
            foreach (var d in resp.Resultado?.Lote ?? [])
            {
                // Entries that are not events, or that carry no XML, are skipped.
                if (d.TipoDocumento != TipoDocumento.Evento || string.IsNullOrEmpty(d.ArquivoXml))
                {
                    continue;
                }

                // Preferimos o que veio da classificação do ADN; o XML é o plano B.
                NfseLida? lida = TentarLer(d.ArquivoXml);
                // If neither the ADN classification nor the parsed XML yields a known event type,
                // the entry is dropped.
                TipoEventoFiscal? tipo = ConversoresOpenAc.Evento(d.TipoEvento) ?? lida?.TipoEvento;
                if (tipo is null)
                {
                    continue;
                }

                // The requested key is used when the entry has none, and the sequence number
                // defaults to 1 when the XML could not be read.
                eventos.Add(new EventoDistribuido(
                    d.ChaveAcesso ?? chaveAcesso, tipo.Value,
                    lida?.NumeroSequencialEvento ?? 1,
                    d.DataHoraRecebimento.UtcDateTime,
                    d.ArquivoXml));
            }

            return ResultadoFiscal<IReadOnlyList<EventoDistribuido>>.Ok(
                eventos, resp.XmlEnvio, resp.XmlRetorno);
        }, ct);

    // ---------------------------------------------------------------------
    // Eventos do contribuinte
    // ---------------------------------------------------------------------
    public async Task<ResultadoFiscal<EventoRegistrado>> RegistrarEventoAsync(
        ContextoFiscal contexto, PedidoEvento pedido, CancellationToken ct = default)
    {
        // MontarEvento throws NotSupportedException for event types reserved to the tax authority,
        // or for a substitution without a replacement key. Both are reported locally as
        // DadosInvalidos.
        IEventoNFSe evento;
        try
        {
            evento = MontarEvento(pedido);
        }
        catch (NotSupportedException ex)
        {
            return ResultadoFiscal<EventoRegistrado>.Erro(TipoFalhaFiscal.DadosInvalidos,
                [new MensagemFiscal("LOCAL", ex.Message)]);
        }

        // The author is identified by CNPJ or CPF depending on the company's federal document.
        // Exactly one of the two fields is set.
        DocumentoFederal doc = contexto.Empresa.DocumentoFederal;
        var info = new InfPedReg
        {
            Id = IdPedidoEvento(pedido.ChaveAcesso, pedido.Tipo, pedido.NumeroSequencial),
            TipoAmbiente = ConversoresOpenAc.Ambiente(contexto.Ambiente),
            VersaoAplicacao = VersaoAplicacao,
            DhEvento = HoraEvento(DateTime.UtcNow),
            ChNFSe = pedido.ChaveAcesso,
            Evento = evento,
        };
        if (doc.IsCnpj)
        {
            info.CNPJAutor = doc.Valor;
        }
        else
        {
            info.CPFAutor = doc.Valor;
        }

        // The request is built once, outside the lambda, so info.Id and DhEvento are the values
        // reported back in EventoRegistrado.
        var pedidoOpenAc = new PedidoRegistroEvento
        {
            Versao = VersaoNFSe.V100,
            Informacoes = info,
        };

        // The event date selects the schema folder, as the issue date does in EmitirAsync.
        return await Executar(contexto, info.DhEvento.Date, async (cliente, ct) =>
        {
            NFSeResponse<RespostaEnvioEvento> resp = await cliente
                .EnviarEventoAsync(pedidoOpenAc, ct).ConfigureAwait(false);

            RespostaEnvioEvento? r = resp.Resultado;
            // Success requires the registered event XML. The time comes from the processing
            // timestamp of the base response.
            if (resp.Sucesso && !string.IsNullOrEmpty(r?.XmlEvento))
            {
                return ResultadoFiscal<EventoRegistrado>.Ok(
                    new EventoRegistrado(
                        pedido.ChaveAcesso, pedido.Tipo, pedido.NumeroSequencial, info.Id,
                        ((RespostaBase)r!).DataHoraProcessamento.UtcDateTime, r!.XmlEvento),
                    resp.XmlEnvio, resp.XmlRetorno);
            }

            // Falha receives the typed result so that its Erros list can be read as a
            // RespostaBase.
            return Falha<EventoRegistrado, RespostaEnvioEvento>(resp, r);
        }, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------------
    // DANFSe
    // ---------------------------------------------------------------------
    public Task<ResultadoFiscal<byte[]?>> BaixarDanfseAsync(
        ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default) =>
        Executar<byte[]?>(contexto, async (cliente, ct) =>
        {
            // The download counts as valid only if it is longer than four bytes and starts with
            // the PDF signature "%PDF".
            byte[]? pdf = await cliente.DownloadDANFSeAsync(chaveAcesso, ct).ConfigureAwait(false);
            // Anything else, including null, is a ServicoIndisponivel error with a ten-minute
            // TimeSpan, not an exception.
            return pdf is { Length: > 4 } && pdf[0] == '%' && pdf[1] == 'P' && pdf[2] == 'D' && pdf[3] == 'F'
                ? ResultadoFiscal<byte[]?>.Ok(pdf, null, null)
                : ResultadoFiscal<byte[]?>.Erro(TipoFalhaFiscal.ServicoIndisponivel,
                    [new MensagemFiscal("DANFSE", "O webservice não devolveu um PDF válido.")],
                    TimeSpan.FromMinutes(10));
        }, ct);

    // ---------------------------------------------------------------------
    // Helpers internos
    // ---------------------------------------------------------------------

    /// <summary>
    /// Monta o Id do pedido de evento: <c>"PRE" + chave + tipo com 6 dígitos + sequencial com 3 dígitos</c> (62 posições).
    /// </summary>
    internal static string IdPedidoEvento(string chaveAcesso, TipoEventoFiscal tipo, int sequencial) =>
        "PRE" + chaveAcesso + ((int)tipo).ToString(CultureInfo.InvariantCulture) + sequencial.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hora do evento no fuso de Brasília, com <b>dois minutos a menos</b> que o
    /// relógio do servidor.
    /// </summary>
    /// <remarks>
    /// O ADN rejeita evento com data futura — e relógio de servidor em mau
    /// estado adiantado de um minuto é causa recorrente de rejeições evitáveis.
    /// </remarks>
    internal static DateTimeOffset HoraEvento(DateTime agoraUtc)
    {
        // The time is converted to UTC-3 (Brasília). For example, 15:30:45.678 UTC becomes
        // 12:30:45.678-03:00.
        var hora = new DateTimeOffset(DateTime.SpecifyKind(agoraUtc, DateTimeKind.Utc))
            .ToOffset(TimeSpan.FromHours(-3));

        // Two minutes are subtracted, giving 12:28:45.678 in that example.
        DateTimeOffset seguro = hora.AddMinutes(-2);
        // Rebuilding from its components drops the fractional seconds, so the example returns
        // 12:28:45-03:00.
        return new DateTimeOffset(seguro.Year, seguro.Month, seguro.Day,
            seguro.Hour, seguro.Minute, seguro.Second, seguro.Offset);
    }

    /// <summary>
    /// Traduz o pedido na fachada para o objeto polimórfico do OpenAC.
    /// </summary>
    internal static IEventoNFSe MontarEvento(PedidoEvento p) => p.Tipo switch
    {
        TipoEventoFiscal.Cancelamento => new EventoCancelamento
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoCancelamento(p.CodigoMotivo),
            Motivo = p.Justificativa,
        },

        TipoEventoFiscal.CancelamentoPorSubstituicao => new EventoCancelamentoPorSubstituicao
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoSubstituicao(p.CodigoMotivo),
            Motivo = p.Justificativa,
            ChaveSubstituta = p.ChaveSubstituta ??
                throw new NotSupportedException(
                    "Cancelamento por substituição exige a chave da NFS-e substituta."),
        },

        TipoEventoFiscal.SolicitacaoAnaliseCancelamento => new EventoSolicitacaoCancelamento
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoAnalise(p.CodigoMotivo),
            Motivo = p.Justificativa,
        },

        TipoEventoFiscal.ConfirmacaoPrestador => new EventoConfirmacaoPrestador(),
        TipoEventoFiscal.ConfirmacaoTomador => new EventoConfirmacaoTomador(),
        TipoEventoFiscal.ConfirmacaoIntermediario => new EventoConfirmacaoIntermediario(),

        TipoEventoFiscal.RejeicaoPrestador => new EventoRejeicaoPrestador
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoRejeicao(p.CodigoMotivo),
            Motivo = p.Justificativa,
        },
        TipoEventoFiscal.RejeicaoTomador => new EventoRejeicaoTomador
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoRejeicao(p.CodigoMotivo),
            Motivo = p.Justificativa,
        },
        TipoEventoFiscal.RejeicaoIntermediario => new EventoRejeicaoIntermediario
        {
            CodMotivo = ConversoresOpenAc.ParaMotivoRejeicao(p.CodigoMotivo),
            Motivo = p.Justificativa,
        },

        _ => throw new NotSupportedException(
            $"O evento {p.Tipo} é exclusivo do fisco/sistema e não pode ser enviado pelo contribuinte."),
    };

    /// <summary>
    /// Overload for operations that are not tied to a document date; it passes null as the date for
    /// schema-folder selection.
    /// </summary>
    private Task<ResultadoFiscal<T>> Executar<T>(
        ContextoFiscal contexto, Func<OpenNFSeNacional, CancellationToken, Task<ResultadoFiscal<T>>> operacao,
        CancellationToken ct) =>
        Executar(contexto, null, operacao, ct);

    /// <summary>
    /// Shared pipeline for every call: configure a new client, run the operation under a linked
    /// timeout, map exceptions to results, and zero the PFX.
    /// </summary>
    private async Task<ResultadoFiscal<T>> Executar<T>(
        ContextoFiscal contexto, DateTime? dataDocumento,
        Func<OpenNFSeNacional, CancellationToken, Task<ResultadoFiscal<T>>> operacao, CancellationToken ct)
    {
        // Declared outside the try so that the finally block can zero the bytes even when a later
        // step throws.
        byte[]? pfx = null;
        try
        {
            var cliente = new OpenNFSeNacional();
            pfx = Configurar(cliente, contexto, dataDocumento);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on the caller's token or after TimeoutRequisicao,
            // whichever comes first.
            timeout.CancelAfter(_opcoes.TimeoutRequisicao);

            // The operation's requests take the timeout too, so a request that runs past it is
            // abandoned, not left running after the failure is reported and the bytes are zeroed.
            return await operacao(cliente, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller is rethrown instead of being converted into a
            // result.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation is taken as this method's own timeout and reported as
            // ServicoIndisponivel with a five-minute TimeSpan.
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.ServicoIndisponivel,
                [new MensagemFiscal("TIMEOUT", "O webservice nacional não respondeu a tempo.")],
                TimeSpan.FromMinutes(5));
        }
        catch (HttpRequestException ex)
        {
            // HTTP 429 maps to LimiteDiarioAtingido with a one-hour TimeSpan. Other HTTP errors
            // map to ServicoIndisponivel with five minutes, coded by status number, or REDE when
            // there is no status.
            bool limite = ex.StatusCode == HttpStatusCode.TooManyRequests;
            return ResultadoFiscal<T>.Erro(
                limite ? TipoFalhaFiscal.LimiteDiarioAtingido : TipoFalhaFiscal.ServicoIndisponivel,
                [new MensagemFiscal(((int?)ex.StatusCode)?.ToString(CultureInfo.InvariantCulture) ?? "REDE", ex.Message)],
                limite ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5));
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.CertificadoInvalido,
                [new MensagemFiscal("CERT", ex.Message)]);
        }
        catch (Exception ex) when (
            ex.Message.Contains("schema", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("xsd", StringComparison.OrdinalIgnoreCase))
        {
            // Exception filters are tried in order: a message mentioning "schema" or "xsd" is
            // classified before the "certificado" check.
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.DadosInvalidos,
                [new MensagemFiscal("XSD", ex.Message, ex.InnerException?.Message)]);
        }
        catch (Exception ex) when (ex.Message.Contains("certificado", StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.CertificadoInvalido,
                [new MensagemFiscal("CERT", ex.Message)]);
        }
        catch (Exception ex)
        {
            // The last catch puts the exception type name in the message complement, so unexpected
            // failures can still be told apart.
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.ServicoIndisponivel,
                [new MensagemFiscal("FALHA", ex.Message, ex.GetType().Name)], TimeSpan.FromMinutes(5));
        }
        finally
        {
            if (pfx is not null)
            {
                // Zeroing occurs whether the operation succeeded, failed or was rethrown.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(pfx);
            }
        }
    }

    /// <summary>
    /// Devolve os bytes do PFX para o chamador zerar após a requisição.
    /// O chamador é responsável por zerar o retorno quando o certificado for A1.
    /// </summary>
    private byte[]? Configurar(
        OpenNFSeNacional cliente, ContextoFiscal contexto, DateTime? dataDocumento)
    {
        // Disables saving of files, turns on XML signing, and applies the environment and schema
        // settings from the options.
        var cfg = cliente.Configuracoes;
        cfg.Geral.Versao = VersaoNFSe.V100;
        cfg.Geral.Salvar = false;
        cfg.Geral.AssinarXml = true;
        cfg.WebServices.Salvar = false;
        cfg.WebServices.Ambiente = ConversoresOpenAc.Ambiente(contexto.Ambiente);
        cfg.WebServices.ValidarSchemas = _opcoes.ValidarSchemas;
        cfg.Arquivos.PathSchemas = _opcoes.PastaSchemas(contexto.Ambiente, dataDocumento);

        // NumberStyles.None rejects signs and whitespace. If parsing fails, CodigoMunicipio keeps
        // the client's default.
        if (int.TryParse(contexto.Empresa.CodigoMunicipioEmissor,
            NumberStyles.None, CultureInfo.InvariantCulture, out int municipio))
        {
            cfg.WebServices.CodigoMunicipio = municipio;
        }

        // For an imported A1, the PFX bytes and password are handed to the client, and the same
        // array is returned for Executar to zero.
        if (contexto.Certificado.Tipo == TipoCertificado.A1Importado)
        {
            MaterialA1 material = _certificados.ObterMaterialA1(contexto.Certificado);
            cfg.Certificados.CertificadoBytes = material.Pfx;
            cfg.Certificados.Senha = material.Senha;
            return material.Pfx;
        }

        // Any other certificate type is selected by thumbprint and returns null, since there are
        // no bytes to zero.
        cfg.Certificados.Certificado = contexto.Certificado.Thumbprint;
        return null;
    }

    private static DocumentoDistribuido Converter(DFe d)
    {
        // Document types other than Nfse and Evento become Desconhecido and are kept, not
        // discarded.
        TipoDocumentoDistribuido tipo = d.TipoDocumento switch
        {
            TipoDocumento.Nfse => TipoDocumentoDistribuido.Nfse,
            TipoDocumento.Evento => TipoDocumentoDistribuido.Evento,
            _ => TipoDocumentoDistribuido.Desconhecido,
        };

        // A null XML becomes an empty string, and the event type is null when the converter does
        // not recognise it.
        return new DocumentoDistribuido(
            Nsu: d.NSU, d.ChaveAcesso, tipo,
            ConversoresOpenAc.Evento(d.TipoEvento), d.ArquivoXml ?? string.Empty,
            d.DataHoraGeracao.UtcDateTime);
    }

    /// <summary>
    /// Lê o XML de um documento sem deixar a exceção vazar — o plano B é
    /// simplesmente quem chamou continuar sem esses dados.
    /// </summary>
    private static NfseLida? TentarLer(string xml)
    {
        try
        {
            // Only XmlNaoReconhecidoException is swallowed. Any other parsing exception propagates
            // to Executar's handlers.
            return NfseXmlReader.Ler(xml);
        }
        catch (XmlNaoReconhecidoException)
        {
            return null;
        }
    }

    /// <summary>Traduz uma resposta com falha em <see cref="ResultadoFiscal{T}"/>.</summary>
    internal static ResultadoFiscal<T> Falha<T, TResp>(
        NFSeResponse<TResp> resp, RespostaBase? r,
        IEnumerable<MensagemProcessamento>? extras = null)
        where TResp : class, new()
    {
        // Joins the response errors with any extras. A missing code becomes "?", and the text
        // falls back from Descricao to Mensagem to an empty string.
        var mensagens = (r?.Erros ?? [])
            .Concat(extras ?? [])
            .Select(m => new MensagemFiscal(
                m.Codigo ?? "?",
                m.Descricao ?? m.Mensagem ?? string.Empty,
                m.Complemento))
            .ToList();

        // The checks run in order: a 429 always wins, even when error messages are present.
        if (resp.StatusHttp == HttpStatusCode.TooManyRequests)
        {
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.LimiteDiarioAtingido,
                mensagens, TimeSpan.FromHours(1)) with
            {
                XmlEnviado = resp.XmlEnvio,
                XmlRetorno = resp.XmlRetorno,
            };
        }

        // Messages with no status, or a status below 500, mean the service rejected the content.
        // For example, a 400 with errors becomes XmlRejeitado with no TimeSpan, while a 503 with
        // errors falls through.
        if (mensagens.Count > 0 && (!resp.StatusHttp.HasValue ||
            (int)resp.StatusHttp.Value < 500))
        {
            // A API respondeu e ela disse "não" — falha de conteúdo.
            return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.XmlRejeitado, mensagens)
                with
                {
                    XmlEnviado = resp.XmlEnvio,
                    XmlRetorno = resp.XmlRetorno,
                };
        }

        if (mensagens.Count == 0)
        {
            // An empty failure still gets one message, coded with the HTTP status number or
            // SEM_RESPOSTA.
            mensagens.Add(new MensagemFiscal(
                ((int?)resp.StatusHttp)?.ToString(CultureInfo.InvariantCulture) ?? "SEM_RESPOSTA",
                "O webservice nacional retornou uma resposta sem conteúdo reconhecível."));
        }

        // Everything left over, such as a 5xx or a response with no messages, is
        // ServicoIndisponivel with a five-minute TimeSpan and the exchanged XML attached.
        return ResultadoFiscal<T>.Erro(TipoFalhaFiscal.ServicoIndisponivel, mensagens,
            TimeSpan.FromMinutes(5)) with
        {
            XmlEnviado = resp.XmlEnvio,
            XmlRetorno = resp.XmlRetorno,
        };
    }
}
