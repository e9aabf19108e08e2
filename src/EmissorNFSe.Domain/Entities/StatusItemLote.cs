/*
 * Enumerates batch item states and the two item origins.
 */
namespace EmissorNFSe.Domain.Entities;

public enum StatusItemLote { Rascunho, Processando, Aguardando, Emitida, Falhou }

public enum OrigemItemLote { Planilha, Recorrencia }
