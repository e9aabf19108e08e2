/*
 * Builds the DPS preview by mapping the company, environment and DPS data into the OpenAC document
 * model, then serializing it to a UTF-8 XML string.
 */
using System.Text;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using global::OpenAC.Net.DFe.Core.Common;
using OpenAC.Net.NFSe.Nacional.Common.Model;

namespace EmissorNFSe.FiscalEngine.OpenAc;

/// <summary>Geração local do DPS (prévia) conforme XSD da API — sem rede.</summary>
public static class PreviaDps
{
    public static string MontarXml(Empresa empresa, AmbienteFiscal ambiente, DpsParaEmissao dps)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        ArgumentNullException.ThrowIfNull(dps);

        var documento = DpsMapper.Montar(empresa, ambiente, dps, OpenAcNfseNacionalGateway.VersaoAplicacao);
        // The save flags strip accents and spaces, so text fields in the XML can differ from the
        // values passed in.
        return documento.GetXml(DFeSaveOptions.RemoveAccents | DFeSaveOptions.RemoveSpaces, Encoding.UTF8);
    }
}
