/*
 * Grid row for a recurring contract that formats its value, issue day and active state.
 */
using EmissorNFSe.Domain.Entities;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>Linha da grade de contratos recorrentes.</summary>
public sealed record LinhaContrato(ContratoRecorrente Contrato, string Tomador, string Servico)
{
    /// <summary>
    /// Formats the value as pt-BR currency, e.g. "R$ 1.500,00".
    /// </summary>
    public string Valor => Contrato.Valor.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    public string Dia => $"todo dia {Contrato.DiaEmissao}";
    /// <summary>
    /// An inactive contract shows as "Pausado".
    /// </summary>
    public string Situacao => Contrato.Ativo ? "Ativo" : "Pausado";
}
