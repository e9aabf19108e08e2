/*
 * Converts a delivery channel's settings to and from JSON with web defaults: camelCase names and
 * case-insensitive reading. Plain settings live in ConfiguracaoJson. Secrets become UTF-8 JSON
 * bytes sealed by the protector under the purpose "canal.entrega", so reading them back must use
 * that same purpose.
 */
using EmissorNFSe.Domain.Entities;

namespace EmissorNFSe.Infrastructure.Malote;

/// <summary>
/// Serialização JSON da configuração e dos segredos de um canal de
/// entrega.
/// </summary>
public static class CanalConfigSerializer
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// A JSON null literal yields a new T with its defaults instead of null.
    /// </summary>
    public static T Ler<T>(CanalEntregaConfig c) where T : new()
        => System.Text.Json.JsonSerializer.Deserialize<T>(c.ConfiguracaoJson, Json) ?? new T();

    /// <summary>
    /// With nothing stored, it returns an empty T, for example a SegredosEmail whose Senha is null.
    /// </summary>
    public static T LerSegredos<T>(CanalEntregaConfig c, Domain.Abstractions.ISecretProtector protetor)
        where T : new()
        => c.ConfiguracaoProtegida is null
            ? new T()
            : System.Text.Json.JsonSerializer.Deserialize<T>(
                  protetor.Desproteger(c.ConfiguracaoProtegida, "canal.entrega"), Json) ?? new T();

    public static void Gravar<T>(CanalEntregaConfig c, T config)
        => c.ConfiguracaoJson = System.Text.Json.JsonSerializer.Serialize(config, Json);

    public static void GravarSegredos<T>(CanalEntregaConfig c, T segredos, Domain.Abstractions.ISecretProtector protetor)
        => c.ConfiguracaoProtegida = protetor.Proteger(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(segredos, Json), "canal.entrega");
}
