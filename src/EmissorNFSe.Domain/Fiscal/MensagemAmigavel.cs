namespace EmissorNFSe.Domain.Fiscal;

/// <summary>
/// Texto pronto para o bot mandar, no formato "amigavel para iniciante": sem
/// jargao, explica o que aconteceu, dizendo o que fazer, e, se o erro for de
/// configuracao do escritorio (certificado vencido, senha errada, servico nao
/// cadastrado), manda procurar o contador em vez de tentar de novo - porque
/// retranmissao nao resolve isso.
/// </summary>
public sealed record MensagemAmigavel(
    string Titulo,
    string Explicacao,
    string? OQueFazer,
    string? DetalheTecnico = null, // para o log/painel, nunca para o cliente final
    bool ProcurarContador = false);
