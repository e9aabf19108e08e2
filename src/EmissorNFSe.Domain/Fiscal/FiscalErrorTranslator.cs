/*
 * Turns a fiscal failure type plus the government's returned messages into a user-facing
 * MensagemAmigavel, and every result carries the joined technical text. Traduzir tries these
 * stages in turn: the office catalog keyed by message code, fixed texts for three failure types,
 * two schema-related text checks, the ordered keyword table Regras, and finally a fallback chosen
 * by failure type. The keyword stages read text in which CaminhoArquivo has blanked local file
 * paths and Normalizar has removed accents and case, so the triggers in Regras are written
 * lowercase and unaccented. The catalog is the only instance state: it is filled once at
 * construction, directly or through CarregarArquivo, and only read afterwards.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EmissorNFSe.Domain.Fiscal;

/// <summary>
/// Camada de compreensão humana de erro fiscal: transforma a falha técnica em
/// (1) o que aconteceu, (2) por quê e (3) o que o usuário pode/deve fazer agora. Nunca altera a nota nem o status
/// fiscal: só apresenta. O detalhe técnico original é preservado em <see cref="MensagemAmigavel.DetalheTecnico"/>
/// para suporte/diagnóstico e para o contador.
/// </summary>
/// <remarks>
/// Ordem de resolução (do específico para o genérico):
/// <list type="number">
///   <item>Catálogo por código do governo (traduções do escritório) — determinístico.</item>
///   <item>Tradução por conteúdo da mensagem (heurística por palavras) — cobre códigos novos.</item>
///   <item>Tradução por tipo de falha (fallback).</item>
/// </list>
/// </remarks>
public sealed class FiscalErrorTranslator
{
    /// <summary>
    /// Office translations keyed by government message code; lookups ignore case, so "e0001" finds
    /// an entry stored as "E0001".
    /// </summary>
    private readonly Dictionary<string, MensagemAmigavel> _porCodigo;

    public FiscalErrorTranslator(IReadOnlyDictionary<string, MensagemAmigavel>? traducoesEscritorio = null)
    {
        // The entries are copied into a new dictionary with a case-insensitive comparer, so two
        // source keys that differ only in case cannot both be held.
        _porCodigo = traducoesEscritorio is null
            ? new Dictionary<string, MensagemAmigavel>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, MensagemAmigavel>(traducoesEscritorio, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Carrega um arquivo JSON com o catálogo do escritório (fora do código, editável presencialmente).</summary>
    public static FiscalErrorTranslator CarregarArquivo(string caminho)
    {
        // A missing file gives an empty catalog, so Traduzir goes straight to the fixed texts and
        // heuristics.
        if (!File.Exists(caminho)) return new FiscalErrorTranslator();
        try
        {
            // Property names are matched ignoring case, and comments and trailing commas are
            // accepted, so a hand-edited file still loads.
            var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var arquivo = JsonSerializer.Deserialize<Dictionary<string, EntradaArquivo>>(File.ReadAllText(caminho), opcoes) ?? new();
            // A missing Titulo becomes "Nota recusada", missing texts become empty, and a missing
            // ProcurarContador is false. DetalheTecnico stays empty here because Traduzir fills it
            // when the entry is used.
            return new FiscalErrorTranslator(arquivo.ToDictionary(kv => kv.Key, kv => new MensagemAmigavel(kv.Value.Titulo ?? "Nota recusada", kv.Value.Explicacao ?? "", kv.Value.OQueFazer ?? "", "", kv.Value.ProcurarContador)));
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty catalog rather than an exception, so translation
            // still works through the heuristics.
            return new FiscalErrorTranslator();
        }
    }

    /// <summary>
    /// Every return path sets DetalheTecnico to the same technical text, including catalog entries,
    /// which are copied with that text.
    /// </summary>
    public MensagemAmigavel Traduzir(TipoFalhaFiscal falha, IReadOnlyList<MensagemFiscal> mensagens)
    {
        ArgumentNullException.ThrowIfNull(mensagens);
        // Example: a message with code "E0001", description "X" and a blank complement becomes
        // "E0001 — X", and several messages are joined one per line. An empty list yields only the
        // failure name, such as "DadosInvalidos".
        var tecnico = mensagens.Count == 0
            ? falha.ToString()
            : string.Join(Environment.NewLine, mensagens.Select(m => $"{m.Codigo} — {m.Descricao}" + (string.IsNullOrWhiteSpace(m.Complemento) ? "" : $" ({m.Complemento})")));

        // The messages are checked in their given order, and the first code found in the catalog
        // wins even when later messages also have entries.
        foreach (var m in mensagens)
        {
            if (_porCodigo.TryGetValue(m.Codigo, out var porCodigo))
                return porCodigo with { DetalheTecnico = tecnico };
        }

        // Serviço indisponível/limite diário/certificado: mensagem clara, sem heurística.
        switch (falha)
        {
            // These three cases are checked after the catalog, so an office entry for the code
            // overrides them, but before any text heuristic, whatever the message says.
            case TipoFalhaFiscal.ServicoIndisponivel:
                return new MensagemAmigavel(
                    "Sem resposta do governo",
                    "O sistema nacional não respondeu (internet instável ou instabilidade da SEFIN).",
                    "Não emita de novo. O sistema confere sozinho se a nota foi gerada e avisa você.",
                    tecnico, false);
            case TipoFalhaFiscal.LimiteDiarioAtingido:
                return new MensagemAmigavel(
                    "Muitas consultas seguidas",
                    "O governo pediu para o sistema aguardar antes de novas consultas.",
                    "Aguarde cerca de 1 hora; a sincronização continua automaticamente.",
                    tecnico, false);
            case TipoFalhaFiscal.CertificadoInvalido:
                return new MensagemAmigavel(
                    "Certificado digital indisponível",
                    "Não foi possível usar o certificado digital da empresa.",
                    "Se for A3, conecte o token/cartão. Se for A1, confira a validade com o escritório.",
                    tecnico, false);
        }

        // Heurística por conteúdo: texto normalizado (sem acento, minúsculo, caminhos técnicos removidos para
        // não virar "tudo schema" quando a mensagem do governo cita um arquivo local).
        var texto = Normalizar(CaminhoArquivo.Replace(string.Join(' ', mensagens.Select(m => m.Descricao + " " + m.Complemento)), " "));

        // XSD ausente (ex.: deploy sem artefatos XML completos)
        if (texto.Contains("schema", StringComparison.Ordinal)
            && (texto.Contains("nao encontrou", StringComparison.Ordinal)
                || texto.Contains("could not find", StringComparison.Ordinal)))
        {
            // This check runs for every failure type, and it needs "schema" together with one of
            // the two "not found" phrases.
            return new MensagemAmigavel(
                "Instalação incompleta",
                "Faltam no computador os arquivos oficiais de validação da nota (schemas XSD). A nota NÃO foi enviada.",
                "Feche o aplicativo e reinstale pelo link do escritório. Se continuar, envie esta mensagem ao escritório.",
                tecnico, true);
        }

        // This applies only to DadosInvalidos. Other failure types with similar text go on to the
        // keyword rules.
        if (falha == TipoFalhaFiscal.DadosInvalidos
            && (texto.Contains("validar schema", StringComparison.Ordinal)
                || texto.Contains("datatype", StringComparison.Ordinal)))
        {
            return new MensagemAmigavel(
                "Dados incompletos na nota",
                "O arquivo da nota/evento não passou na validação oficial (XSD) e NÃO foi enviado ao governo.",
                "Envie esta mensagem ao escritório (botão Copiar detalhes).",
                tecnico, true);
        }

        // The rules are tried in table order, and the first one with a matching trigger wins. For
        // example, a message mentioning both "aliquota" and "cnpj" gets the tax rule because that
        // rule comes before the client rule.
        foreach (var (palavras, titulo, explicacao, oQueFazer, contador) in Regras)
        {
            // Every trigger must start where no letter or digit comes before it. A trigger of four
            // characters or fewer must also end before a letter or digit, while longer triggers
            // match as prefixes: "tribut" matches "tributacao", but "data" does not match
            // "datatype".
            if (palavras.Any(t => Regex.IsMatch(texto, "(?<![a-z0-9])" + Regex.Escape(t) +
                (t.Length <= 4 ? "(?![a-z0-9])" : string.Empty))))
                return new MensagemAmigavel(titulo, explicacao, oQueFazer, tecnico, contador);
        }

        // This is reached only when nothing above matched; only DadosInvalidos gets its own
        // wording.
        return falha switch
        {
            TipoFalhaFiscal.DadosInvalidos => new MensagemAmigavel(
                "Dados incompletos na nota",
                "A nota tem algum campo faltando ou em formato inválido." ,
                "Envie esta mensagem ao escritório.",
                tecnico, true),
            _ => new MensagemAmigavel(
                "Nota recusada pelo governo",
                "A SEFIN Nacional recusou a nota.",
                "Envie esta mensagem ao escritório (botão Copiar detalhes).",
                tecnico, true),
        };
    }

    /// <summary>
    /// Matches Windows drive paths such as C:\... and Unix paths under /home, /usr, /var or /tmp,
    /// each running up to the next whitespace or quote.
    /// </summary>
    private static readonly Regex CaminhoArquivo = new(
        @"[A-Za-z]:\\[^\s""']*|/(?:home|usr|var|tmp)/[^\s""']*",
        RegexOptions.Compiled);

    private static string Normalizar(string s)
    {
        // Lowercasing and then decomposing to FormD splits accented letters into a base letter
        // plus a combining mark, so "Não" becomes "n", "a", mark, "o".
        var d = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        // Dropping the non-spacing marks leaves the bare letters, turning "Não" into "nao" so it
        // matches the unaccented triggers.
        foreach (var c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Each entry holds its triggers, the three texts, and the same flag that ProcurarContador
    /// fills for catalog entries. Stems such as "nao cadastrad" or "ja informad" match any word
    /// ending because they are longer than four characters.
    /// </summary>
    private static readonly (string[] Gatilhos, string Titulo, string Explicacao, string OQueFazer, bool Contador)[] Regras =
    [
        (
            ["certificado", "assinatura"],
            "Problema no certificado digital",
            "O governo não aceitou a assinatura digital da nota.",
            "Confira se o certificado está dentro da validade e, se for A3, se o token/cartão está conectado.",
            false
        ),
        (
            ["ja existe", "duplicidade", "ja informad", "ja foi utilizad"],
            "Nota já enviada antes",
            "Esta DPS (série/número) já foi recebida pelo governo.",
            "Não emita de novo. Abra \"Minhas Notas Emitidas\" — o sistema vai buscar a nota já autorizada.",
            false
        ),
        (
            ["inscricao municipal", "nao cadastrad", "nao habilitad", "cadastro nacional", "cnc"],
            "Cadastro da empresa no município",
            "O município ainda não liberou sua empresa para emitir pelo Padrão Nacional, ou a inscrição municipal está diferente.",
            "Fale com o escritório para conferir o cadastro da empresa na prefeitura.",
            true
        ),
        (
            ["convenio", "municipio nao", "nao aderente", "nao conveniad"],
            "Município fora do Emissor Nacional",
            "O município envolvido nesta nota não está conveniado ao Padrão Nacional.",
            "Confira o local da prestação do serviço ou fale com o escritório.",
            true
        ),
        (
            ["aliquota", "tribut", "cst", "classtrib", "ibs", "cbs", "regime", "simples nacional", "retenc"],
            "Regra de impostos recusada",
            "O governo recusou a forma como os impostos desta nota foram informados.",
            "Não altere nada por conta própria: envie esta mensagem ao escritório para ajustar o serviço favorito.",
            true
        ),
        (
            ["ctribnac", "codigo de tributacao", "item da lista", "nbs"],
            "Código do serviço não aceito",
            "O código do serviço não é aceito para esta empresa ou município.",
            "Peça ao escritório para revisar o serviço favorito usado.",
            true
        ),
        (
            ["tomador", "destinatario", "cpf", "cnpj"],
            "Dados do cliente (tomador)",
            "Há algum dado do cliente que o governo não aceitou (CPF/CNPJ, endereço ou município).",
            "Abra o cadastro do cliente, confira o CPF/CNPJ e o endereço e tente de novo.",
            false
        ),
        (
            ["competencia", "data de emissao", "dhemi", "data"],
            "Data ou competência inválida",
            "A data de emissão ou a competência informada não é aceita.",
            "Confira o mês de competência da nota e o relógio do computador.",
            false
        ),
        (
            ["valor", "desconto", "deducao", "base de calculo"],
            "Valores da nota",
            "Algum valor da nota foi recusado (valor do serviço, desconto ou dedução).",
            "Confira o valor digitado. Se estiver correto, fale com o escritório.",
            false
        ),
    ];

    /// <summary>Entrada do arquivo de traduções locais do escritório.</summary>
    private sealed record EntradaArquivo(string? Titulo, string? Explicacao, string? OQueFazer, bool ProcurarContador);
}
