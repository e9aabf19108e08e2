/*
 * Adds two SQLite tables through an Entity Framework Core migration: ContratosRecorrentes, whose
 * rows tie a company to one Tomador and one ServicoFavorito, and LoteEmissao, a per-company list
 * of issuance items that carry a status, an attempt count, the last error and the resulting note's
 * id and number. Up creates both tables with their keys, foreign keys and indexes, and Down drops
 * them together with all their rows. BuildTargetModel restates the whole model after this step in
 * two passes. The first gives columns, keys and indexes, and the second gives relationships, owned
 * address types and Empresa's collection navigations. The DbContext and Migration attributes bind
 * the class to EmissorDbContext and give the id under which EF records it as applied.
 */
using System;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EmissorDbContext))]
    [Migration("20261128153904_Fase5LoteRecorrencia")]
    public class LoteRecorrencia : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each contract belongs to one company and points at one Tomador and one
            // ServicoFavorito, and all three ids are required. Valor is a 64-bit integer rather
            // than a decimal column, so the stored number holds no fraction of its own.
            // DiaEmissao, Inicio and Fim have no check constraint: the database accepts any day
            // number, and a Fim earlier than Inicio. SQLite does not enforce the maxLength values
            // on TEXT columns, so longer text is stored as given unless something rejects it
            // before saving.
            migrationBuilder.CreateTable(
                name: "ContratosRecorrentes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TomadorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServicoFavoritoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Valor = table.Column<long>(type: "INTEGER", nullable: false),
                    Discriminacao = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    DiaEmissao = table.Column<int>(type: "INTEGER", nullable: false),
                    Inicio = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Fim = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Ativo = table.Column<bool>(type: "INTEGER", nullable: false),
                    Observacao = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Guid keys are stored as TEXT. The model marks Id as generated on add, so EF
                    // assigns a new Guid on insert when none is set.
                    table.PrimaryKey("PK_ContratosRecorrentes", x => x.Id);
                    // Deleting an Empresa deletes its contracts with it.
                    table.ForeignKey(
                        name: "FK_ContratosRecorrentes_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a ServicoFavorito while any contract still
                    // references it. Those contracts must be removed or repointed first.
                    table.ForeignKey(
                        name: "FK_ContratosRecorrentes_ServicosFavoritos_ServicoFavoritoId",
                        column: x => x.ServicoFavoritoId,
                        principalTable: "ServicosFavoritos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a Tomador while any contract still references it.
                    // Those contracts must be removed or repointed first.
                    table.ForeignKey(
                        name: "FK_ContratosRecorrentes_Tomadores_TomadorId",
                        column: x => x.TomadorId,
                        principalTable: "Tomadores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The entity ItemLoteEmissao maps to this table, which is named LoteEmissao. Only
            // EmpresaId gets a foreign key here. ServicoFavoritoId, TomadorId, ContratoId and
            // NotaEmitidaId are plain columns, so the database neither checks them nor blocks or
            // clears them when the row they name is deleted. TomadorNome is required while
            // TomadorId is optional, so an item always carries a name even when no Tomador row is
            // linked. Competencia is a DateOnly stored as TEXT, so SQL comparisons on it are text
            // comparisons. These follow date order because the provider writes dates in one fixed
            // year-month-day format.
            migrationBuilder.CreateTable(
                name: "LoteEmissao",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ChaveIdempotencia = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Origem = table.Column<int>(type: "INTEGER", nullable: false),
                    Competencia = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ServicoFavoritoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TomadorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TomadorNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Discriminacao = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    ContratoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Valor = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Tentativas = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimoErro = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Lote = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    NotaEmitidaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    NumeroNFSe = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the row identity only. The rule against repeats is enforced by the
                    // separate unique index on EmpresaId and ChaveIdempotencia further down. Two
                    // items with different Ids but the same company and key therefore still
                    // collide there.
                    table.PrimaryKey("PK_LoteEmissao", x => x.Id);
                    // Deleting an Empresa deletes its batch items with it.
                    table.ForeignKey(
                        name: "FK_LoteEmissao_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EmpresaId comes first, so this index serves lookups by company alone or by company
            // and Ativo. It also covers the EmpresaId foreign key, which therefore needs no index
            // of its own. Ativo is stored as 0 or 1.
            migrationBuilder.CreateIndex(
                name: "IX_ContratosRecorrentes_EmpresaId_Ativo",
                table: "ContratosRecorrentes",
                columns: new[] { "EmpresaId", "Ativo" });

            // Lets the Restrict check on deleting a ServicoFavorito find referencing contracts
            // without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ContratosRecorrentes_ServicoFavoritoId",
                table: "ContratosRecorrentes",
                column: "ServicoFavoritoId");

            // Lets the Restrict check on deleting a Tomador find referencing contracts without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ContratosRecorrentes_TomadorId",
                table: "ContratosRecorrentes",
                column: "TomadorId");

            // Uniqueness is per company: a given ChaveIdempotencia may appear once for each
            // EmpresaId. Inserting an existing pair fails with a constraint error instead of
            // adding a second item. AccountingSyncQueue differs: its key is unique across all
            // companies.
            migrationBuilder.CreateIndex(
                name: "IX_LoteEmissao_EmpresaId_ChaveIdempotencia",
                table: "LoteEmissao",
                columns: new[] { "EmpresaId", "ChaveIdempotencia" },
                unique: true);

            // Status comes first, so this index serves queries by Status alone or by Status plus
            // company, but not by company alone. The unique index above starts with EmpresaId and
            // covers those.
            migrationBuilder.CreateIndex(
                name: "IX_LoteEmissao_Status_EmpresaId",
                table: "LoteEmissao",
                columns: new[] { "Status", "EmpresaId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No other table references these two, so they can be dropped in either order. Their
            // indexes and foreign keys go with them, and every contract and batch item row is
            // lost. Empresas, Tomadores and ServicosFavoritos are not touched.
            migrationBuilder.DropTable(
                name: "ContratosRecorrentes");

            // Dropping LoteEmissao also drops its unique ChaveIdempotencia index. If Up is applied
            // again, the table starts empty, so keys that were used before can be inserted again.
            migrationBuilder.DropTable(
                name: "LoteEmissao");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This method describes the whole model as it stands after this migration, including
            // tables the migration does not touch. EF reads it as this migration's target model,
            // so it must agree with what Up creates.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // Each entity block names its CLR type by full name as a string. An entry is tied to
            // that exact namespace and class name, and the later relationship block for the same
            // type refers to it by the same string.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Arquivos is required and has the largest text cap on this entity, 4000. A
                    // null value is rejected by both EF and the NOT NULL column, while an empty
                    // string passes both.
                    b.Property<string>("Arquivos")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    // BloqueadoAteUtc is nullable and separate from ProximaTentativaUtc. The
                    // database sets no rule between them, so a row can hold either one, both, or
                    // only the required ProximaTentativaUtc.
                    b.Property<DateTime?>("BloqueadoAteUtc")
                        .HasColumnType("TEXT");

                    // Canal is a plain integer. The database does not limit it to any set of
                    // values, so the meaning of each stored number depends on the code that writes
                    // and reads it.
                    b.Property<int>("Canal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChaveAcesso")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Required with the same 200-character cap as LoteEmissao.ChaveIdempotencia,
                    // so a key built for one fits the other under the model's limits.
                    b.Property<string>("ChaveIdempotencia")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Competencia is optional here (DateOnly?) but required on LoteEmissao,
                    // NotasEmitidas and NotasTomadas. A queue item can exist with no competence
                    // date at all.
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

                    // MetadadosJson has no length cap and no check on its content. Whether the
                    // text parses as JSON is decided only when something reads it.
                    b.Property<string>("MetadadosJson")
                        .HasColumnType("TEXT");

                    // ProximaTentativaUtc is required. Every queue row carries a next-attempt
                    // time, and the Status-first index below lets a query range over it within one
                    // status.
                    b.Property<DateTime>("ProximaTentativaUtc")
                        .HasColumnType("TEXT");

                    // ReferenciaId is a nullable Guid with no relationship declared anywhere in
                    // this model. It is not checked against any table and is left as is when the
                    // row it names is deleted.
                    b.Property<Guid?>("ReferenciaId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // Tentativas is a 32-bit integer with no range check in the database. A
                    // negative count or any value up to 2,147,483,647 is stored as given.
                    b.Property<int>("Tentativas")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TipoItem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique across all companies. LoteEmissao is different: its key is unique
                    // only per EmpresaId.
                    b.HasIndex("ChaveIdempotencia")
                        .IsUnique();

                    // Serves lookups by company alone or by company and Status. Because EmpresaId
                    // leads, it also backs the cascading EmpresaId foreign key declared in the
                    // relationship pass below.
                    b.HasIndex("EmpresaId", "Status");

                    // Status comes first, so lookups for one status can range over or sort by
                    // ProximaTentativaUtc within it.
                    b.HasIndex("Status", "ProximaTentativaUtc");

                    // The table name AccountingSyncQueue differs from the entity name
                    // AccountingSyncQueueItem. Raw SQL and the Up and Down code of migrations must
                    // use the table name.
                    b.ToTable("AccountingSyncQueue");
                });

            // Delivery-channel settings. The relationship pass gives this entity an optional
            // cascading link to Empresa, so rows whose EmpresaId is null belong to no company.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Canal")
                        .HasColumnType("INTEGER");

                    // ConfiguracaoJson is required while ConfiguracaoProtegida is an optional
                    // BLOB. A row must always hold the text setting but may have no byte payload.
                    b.Property<string>("ConfiguracaoJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("ConfiguracaoProtegida")
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // Nullable, unlike EmpresaId on almost every other entity here. The uniqueness
                    // and cascade rules commented on the index and relationship depend on this.
                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Habilitado")
                        .HasColumnType("INTEGER");

                    // ModoEmail is a nullable integer with no database link to Canal. A value can
                    // be stored for any channel, or left null for any channel.
                    b.Property<int?>("ModoEmail")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // SQLite treats NULLs as distinct in a unique index. Several rows with a null
                    // EmpresaId and the same Canal are therefore allowed, and the one-per-channel
                    // rule holds only for rows that have a company.
                    b.HasIndex("EmpresaId", "Canal")
                        .IsUnique();

                    // Stored as CanaisEntrega, a name that differs from the entity name
                    // CanalEntregaConfig.
                    b.ToTable("CanaisEntrega");
                });

            // Certificates belong to one company through a required cascading foreign key, and
            // Empresa exposes them through its Certificados collection.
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

                    // PfxProtegido and SenhaProtegida are nullable BLOBs. The database does not
                    // require them to be set together, so a row can hold one without the other.
                    b.Property<byte[]>("PfxProtegido")
                        .HasColumnType("BLOB");

                    b.Property<bool>("Principal")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaProtegida")
                        .HasColumnType("BLOB");

                    // Thumbprint is required and capped at 64 characters. Together with EmpresaId
                    // it forms the unique index below, so the same value can be reused only under
                    // another company.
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

                    // ValidoAteUtc and ValidoDeUtc are both required, but no check constraint
                    // orders them. A row with an end before its start is stored as given.
                    b.Property<DateTime>("ValidoAteUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ValidoDeUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Single-column, so it serves range filters or ordering on ValidoAteUtc across
                    // all companies. DateTime values are stored as TEXT in one fixed format, so
                    // text order follows time order here.
                    b.HasIndex("ValidoAteUtc");

                    // A thumbprint may repeat across companies but appears only once within a
                    // company.
                    b.HasIndex("EmpresaId", "Thumbprint")
                        .IsUnique();

                    // Stored as Certificados, the same name as Empresa's collection navigation for
                    // this entity.
                    b.ToTable("Certificados");
                });

            // Has no Empresa relationship and no unique index, so nothing in the database limits
            // how many rows this table holds. EmpresaSelecionadaId is a plain nullable column that
            // is not checked against Empresas and is not cleared when that company is deleted.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ConfiguracaoInstalacao", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("EmpresaSelecionadaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdentificadorMaquina")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // A plain 32-bit integer with no range check. Zero or a negative number of
                    // minutes is stored as given, and any limit must come from the code that uses
                    // it.
                    b.Property<int>("IntervaloSincronizacaoAdnMinutos")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Modo")
                        .HasColumnType("INTEGER");

                    // SenhaContadorHash and SenhaContadorSalt are nullable BLOBs, while
                    // SenhaContadorIteracoes is a required int. A row with no hash still carries
                    // an iteration count, which is 0 unless something sets it.
                    b.Property<byte[]>("SenhaContadorHash")
                        .HasColumnType("BLOB");

                    b.Property<int>("SenhaContadorIteracoes")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaContadorSalt")
                        .HasColumnType("BLOB");

                    // Stored as 0 or 1. It is required, so a row always has an explicit true or
                    // false.
                    b.Property<bool>("TravaFiscalAtiva")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ConfiguracaoInstalacao");
                });

            // Restates the ContratosRecorrentes columns and indexes that Up creates. Each
            // property's type, nullability and max length here must match the column definitions
            // there.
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

                    // DiaEmissao is a plain int with no range constraint. For example, a value of
                    // 31 or 0 is accepted by the database, and how a day number that a month lacks
                    // is handled is left to the code that reads it.
                    b.Property<int>("DiaEmissao")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Discriminacao")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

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

                    // Valor is a long stored as INTEGER, like LoteEmissao.Valor. An amount copied
                    // from a contract into a batch item keeps its exact integer value.
                    b.Property<long>("Valor")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ServicoFavoritoId");

                    b.HasIndex("TomadorId");

                    b.HasIndex("EmpresaId", "Ativo");

                    b.ToTable("ContratosRecorrentes");
                });

            // Tracks per-company query state. Besides its key, it carries counters, timestamps and
            // a Versao concurrency token, so writers that load the same row can detect each
            // other's updates.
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

                    b.Property<string>("DocumentoConsultado")
                        .IsRequired()
                        .HasMaxLength(14)
                        .HasColumnType("TEXT");

                    // A 32-bit int, so it holds at most 2,147,483,647. UltimoNsu beside it is a
                    // 64-bit long.
                    b.Property<int>("DocumentosRecebidosTotal")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    // A plain counter with no database rule linking it to UltimoErro or
                    // UltimoSucessoUtc. Resetting it is up to the code that records outcomes.
                    b.Property<int>("FalhasConsecutivas")
                        .HasColumnType("INTEGER");

                    // ProximaConsultaPermitidaUtc is nullable and has its own single-column index
                    // below. Range filters on it can use that index, and SQLite keeps null rows in
                    // the index too.
                    b.Property<DateTime?>("ProximaConsultaPermitidaUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UltimaConsultaUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // UltimoNsu is a required 64-bit integer, so a new row starts at 0 unless
                    // something sets it.
                    b.Property<long>("UltimoNsu")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UltimoStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UltimoSucessoUtc")
                        .HasColumnType("TEXT");

                    // This is a concurrency token. EF adds the original Versao to the WHERE of
                    // each UPDATE and DELETE, and throws DbUpdateConcurrencyException when no row
                    // matches. The database never regenerates this column, so a conflict is
                    // detected only if each write stores a new Guid.
                    b.Property<Guid>("Versao")
                        .IsConcurrencyToken()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProximaConsultaPermitidaUtc");

                    // Allows one control row per company, queried document and Ambiente.
                    b.HasIndex("EmpresaId", "DocumentoConsultado", "Ambiente")
                        .IsUnique();

                    b.ToTable("ControleNsu");
                });

            // The company root. Most other entities point to it through a required EmpresaId that
            // cascades on delete, and its address is stored in the same table as an owned type.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Ambiente")
                        .HasColumnType("INTEGER");

                    // Ativa is a stored flag only. Deleting an Empresa row, not clearing this
                    // flag, is what triggers the cascades set up in the relationship pass.
                    b.Property<bool>("Ativa")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    // Required and capped at 7 characters, the same cap as the municipality code
                    // columns on notes, favourites and addresses.
                    b.Property<string>("CodigoMunicipioEmissor")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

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

                    // RegimeApuracaoSimples is nullable while OpcaoSimplesNacional is a required
                    // int. The database sets no rule on which values of one allow a null in the
                    // other.
                    b.Property<int?>("RegimeApuracaoSimples")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RegimeEspecial")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Telefone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TipoDocumento")
                        .HasColumnType("INTEGER");

                    // TokenWebhookProtegido is an optional BLOB. Null means no token bytes are
                    // stored for that company.
                    b.Property<byte[]>("TokenWebhookProtegido")
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    // Documento is unique across all companies, not per company.
                    b.HasIndex("Documento")
                        .IsUnique();

                    b.ToTable("Empresas");
                });

            // Fiscal events belong to a company through a required cascading foreign key.
            // ChaveAcesso is a required text field, with no foreign key to any notes table.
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

                    b.Property<string>("HashXmlSha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("IdEvento")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("Motivo")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // Nsu is nullable here, so an event row can be stored without one.
                    // NotasTomadas.Nsu, by contrast, is required.
                    b.Property<long?>("Nsu")
                        .HasColumnType("INTEGER");

                    // NumeroSequencial takes part in the four-column unique index below. Two
                    // events differing only in this number may coexist, and a repeat of the same
                    // number for the same key and Tipo is rejected.
                    b.Property<int>("NumeroSequencial")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tipo")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // A second event with the same company, access key, Tipo and NumeroSequencial
                    // is rejected.
                    b.HasIndex("EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial")
                        .IsUnique();

                    b.ToTable("EventosFiscais");
                });

            // Maps to the LoteEmissao table that Up creates. Every column here must match that
            // CreateTable call, because EF uses this entry as the model it compares the table
            // against.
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

                    b.Property<DateOnly>("Competencia")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ContratoId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Discriminacao")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    // Lote is capped at 60 characters here, while NotasEmitidas.LoteId is capped
                    // at 40. The two are separate columns and the database does not relate them.
                    b.Property<string>("Lote")
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("NotaEmitidaId")
                        .HasColumnType("TEXT");

                    // Same length (15) as NumeroNFSe on NotasEmitidas, so the same number fits
                    // both columns.
                    b.Property<string>("NumeroNFSe")
                        .HasMaxLength(15)
                        .HasColumnType("TEXT");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ServicoFavoritoId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    // Tentativas and UltimoErro have no database-side limit or reset. The caps and
                    // the counting live in whatever code updates a failed item.
                    b.Property<int>("Tentativas")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("TomadorId")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("EmpresaId", "ChaveIdempotencia")
                        .IsUnique();

                    b.HasIndex("Status", "EmpresaId");

                    b.ToTable("LoteEmissao");
                });

            // Issued notes, linked to a company by a required cascading foreign key only. Its
            // ServicoFavoritoId and TomadorId are not enforced references, and its amounts are
            // whole-number long columns that the database neither checks nor derives.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AliquotaIss is a nullable 64-bit integer rather than a decimal, so the
                    // column holds only whole numbers and null means no rate was stored.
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

                    // Competencia is required and is the second column of the EmpresaId,
                    // Competencia, Situacao index below, so per-company period queries can range
                    // over it.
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

                    b.Property<string>("IntermediarioDocumento")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("IntermediarioNome")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IssRetido")
                        .HasColumnType("INTEGER");

                    // LoteId is free text capped at 40. It is not a foreign key to LoteEmissao and
                    // may hold any value or none.
                    b.Property<string>("LoteId")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long?>("Nsu")
                        .HasColumnType("INTEGER");

                    // NumeroDps is a nullable long. No unique index covers it, so the database
                    // would accept the same number twice.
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

                    // SerieDps here is text capped at 5, the same cap as SeriesDps.Serie, but no
                    // foreign key links the two. A note can name a series that has no row there.
                    b.Property<string>("SerieDps")
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    // ServicoFavoritoId and TomadorId on notes are plain nullable columns.
                    // Deleting the favourite or Tomador they name leaves these values in place,
                    // and the Restrict rule on contracts does not apply to them.
                    b.Property<Guid?>("ServicoFavoritoId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Situacao")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StatusTransmissao")
                        .HasColumnType("INTEGER");

                    // TomadorDocumento allows 40 characters while PrestadorDocumento allows 14,
                    // and it is the second column of a per-company index, so lookups of a
                    // customer's notes within a company can use it.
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

                    // ValorCbs and ValorIbs are nullable, while the other amount columns are
                    // required longs. Null here means no value was stored, which is distinct from
                    // a stored 0.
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

                    // ValorLiquido is stored, not computed. The database does not check it against
                    // ValorServico, the deductions, discounts or the withheld amounts, so the code
                    // that writes a note keeps them consistent.
                    b.Property<long>("ValorLiquido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorPisRetido")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ValorServico")
                        .HasColumnType("INTEGER");

                    // VersaoLayout is required and capped at 5. Every note row must carry a value.
                    b.Property<string>("VersaoLayout")
                        .IsRequired()
                        .HasMaxLength(5)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChaveAcesso");

                    // IdDps is unique across the whole table, not per company. Rows with a null
                    // IdDps are not limited, since SQLite lets NULLs repeat in a unique index.
                    b.HasIndex("IdDps")
                        .IsUnique();

                    // ChaveAcesso is nullable, so a company may hold any number of notes without a
                    // key, but a set key appears only once per company. The single-column
                    // ChaveAcesso index above serves lookups that do not name a company.
                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    // Serves per-company filters on EnviadoEscritorioEmUtc. Rows where it is still
                    // null are indexed as well, so a query for unsent notes of one company can use
                    // it.
                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    // EmpresaId leads, so this serves filtering one company's notes by
                    // StatusTransmissao. A query on StatusTransmissao across all companies cannot
                    // seek on it.
                    b.HasIndex("EmpresaId", "StatusTransmissao");

                    b.HasIndex("EmpresaId", "TomadorDocumento");

                    // The column order makes queries by company, by company and Competencia range,
                    // or by all three usable. A filter on Situacao without Competencia can seek
                    // only on EmpresaId.
                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasEmitidas");
                });

            // Notes received by a company. Columns largely mirror NotasEmitidas, and the model
            // adds manifestation fields, an accountant-checked flag and a required Nsu.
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

                    // ConferidaPeloContador is a required 0-or-1 flag, so every row states it
                    // explicitly.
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

                    // Manifestacao is a required int and ManifestadaEmUtc a nullable timestamp.
                    // The database does not require the timestamp to be set when Manifestacao
                    // changes.
                    b.Property<int>("Manifestacao")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ManifestadaEmUtc")
                        .HasColumnType("TEXT");

                    // Required here, unlike NotasEmitidas.Nsu and EventosFiscais.Nsu. No unique
                    // index covers it, so repeats are not blocked by the database.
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

                    // Papel is a plain integer with no check constraint, so the database accepts
                    // any number for it.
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

                    // As on NotasEmitidas, a null ChaveAcesso may repeat, but a set key appears
                    // only once per company.
                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    // Serves per-company filters on EnviadoEscritorioEmUtc, including rows where
                    // it is null.
                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    b.HasIndex("EmpresaId", "Manifestacao");

                    // PrestadorDocumento follows EmpresaId, so one company's received notes from a
                    // given provider can be found without a scan.
                    b.HasIndex("EmpresaId", "PrestadorDocumento");

                    // Two indexes share the EmpresaId, Competencia prefix. This one ends in
                    // IssRetido and the next ends in Situacao, so each can narrow by its third
                    // column within a period.
                    b.HasIndex("EmpresaId", "Competencia", "IssRetido");

                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasTomadas");
                });

            // Has no relationship block. EmpresaId is a plain nullable column, so deleting an
            // Empresa leaves its audit rows in place and still pointing at the removed id.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.RegistroAuditoria", b =>
                {
                    // A long key generated on add becomes an INTEGER PRIMARY KEY column in SQLite,
                    // which the database fills from the rowid on insert.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Acao, Categoria and Descricao are required, so every audit row has all three
                    // set. The database rejects null for them but accepts an empty string.
                    b.Property<string>("Acao")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("Categoria")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // DadosJson has no length cap and no content check.
                    b.Property<string>("DadosJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Descricao")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("MomentoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Referencia")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // UsuarioWindows is optional text capped at 100. Rows can be written without
                    // it.
                    b.Property<string>("UsuarioWindows")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves time-ordered reads of one company's entries. Rows with a null
                    // EmpresaId sit together under the null prefix, and a query on MomentoUtc
                    // alone cannot seek here.
                    b.HasIndex("EmpresaId", "MomentoUtc");

                    b.ToTable("Auditoria");
                });

            // Document series per company, each with a stored last number.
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

                    // UltimoNumero is a 64-bit counter. Unlike ControleNsu, this entity declares
                    // no concurrency token, so EF's UPDATE for it carries no version check in its
                    // WHERE clause.
                    b.Property<long>("UltimoNumero")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // A series code appears only once per company.
                    b.HasIndex("EmpresaId", "Serie")
                        .IsUnique();

                    b.ToTable("SeriesDps");
                });

            // Saved service templates per company. ContratosRecorrentes references this table with
            // Restrict, so a favourite in use by a contract cannot be deleted.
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

                    // HashDeduplicacao is required and capped at 64. It is unique per company
                    // through the index below, so saving a second favourite with the same value
                    // for the same company fails.
                    b.Property<string>("HashDeduplicacao")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Ordem has no unique index, so two favourites of a company may share the same
                    // value.
                    b.Property<int>("Ordem")
                        .HasColumnType("INTEGER");

                    // RegraTributariaJson is required text with no length cap. The integer
                    // VersaoRegraTributaria is a separate column, and the database does not tie
                    // the two together.
                    b.Property<string>("RegraTributariaJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Stored as 0 or 1. It is required, so each favourite states it explicitly.
                    b.Property<bool>("RequerRevisaoIbsCbs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VersaoRegraTributaria")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Allows one favourite per company for each HashDeduplicacao value.
                    b.HasIndex("EmpresaId", "HashDeduplicacao")
                        .IsUnique();

                    b.ToTable("ServicosFavoritos");
                });

            // Customers per company. ContratosRecorrentes references this table with Restrict, and
            // the address lives in the same row through an owned type.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    // CodigoPais is optional text capped at 2. The database does not check its
                    // value.
                    b.Property<string>("CodigoPais")
                        .HasMaxLength(2)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // Documento is optional and capped at 40, wider than the 14 used for
                    // Empresa.Documento.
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

                    // ServicoFavoritoPadraoId is a plain nullable column. No relationship is
                    // declared for it, so it is not checked and not cleared when that favourite is
                    // deleted.
                    b.Property<Guid?>("ServicoFavoritoPadraoId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TipoIdentificacao")
                        .HasColumnType("INTEGER");

                    // Nullable, so a Tomador with no stored emission time holds null rather than a
                    // default date.
                    b.Property<DateTime?>("UltimaEmissaoUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("WhatsApp")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Documento is nullable, so a company may hold several Tomadores without one,
                    // but a set Documento is unique within that company.
                    b.HasIndex("EmpresaId", "Documento")
                        .IsUnique();

                    // Not unique, so a company may have several Tomadores with the same Nome.
                    // EmpresaId leads, so name lookups or sorts within one company can use it.
                    b.HasIndex("EmpresaId", "Nome");

                    b.ToTable("Tomadores");
                });

            // Relationships are declared in a second pass, after every entity type above exists,
            // because each one refers to other types by name.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    // A required cascading link with no collection on Empresa. Queue items are
                    // removed when their company is deleted, and reaching them from an Empresa
                    // needs a query on EmpresaId.
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // EmpresaId is nullable here, so this relationship is optional. Deleting an Empresa
            // still deletes its rows, and rows with no company are left alone.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
                {
                    // A name passed to WithMany is a collection on Empresa and must match a
                    // Navigation call in the last block. An empty WithMany means Empresa has no
                    // collection for that type.
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Certificados")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Mirrors the three foreign keys created in Up. The delete behaviors here must match
            // the referential actions there.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Passing null as the navigation name means ContratoRecorrente has no
                    // reference property to ServicoFavorito or to Tomador. The link exists only
                    // through the id columns.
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

            // Names the ControlesNsu collection on Empresa, which is listed again in the
            // Navigation block at the end.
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
                    // Endereco has no table of its own. Its fields live in the Empresas table
                    // under the End* column names, keyed by the Empresa's own Id.
                    b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                        {
                            // The shadow key of the owned address. It shares the Empresa row and
                            // is not a separate column of its own.
                            b1.Property<Guid>("EmpresaId")
                                .HasColumnType("TEXT");

                            // Property gives the CLR member name and HasColumnName the real
                            // column. Renaming the member on Endereco leaves the column alone as
                            // long as the HasColumnName value stays the same.
                            b1.Property<string>("Bairro")
                                .HasMaxLength(60)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndBairro");

                            b1.Property<string>("Cep")
                                .HasMaxLength(8)
                                .HasColumnType("TEXT")
                                .HasColumnName("EndCep");

                            // The column name is not the property name with a prefix:
                            // CodigoMunicipioIbge is stored as EndCodigoMunicipio and
                            // NomeMunicipio as EndMunicipio. Raw SQL must use the column names.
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

                            b1.HasKey("EmpresaId");

                            b1.ToTable("Empresas");

                            // Owner and owned data live in one row, so the address is saved,
                            // loaded and deleted together with its Empresa.
                            b1.WithOwner()
                                .HasForeignKey("EmpresaId");
                        });

                    // Required here, so an Empresa is always loaded with an Endereco instance.
                    b.Navigation("Endereco")
                        .IsRequired();
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.EventoFiscal", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // EmpresaId is the only relationship. The other ids on the item are plain columns.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ItemLoteEmissao", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Only Empresa is related to NotaEmitida, with a required cascade. Deleting a company
            // removes its issued notes.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // As for issued notes, deleting a company removes its received notes through this
            // required cascade.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaTomada", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Series is the Empresa collection for SerieDps rows, and deleting a company removes
            // its series.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.SerieDps", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Series")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This cascade from Empresa removes a company's favourites. The contract foreign keys
            // to those favourites use Restrict instead.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ServicoFavorito", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("ServicosFavoritos")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Deleting an Empresa cascades to its Tomadores, while the Restrict key from
            // ContratosRecorrentes still points at each Tomador.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Tomadores")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Uses the same End* column layout as the Empresa address, stored in the
                    // Tomadores table and keyed by the Tomador's Id.
                    b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                        {
                            // Shadow key of the Tomador's owned address, sharing the Tomador row
                            // just as EmpresaId does for the company address.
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

                            // The owned address uses the Tomador's key as its own, so each Tomador
                            // has at most one address.
                            b1.HasKey("TomadorId");

                            b1.ToTable("Tomadores");

                            // The address is part of the Tomador row, so it is saved, loaded and
                            // deleted together with its owner.
                            b1.WithOwner()
                                .HasForeignKey("TomadorId");
                        });

                    // This navigation is optional here, unlike on Empresa. When all End* columns
                    // of a Tomador are null, EF loads its Endereco as null.
                    b.Navigation("Endereco");
                });

            // Lists the five collections that the earlier WithMany calls named. Entities related
            // with an empty WithMany, such as contracts, notes, events and queue items, have no
            // collection here.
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
