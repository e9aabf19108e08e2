// Substitui a conversão entre enumeradores e códigos de leiaute da biblioteca OpenAC.Net.
using System.Reflection;

namespace OpenAC.Net.DFe.Core.Common;

/// <summary>Lê e grava o código de leiaute de um membro pelo atributo <see cref="DFeEnumAttribute"/>.</summary>
internal static class CodigoLayout
{
    /// <summary>Código do membro. Um valor sem atributo é um erro de quem montou o documento.</summary>
    public static string De<T>(T valor) where T : struct, Enum
    {
        foreach (var campo in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (campo.GetValue(null) is T membro && EqualityComparer<T>.Default.Equals(membro, valor) &&
                campo.GetCustomAttribute<DFeEnumAttribute>() is { } atributo)
                return atributo.Codigo;
        }

        throw new FormatException($"O valor {valor} de {typeof(T).Name} não tem código no leiaute.");
    }

    /// <summary>Membro do código; o primeiro declarado quando dois membros têm o mesmo código.</summary>
    public static T? Para<T>(string? codigo) where T : struct, Enum
    {
        if (string.IsNullOrEmpty(codigo)) return null;
        foreach (var campo in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (campo.GetCustomAttribute<DFeEnumAttribute>()?.Codigo == codigo)
                return (T)campo.GetValue(null)!;
        }

        return null;
    }

    /// <summary>Como <see cref="Para{T}"/>, mas um código desconhecido é erro de formato.</summary>
    public static T Exigir<T>(string? codigo) where T : struct, Enum =>
        Para<T>(codigo) ?? throw new FormatException($"Código '{codigo}' desconhecido para {typeof(T).Name}.");
}
