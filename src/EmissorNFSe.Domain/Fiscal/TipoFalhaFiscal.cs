namespace EmissorNFSe.Domain.Fiscal;

/// <summary>Por que uma chamada fiscal falhou; resultados Ok ficam em 0.</summary>
public enum TipoFalhaFiscal
{
    /// <summary>Sem resposta, tempo esgotado ou erro do servidor: o pedido pode ter chegado.</summary>
    ServicoIndisponivel = 1,
    LimiteDiarioAtingido,
    CertificadoInvalido,
    DadosInvalidos,
    XmlRejeitado,
}
