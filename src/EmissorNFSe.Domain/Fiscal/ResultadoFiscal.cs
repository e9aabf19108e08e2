namespace EmissorNFSe.Domain.Fiscal;

/// <summary>Uma mensagem de retorno do governo (erro ou aviso).</summary>
public sealed record MensagemFiscal(string Codigo, string Descricao, string? Complemento = null);

/// <summary>
/// Resultado de uma chamada ao portal SEFIN Nacional. Modelo fechado (Result):
/// o que deu errado fica dentro, junto com o diagnóstico técnico (XML + resposta) para o "copiar detalhes".
/// </summary>
public sealed record ResultadoFiscal<T>
{
    public bool Sucesso { get; init; }
    public T? Valor { get; init; }
    /// <summary>
    /// Falha is meaningful only when Sucesso is false. Ok leaves it at the enum default.
    /// </summary>
    public TipoFalhaFiscal Falha { get; init; }
    /// <summary>
    /// Defaults to an empty list, so Ok results never expose null messages.
    /// </summary>
    public IReadOnlyList<MensagemFiscal> Mensagens { get; init; } = [];
    /// <summary>XML enviado ao governo.</summary>
    public string? XmlEnviado { get; init; }
    /// <summary>XML do retorno do governo.</summary>
    public string? XmlRetorno { get; init; }
    /// <summary>Quando a falha for <see cref="TipoFalhaFiscal.LimiteDiarioAtingido"/>: tempo sugerido antes de nova consulta.</summary>
    public TimeSpan? AguardarAntesDeRetentar { get; init; }

    public static ResultadoFiscal<T> Ok(T valor, string? xmlEnviado = null, string? xmlRetorno = null)
        => new() { Sucesso = true, Valor = valor, XmlEnviado = xmlEnviado, XmlRetorno = xmlRetorno };

    /// <summary>
    /// Erro leaves both XML fields null. They can be added afterwards with a with-expression.
    /// </summary>
    public static ResultadoFiscal<T> Erro(TipoFalhaFiscal falha, IReadOnlyList<MensagemFiscal> mensagens, TimeSpan? aguardar = null)
        => new() { Sucesso = false, Falha = falha, Mensagens = mensagens, AguardarAntesDeRetentar = aguardar };
}
