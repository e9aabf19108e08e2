// Substitui os tipos comuns da biblioteca OpenAC.Net (ambiente, opções de gravação e o atributo do código
// de leiaute dos enumeradores) usados pelo motor fiscal.
namespace OpenAC.Net.DFe.Core.Common;

/// <summary>Ambiente do webservice; o código é o tpAmb do leiaute.</summary>
public enum DFeTipoAmbiente
{
    [DFeEnum("1")] Producao = 1,
    [DFeEnum("2")] Homologacao = 2,
}

/// <summary>Tratamento do texto ao gerar o XML.</summary>
[Flags]
public enum DFeSaveOptions
{
    /// <summary>Troca letras acentuadas pela letra sem acento.</summary>
    RemoveAccents = 1,

    /// <summary>Junta espaços repetidos num só e apara as pontas.</summary>
    RemoveSpaces = 2,
}

/// <summary>Código de leiaute de um membro de enumerador (o valor gravado no XML).</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class DFeEnumAttribute(string codigo) : Attribute
{
    public string Codigo { get; } = codigo;
}
