/*
 * Declares the async calls to the national NFS-e services: issuing a DPS, finding a key by DPS id,
 * checking that a DPS exists, fetching documents by key or by NSU, reading and registering events,
 * and downloading the DANFSe. Every call takes a ContextoFiscal and returns its value wrapped in
 * ResultadoFiscal.
 */
namespace EmissorNFSe.Domain.Fiscal;

/// <summary>Chamadas aos serviços nacionais da NFS-e (SEFIN Nacional e ADN).</summary>
public interface INfseNacionalGateway
{
    Task<ResultadoFiscal<NfseAutorizada>> EmitirAsync(ContextoFiscal contexto, DpsParaEmissao dps, CancellationToken ct = default);
    Task<ResultadoFiscal<string>> ConsultarChavePorIdDpsAsync(ContextoFiscal contexto, string idDps, CancellationToken ct = default);
    Task<ResultadoFiscal<bool>> ExisteDpsAsync(ContextoFiscal contexto, string idDps, CancellationToken ct = default);
    Task<ResultadoFiscal<DocumentoDistribuido?>> ConsultarPorChaveAsync(ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default);
    Task<ResultadoFiscal<LoteDistribuicao>> DistribuirPorNsuAsync(ContextoFiscal contexto, long ultimoNsu, string? documentoConsulta, CancellationToken ct = default);
    Task<ResultadoFiscal<IReadOnlyList<EventoDistribuido>>> ConsultarEventosAsync(ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default);
    Task<ResultadoFiscal<EventoRegistrado>> RegistrarEventoAsync(ContextoFiscal contexto, PedidoEvento pedido, CancellationToken ct = default);
    /// <summary>
    /// The byte array is nullable inside the result, so a successful call can still carry no file.
    /// </summary>
    Task<ResultadoFiscal<byte[]?>> BaixarDanfseAsync(ContextoFiscal contexto, string chaveAcesso, CancellationToken ct = default);
}
