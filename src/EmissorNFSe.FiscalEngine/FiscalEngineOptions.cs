using System;
using System.IO;
using EmissorNFSe.Domain.Enums;
using OpenAC.Net.NFSe.Nacional.Common.Model;
using OpenAC.Net.NFSe.Nacional.Common.Types;

namespace EmissorNFSe.FiscalEngine;

/// <summary>
/// Opções de configuração do motor fiscal.
/// </summary>
public sealed class FiscalEngineOptions
{
    /// <summary>
    /// Versão do leiaute NFSe utilizada pelo motor fiscal (v1.01).
    /// </summary>
    public const VersaoNFSe VersaoLayout = VersaoNFSe.ve101;

    /// <summary>
    /// Data a partir da qual o leiaute unificado passa a valer em produção.
    /// </summary>
    public static DateTime DataLeiauteUnificado => InfDps.DataUnificacaoLayout101.Date;

    /// <summary>
    /// Em homologação o leiaute unificado vale sempre; em produção só a partir de
    /// <see cref="DataLeiauteUnificado"/>.
    /// </summary>
    /// <param name="ambiente">Ambiente alvo da requisição.</param>
    /// <param name="dataEmissao">Data de emissão; usa a data de Brasília quando nula.</param>
    public static bool UsaLeiauteUnificado(AmbienteFiscal ambiente, DateTime? dataEmissao = null)
    {
        if (ambiente == AmbienteFiscal.Producao)
        {
            // Only the date part counts. Without an issue date, the current Brasília date decides,
            // not the UTC date.
            var data = (dataEmissao ?? HojeBrasilia()).Date;
            // The unification day itself already uses the unified layout.
            return data >= DataLeiauteUnificado;
        }

        // Every non-production environment gets the unified layout, whatever the date.
        return true;
    }

    /// <summary>
    /// Pasta de schemas XSD na raiz do motor conforme o leiaute em uso no ambiente e na data.
    /// </summary>
    /// <param name="ambiente">Ambiente da requisição.</param>
    /// <param name="dataEmissao">Data de emissão; usa a data de Brasília quando nula.</param>
    public string PastaSchemas(AmbienteFiscal ambiente, DateTime? dataEmissao = null)
    {
        // The folder follows the layout, not the environment: production on or after the
        // unification date also reads from "Homologacao", e.g. RaizSchemas/1.01/Homologacao.
        var pasta = UsaLeiauteUnificado(ambiente, dataEmissao) ? "Homologacao" : "Producao";
        return Path.Combine(RaizSchemas, "1.01", pasta);
    }

    private static DateTime HojeBrasilia()
    {
        // This is a fixed UTC-3 offset with no daylight-saving rule. For example, 01:30 UTC counts
        // as 22:30 on the previous day.
        return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3)).Date;
    }

    /// <summary>
    /// Compara o XML gerado com os schemas XSD oficiais antes de transmitir o lote.
    /// </summary>
    public bool ValidarSchemas { get; set; } = true;

    /// <summary>
    /// Pasta raiz onde estão os schemas XSD.
    /// </summary>
    public string RaizSchemas { get; set; } = Path.Combine(AppContext.BaseDirectory, "Schemas");

    /// <summary>
    /// Timeout de cada requisição HTTP/SOAP ao SERPRO.
    /// </summary>
    public TimeSpan TimeoutRequisicao { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Intervalo mínimo entre chamadas da ferramenta de Distribuição (ADN).
    /// </summary>
    public TimeSpan IntervaloMinimoDistribuicao { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Pausa entre páginas consecutivas retornadas pelo ADN quando houver novos documentos.
    /// </summary>
    public TimeSpan PausaEntrePaginasDistribuicao { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Espera depois de uma consulta ao ADN sem novos documentos.
    /// </summary>
    public TimeSpan EsperaSemNovosDocumentos { get; set; } = TimeSpan.FromHours(1);
}
