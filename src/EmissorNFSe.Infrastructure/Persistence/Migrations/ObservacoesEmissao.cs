/*
 * Adds a nullable text column, InformacoesComplementares, to the NotasEmitidas table and records
 * the full entity model that results from it. Only Up and Down touch the database: Up adds the
 * column, and Down drops it again. EF Core applies migrations in the order of their ids and writes
 * each applied id to its history table. BuildTargetModel issues no SQL; through the ModelBuilder
 * it describes every entity, column type, length, index, relationship and owned address as they
 * stand once Up has run. That description is the model EF Core ties to this migration, so it
 * should agree with the EmissorDbContext configuration at this point.
 */
using System;

using EmissorNFSe.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute makes the migrations tooling apply this class only for
    /// EmissorDbContext. The Migration attribute's id places it among that context's migrations and
    /// is the value stored in the history table once Up has run. If the id changes after a database
    /// has applied it, EF Core no longer finds the id and runs Up again, and AddColumn then fails
    /// because the column already exists.
    /// </summary>
    [DbContext(typeof(EmissorDbContext))]
    [Migration("20261129143719_ObservacoesEmissao")]
    public class ObservacoesEmissao : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every row already in NotasEmitidas
            // gets NULL. Because it is nullable, the column can be added to a table that has rows
            // without supplying a value. No maximum length is set, which matches the
            // InformacoesComplementares property further down.
            migrationBuilder.AddColumn<string>(
                name: "InformacoesComplementares",
                table: "NotasEmitidas",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column throws away every value stored in it. Running Down and then Up
            // again brings the column back with NULL in every row, not with the earlier text.
            migrationBuilder.DropColumn(
                name: "InformacoesComplementares",
                table: "NotasEmitidas");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The annotation records the EF Core version the model was described with. It is
            // metadata only and adds nothing to the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15");

            // Describes the AccountingSyncQueue table, its columns and its three indexes. Every
            // Guid, DateTime and DateOnly property in this model is stored as TEXT and every int,
            // long and bool property as INTEGER, which is how the SQLite provider keeps those CLR
            // types.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key means EF Core supplies a new Guid when an
                    // entity is added without one, so the database never has to generate the key.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // IsRequired turns into NOT NULL. SQLite does not enforce a declared text
                    // length, so the 4000 here and every other HasMaxLength in this model is model
                    // metadata rather than a limit that the database checks.
                    b.Property<string>("Arquivos")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    // BloqueadoAteUtc is the only nullable timestamp in this entity apart from
                    // EnviadoEmUtc; NULL rows carry no value for it, while the non-nullable
                    // timestamps always hold one.
                    b.Property<DateTime?>("BloqueadoAteUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Canal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChaveAcesso")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // ChaveIdempotencia is NOT NULL and has a unique index over the whole table,
                    // not per company. For example, a second item with the same key is refused
                    // even when its EmpresaId differs from the first.
                    b.Property<string>("ChaveIdempotencia")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Competencia is a nullable DateOnly kept as TEXT, so items may omit it.
                    b.Property<DateOnly?>("Competencia")
                        .HasColumnType("TEXT");

                    b.Property<string>("ComprovanteEntrega")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EnviadoEmUtc")
                        .HasColumnType("TEXT");

                    // MetadadosJson has no length and is nullable, so the column takes any amount
                    // of text or none at all.
                    b.Property<string>("MetadadosJson")
                        .HasColumnType("TEXT");

                    // ProximaTentativaUtc is non-nullable, so every queued item carries a
                    // next-attempt time; it is the second column of the index declared below.
                    b.Property<DateTime>("ProximaTentativaUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReferenciaId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tentativas")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TipoItem")
                        .HasColumnType("INTEGER");

                    // UltimoErro is optional and bounded only in the model; SQLite will store
                    // longer text if it is written.
                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // The Guid Id is the primary key, so rows are identified by the value EF Core
                    // assigns when the item is added.
                    b.HasKey("Id");

                    // The unique index makes the database reject duplicate idempotency keys at
                    // insert time, whatever EF Core has tracked in memory.
                    b.HasIndex("ChaveIdempotencia")
                        .IsUnique();

                    // Leading with EmpresaId lets this index serve queries that filter by company
                    // alone as well as by company and Status together.
                    b.HasIndex("EmpresaId", "Status");

                    // Status leads and ProximaTentativaUtc follows, so a query for one Status
                    // value can range over next-attempt times inside that part of the index.
                    b.HasIndex("Status", "ProximaTentativaUtc");

                    // The second argument is the schema, left null; SQLite has no schemas, so only
                    // the table name matters.
                    b.ToTable("AccountingSyncQueue", (string)null);
                });

            // Describes the CanaisEntrega table, the one entity in this model whose EmpresaId is
            // optional.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Canal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConfiguracaoJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ConfiguracaoProtegida holds raw bytes in a BLOB column and may be NULL,
                    // separate from the required ConfiguracaoJson text.
                    b.Property<byte[]>("ConfiguracaoProtegida")
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // EmpresaId is a nullable Guid here, so a delivery-channel row may exist with
                    // no company at all.
                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Habilitado")
                        .HasColumnType("INTEGER");

                    // ModoEmail is a nullable int, so rows can leave it unset.
                    b.Property<int?>("ModoEmail")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The pair EmpresaId and Canal is unique. SQLite treats NULLs as distinct in a
                    // unique index, so the rule only holds for rows that have a company: two rows
                    // with the same Canal and a NULL EmpresaId are both accepted.
                    b.HasIndex("EmpresaId", "Canal")
                        .IsUnique();

                    b.ToTable("CanaisEntrega", (string)null);
                });

            // Describes the Certificados table; the certificate and its password are kept as BLOB
            // columns next to descriptive text fields.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DocumentoTitular")
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    b.Property<string>("Emissor")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NumeroSerie")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // PfxProtegido and SenhaProtegida below are nullable BLOBs, so a certificate
                    // row can exist without either byte array.
                    b.Property<byte[]>("PfxProtegido")
                        .HasColumnType("BLOB");

                    b.Property<bool>("Principal")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaProtegida")
                        .HasColumnType("BLOB");

                    // Thumbprint is the only required identifying text of the certificate and is
                    // part of the unique index below.
                    b.Property<string>("Thumbprint")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("Tipo")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Titular")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // ValidoDeUtc and ValidoAteUtc are both non-nullable, so every certificate row
                    // has a full validity window.
                    b.Property<DateTime>("ValidoAteUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ValidoDeUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The single-column index on ValidoAteUtc serves lookups by expiry time across
                    // all companies.
                    b.HasIndex("ValidoAteUtc");

                    // The same thumbprint may appear once per company: loading one certificate for
                    // two companies gives two rows, loading it twice for the same company is
                    // refused by the index.
                    b.HasIndex("EmpresaId", "Thumbprint")
                        .IsUnique();

                    b.ToTable("Certificados", (string)null);
                });

            // Describes the ConfiguracaoInstalacao table. It has no relationship and no index
            // besides the key, so nothing in the database links its rows to a company.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ConfiguracaoInstalacao", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // EmpresaSelecionadaId is a nullable Guid with no foreign key in this model,
                    // so the database neither checks that it names an existing Empresa nor clears
                    // it when that Empresa is deleted.
                    b.Property<Guid?>("EmpresaSelecionadaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdentificadorMaquina")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // IntervaloSincronizacaoAdnMinutos is a plain int column; no range check is
                    // declared, so any int value is stored as given.
                    b.Property<int>("IntervaloSincronizacaoAdnMinutos")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Modo")
                        .HasColumnType("INTEGER");

                    // SenhaContadorHash, SenhaContadorIteracoes and SenhaContadorSalt sit in
                    // separate columns of the same row; the two byte arrays are nullable while the
                    // iteration count is not.
                    b.Property<byte[]>("SenhaContadorHash")
                        .HasColumnType("BLOB");

                    b.Property<int>("SenhaContadorIteracoes")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaContadorSalt")
                        .HasColumnType("BLOB");

                    b.Property<bool>("TravaFiscalAtiva")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ConfiguracaoInstalacao", (string)null);
                });

            // Describes the ContratosRecorrentes table, the one entity here with foreign keys to
            // something other than Empresa.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Ativo")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // DiaEmissao is a plain int with no declared range, so the database stores
                    // whatever day number it is given.
                    b.Property<int>("DiaEmissao")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Discriminacao")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    // Fim and Inicio are both nullable DateOnly values, so a contract may have an
                    // open start, an open end, or both.
                    b.Property<DateOnly?>("Fim")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Inicio")
                        .HasColumnType("TEXT");

                    b.Property<string>("Observacao")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ServicoFavoritoId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TomadorId")
                        .HasColumnType("TEXT");

                    // Valor is a long kept in an INTEGER column, so amounts are whole numbers here
                    // rather than decimals.
                    b.Property<long>("Valor")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // ServicoFavoritoId and TomadorId get their own indexes, which back the two
                    // Restrict foreign keys declared in the relationship section.
                    b.HasIndex("ServicoFavoritoId");

                    b.HasIndex("TomadorId");

                    // The (EmpresaId, Ativo) index fits queries for one company's active or
                    // inactive contracts.
                    b.HasIndex("EmpresaId", "Ativo");

                    b.ToTable("ContratosRecorrentes", (string)null);
                });

            // Describes the ControleNsu table, the one entity here guarded by a concurrency token.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ControleNsu", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Ambiente")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // DocumentoConsultado is required and is part of the three-column unique key
                    // below.
                    b.Property<string>("DocumentoConsultado")
                        .IsRequired()
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    b.Property<int>("DocumentosRecebidosTotal")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    // FalhasConsecutivas and DocumentosRecebidosTotal are plain int counters with
                    // no declared bounds.
                    b.Property<int>("FalhasConsecutivas")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ProximaConsultaPermitidaUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UltimaConsultaUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // UltimoNsu is a non-nullable long, so every control row holds a number even
                    // before any document has been received.
                    b.Property<long>("UltimoNsu")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UltimoStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UltimoSucessoUtc")
                        .HasColumnType("TEXT");

                    // Versao is a concurrency token: EF Core adds its original value to the WHERE
                    // clause of each UPDATE and DELETE. If another writer has changed Versao
                    // first, no row matches, the statement affects zero rows and SaveChanges
                    // throws DbUpdateConcurrencyException instead of overwriting the other change.
                    b.Property<Guid>("Versao")
                        .IsConcurrencyToken()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The index on the nullable ProximaConsultaPermitidaUtc serves lookups by that
                    // time across every company.
                    b.HasIndex("ProximaConsultaPermitidaUtc");

                    // One control row is allowed per company, consulted document and Ambiente; a
                    // second row with the same three values is refused by the database.
                    b.HasIndex("EmpresaId", "DocumentoConsultado", "Ambiente")
                        .IsUnique();

                    b.ToTable("ControleNsu", (string)null);
                });

            // Describes the Empresas table, which every other company-scoped table points to and
            // whose Endereco is stored in its own columns.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Ambiente")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Ativa")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    // CodigoMunicipioEmissor is required and bounded at 7 characters in the model.
                    b.Property<string>("CodigoMunicipioEmissor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // Documento is required, and the unique index below applies it to the whole
                    // table rather than per installation or per mode.
                    b.Property<string>("Documento")
                        .IsRequired()
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    b.Property<string>("InscricaoMunicipal")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("NomeFantasia")
                        .HasMaxLength(150)
                        .HasColumnType("TEXT");

                    b.Property<int>("OpcaoSimplesNacional")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RazaoSocial")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<int?>("RegimeApuracaoSimples")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RegimeEspecial")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Telefone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TipoDocumento")
                        .HasColumnType("INTEGER");

                    // TokenWebhookProtegido is a nullable BLOB, so a company can exist with no
                    // token bytes stored.
                    b.Property<byte[]>("TokenWebhookProtegido")
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    // Two companies cannot share the same Documento; the second insert fails with
                    // a constraint error.
                    b.HasIndex("Documento")
                        .IsUnique();

                    b.ToTable("Empresas", (string)null);
                });

            // Describes the EventosFiscais table, keyed by Guid and tied to a company through
            // EmpresaId.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.EventoFiscal", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CaminhoXml")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveAcesso")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DataHoraEventoUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EnviadoEscritorioEmUtc")
                        .HasColumnType("TEXT");

                    // HashXmlSha256 is bounded at 64 characters, the length of a SHA-256 digest
                    // written as hexadecimal.
                    b.Property<string>("HashXmlSha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdEvento")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("Motivo")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // Nsu is nullable here, so an event can be stored without one.
                    b.Property<long?>("Nsu")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NumeroSequencial")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tipo")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index covers EmpresaId, ChaveAcesso, Tipo and NumeroSequencial
                    // together: for one company and access key, each Tipo can appear once per
                    // sequence number, so sequence numbers 1 and 2 of the same type are two rows
                    // while two rows with number 1 are refused.
                    b.HasIndex("EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial")
                        .IsUnique();

                    b.ToTable("EventosFiscais", (string)null);
                });

            // Describes the item entity whose table is named LoteEmissao rather than after the
            // entity itself.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ItemLoteEmissao", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveIdempotencia")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Competencia is a non-nullable DateOnly here, unlike the nullable one in the
                    // sync queue.
                    b.Property<DateOnly>("Competencia")
                        .HasColumnType("TEXT");

                    // ContratoId and NotaEmitidaId are nullable Guids with no relationship
                    // declared in this model, so the database does not check that they point at
                    // existing rows.
                    b.Property<Guid?>("ContratoId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Discriminacao")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Lote")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("NotaEmitidaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NumeroNFSe")
                        .HasMaxLength(15)
                        .HasColumnType("TEXT");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    // ServicoFavoritoId is a required Guid, but like TomadorId below it has no
                    // foreign key in this model, so deleting the referenced row leaves this value
                    // in place.
                    b.Property<Guid>("ServicoFavoritoId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tentativas")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("TomadorId")
                        .HasColumnType("TEXT");

                    // TomadorNome is required even though TomadorId is optional, so each item
                    // always carries a name.
                    b.Property<string>("TomadorNome")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("Valor")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Idempotency keys here are unique per company, unlike the sync queue where
                    // the key is unique over the whole table.
                    b.HasIndex("EmpresaId", "ChaveIdempotencia")
                        .IsUnique();

                    // Status leads this index, so it fits queries that pick items by status and
                    // then narrow by company.
                    b.HasIndex("Status", "EmpresaId");

                    // The table name is set explicitly and differs from the entity name, so raw
                    // SQL must use LoteEmissao.
                    b.ToTable("LoteEmissao", (string)null);
                });

            // Describes the NotasEmitidas table, including the InformacoesComplementares column
            // that Up adds.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AliquotaIss is a nullable long, while the amount fields further down are
                    // mostly non-nullable longs; only ValorCbs and ValorIbs are nullable.
                    b.Property<long?>("AliquotaIss")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Ambiente")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CaminhoPdf")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("CaminhoXml")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveAcesso")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveSubstituida")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClassificacaoTributariaIbsCbs")
                        .HasMaxLength(6)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoMunicipioIncidencia")
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoTributacaoNacional")
                        .HasMaxLength(6)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Competencia")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CstIbsCbs")
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DataEmissaoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DescricaoServico")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EnviadoEscritorioEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EventosVerificadosEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HashXmlSha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdDps")
                        .HasMaxLength(45)
                        .HasColumnType("TEXT");

                    // This property matches the column added by Up: TEXT, nullable and with no
                    // maximum length.
                    b.Property<string>("InformacoesComplementares")
                        .HasColumnType("TEXT");

                    b.Property<string>("IntermediarioDocumento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntermediarioNome")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IssRetido")
                        .HasColumnType("INTEGER");

                    // LoteId is stored as text of up to 40 characters, not as a Guid, and has no
                    // relationship to the LoteEmissao table in this model.
                    b.Property<string>("LoteId")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long?>("Nsu")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("NumeroDps")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NumeroNFSe")
                        .HasMaxLength(15)
                        .HasColumnType("TEXT");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrestadorDocumento")
                        .IsRequired()
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrestadorNome")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<int?>("ProcessoEmissao")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SerieDps")
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    // ServicoFavoritoId and TomadorId are nullable Guids with no foreign key
                    // declared, so the database does not tie these notes to those rows.
                    b.Property<Guid?>("ServicoFavoritoId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Situacao")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StatusTransmissao")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TomadorDocumento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TomadorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TomadorNome")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimaMensagemRejeicao")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimoCodigoRejeicao")
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    // ValorCbs and ValorIbs are nullable, so a note can leave those amounts unset,
                    // while the other amount columns must always hold a number.
                    b.Property<long?>("ValorCbs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorCofinsRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorCsllRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorDeducoes")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorDescontos")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ValorIbs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorInssRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIrrfRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIss")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIssRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorLiquido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorPisRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorServico")
                        .HasColumnType("INTEGER");

                    // VersaoLayout is required, so every note row needs a value of up to 5
                    // characters.
                    b.Property<string>("VersaoLayout")
                        .IsRequired()
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // ChaveAcesso has a plain index of its own and also appears in the unique
                    // composite index below; the plain one serves lookups by key without a
                    // company.
                    b.HasIndex("ChaveAcesso");

                    // IdDps is unique over the whole table. SQLite treats NULLs as distinct, so
                    // any number of notes can have no IdDps while a non-null value can appear only
                    // once.
                    b.HasIndex("IdDps")
                        .IsUnique();

                    // An access key can appear once per company. Notes with a NULL ChaveAcesso do
                    // not collide with each other, so several of them can exist for the same
                    // company.
                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    b.HasIndex("EmpresaId", "StatusTransmissao");

                    b.HasIndex("EmpresaId", "TomadorDocumento");

                    // The (EmpresaId, Competencia, Situacao) index fits queries for one company's
                    // notes in a given period filtered by Situacao.
                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasEmitidas", (string)null);
                });

            // Describes the NotasTomadas table, which mirrors much of NotaEmitida and adds fields
            // of its own such as Manifestacao, Papel and ConferidaPeloContador.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaTomada", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("AliquotaIss")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Ambiente")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CaminhoPdf")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("CaminhoXml")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveAcesso")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClassificacaoTributariaIbsCbs")
                        .HasMaxLength(6)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoMunicipioIncidencia")
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoTributacaoNacional")
                        .HasMaxLength(6)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Competencia")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ConferidaPeloContador")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CstIbsCbs")
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DataEmissaoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DescricaoServico")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EnviadoEscritorioEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EventosVerificadosEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HashXmlSha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntermediarioDocumento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntermediarioNome")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IssRetido")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Manifestacao")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ManifestadaEmUtc")
                        .HasColumnType("TEXT");

                    // Nsu is non-nullable here, unlike in NotaEmitida, so every row in this table
                    // carries a number.
                    b.Property<long>("Nsu")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NumeroNFSe")
                        .HasMaxLength(15)
                        .HasColumnType("TEXT");

                    b.Property<string>("Observacao")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Papel")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrestadorDocumento")
                        .IsRequired()
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrestadorNome")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<int>("Situacao")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TomadorDocumento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("TomadorNome")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ValorCbs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorCofinsRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorCsllRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorDeducoes")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorDescontos")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ValorIbs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorInssRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIrrfRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIss")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorIssRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorLiquido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorPisRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorServico")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VersaoLayout")
                        .IsRequired()
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChaveAcesso");

                    // As in NotasEmitidas, an access key is unique per company and rows with a
                    // NULL ChaveAcesso do not collide.
                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    b.HasIndex("EmpresaId", "Manifestacao");

                    b.HasIndex("EmpresaId", "PrestadorDocumento");

                    // Two indexes start with (EmpresaId, Competencia) and then split by IssRetido
                    // or by Situacao, so each fits period queries filtered on one of those
                    // columns.
                    b.HasIndex("EmpresaId", "Competencia", "IssRetido");

                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasTomadas", (string)null);
                });

            // Describes the Auditoria table, the one table here keyed by a number instead of a
            // Guid.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.RegistroAuditoria", b =>
                {
                    // A long key kept as INTEGER and generated on add becomes the row's integer
                    // primary key in SQLite, so the database assigns the next value when the row
                    // is inserted.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Acao")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Categoria")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // DadosJson is nullable and has no length, so each audit row can hold any
                    // amount of extra text.
                    b.Property<string>("DadosJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Descricao")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // EmpresaId is nullable and no relationship to Empresa is declared, so audit
                    // rows are not removed when their company is deleted and may have no company
                    // at all.
                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("MomentoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Referencia")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("UsuarioWindows")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The (EmpresaId, MomentoUtc) index fits reading one company's audit entries
                    // in time order.
                    b.HasIndex("EmpresaId", "MomentoUtc");

                    b.ToTable("Auditoria", (string)null);
                });

            // Describes the SeriesDps table, one row per company and series.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.SerieDps", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Ativa")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Observacao")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("Serie")
                        .IsRequired()
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    // UltimoNumero is a non-nullable long, so every series row holds a number from
                    // the moment it is created.
                    b.Property<long>("UltimoNumero")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // A series name can appear only once per company; the same name under two
                    // companies gives two separate rows.
                    b.HasIndex("EmpresaId", "Serie")
                        .IsUnique();

                    b.ToTable("SeriesDps", (string)null);
                });

            // Describes the ServicosFavoritos table.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ServicoFavorito", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Apelido")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Ativo")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoLocalPrestacao")
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoNbs")
                        .HasMaxLength(9)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoTributacaoMunicipal")
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoTributacaoNacional")
                        .IsRequired()
                        .HasMaxLength(6)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DescricaoModelo")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    // HashDeduplicacao is required, bounded at 64 characters, and unique per
                    // company, so two favourites with the same hash for one company are refused.
                    b.Property<string>("HashDeduplicacao")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("Ordem")
                        .HasColumnType("INTEGER");

                    // RegraTributariaJson is required but unbounded, and VersaoRegraTributaria
                    // below stores a separate int alongside it.
                    b.Property<string>("RegraTributariaJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequerRevisaoIbsCbs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VersaoRegraTributaria")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index on EmpresaId and HashDeduplicacao enforces per-company
                    // deduplication in the database itself.
                    b.HasIndex("EmpresaId", "HashDeduplicacao")
                        .IsUnique();

                    b.ToTable("ServicosFavoritos", (string)null);
                });

            // Describes the Tomadores table, which also stores an optional owned address.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CodigoPais")
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // Documento is nullable here, unlike Empresa.Documento, so a Tomador row can
                    // be saved without one.
                    b.Property<string>("Documento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("InscricaoMunicipal")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Nome")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // ServicoFavoritoPadraoId is a nullable Guid with no foreign key declared, so
                    // the database does not check it.
                    b.Property<Guid?>("ServicoFavoritoPadraoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TipoIdentificacao")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UltimaEmissaoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("WhatsApp")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The per-company unique index on Documento does not stop several Tomador rows
                    // without a document, because SQLite treats NULLs as distinct.
                    b.HasIndex("EmpresaId", "Documento")
                        .IsUnique();

                    // The (EmpresaId, Nome) index is not unique, so two Tomador rows with the same
                    // name in one company are allowed.
                    b.HasIndex("EmpresaId", "Nome");

                    b.ToTable("Tomadores", (string)null);
                });

            // Relationships are declared in a second pass after all entities exist. This one makes
            // EmpresaId a required foreign key with cascade delete, so deleting a company deletes
            // its queued items.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // No IsRequired here, so the foreign key is optional: cascade delete removes the
            // channel rows whose EmpresaId matches, and rows with a NULL EmpresaId are unaffected.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithMany names the Certificados collection on Empresa, so EF Core can load a
            // company's certificates through that navigation; deleting the company cascades to
            // them.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Certificados")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // A contract depends on three rows: its company with cascade delete, plus its
            // favourite service and its Tomador, both with Restrict.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict means the database refuses to delete a ServicoFavorito while a
                    // contract still references it; the contract must be removed or repointed
                    // first. The Tomador relationship below works the same way.
                    b.HasOne("EmissorNFSe.Domain.Entities.ServicoFavorito", null)
                        .WithMany()
                        .HasForeignKey("ServicoFavoritoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("EmissorNFSe.Domain.Entities.Tomador", null)
                        .WithMany()
                        .HasForeignKey("TomadorId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // ControleNsu rows are reachable through Empresa's ControlesNsu collection and are
            // deleted with their company.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ControleNsu", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("ControlesNsu")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
                {
                    // Endereco is an owned type mapped into the Empresas table itself, so the
                    // address has no table of its own and is loaded with the company row.
                    b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                        {
                            // The owned type's key is EmpresaId, which equals the owning company's
                            // Id because both live in the same row.
                            b1.Property<Guid>("EmpresaId")
                                .HasColumnType("TEXT");

                            // Each address property gets an explicit column name with the End
                            // prefix; Tomador's address uses the same names inside its own table.
                            b1.Property<string>("Bairro")
                                .HasMaxLength(60)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndBairro");

                            b1.Property<string>("Cep")
                                .HasMaxLength(8)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndCep");

                            b1.Property<string>("CodigoMunicipioIbge")
                                .HasMaxLength(7)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndCodigoMunicipio");

                            b1.Property<string>("Complemento")
                                .HasMaxLength(156)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndComplemento");

                            b1.Property<string>("Logradouro")
                                .HasMaxLength(255)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndLogradouro");

                            b1.Property<string>("NomeMunicipio")
                                .HasMaxLength(100)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndMunicipio");

                            b1.Property<string>("Numero")
                                .HasMaxLength(60)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndNumero");

                            b1.Property<string>("Uf")
                                .HasMaxLength(2)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndUf");

                            // EmpresaId is both the key of the owned address and its link back to
                            // the owner, as WithOwner below declares.
                            b1.HasKey("EmpresaId");

                            b1.ToTable("Empresas");

                            // WithOwner with EmpresaId as foreign key binds the address to the row
                            // it lives in.
                            b1.WithOwner()
                                .HasForeignKey("EmpresaId");
                        });

                    // Marking the Endereco navigation required makes EF Core treat the address as
                    // always present and create an Endereco instance for each Empresa it loads,
                    // even when all End columns are NULL.
                    b.Navigation("Endereco")
                        .IsRequired();
                });

            // Fiscal events are deleted with their company but have no collection navigation on
            // Empresa.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.EventoFiscal", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Only the company relationship is declared for these items, so ContratoId,
            // NotaEmitidaId, TomadorId and ServicoFavoritoId stay unchecked by the database.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ItemLoteEmissao", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Issued notes are deleted along with their company, and only EmpresaId is a foreign
            // key.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Received notes follow the same rule: required company, cascade delete, and no other
            // foreign key.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaTomada", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Series rows are reachable through Empresa's Series collection and removed with the
            // company.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.SerieDps", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Series")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Favourite services belong to Empresa's ServicosFavoritos collection and are deleted
            // with it; contracts that reference them block deletion of the service on its own.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ServicoFavorito", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("ServicosFavoritos")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Tomador rows are tied to a company, deleted with it, and reachable through Empresa's
            // Tomadores collection.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Tomadores")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Tomador's address is owned and split into the Tomadores table, with
                    // TomadorId as its key and link back to the owner.
                    b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                        {
                            b1.Property<Guid>("TomadorId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Bairro")
                                .HasMaxLength(60)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndBairro");

                            b1.Property<string>("Cep")
                                .HasMaxLength(8)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndCep");

                            b1.Property<string>("CodigoMunicipioIbge")
                                .HasMaxLength(7)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndCodigoMunicipio");

                            b1.Property<string>("Complemento")
                                .HasMaxLength(156)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndComplemento");

                            b1.Property<string>("Logradouro")
                                .HasMaxLength(255)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndLogradouro");

                            b1.Property<string>("NomeMunicipio")
                                .HasMaxLength(100)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndMunicipio");

                            b1.Property<string>("Numero")
                                .HasMaxLength(60)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndNumero");

                            b1.Property<string>("Uf")
                                .HasMaxLength(2)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndUf");

                            b1.HasKey("TomadorId");

                            b1.ToTable("Tomadores");

                            b1.WithOwner()
                                .HasForeignKey("TomadorId");
                        });

                    // This navigation is not marked required, so the address is optional: when all
                    // of a Tomador's End columns are NULL, EF Core loads Endereco as null.
                    b.Navigation("Endereco");
                });

            // Declares the five collection navigations on Empresa that the relationships above
            // refer to by name; Endereco is configured in its own block above.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
                {
                    b.Navigation("Certificados");

                    b.Navigation("ControlesNsu");

                    b.Navigation("Series");

                    b.Navigation("ServicosFavoritos");

                    b.Navigation("Tomadores");
                });
#pragma warning restore 612, 618
        }
    }
}
