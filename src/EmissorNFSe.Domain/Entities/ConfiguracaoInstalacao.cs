using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Entities;

/// <summary>
/// Configuração única desta instalação. Existe uma linha só
/// (<see cref="IdUnico"/>); o campo <c>EmpresaSelecionadaId</c> guarda a empresa que
/// o operador escolheu, para as telas lembrarem.
/// </summary>
public sealed class ConfiguracaoInstalacao : Entidade
{
    /// <summary>
    /// Fixed id of the single row. Changing it would make the existing row impossible to find.
    /// </summary>
    public static readonly Guid IdUnico = new("00000000-0000-0000-0000-000000000001");

    public ModoOperacao Modo { get; set; } = ModoOperacao.Cliente;
    /// <summary>
    /// The fiscal lock starts off.
    /// </summary>
    public bool TravaFiscalAtiva { get; set; } = false;
    public byte[]? SenhaContadorHash { get; set; }
    public byte[]? SenhaContadorSalt { get; set; }
    /// <summary>
    /// The iteration count is stored next to the hash and salt, so a check always uses the count
    /// the hash was made with.
    /// </summary>
    public int SenhaContadorIteracoes { get; set; }
    public Guid? EmpresaSelecionadaId { get; set; }

    /// <summary>Intervalo entre sincronizações do AccountingSync com o ADN.</summary>
    public int IntervaloSincronizacaoAdnMinutos { get; set; } = 60;

    /// <summary>
    /// Senha que protege a abertura do app. O esquema segue o do contador: os bytes da
    /// senha não ficam no banco; só um PBKDF2 com sal. SQLite não cifra o arquivo, então
    /// o segredo no banco seria texto claro para quem tivesse o arquivo em mãos.
    /// </summary>
    public byte[]? SenhaAcessoHash { get; set; }
    public byte[]? SenhaAcessoSalt { get; set; }
    /// <summary>
    /// Same rule as the accountant password: hash, salt and iteration count are written and read
    /// together.
    /// </summary>
    public int SenhaAcessoIteracoes { get; set; }

    /// <summary>
    /// E-mail para o qual a nova senha é enviada quando esta máquina não consegue resolver
    /// a troca sozinha e o escritório precisa aprovar. Configurado pelo escritório nas
    /// opções: é dado operacional dele, não deste notebook.
    /// </summary>
    public string? EmailRecuperacaoSenha { get; set; }

    /// <summary>Identificador desta máquina.</summary>
    public string? IdentificadorMaquina { get; set; }
}
