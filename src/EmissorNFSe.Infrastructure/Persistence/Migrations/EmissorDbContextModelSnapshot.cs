/*
 * Describes, for the SQLite provider, the full database shape of the EmissorDbContext model that
 * the existing migrations produce: each entity's columns with SQLite type affinities, keys,
 * indexes and table names, the owned address parts, and the foreign keys to Empresa and between
 * contracts, services and tomadores. BuildModel visits the same entity names in three passes. The
 * first sets columns, keys, indexes and tables. The second sets relationships and owned types, and
 * the last declares Empresa's collection navigations. The migrations tooling compares the current
 * model with what this method builds to decide the next migration, so editing it changes that
 * diff, not the live database.
 */
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations;

/// <summary>
/// The tooling finds the snapshot that belongs to a given context through this attribute, so it
/// ties everything below to EmissorDbContext.
/// </summary>
[DbContext(typeof(EmissorDbContext))]
internal class EmissorDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Replays the whole model onto an empty builder and never touches the database. Entities are
    /// named by string rather than by CLR type, and every property type is spelled out. The result
    /// therefore depends on these literals, not on the current domain classes.
    /// </summary>
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        // Records the EF Core version as a model annotation. It creates no column or table.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        // Queue rows for outgoing work. Retry state is carried in Tentativas, ProximaTentativaUtc,
        // BloqueadoAteUtc and UltimoErro, and delivery results in EnviadoEmUtc and
        // ComprovanteEntrega.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
        {
            // A Guid key with ValueGeneratedOnAdd gets its value from EF Core when the entity is
            // tracked as Added while still holding Guid.Empty. The id therefore exists before
            // SaveChanges reaches SQLite, where it is written as TEXT. Every Guid key in this
            // method follows the same pattern.
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            // IsRequired makes the column NOT NULL, and with nullable annotations disabled it is
            // the only place nullability is stated. The 4000 limit is kept as model metadata only:
            // the column type is plain TEXT and SQLite does not enforce declared lengths, so
            // longer text is still stored.
            b.Property<string>("Arquivos")
                .IsRequired()
                .HasMaxLength(4000)
                .HasColumnType("TEXT");

            // DateTime values are written as TEXT in a sortable year-first format, so comparisons
            // and ORDER BY on these columns follow chronological order. The text carries no
            // DateTimeKind, so values read back are Unspecified regardless of the Utc in the
            // property name.
            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<DateTime?>("BloqueadoAteUtc")
                .HasColumnType("TEXT");

            // Enum-like values are stored as plain integers. Renumbering or reordering the members
            // in code changes what existing rows mean, and no migration is produced for it,
            // because the model still sees an int.
            b.Property<int>("Canal")
                .HasColumnType("INTEGER");

            b.Property<string>("ChaveAcesso")
                .HasMaxLength(50)
                .HasColumnType("TEXT");

            b.Property<string>("ChaveIdempotencia")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            // DateOnly is stored as TEXT in year-month-day form, so string order equals date
            // order. NULL means no Competencia was set.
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

            // Neither required nor length-bound, so MetadadosJson may be NULL or any size. The
            // database does not check that it is valid JSON.
            b.Property<string>("MetadadosJson")
                .HasColumnType("TEXT");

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

            b.Property<string>("UltimoErro")
                .HasMaxLength(2000)
                .HasColumnType("TEXT");

            // Only Id forms the primary key. All other uniqueness in this table comes from the
            // index on ChaveIdempotencia.
            b.HasKey("Id");

            // Unique across the whole table, not per EmpresaId. A second row with an existing key,
            // even for another company, is refused by SQLite, and SaveChanges reports it as a
            // DbUpdateException. LoteEmissao, by contrast, scopes its key per company.
            b.HasIndex("ChaveIdempotencia")
                .IsUnique();

            // Leads with EmpresaId, so per-company lookups by status can seek into this index.
            b.HasIndex("EmpresaId", "Status");

            // Status leads, so finding rows in one status whose ProximaTentativaUtc is earlier
            // than a given time can seek and then scan a range. A filter on ProximaTentativaUtc
            // alone cannot use this index as a seek.
            b.HasIndex("Status", "ProximaTentativaUtc");

            // The null schema argument reflects that SQLite has no schemas. The table name is
            // AccountingSyncQueue, not the entity name, so raw SQL must use it.
            b.ToTable("AccountingSyncQueue", (string)null);
        });

        // EmpresaId is nullable and the relationship configured further down is optional, so a
        // configuration row can exist without belonging to any company.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<int>("Canal")
                .HasColumnType("INTEGER");

            // Required but unbounded, so an empty string is accepted while NULL is not.
            b.Property<string>("ConfiguracaoJson")
                .IsRequired()
                .HasColumnType("TEXT");

            // Raw bytes with no value converter: the BLOB holds exactly the array the entity
            // carries, and a null array becomes NULL.
            b.Property<byte[]>("ConfiguracaoProtegida")
                .HasColumnType("BLOB");

            b.Property<DateTime>("CriadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<Guid?>("EmpresaId")
                .HasColumnType("TEXT");

            b.Property<bool>("Habilitado")
                .HasColumnType("INTEGER");

            b.Property<int?>("ModoEmail")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // SQLite treats NULLs as distinct in unique indexes. Two rows with EmpresaId NULL and
            // Canal 1 are both accepted, while two rows for the same company with Canal 1 are
            // refused.
            b.HasIndex("EmpresaId", "Canal")
                .IsUnique();

            b.ToTable("CanaisEntrega", (string)null);
        });

        // Each certificate belongs to one Empresa and is reachable through its Certificados
        // collection. Principal is a plain 0/1 flag, and the model has no rule limiting a company
        // to one true value.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            // Stored as raw bytes, nullable, with no conversion applied by the model.
            b.Property<byte[]>("PfxProtegido")
                .HasColumnType("BLOB");

            b.Property<bool>("Principal")
                .HasColumnType("INTEGER");

            // Also raw bytes, kept in a separate column from the PFX data, and nullable on its
            // own.
            b.Property<byte[]>("SenhaProtegida")
                .HasColumnType("BLOB");

            // Required and part of the per-company unique index below, so a certificate cannot be
            // saved without it.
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

            b.Property<DateTime>("ValidoAteUtc")
                .HasColumnType("TEXT");

            b.Property<DateTime>("ValidoDeUtc")
                .HasColumnType("TEXT");

            b.HasKey("Id");

            // Spans all companies and orders certificates by end of validity, which suits
            // date-range scans across the whole table.
            b.HasIndex("ValidoAteUtc");

            // The same thumbprint may appear under two companies but only once within one. A
            // repeat for the same EmpresaId fails at the database.
            b.HasIndex("EmpresaId", "Thumbprint")
                .IsUnique();

            b.ToTable("Certificados", (string)null);
        });

        // The model defines no index other than the key. EmpresaSelecionadaId has no foreign key,
        // so deleting a company neither clears this value nor is blocked by it.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ConfiguracaoInstalacao", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<DateTime>("CriadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<string>("EmailRecuperacaoSenha")
                .HasColumnType("TEXT");

            b.Property<Guid?>("EmpresaSelecionadaId")
                .HasColumnType("TEXT");

            b.Property<string>("IdentificadorMaquina")
                .HasMaxLength(100)
                .HasColumnType("TEXT");

            // No check constraint exists, so the database accepts any integer here, including zero
            // or negative.
            b.Property<int>("IntervaloSincronizacaoAdnMinutos")
                .HasColumnType("INTEGER");

            b.Property<int>("Modo")
                .HasColumnType("INTEGER");

            // Each of the two secrets keeps its hash, salt and iteration count in three separate
            // columns of this row, so all three must be written together.
            b.Property<byte[]>("SenhaAcessoHash")
                .HasColumnType("BLOB");

            // A non-null integer that defaults to 0 in a new row when code leaves it unset.
            b.Property<int>("SenhaAcessoIteracoes")
                .HasColumnType("INTEGER");

            b.Property<byte[]>("SenhaAcessoSalt")
                .HasColumnType("BLOB");

            b.Property<byte[]>("SenhaContadorHash")
                .HasColumnType("BLOB");

            b.Property<int>("SenhaContadorIteracoes")
                .HasColumnType("INTEGER");

            b.Property<byte[]>("SenhaContadorSalt")
                .HasColumnType("BLOB");

            // Booleans in SQLite are INTEGER 0 or 1.
            b.Property<bool>("TravaFiscalAtiva")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            b.ToTable("ConfiguracaoInstalacao", (string)null);
        });

        // Links one Empresa, one ServicoFavorito and one Tomador. The links to the last two are
        // required and restricted on delete, as configured further down.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<bool>("Ativo")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<DateTime>("CriadoEmUtc")
                .HasColumnType("TEXT");

            // Plain integer with no range check, so any value a caller assigns is stored.
            b.Property<int>("DiaEmissao")
                .HasColumnType("INTEGER");

            b.Property<string>("Discriminacao")
                .HasMaxLength(2000)
                .HasColumnType("TEXT");

            b.Property<Guid>("EmpresaId")
                .HasColumnType("TEXT");

            // Inicio and Fim are both optional dates, and no constraint orders one before the
            // other.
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

            // Amounts are 64-bit integers rather than decimals, so SQLite stores them exactly. The
            // other Valor and Aliquota columns in this method use the same type.
            b.Property<long>("Valor")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // This index and the next cover the two restricted foreign keys. The check that runs
            // when a service or tomador is deleted looks up dependents by these columns.
            b.HasIndex("ServicoFavoritoId");

            b.HasIndex("TomadorId");

            // Leads with EmpresaId, so a company's active or inactive contracts can be found with
            // one seek.
            b.HasIndex("EmpresaId", "Ativo");

            b.ToTable("ContratosRecorrentes", (string)null);
        });

        // One row tracks paging state for a document query, including the last NSU, failure count
        // and next allowed time. Versao guards concurrent writers.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ControleNsu", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            b.Property<int>("DocumentosRecebidosTotal")
                .HasColumnType("INTEGER");

            b.Property<Guid>("EmpresaId")
                .HasColumnType("TEXT");

            // Non-null counter starting at 0 in a new row. Nothing here resets it; that is left to
            // the code that updates the row.
            b.Property<int>("FalhasConsecutivas")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("ProximaConsultaPermitidaUtc")
                .HasColumnType("TEXT");

            b.Property<DateTime?>("UltimaConsultaUtc")
                .HasColumnType("TEXT");

            b.Property<string>("UltimoErro")
                .HasMaxLength(2000)
                .HasColumnType("TEXT");

            // The last NSU as a 64-bit integer, non-null, so 0 is the value before any document is
            // received.
            b.Property<long>("UltimoNsu")
                .HasColumnType("INTEGER");

            b.Property<int>("UltimoStatus")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("UltimoSucessoUtc")
                .HasColumnType("TEXT");

            // Concurrency token: EF Core puts the original Versao in the WHERE clause of each
            // UPDATE and DELETE for this row. If another writer changed it first, zero rows match
            // and SaveChanges throws DbUpdateConcurrencyException. No value generation is set, so
            // the token changes only when code assigns a new Guid before saving.
            b.Property<Guid>("Versao")
                .IsConcurrencyToken()
                .HasColumnType("TEXT");

            b.HasKey("Id");

            // Nullable column indexed across all companies. Rows with NULL sort first in SQLite,
            // ahead of any date.
            b.HasIndex("ProximaConsultaPermitidaUtc");

            // One control row per company, document and Ambiente. The same document queried in two
            // Ambiente values gives two rows, while a second row for an identical triple is
            // refused.
            b.HasIndex("EmpresaId", "DocumentoConsultado", "Ambiente")
                .IsUnique();

            b.ToTable("ControleNsu", (string)null);
        });

        // Root of most relationships: nearly every other table references Empresas by EmpresaId
        // and is deleted along with it.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<int>("Ambiente")
                .HasColumnType("INTEGER");

            b.Property<bool>("Ativa")
                .HasColumnType("INTEGER");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            // Required, with a seven-character limit kept only in the model, like the other
            // lengths.
            b.Property<string>("CodigoMunicipioEmissor")
                .IsRequired()
                .HasMaxLength(7)
                .HasColumnType("TEXT");

            b.Property<DateTime>("CriadoEmUtc")
                .HasColumnType("TEXT");

            // Required and globally unique through the index below, not scoped to any parent.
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

            // Raw bytes with no converter, nullable when the company has none.
            b.Property<byte[]>("TokenWebhookProtegido")
                .HasColumnType("BLOB");

            b.HasKey("Id");

            // Unique over the whole table, so two companies cannot share a Documento. The second
            // insert fails at the database.
            b.HasIndex("Documento")
                .IsUnique();

            b.ToTable("Empresas", (string)null);
        });

        // Events keyed per company, access key, type and sequence number by the unique index
        // below. CaminhoXml stores a path, not the XML content itself.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.EventoFiscal", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            // A SHA-256 digest is 32 bytes, so written as hexadecimal it takes 64 characters,
            // which matches this limit. Letter case is not constrained.
            b.Property<string>("HashXmlSha256")
                .HasMaxLength(64)
                .HasColumnType("TEXT");

            b.Property<string>("IdEvento")
                .HasMaxLength(60)
                .HasColumnType("TEXT");

            b.Property<string>("Motivo")
                .HasMaxLength(1000)
                .HasColumnType("TEXT");

            // Nullable, so an event row can exist without any NSU.
            b.Property<long?>("Nsu")
                .HasColumnType("INTEGER");

            b.Property<int>("NumeroSequencial")
                .HasColumnType("INTEGER");

            b.Property<int>("Origem")
                .HasColumnType("INTEGER");

            b.Property<int>("Tipo")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            // Two events of the same Tipo on the same ChaveAcesso for one company must differ in
            // NumeroSequencial, for example 1 and 2. Repeating 1 is refused.
            b.HasIndex("EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial")
                .IsUnique();

            b.ToTable("EventosFiscais", (string)null);
        });

        // Stored in table LoteEmissao, not under the entity name. ContratoId, NotaEmitidaId,
        // TomadorId and ServicoFavoritoId are plain columns with no foreign key, so they can point
        // at rows that no longer exist.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ItemLoteEmissao", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<string>("ChaveIdempotencia")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT");

            // Unlike the queue's optional Competencia, this one is required.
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

            b.Property<Guid>("ServicoFavoritoId")
                .HasColumnType("TEXT");

            b.Property<int>("Status")
                .HasColumnType("INTEGER");

            b.Property<int>("Tentativas")
                .HasColumnType("INTEGER");

            b.Property<Guid?>("TomadorId")
                .HasColumnType("TEXT");

            // Required even though TomadorId is nullable, so each item always carries a tomador
            // name.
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

            // Scoped per company: the same ChaveIdempotencia may exist under two EmpresaId values,
            // but not twice under one.
            b.HasIndex("EmpresaId", "ChaveIdempotencia")
                .IsUnique();

            // Status leads here, the reverse of the queue's (EmpresaId, Status) order, so a lookup
            // by Status alone can seek.
            b.HasIndex("Status", "EmpresaId");

            b.ToTable("LoteEmissao", (string)null);
        });

        // Issued notes with amounts, tax fields and transmission state. Only EmpresaId has a
        // foreign key; TomadorId and ServicoFavoritoId are plain columns.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            // Nullable integer, unlike the non-null tax amounts further down, so NULL marks an
            // absent rate.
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

            // A 40-character text column with no relationship to LoteEmissao, whose key is a Guid.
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

            // ValorCbs and ValorIbs are nullable, while the retained-tax and total amounts are
            // non-null and default to 0.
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

            // Required, with a five-character limit.
            b.Property<string>("VersaoLayout")
                .IsRequired()
                .HasMaxLength(5)
                .HasColumnType("TEXT");

            b.HasKey("Id");

            // Non-unique index on ChaveAcesso alone, for lookups that do not know the company. The
            // per-company unique index on the same column is separate.
            b.HasIndex("ChaveAcesso");

            // Unique across all companies. IdDps is nullable and SQLite treats NULLs as distinct,
            // so any number of rows may lack it, but a non-null value can appear only once.
            b.HasIndex("IdDps")
                .IsUnique();

            // A ChaveAcesso may repeat across companies but not within one. Rows with NULL
            // ChaveAcesso are exempt and may repeat.
            b.HasIndex("EmpresaId", "ChaveAcesso")
                .IsUnique();

            b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

            b.HasIndex("EmpresaId", "StatusTransmissao");

            b.HasIndex("EmpresaId", "TomadorDocumento");

            // Leads with EmpresaId and Competencia, so a company's notes for one period can be
            // read by range and then narrowed by Situacao.
            b.HasIndex("EmpresaId", "Competencia", "Situacao");

            b.ToTable("NotasEmitidas", (string)null);
        });

        // Received notes mirror NotaEmitida's amount columns and add manifestation, role and
        // review fields. Nsu here is required.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaTomada", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            // Integer code, indexed per company below. ManifestadaEmUtc is a separate nullable
            // column and is not kept in step with it by the model.
            b.Property<int>("Manifestacao")
                .HasColumnType("INTEGER");

            b.Property<DateTime?>("ManifestadaEmUtc")
                .HasColumnType("TEXT");

            // Non-null, unlike NotaEmitida's nullable Nsu, so every received note carries one.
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

            b.HasIndex("EmpresaId", "ChaveAcesso")
                .IsUnique();

            b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

            b.HasIndex("EmpresaId", "Manifestacao");

            b.HasIndex("EmpresaId", "PrestadorDocumento");

            // This index and the next share EmpresaId and Competencia as leading columns,
            // differing only in IssRetido versus Situacao as the third.
            b.HasIndex("EmpresaId", "Competencia", "IssRetido");

            b.HasIndex("EmpresaId", "Competencia", "Situacao");

            b.ToTable("NotasTomadas", (string)null);
        });

        // Audit entries keep a nullable EmpresaId with no foreign key. They stay after a company
        // is deleted, and rows with no company are allowed.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.RegistroAuditoria", b =>
        {
            // A long key with ValueGeneratedOnAdd becomes an INTEGER primary key that SQLite
            // numbers on insert. EF Core reads the new id back after SaveChanges, so it is not
            // known before saving.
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

            b.Property<string>("UsuarioWindows")
                .HasMaxLength(100)
                .HasColumnType("TEXT");

            b.HasKey("Id");

            // Leads with EmpresaId and orders by MomentoUtc, so one company's entries in a time
            // window can be read as a range.
            b.HasIndex("EmpresaId", "MomentoUtc");

            b.ToTable("Auditoria", (string)null);
        });

        // One row per company and series, enforced by the unique index below. UltimoNumero holds
        // the last number used in that series.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.SerieDps", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            // A 64-bit integer, non-null, so a new series starts at 0 unless code sets it.
            b.Property<long>("UltimoNumero")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            b.HasIndex("EmpresaId", "Serie")
                .IsUnique();

            b.ToTable("SeriesDps", (string)null);
        });

        // Favourite services per company. HashDeduplicacao is unique within a company, so saving
        // an equal hash twice for one EmpresaId is refused.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ServicoFavorito", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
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

            b.Property<string>("HashDeduplicacao")
                .IsRequired()
                .HasMaxLength(64)
                .HasColumnType("TEXT");

            b.Property<int>("Ordem")
                .HasColumnType("INTEGER");

            // Required and unbounded text, with VersaoRegraTributaria kept beside it as a separate
            // integer.
            b.Property<string>("RegraTributariaJson")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("RequerRevisaoIbsCbs")
                .HasColumnType("INTEGER");

            b.Property<int>("VersaoRegraTributaria")
                .HasColumnType("INTEGER");

            b.HasKey("Id");

            b.HasIndex("EmpresaId", "HashDeduplicacao")
                .IsUnique();

            b.ToTable("ServicosFavoritos", (string)null);
        });

        // Tomadores belong to one company. Documento is optional, and ServicoFavoritoPadraoId has
        // no foreign key.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<DateTime>("AtualizadoEmUtc")
                .HasColumnType("TEXT");

            b.Property<string>("CodigoPais")
                .HasMaxLength(2)
                .HasColumnType("TEXT");

            b.Property<DateTime>("CriadoEmUtc")
                .HasColumnType("TEXT");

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

            // Documento is nullable and SQLite treats NULLs as distinct, so a company may have
            // several tomadores without a document. A non-null document appears once per company.
            b.HasIndex("EmpresaId", "Documento")
                .IsUnique();

            // Not unique: two tomadores of one company may share a name.
            b.HasIndex("EmpresaId", "Nome");

            b.ToTable("Tomadores", (string)null);
        });

        // Second pass: relationships. The queue's EmpresaId is a required foreign key with
        // cascade, so deleting a company deletes its queue rows.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // No IsRequired here, matching the nullable EmpresaId. Rows tied to a company are deleted
        // with it; rows with NULL are untouched.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        // WithMany names Empresa's Certificados collection, linking this foreign key to that
        // navigation.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany("Certificados")
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // The contract's company link cascades, but the two links below do not.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Restrict means deleting a ServicoFavorito that any contract still references fails
            // at the database. Those contracts must be removed or moved to another service first.
            // The Tomador link below behaves the same.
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

        // Linked to Empresa's ControlesNsu collection, with cascade on delete.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ControleNsu", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany("ControlesNsu")
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Empresa's address is an owned part rather than a separate entity.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.Empresa", b =>
        {
            // Endereco gets no table of its own. ToTable("Empresas") places its eight fields in
            // the company row under End-prefixed column names.
            b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                {
                    // Shadow key of the owned part, the same value as the owning Empresa's key,
                    // not an extra id.
                    b1.Property<Guid>("EmpresaId")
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

                    // The owned part's key is also its foreign key back to the owner, declared
                    // below, so there is exactly one address per company row.
                    b1.HasKey("EmpresaId");

                    b1.ToTable("Empresas");

                    b1.WithOwner()
                        .HasForeignKey("EmpresaId");
                });

            // Required: every Empresa must carry an Endereco instance, even if all its fields are
            // NULL.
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

        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ItemLoteEmissao", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaTomada", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany()
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("EmissorNFSe.Domain.Entities.SerieDps", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany("Series")
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("EmissorNFSe.Domain.Entities.ServicoFavorito", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany("ServicosFavoritos")
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        // Tomadores are linked to Empresa's Tomadores collection and deleted with the company.
        modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
        {
            b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                .WithMany("Tomadores")
                .HasForeignKey("EmpresaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Same Endereco type and same End-prefixed column names, but mapped into the Tomadores
            // table, so changing a column name in one mapping leaves the other as it is.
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

            // Not marked required, unlike Empresa's. A tomador whose address columns are all NULL
            // is loaded with Endereco set to null.
            b.Navigation("Endereco");
        });

        // Last pass: the five collections Empresa exposes. Queue items, delivery configs,
        // contracts, fiscal events, lote items and both note tables have no navigation on Empresa
        // and are reached only through their own tables.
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
