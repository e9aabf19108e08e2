// Substitui as configurações do cliente da biblioteca OpenAC.Net.NFSe.Nacional (as que o motor fiscal ajusta).
using OpenAC.Net.DFe.Core.Common;
using OpenAC.Net.NFSe.Nacional.Common.Types;

namespace OpenAC.Net.NFSe.Nacional;

public sealed class ConfiguracoesNFSe
{
    public ConfiguracoesGeral Geral { get; } = new();
    public ConfiguracoesWebServices WebServices { get; } = new();
    public ConfiguracoesArquivos Arquivos { get; } = new();
    public ConfiguracoesCertificados Certificados { get; } = new();
}

public sealed class ConfiguracoesGeral
{
    public VersaoNFSe Versao { get; set; } = VersaoNFSe.ve101;

    /// <summary>Guardar os XML em disco. Este cliente não grava arquivos; o motor fiscal desliga.</summary>
    public bool Salvar { get; set; }

    /// <summary>Assinar infDPS / infPedReg antes do envio.</summary>
    public bool AssinarXml { get; set; } = true;
}

public sealed class ConfiguracoesWebServices
{
    /// <summary>Guardar as requisições em disco. Este cliente não grava arquivos; o motor fiscal desliga.</summary>
    public bool Salvar { get; set; }

    public DFeTipoAmbiente Ambiente { get; set; } = DFeTipoAmbiente.Homologacao;

    /// <summary>Validar o XML assinado contra os XSD de <see cref="ConfiguracoesArquivos.PathSchemas"/>.</summary>
    public bool ValidarSchemas { get; set; } = true;

    /// <summary>Município do emissor (IBGE). Os webservices nacionais são os mesmos para todos.</summary>
    public int CodigoMunicipio { get; set; }
}

public sealed class ConfiguracoesArquivos
{
    /// <summary>Pasta com DPS_v1.01.xsd e pedRegEvento_v1.01.xsd.</summary>
    public string PathSchemas { get; set; } = string.Empty;
}

public sealed class ConfiguracoesCertificados
{
    /// <summary>Conteúdo do PFX (certificado A1).</summary>
    public byte[]? CertificadoBytes { get; set; }

    public string? Senha { get; set; }

    /// <summary>Impressão digital de um certificado do repositório CurrentUser\My.</summary>
    public string? Certificado { get; set; }
}
