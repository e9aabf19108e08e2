/*
 * Lists four document categories numbered 1 to 4, so none takes the default value zero.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.Infrastructure.Armazenamento;

public enum CategoriaDocumento
{
    Emitidas = 1,
    Tomadas = 2,
    Eventos = 3,
    Resumos = 4
}
