using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Onboarding;

/// <summary>
/// O que o usuario escolheu na confirmacao do onboarding.
/// Imutavel, com objet “with” para copiar e alterar.
/// </summary>
public sealed record OnboardingConfirmacao {
    /// <summary>Codigos de servico escolhidos (subconjunto).</summary>
    public required IReadOnlySet<string> ServicosSelecionados { get; init; }
    /// <summary>Se deve importar os tomadores da planilha.</summary>
    public bool ImportarTomadores { get; init; } = true;
    /// <summary>Serie sugerida (da planilha ou padrao 900).</summary>
    public required string Serie { get; init; }
    /// <summary>Proximo numero dos RPS (a partir do sugerido na planilha ou 1).</summary>
    public required long ProximoNumeroDps { get; init; }
    /// <summary>Ambiente (padrao prod restrita; append de producao so com confirmacao).</summary>
    public AmbienteFiscal Ambiente { get; init; } = AmbienteFiscal.Homologacao;
    /// <summary>Modo (padrao 'cliente' - 'proprio' so por admin).</summary>
    public ModoOperacao Modo { get; init; } = ModoOperacao.Cliente;
    /// <summary>Senha do contador (trava fiscal); nula ou vazia mantém a atual. Só o hash vai para o banco.</summary>
    public string? SenhaContador { get; init; }
    /// <summary>Empresa editada pelo usuario na confirmacao (pre-preenchida pelo modelo). Quando presente, substitui a extraida da planilha.</summary>
    public EmpresaProposta? EmpresaEditada { get; init; }
}

/// <summary>Resultado da ativacao, aplicada na mesma transacao do repo.</summary>
public sealed record OnboardingResultado(
    Guid EmpresaId,
    int ServicosCriados,
    int TomadoresCriados,
    int TomadoresAtualizados,
    string Serie,
    long ProximoNumeroDps,
    bool TravaFiscalAtivada);
