/*
 * Immutable pairing of a date value with the text shown for it.
 */
namespace EmissorNFSe.DesktopUI.Paginas;

public sealed record OpcaoCompetencia(DateOnly Valor, string Texto);
