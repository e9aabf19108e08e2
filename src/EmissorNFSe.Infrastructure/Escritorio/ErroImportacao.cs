/*
 * Pairs a line number with the reason that line failed to import.
 */
using System.IO.Compression;

namespace EmissorNFSe.Infrastructure.Escritorio;

public sealed record ErroImportacao(int Linha, string Motivo);
