/*
 * Gives both owners of Endereco one shared set of column names, lengths and exclusions, so a
 * change here reaches the Empresas and Tomadores tables alike.
 */
using EmissorNFSe.Domain.ValueObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

/// <summary>
/// Mapeamento do value object Endereco (possuido por Empresa e Tomador) reaproveitado nos
/// dois owners: mesmas colunas End*.
/// </summary>
internal static class EnderecoMapping
{
    /// <summary>
    /// Generic over the owner so the same method can be passed from both Empresa's and Tomador's
    /// OwnsOne calls.
    /// </summary>
    public static void Mapear<TOwner>(OwnedNavigationBuilder<TOwner, Endereco> e) where TOwner : class
    {
        // Explicit names replace EF Core's default of prefixing each owned column with the
        // navigation name.
        e.Property(x => x.Cep).HasColumnName("EndCep").HasMaxLength(8);
        e.Property(x => x.Logradouro).HasColumnName("EndLogradouro").HasMaxLength(255);
        e.Property(x => x.Numero).HasColumnName("EndNumero").HasMaxLength(60);
        e.Property(x => x.Complemento).HasColumnName("EndComplemento").HasMaxLength(156);
        e.Property(x => x.Bairro).HasColumnName("EndBairro").HasMaxLength(60);
        e.Property(x => x.CodigoMunicipioIbge).HasColumnName("EndCodigoMunicipio").HasMaxLength(7);
        e.Property(x => x.NomeMunicipio).HasColumnName("EndMunicipio").HasMaxLength(100);
        e.Property(x => x.Uf).HasColumnName("EndUf").HasMaxLength(2);
        // Completo has no column and is not stored.
        e.Ignore(x => x.Completo);
    }
}
