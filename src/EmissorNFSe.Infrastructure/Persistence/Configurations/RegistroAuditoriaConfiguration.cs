/*
 * Maps audit records to the Auditoria table with required Categoria, Acao and Descricao and an Id
 * that the database generates.
 */
using EmissorNFSe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace EmissorNFSe.Infrastructure.Persistence.Configurations;

internal sealed class RegistroAuditoriaConfiguration : IEntityTypeConfiguration<RegistroAuditoria>
{
    public void Configure(EntityTypeBuilder<RegistroAuditoria> b)
    {
        b.ToTable("Auditoria");
        b.HasKey(x => x.Id);
        // ValueGeneratedOnAdd makes the database assign Id on insert, so new records do not need
        // to set it.
        b.Property(x => x.Id).ValueGeneratedOnAdd();
        b.Property(x => x.Categoria).HasMaxLength(40).IsRequired();
        b.Property(x => x.Acao).HasMaxLength(80).IsRequired();
        b.Property(x => x.Descricao).HasMaxLength(1000).IsRequired();
        b.Property(x => x.Referencia).HasMaxLength(100);
        b.Property(x => x.UsuarioWindows).HasMaxLength(100);
        // EmpresaId comes before MomentoUtc in this index, so it supports per-company queries that
        // are ordered or bounded by time.
        b.HasIndex(x => new { x.EmpresaId, x.MomentoUtc });
    }
}
