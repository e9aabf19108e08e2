/*
 * Turns NFS-e and DPS XML, whether from files, folders, ZIPs or the national distribution service
 * (ADN) queried with a certificate, into a reviewable setup proposal for one issuing company, and
 * later writes a confirmed proposal to the database. Both analysis entry points parse documents
 * into Item values and hand them to MontarAnaliseAsync. That method splits events from notes,
 * removes duplicates, picks the dominant emitter and derives company data, favourite services,
 * customers and observed series, while collecting per-file records and alerts. AplicarAsync takes
 * the analysis plus the user's confirmation and upserts everything in a single transaction.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Domain.Services;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.FiscalEngine.Xml;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace EmissorNFSe.Infrastructure.Onboarding;

/// <summary>
/// Analisa XMLs e ZIPs de NFS-e/DPS do Padrão Nacional para pré-configurar uma empresa. Aplicar a
/// análise confirmada grava em transação única.
/// </summary>
public sealed partial class XmlOnboardingService : IXmlOnboardingService
{
    /// <summary>
    /// Upper bound on ADN pages fetched in one analysis, so the NSU loop ends even while the
    /// service keeps reporting more documents.
    /// </summary>
    private const int MaximoPaginasAdn = 40;

    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so the service holds
    /// no database state between calls.
    /// </summary>
    private readonly IDbContextFactory<EmissorDbContext> fabrica;
    private readonly INfseNacionalGateway gateway;

    public XmlOnboardingService(
        IDbContextFactory<EmissorDbContext> fabrica, INfseNacionalGateway gateway)
    {
        this.fabrica = fabrica;
        this.gateway = gateway;
    }

    /// <summary>
    /// Pairs a parsed document with a label for where it came from (a file path, "zip|entry" or an
    /// ADN NSU); that label shows up in the file records and is the last-resort deduplication key.
    /// </summary>
    internal sealed record Item(string Origem, NfseLida Nota);

    /// <summary>
    /// Consulta a DistribuicaoDFe do ADN com o certificado escolhido e monta a análise a partir das
    /// notas reais da empresa.
    /// </summary>
    public async Task<OnboardingAnalise> AnalisarPeloAdnAsync(
        CertificadoDigital certificado, AmbienteFiscal ambiente, int quantidadeMaximaNotas = 50,
        CancellationToken cancellationToken = default)
    {
        // The certificate holder's CNPJ/CPF is required because it is both the ADN query key and
        // the filter that keeps only notes this company issued.
        ArgumentNullException.ThrowIfNull(certificado);
        string documento = certificado.DocumentoTitular
            ?? throw new InvalidOperationException("Não foi possível identificar o CNPJ/CPF do certificado.");

        // A throwaway company built only to satisfy ContextoFiscal for the gateway call; the
        // municipality code is left empty because it is not known yet.
        Empresa sonda = new()
        {
            Documento = documento,
            RazaoSocial = certificado.Titular,
            CodigoMunicipioEmissor = string.Empty,
        };
        ContextoFiscal contexto = new(sonda, certificado, ambiente);

        List<Item> todas = [];
        List<OnboardingAlerta> alertas = [];
        // Cursor for distribution paging; starting at zero asks for everything from the beginning,
        // and each page moves it to the highest NSU received.
        long nsu = 0;

        for (int pagina = 0; pagina < MaximoPaginasAdn; pagina++)
        {
            ResultadoFiscal<LoteDistribuicao> consulta = await gateway
                .DistribuirPorNsuAsync(contexto, nsu, documento, cancellationToken)
                .ConfigureAwait(false);

            // A failed page stops paging. It is an error when nothing was collected yet and only a
            // warning once earlier pages produced documents, so a partial download can still be
            // analysed.
            if (!consulta.Sucesso || consulta.Valor is null)
            {
                string motivo = consulta.Mensagens.FirstOrDefault()?.Descricao ?? "Falha na consulta ao ADN.";
                alertas.Add(new OnboardingAlerta(
                    todas.Count == 0 ? SeveridadeAlerta.Erro : SeveridadeAlerta.Aviso,
                    CodigoAlertaOnboarding.NenhumaNota, motivo));
                break;
            }

            // Only NFS-e and event documents are kept; the events are needed later to match
            // cancellations to notes.
            foreach (DocumentoDistribuido documentoAdn in consulta.Valor.Documentos
                .Where(d => d.Tipo is TipoDocumentoDistribuido.Nfse or TipoDocumentoDistribuido.Evento))
            {
                try
                {
                    // Documents the reader cannot recognise are dropped silently here, unlike the
                    // file path, which records them as NaoReconhecido.
                    todas.Add(new Item($"ADN NSU {documentoAdn.Nsu}", NfseXmlReader.Ler(documentoAdn.Xml)));
                }
                catch (XmlNaoReconhecidoException)
                {
                }
            }

            // The cursor advances before the "more documents" check, so the next iteration
            // continues exactly after this page.
            nsu = consulta.Valor.MaiorNsuRecebido;
            if (!consulta.Valor.HaMaisDocumentos)
            {
                break;
            }
        }

        // The ADN also returns notes where the company is not the emitter, so only notes whose
        // normalized emitter document equals the certificate's are kept, newest first, limited to
        // quantidadeMaximaNotas. Undated notes sort last.
        List<Item> notas = todas.Where(d => d.Nota.Tipo != TipoDocumentoXml.Evento
                && d.Nota.DocumentoEmitente?.Valor == DocumentoFederal.Normalizar(documento))
            .OrderByDescending(i => i.Nota.DataEmissaoUtc)
            .Take(quantidadeMaximaNotas)
            .ToList();
        HashSet<string> chaves = notas.Select(p => p.Nota.ChaveAcesso).ToHashSet();
        // Events are added back only for the access keys of the notes that were kept, so
        // cancellations of notes outside the sample are discarded.
        notas.AddRange(todas.Where(e => e.Nota.Tipo == TipoDocumentoXml.Evento && chaves.Contains(e.Nota.ChaveAcesso)));

        // The ADN path has no file records, so a fresh empty list is passed for MontarAnaliseAsync
        // to fill.
        OnboardingAnalise analise = await MontarAnaliseAsync(notas, [], cancellationToken).ConfigureAwait(false);

        // Alerts from the download come before the analysis alerts.
        return analise with { Alertas = [.. alertas, .. analise.Alertas] };
    }

    /// <summary>
    /// Reads every accepted source in order, reporting progress before each one, and records read
    /// failures per source instead of aborting the whole run.
    /// </summary>
    public async Task<OnboardingAnalise> AnalisarAsync(
        IReadOnlyCollection<string> caminhos,
        OnboardingOpcoes opcoes,
        IProgress<OnboardingProgresso>? progresso = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(caminhos);
        ArgumentNullException.ThrowIfNull(opcoes);

        List<ArquivoAnalisado> registro = [];
        // ToList runs the whole lazy enumeration up front, so size and limit skips and invalid
        // ZIPs are already in registro and fontes.Count is known for progress reporting.
        List<(string Origem, Func<Stream> Abrir)> fontes = Enumerar(caminhos, opcoes, registro).ToList();

        List<Item> itens = [];
        int processados = 0;
        foreach ((string origem, Func<Stream> abrir) in fontes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress counts from 1: with 10 sources the first report is (1, 10, origin) and the
            // last is (10, 10, origin).
            progresso?.Report(new OnboardingProgresso(++processados, fontes.Count, origem));
            try
            {
                // The stream is opened only here through the stored delegate, so at most one
                // source stream is open at a time.
                await using Stream fluxo = abrir();
                using StreamReader leitor = new(fluxo, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                // UTF-8 is the default decoding, but a byte order mark in the file overrides it.
                string xml = await leitor.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                itens.Add(new Item(origem, NfseXmlReader.Ler(xml)));
            }
            catch (XmlNaoReconhecidoException erro)
            {
                // Unrecognised XML and I/O failures both mark only this source, as NaoReconhecido
                // or Inválido respectively, and the loop goes on with the next one.
                registro.Add(new ArquivoAnalisado(origem, TipoDocumentoXml.Desconhecido, null,
                    StatusArquivoOnboarding.NaoReconhecido, null, erro.Message));
            }
            catch (IOException erro)
            {
                registro.Add(new ArquivoAnalisado(origem, TipoDocumentoXml.Desconhecido, null,
                    StatusArquivoOnboarding.Inválido, null, erro.Message));
            }
        }

        return await MontarAnaliseAsync(itens, registro, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The core of both analysis paths. It appends to the caller's arquivos list, and every early
    /// return still carries the records and alerts gathered so far.
    /// </summary>
    private async Task<OnboardingAnalise> MontarAnaliseAsync(
        List<Item> itens, List<ArquivoAnalisado> arquivos, CancellationToken ct)
    {
        List<OnboardingAlerta> alertas = [];

        List<Item> eventos = itens.Where(i => i.Nota.Tipo == TipoDocumentoXml.Evento).ToList();
        List<Item> notas = itens.Where(i => i.Nota.Tipo != TipoDocumentoXml.Evento).ToList();
        // Events produce no proposal data; they are listed as imported and their event type is
        // used as the detail.
        foreach (Item evento in eventos)
        {
            arquivos.Add(new ArquivoAnalisado(evento.Origem, evento.Nota.Tipo,
                evento.Nota.VersaoLayout, StatusArquivoOnboarding.Importado,
                evento.Nota.ChaveAcesso, evento.Nota.TipoEvento?.ToString()));
        }

        // Mesma nota pode aparecer em dois ZIPs (recorrente): mantém a primeira.
        List<Item> semDuplicidade = [];
        HashSet<string> vistos = new(StringComparer.Ordinal);
        // Issued NFS-e are visited before bare DPS, so when both describe the same service the
        // authorised note is kept and the DPS is marked as the duplicate.
        foreach (Item item in notas.OrderBy(i => i.Nota.Tipo == TipoDocumentoXml.Nfse ? 0 : 1))
        {
            // The dedup key prefers the DPS id, then the access key, then the source label. The
            // access key is also registered separately with an "NFS" prefix so the two key kinds
            // cannot collide.
            string chave = item.Nota.IdDps ?? item.Nota.ChaveAcesso ?? item.Origem;
            string? chaveNfse = item.Nota.ChaveAcesso;
            // The non-short-circuit | makes sure both keys are always registered. For example, an
            // NFS-e with DPS id X and key K stores X and NFSK, and a later DPS with id X then
            // fails on X and is marked Duplicado.
            if (!vistos.Add(chave) | (chaveNfse is not null && !vistos.Add("NFS" + chaveNfse)))
            {
                arquivos.Add(Registro(item, StatusArquivoOnboarding.Duplicado,
                    "Mesma nota já lida em outro arquivo."));
                continue;
            }
            semDuplicidade.Add(item);
        }

        // Groups notes by emitter CNPJ/CPF, largest group first, so index 0 is the candidate
        // company.
        List<IGrouping<string, Item>> porEmitente = semDuplicidade
            .Where(i => i.Nota.DocumentoEmitente is not null)
            .GroupBy(i => i.Nota.DocumentoEmitente!.Value.Valor)
            .OrderByDescending(g => g.Count())
            .ToList();
        foreach (Item invalido in semDuplicidade.Where(i => i.Nota.DocumentoEmitente is null))
        {
            arquivos.Add(Registro(invalido, StatusArquivoOnboarding.NaoReconhecido, "Emitente sem CNPJ/CPF válido."));
        }

        if (porEmitente.Count == 0)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Erro, CodigoAlertaOnboarding.NenhumaNota,
                "Nenhuma NFS-e ou DPS válida do Padrão Nacional foi encontrada."));
            return Vazia(arquivos, alertas);
        }

        // A tie at the top, for example 3 notes from one emitter and 3 from another, gives no
        // dominant company. Every grouped note is marked OutroEmitente and an empty analysis is
        // returned.
        if (porEmitente.Count > 1 && porEmitente[0].Count() == porEmitente[1].Count())
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Erro, CodigoAlertaOnboarding.EmitenteAmbiguo,
                $"Os arquivos são de {porEmitente.Count} emitentes diferentes em quantidades iguais. Importe as notas de uma empresa por vez."));
            foreach (Item invalido in porEmitente.SelectMany(g => g))
            {
                arquivos.Add(Registro(invalido, StatusArquivoOnboarding.OutroEmitente, null));
            }
            return Vazia(arquivos, alertas);
        }

        // Newest first, with undated notes last; ProporEmpresaAsync relies on element 0 being the
        // most recent note.
        List<Item> doEmitente = porEmitente[0].OrderByDescending(i => i.Nota.DataEmissaoUtc ?? DateTime.MinValue).ToList();
        foreach (Item fora in porEmitente.Skip(1).SelectMany(g => g))
        {
            arquivos.Add(Registro(fora, StatusArquivoOnboarding.OutroEmitente,
                $"Emitente {fora.Nota.DocumentoEmitente} diferente de {porEmitente[0].Key}."));
        }
        // Notes from smaller groups were already recorded individually, and this adds a single
        // summary warning with their total count.
        if (porEmitente.Count > 1)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Aviso, CodigoAlertaOnboarding.EmitenteAmbiguo,
                $"{porEmitente.Skip(1).Sum(g => g.Count())} arquivo(s) de outros emitentes foram ignorados."));
        }

        // Notes not read by the fiscal library are still imported, and their record says they went
        // through the tolerant reader.
        foreach (Item ok in doEmitente)
        {
            arquivos.Add(Registro(ok, StatusArquivoOnboarding.Importado,
                ok.Nota.LidaPelaBibliotecaFiscal ? null : "Lido em modo tolerante (LINQ-to-XML)."));
        }

        EmpresaProposta empresa = await ProporEmpresaAsync(doEmitente, alertas, ct).ConfigureAwait(false);
        // Access keys of notes cancelled directly or by substitution, taken from the event
        // documents.
        HashSet<string?> canceladas = eventos
            .Where(e => e.Nota.TipoEvento is TipoEventoFiscal.Cancelamento
                or TipoEventoFiscal.CancelamentoPorSubstituicao)
            .Select(e => e.Nota.ChaveAcesso).ToHashSet();
        // Cancelled notes stay in the sample, so their services still count; they only raise an
        // informational alert.
        int canceladasNaAmostra = doEmitente.Count(i => i.Nota.ChaveAcesso is not null && canceladas.Contains(i.Nota.ChaveAcesso));
        if (canceladasNaAmostra > 0)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Informativo, CodigoAlertaOnboarding.NotasCanceladas,
                $"{canceladasNaAmostra} nota(s) da amostra foram canceladas/substituídas; os serviços delas foram considerados mesmo assim."));
        }

        List<ServicoFavoritoProposto> servicos = ProporServicos(doEmitente);
        // One favourite without IBS/CBS is enough to raise the review warning.
        if (servicos.Any(s => !s.PossuiIbsCbs))
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Aviso, CodigoAlertaOnboarding.ServicoSemIbsCbs,
                "Algumas notas são do layout 1.00 (sem IBS/CBS). Os serviços foram importados, mas o contador precisa revisar CST e cClassTrib do IBS/CBS antes do primeiro uso."));
        }

        // Séries que aparecem nas notas já emitidas.
        List<SerieObservada> seriesObservadas = [.. doEmitente
            .Where(i => i.Nota.Serie is not null)
            .GroupBy(i => (i.Nota.Serie!, i.Nota.ProcessoEmissao ?? ProcessoEmissao.ViaContribuinte))
            .Select(g => new SerieObservada(g.Key.Item1, g.Key.Item2, g.Max(i => i.Nota.NumeroDps!.Value), g.Count(), g.Max(i => i.Nota.DataEmissaoUtc)))];

        // SugestaoSerie is derived only from the series observed in this emitter's notes.
        return new OnboardingAnalise
        {
            Arquivos = arquivos,
            Alertas = alertas,
            Empresa = empresa,
            Servicos = servicos,
            Tomadores = ProporTomadores(doEmitente),
            SeriesObservadas = seriesObservadas,
            SugestaoSerie = SerieDpsAdvisor.Sugerir(seriesObservadas),
        };
    }

    /// <summary>Mais recente vence; campos de endereço que faltam na nota mais recente vêm das antigas.</summary>
    private async Task<EmpresaProposta> ProporEmpresaAsync(
        List<Item> doEmitente, List<OnboardingAlerta> alertas, CancellationToken ct)
    {
        // doEmitente is non-empty here because MontarAnaliseAsync returns early when no emitter
        // group exists.
        NfseLida maisRecente = doEmitente[0].Nota;
        // Falls back to the provider block when the note has no emitter block.
        PessoaLida info = maisRecente.Emitente ?? maisRecente.Prestador!;
        // Takes the Simples Nacional data from the newest note that actually states an option, not
        // necessarily the newest note overall.
        NfseLida comOpcaoSn = doEmitente
            .Select(i => i.Nota).FirstOrDefault(n => n.OpcaoSimplesNacional is not null) ?? maisRecente;

        // More than one distinct non-null option across the notes only produces a warning; the
        // value chosen above stays.
        if (doEmitente.Select(i => i.Nota.OpcaoSimplesNacional).Where(o => o is not null).Distinct().Count() > 1)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Aviso, CodigoAlertaOnboarding.SimplesNacionalDivergente,
                "As notas mostram mais de um enquadramento no Simples Nacional ao longo do tempo. Foi usado o da nota mais recente."));
        }

        // The address object of the newest note is filled in place, and only fields that are still
        // null take values from older notes, visited newest to oldest.
        Endereco endereco = info.Endereco ?? new();
        foreach (Endereco outro in doEmitente.Skip(1).Select(i => i.Nota.Emitente?.Endereco
            ?? i.Nota.Prestador?.Endereco ?? new Endereco()))
        {
            endereco.Logradouro ??= outro.Logradouro;
            endereco.Numero ??= outro.Numero;
            endereco.Bairro ??= outro.Bairro;
            endereco.Cep ??= outro.Cep;
            endereco.CodigoMunicipioIbge ??= outro.CodigoMunicipioIbge;
            endereco.Uf ??= outro.Uf;
            endereco.Complemento ??= outro.Complemento;
        }
        // Completeness is checked after merging, so the warning appears only when no note supplied
        // the missing fields.
        if (!endereco.Completo)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Aviso, CodigoAlertaOnboarding.EnderecoIncompleto,
                "O endereço do emitente está incompleto nos XMLs. Revise antes de emitir."));
        }

        // Notes without an environment are treated as production.
        AmbienteFiscal ambiente = maisRecente.Ambiente ?? AmbienteFiscal.Producao;
        // A single homologation note among the files is enough to raise the warning.
        if (doEmitente.Any(i => i.Nota.Ambiente == AmbienteFiscal.Homologacao))
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Aviso, CodigoAlertaOnboarding.AmbienteRestrito,
                "Há notas de Produção Restrita (homologação) entre os arquivos."));
        }

        DocumentoFederal documento = DocumentoFederal.Parse(info.Documento);

        // A short-lived context used only to check whether the company already exists; nothing is
        // written during analysis.
        await using EmissorDbContext db = await fabrica.CreateDbContextAsync(ct).ConfigureAwait(false);
        Guid? existenteId = await db.Empresas.Where(e => e.Documento == documento.Valor)
            .Select(e => (Guid?)e.Id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (existenteId is not null)
        {
            alertas.Add(new OnboardingAlerta(SeveridadeAlerta.Informativo, CodigoAlertaOnboarding.EmpresaJaCadastrada,
                "Esta empresa já está cadastrada; os dados serão atualizados."));
        }

        // The first non-blank name, newest first. When no note has one, the formatted document is
        // used as the company name.
        string? razaoSocial = doEmitente.Select(i => i.Nota.Emitente?.Nome ?? i.Nota.Prestador?.Nome)
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

        // The issuing municipality code comes from the note, then from the merged address, and is
        // empty when neither has one.
        return new EmpresaProposta
        {
            Documento = documento,
            InscricaoMunicipal = string.IsNullOrWhiteSpace(maisRecente.Prestador?.InscricaoMunicipal)
                ? null : maisRecente.Prestador!.InscricaoMunicipal!.Trim(),
            RazaoSocial = razaoSocial ?? documento.Formatado(),
            NomeFantasia = info.NomeFantasia,
            Endereco = endereco,
            Telefone = info.Telefone ?? maisRecente.Prestador?.Telefone,
            Email = info.Email ?? maisRecente.Prestador?.Email,
            CodigoMunicipioEmissor = maisRecente.CodigoMunicipioEmissor ?? endereco.CodigoMunicipioIbge ?? string.Empty,
            OpcaoSimplesNacional = comOpcaoSn.OpcaoSimplesNacional ?? OpcaoSimplesNacional.NaoOptante,
            RegimeApuracaoSimples = comOpcaoSn.RegimeApuracaoSimples,
            RegimeEspecial = comOpcaoSn.RegimeEspecial ?? RegimeEspecialTributacao.Nenhum,
            AmbienteDetectado = ambiente,
            EmpresaExistenteId = existenteId,
        };
    }

    /// <summary>
    /// Um favorito por receita (cTribNac + descrição normalizada).
    /// </summary>
    internal static List<ServicoFavoritoProposto> ProporServicos(IEnumerable<Item> notas) =>
        [.. notas.Where(i => i.Nota.CodigoTributacaoNacional is not null)
            .Select(i => (Nota: i.Nota, Desc: NormalizarDescricao(i.Nota.DescricaoServico ?? string.Empty, i.Nota.Competencia),
                Regra: (i.Nota.Regra ?? new RegraTributaria()) with { VersaoOrigem = null }))
            .GroupBy(x => Hash(x.Nota, x.Desc, x.Regra.ToJson()))
            .Select(g =>
            {
                // Within a group of identical services, the newest note supplies codes, last value
                // and last use date, while Ocorrencias counts the whole group.
                var melhor = g.OrderByDescending(x => x.Nota.DataEmissaoUtc ?? DateTime.MinValue).First();
                // VersaoOrigem was cleared before hashing so layout versions do not split a group,
                // and it is restored here from the chosen note's layout.
                return new ServicoFavoritoProposto
                {
                    ApelidoSugerido = Apelido(melhor.Desc, melhor.Nota.CodigoTributacaoNacional!),
                    CodigoTributacaoNacional = melhor.Nota.CodigoTributacaoNacional!,
                    CodigoTributacaoMunicipal = melhor.Nota.CodigoTributacaoMunicipal,
                    CodigoNbs = melhor.Nota.CodigoNbs,
                    CodigoLocalPrestacao = melhor.Nota.CodigoLocalPrestacao!,
                    Descricao = melhor.Desc,
                    RegraTributariaJson = (melhor.Regra with { VersaoOrigem = melhor.Nota.VersaoLayout }).ToJson(),
                    PossuiIbsCbs = melhor.Regra.IbsCbs is not null,
                    HashDeduplicacao = g.Key,
                    Ocorrencias = g.Count(),
                    UltimoValor = melhor.Nota.ValorServico,
                    UltimoUsoUtc = melhor.Nota.DataEmissaoUtc,
                };
            })
            .OrderByDescending(s => s.Ocorrencias)
            .ThenByDescending(s => s.UltimoUsoUtc)];

    /// <summary>
    /// Customers without a name are skipped. Customers with a document are keyed by it, and those
    /// without one by "NOME:" plus the upper-cased name, so spelling in different case merges.
    /// </summary>
    private static List<TomadorProposto> ProporTomadores(IEnumerable<Item> notas) =>
        [.. notas.Where(i => i.Nota.Tomador?.Nome is not null)
            .GroupBy(i => i.Nota.Tomador!.Documento ?? "NOME:" + i.Nota.Tomador.Nome!.ToUpperInvariant())
            .Select(g =>
            {
                // Identification, name and address come from the newest note of the group.
                PessoaLida ultimo = g.OrderByDescending(i => i.Nota.DataEmissaoUtc ?? DateTime.MinValue)
                    .First().Nota.Tomador!;
                // E-mail and phone take the first non-null value in group order, so an older note
                // can supply them when the newest one lacks them.
                return new TomadorProposto
                {
                    TipoIdentificacao = ultimo.TipoIdentificacao,
                    Documento = ultimo.Documento,
                    Nome = ultimo.Nome!,
                    InscricaoMunicipal = ultimo.InscricaoMunicipal,
                    Endereco = ultimo.Endereco,
                    Email = g.Select(i => i.Nota.Tomador!.Email).FirstOrDefault(e => e is not null),
                    Telefone = g.Select(i => i.Nota.Tomador!.Telefone).FirstOrDefault(e => e is not null),
                    Ocorrencias = g.Count(),
                };
            })
            .OrderByDescending(t => t.Ocorrencias)];

    /// <summary>
    /// Makes recurring monthly descriptions comparable so they hash to the same favourite.
    /// </summary>
    internal static string NormalizarDescricao(string descricao, DateOnly? competencia)
    {
        // Trims the text and collapses every whitespace run to a single space.
        string normalizada = EspacosRegex().Replace(descricao.Trim(), " ");
        if (competencia is { } c)
        {
            string mesAno = c.ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // With competence March 2024, "Honorários 03/2024" becomes "Honorários {COMPETENCIA}".
            normalizada = normalizada.Replace(mesAno, "{COMPETENCIA}", StringComparison.Ordinal);
            if (c.Month < 10)
            {
                // For months 1 to 9 the unpadded form is replaced too, for example "3/2024". The
                // lookarounds stop "13/2024" or "3/20241" from matching.
                normalizada = Regex.Replace(normalizada, $@"(?<!\d){c.Month}/{c.Year}(?!\d)", "{COMPETENCIA}");
            }
        }
        return normalizada;
    }

    private static string Hash(NfseLida n, string descricao, string regraJson)
    {
        // Fields are joined with a pipe and the description is upper-cased, so descriptions
        // differing only in case give the same hash.
        string campos = string.Join(
            '\u007c', n.CodigoTributacaoNacional, n.CodigoTributacaoMunicipal, n.CodigoNbs,
            n.CodigoLocalPrestacao, descricao.ToUpperInvariant(), regraJson);
        // SHA-256 of the UTF-8 text as uppercase hex; this value is the dedup key checked again in
        // AplicarAsync.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(campos)));
    }

    private static string Apelido(string descricao, string cTribNac)
    {
        // Removes the competence placeholder and the separators left around it, for example
        // "Consultoria - {COMPETENCIA}" becomes "Consultoria".
        string limpo = descricao.Replace("{COMPETENCIA}", string.Empty, StringComparison.Ordinal)
            .Trim(' ', '-', '.', ',');
        // An empty description falls back to a name built from the national tax code.
        if (limpo.Length == 0)
        {
            return "Serviço " + cTribNac;
        }
        // Nicknames are capped at 40 characters: a 55-character text keeps its first 40, trimmed,
        // followed by an ellipsis.
        return limpo.Length <= 40 ? limpo : limpo[..40].TrimEnd() + "…";
    }

    /// <summary>
    /// The access key is preferred as the record's document id, with the DPS id used when there is
    /// no key.
    /// </summary>
    private static ArquivoAnalisado Registro(Item i, StatusArquivoOnboarding status, string? detalhe) =>
        new(i.Origem, i.Nota.Tipo, i.Nota.VersaoLayout, status,
            i.Nota.ChaveAcesso ?? i.Nota.IdDps, detalhe);

    /// <summary>
    /// A result with no company proposal, used when no single emitter can be chosen.
    /// </summary>
    private static OnboardingAnalise Vazia(List<ArquivoAnalisado> arquivos, List<OnboardingAlerta> alertas) => new()
    {
        Arquivos = arquivos, Alertas = alertas,
        Servicos = [], Tomadores = [], SeriesObservadas = [],
    };

    /// <summary>
    /// A lazy iterator: registro entries are added as enumeration goes on, which is why the caller
    /// materialises it before reading.
    /// </summary>
    private static IEnumerable<(string Origem, Func<Stream> Abrir)> Enumerar(
        IReadOnlyCollection<string> caminhos, OnboardingOpcoes opcoes, List<ArquivoAnalisado> registro)
    {
        int total = 0;
        foreach (string caminho in caminhos)
        {
            // A path can be a folder (searched recursively only when IncluirSubpastas is set) or a
            // single file; paths that do not exist yield nothing.
            IEnumerable<string> candidatos = Directory.Exists(caminho)
                ? Directory.EnumerateFiles(caminho, "*.*",
                    opcoes.IncluirSubpastas ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                : File.Exists(caminho) ? new[] { caminho } : Array.Empty<string>();

            foreach (string arquivo in candidatos)
            {
                string extensao = Path.GetExtension(arquivo).ToLowerInvariant();
                // The extension check is case-insensitive, and other file types are skipped
                // without a record.
                if (extensao is not (".xml" or ".zip"))
                {
                    continue;
                }
                // Only .xml and .zip files count toward the limit. With MaximoArquivos 500, the
                // 501st and later files are recorded as Ignorado.
                if (++total > opcoes.MaximoArquivos)
                {
                    registro.Add(new ArquivoAnalisado(arquivo, TipoDocumentoXml.Desconhecido, null,
                        StatusArquivoOnboarding.Ignorado, null, "Limite de arquivos atingido."));
                    continue;
                }

                long tamanho = new FileInfo(arquivo).Length;
                // ZIPs may be 20 times the per-file limit, for example 100 MB when the limit is 5
                // MB.
                long limite = extensao == ".zip"
                    ? opcoes.TamanhoMaximoArquivoBytes * 20 : opcoes.TamanhoMaximoArquivoBytes;
                if (tamanho > limite)
                {
                    registro.Add(new ArquivoAnalisado(arquivo, TipoDocumentoXml.Desconhecido, null,
                        StatusArquivoOnboarding.Ignorado, null, "Arquivo grande demais."));
                    continue;
                }

                if (extensao == ".xml")
                {
                    // Plain XML files are opened later, one at a time, by the caller.
                    yield return (arquivo, () => File.OpenRead(arquivo));
                    continue;
                }

                // ZIP entries are copied into memory before anything is yielded, because the
                // archive is disposed at the end of the try block.
                List<(string Origem, byte[] Bytes)> xmlsDoZip = [];
                try
                {
                    using ZipArchive zip = ZipFile.OpenRead(arquivo);
                    // Oversized or non-XML entries are skipped without any record.
                    foreach (ZipArchiveEntry entrada in zip.Entries.Where(e =>
                        e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        && e.Length <= opcoes.TamanhoMaximoArquivoBytes))
                    {
                        using Stream origemEntrada = entrada.Open();
                        using MemoryStream copia = new();
                        origemEntrada.CopyTo(copia);
                        // The origin label joins the ZIP path and the entry path with a pipe.
                        xmlsDoZip.Add(($"{arquivo}|{entrada.FullName}", copia.ToArray()));
                    }
                }
                catch (InvalidDataException erro)
                {
                    // A corrupt ZIP gets one Inválido record; entries copied before the failure
                    // are still yielded below.
                    registro.Add(new ArquivoAnalisado(arquivo, TipoDocumentoXml.Desconhecido, null,
                        StatusArquivoOnboarding.Inválido, null, "ZIP inválido: " + erro.Message));
                }

                foreach ((string origemEntrada, byte[] bytes) in xmlsDoZip)
                {
                    // Each open gets its own read-only stream over the copied bytes.
                    yield return (origemEntrada, () => new MemoryStream(bytes, writable: false));
                }
            }
        }
    }

    /// <summary>
    /// Writes a confirmed analysis in one transaction: company upsert, DPS series, selected
    /// services, optional customers, NSU control, installation settings and an audit entry.
    /// </summary>
    public async Task<OnboardingResultado> AplicarAsync(
        OnboardingAnalise analise,
        OnboardingConfirmacao confirmacao,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(analise);
        ArgumentNullException.ThrowIfNull(confirmacao);
        // Analyses with blocking problems are rejected before any context is created.
        if (!analise.PodeAplicar)
        {
            throw new InvalidOperationException("A análise possui pendências bloqueantes e não pode ser aplicada.");
        }

        // Edits made by the user take precedence over the proposed company.
        EmpresaProposta proposta = confirmacao.EmpresaEditada ?? analise.Empresa!;

        await using EmissorDbContext db = await fabrica.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Everything below shares this transaction, and the transaction is disposed without a
        // commit if any step throws first.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Companies are matched by document, so re-running the import updates the existing row
        // instead of adding another.
        Empresa? empresa = await db.Empresas.FirstOrDefaultAsync(
            e => e.Documento == proposta.Documento.Valor, cancellationToken).ConfigureAwait(false);
        if (empresa is null)
        {
            empresa = new Empresa { Documento = proposta.Documento.Valor };
            db.Empresas.Add(empresa);
        }

        // Every proposed field overwrites the stored one, even when it is null.
        empresa.TipoDocumento = proposta.Documento.Tipo;
        empresa.InscricaoMunicipal = proposta.InscricaoMunicipal;
        empresa.RazaoSocial = proposta.RazaoSocial;
        empresa.NomeFantasia = proposta.NomeFantasia;
        empresa.Endereco = proposta.Endereco;
        empresa.Telefone = proposta.Telefone;
        empresa.Email = proposta.Email;
        empresa.CodigoMunicipioEmissor = proposta.CodigoMunicipioEmissor;
        empresa.OpcaoSimplesNacional = proposta.OpcaoSimplesNacional;
        empresa.RegimeApuracaoSimples = proposta.RegimeApuracaoSimples;
        empresa.RegimeEspecial = proposta.RegimeEspecial;
        // The environment comes from the confirmation, not from the environment detected in the
        // notes.
        empresa.Ambiente = confirmacao.Ambiente;
        empresa.Ativa = true;

        // Series are matched by company and series code and created when missing.
        SerieDps? serie = await db.SeriesDps.FirstOrDefaultAsync(
            s => s.EmpresaId == empresa.Id && s.Serie == confirmacao.Serie, cancellationToken)
            .ConfigureAwait(false);
        if (serie is null)
        {
            serie = new SerieDps
            {
                EmpresaId = empresa.Id,
                Serie = confirmacao.Serie,
                Observacao = "Criada pelo assistente de importação de XML",
            };
            db.SeriesDps.Add(serie);
        }
        // The counter never moves backwards: stored 120 with next number 101 keeps 120, while
        // stored 50 with next number 101 becomes 100.
        serie.UltimoNumero = Math.Max(serie.UltimoNumero, confirmacao.ProximoNumeroDps - 1);
        serie.Ativa = true;

        // Dedup pelo hash da receita.
        List<string> hashesExistentes = await db.ServicosFavoritos.Where(s => s.EmpresaId == empresa.Id)
            .Select(s => s.HashDeduplicacao).ToListAsync(cancellationToken).ConfigureAwait(false);
        int servicosCriados = 0;
        // New favourites are ordered after the existing ones, so with 3 existing the first new one
        // gets Ordem 3.
        int ordem = hashesExistentes.Count;
        // Only services the user selected and whose hash is not yet stored are added, so applying
        // the same analysis twice adds nothing.
        foreach (ServicoFavoritoProposto servico in analise.Servicos
            .Where(s => confirmacao.ServicosSelecionados.Contains(s.HashDeduplicacao)
                && !hashesExistentes.Contains(s.HashDeduplicacao)))
        {
            db.ServicosFavoritos.Add(new ServicoFavorito
            {
                EmpresaId = empresa.Id,
                Apelido = servico.ApelidoSugerido,
                CodigoTributacaoNacional = servico.CodigoTributacaoNacional,
                CodigoTributacaoMunicipal = servico.CodigoTributacaoMunicipal,
                CodigoNbs = servico.CodigoNbs,
                CodigoLocalPrestacao = servico.CodigoLocalPrestacao,
                DescricaoModelo = servico.Descricao,
                RegraTributariaJson = servico.RegraTributariaJson,
                RequerRevisaoIbsCbs = !servico.PossuiIbsCbs,
                HashDeduplicacao = servico.HashDeduplicacao,
                Ordem = ordem++,
            });
            servicosCriados++;
        }

        int criados = 0;
        int atualizados = 0;
        if (confirmacao.ImportarTomadores)
        {
            // Existing customers are matched only by document; proposed customers without one are
            // not imported.
            Dictionary<string, Tomador> existentes = await db.Tomadores
                .Where(t => t.EmpresaId == empresa.Id && t.Documento != null)
                .ToDictionaryAsync(t => t.Documento!, cancellationToken).ConfigureAwait(false);
            foreach (TomadorProposto proposto in analise.Tomadores.Where(t => t.Documento is not null))
            {
                if (existentes.TryGetValue(proposto.Documento!, out Tomador? atual))
                {
                    // For a known customer the name is overwritten, while the other fields are
                    // filled only where they are still empty.
                    atual.Nome = proposto.Nome;
                    atual.InscricaoMunicipal ??= proposto.InscricaoMunicipal;
                    atual.Endereco ??= proposto.Endereco;
                    atual.Email ??= proposto.Email;
                    atual.Telefone ??= proposto.Telefone;
                    atualizados++;
                    continue;
                }
                db.Tomadores.Add(new Tomador
                {
                    EmpresaId = empresa.Id,
                    TipoIdentificacao = proposto.TipoIdentificacao,
                    Documento = proposto.Documento,
                    Nome = proposto.Nome,
                    InscricaoMunicipal = proposto.InscricaoMunicipal,
                    Endereco = proposto.Endereco,
                    Email = proposto.Email,
                    Telefone = proposto.Telefone,
                });
                criados++;
            }
        }

        // One NSU control per company, document and environment is created if none exists.
        bool semControleNsu = !await db.ControlesNsu.AnyAsync(c =>
            c.EmpresaId == empresa.Id && c.DocumentoConsultado == empresa.Documento
            && c.Ambiente == confirmacao.Ambiente, cancellationToken).ConfigureAwait(false);
        if (semControleNsu)
        {
            db.ControlesNsu.Add(new ControleNsu
            {
                EmpresaId = empresa.Id,
                DocumentoConsultado = empresa.Documento,
                Ambiente = confirmacao.Ambiente,
            });
        }

        // Makes sure the installation settings row exists before it is read with SingleAsync.
        await BancoDeDadosInicializador.GarantirConfiguracaoAsync(db, cancellationToken).ConfigureAwait(false);
        ConfiguracaoInstalacao config = await db.ConfiguracaoInstalacao
            .SingleAsync(c => c.Id == ConfiguracaoInstalacao.IdUnico, cancellationToken).ConfigureAwait(false);
        config.Modo = confirmacao.Modo;
        config.EmpresaSelecionadaId = empresa.Id;

        bool trava = false;
        // Setting a counter password is optional, and the result reports whether one was set.
        if (!string.IsNullOrEmpty(confirmacao.SenhaContador))
        {
            SenhaContadorHasher.Definir(config, confirmacao.SenhaContador);
            trava = true;
        }

        // The audit text counts files with Importado status, which includes event files.
        db.Auditoria.Add(new RegistroAuditoria
        {
            EmpresaId = empresa.Id,
            UsuarioWindows = Environment.UserName,
            Categoria = "Onboarding",
            Acao = "ImportacaoXml",
            Descricao = $"Empresa configurada por importação de {analise.Arquivos.Count(a => a.Status == StatusArquivoOnboarding.Importado)} "
                + $"XML(s): {servicosCriados} serviço(s), {criados} tomador(es) novo(s), série {confirmacao.Serie} "
                + $"a partir de {confirmacao.ProximoNumeroDps}.",
        });

        // Changes are saved and then the transaction is committed, so either all of the import is
        // stored or none of it.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);

        // The next DPS number reported is the series counter after the Math.Max adjustment, plus
        // one.
        return new OnboardingResultado(empresa.Id, servicosCriados, criados, atualizados,
            confirmacao.Serie, serie.UltimoNumero + 1, trava);
    }

    /// <summary>
    /// Matches any run of one or more whitespace characters.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex EspacosRegex();
}
