using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using EmissorNFSe.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records the EF Core version the model was built with. It creates no
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    // Guid keys are stored as TEXT. Raw SQL has to compare against the same string
                    // form EF writes, or it matches nothing.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // SQLite does not enforce declared lengths on TEXT. This 4000 limit, like
                    // every HasMaxLength in this model, holds only where values are checked before
                    // save.
                    b.Property<string>("Arquivos")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    // Every DateTime here is stored as TEXT. SQLite keeps no DateTimeKind, so
                    // values come back Unspecified, and the Utc suffix in the name is the only
                    // record that they hold UTC.
                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BloqueadoAteUtc")
                        .HasColumnType("TEXT");

                    // Canal, Status and TipoItem are plain integer codes, and the schema checks
                    // them against no list. Renumbering the values the application uses
                    // reinterprets rows already saved.
                    b.Property<int>("Canal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChaveAcesso")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChaveIdempotencia")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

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

                    b.HasKey("Id");

                    // The key is required and unique across the whole table. Enqueuing a second
                    // item with the same key fails on save instead of creating a second entry.
                    b.HasIndex("ChaveIdempotencia")
                        .IsUnique();

                    // This index serves per-company filters by status. Because it leads with
                    // EmpresaId, it cannot help a status-only query; the next index covers that.
                    b.HasIndex("EmpresaId", "Status");

                    // This index leads with Status, so finding the items in a given status whose
                    // ProximaTentativaUtc has come stays a range scan. DateTime is stored as
                    // ISO-style text that sorts in time order, which keeps range comparisons on it
                    // valid.
                    b.HasIndex("Status", "ProximaTentativaUtc");

                    b.ToTable("AccountingSyncQueue", (string)null);
                });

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

                    b.Property<byte[]>("ConfiguracaoProtegida")
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // The owner is optional. A row with a null EmpresaId belongs to no company and
                    // stays in place when a company is deleted, while rows with a company cascade
                    // away.
                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Habilitado")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ModoEmail")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // SQLite treats NULLs as distinct in a unique index. For company rows this
                    // allows one row per channel, but rows with a null EmpresaId are not limited
                    // by it, and the same channel can appear there more than once.
                    b.HasIndex("EmpresaId", "Canal")
                        .IsUnique();

                    b.ToTable("CanaisEntrega", (string)null);
                });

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

                    b.Property<byte[]>("PfxProtegido")
                        .HasColumnType("BLOB");

                    b.Property<bool>("Principal")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaProtegida")
                        .HasColumnType("BLOB");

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

                    b.HasIndex("ValidoAteUtc");

                    // The same certificate, identified by thumbprint, can be stored for several
                    // companies but only once per company.
                    b.HasIndex("EmpresaId", "Thumbprint")
                        .IsUnique();

                    b.ToTable("Certificados", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ConfiguracaoInstalacao", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CriadoEmUtc")
                        .HasColumnType("TEXT");

                    // EmpresaSelecionadaId has no foreign key, so deleting that company does not
                    // clear it. Readers have to handle an id that no longer exists.
                    b.Property<Guid?>("EmpresaSelecionadaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdentificadorMaquina")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("IntervaloSincronizacaoAdnMinutos")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Modo")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaContadorHash")
                        .HasColumnType("BLOB");

                    // The iteration count is stored beside the hash and salt, so a password is
                    // checked with the count it was hashed with. The count for new hashes can then
                    // change without invalidating stored ones.
                    b.Property<int>("SenhaContadorIteracoes")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaContadorSalt")
                        .HasColumnType("BLOB");

                    b.Property<bool>("TravaFiscalAtiva")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ConfiguracaoInstalacao", (string)null);
                });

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

                    b.Property<int>("DocumentosRecebidosTotal")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<int>("FalhasConsecutivas")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ProximaConsultaPermitidaUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UltimaConsultaUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("UltimoErro")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("UltimoNsu")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UltimoStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UltimoSucessoUtc")
                        .HasColumnType("TEXT");

                    // Versao is an optimistic concurrency token. EF adds its current value to the
                    // WHERE clause of every UPDATE and DELETE on this row. If another writer
                    // changed the row first, no row matches and SaveChanges throws
                    // DbUpdateConcurrencyException. Nothing here generates a new value on update,
                    // so each change has to assign a fresh Guid, or the check never sees a
                    // conflict.
                    b.Property<Guid>("Versao")
                        .IsConcurrencyToken()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This index helps find rows whose next allowed query time has passed. A NULL
                    // here never satisfies a <= comparison in SQL.
                    b.HasIndex("ProximaConsultaPermitidaUtc");

                    // There is one NSU cursor per company, queried document and environment. A
                    // second row for the same three values fails on save, so readers find at most
                    // one.
                    b.HasIndex("EmpresaId", "DocumentoConsultado", "Ambiente")
                        .IsUnique();

                    b.ToTable("ControleNsu", (string)null);
                });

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

                    b.Property<int?>("RegimeApuracaoSimples")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RegimeEspecial")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Telefone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("TipoDocumento")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("TokenWebhookProtegido")
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    // Documento is unique across the whole database, so a given document can
                    // belong to only one company row.
                    b.HasIndex("Documento")
                        .IsUnique();

                    b.ToTable("Empresas", (string)null);
                });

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

                    // Events refer to notes only through this ChaveAcesso value, with no foreign
                    // key. An event row can exist before or without a matching note and is not
                    // removed when a note is.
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

                    b.Property<long?>("Nsu")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NumeroSequencial")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Origem")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tipo")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // An event is unique per company, access key, type and sequence number. The
                    // same type can repeat for one note only with a new NumeroSequencial, and
                    // storing a known event again fails on save.
                    b.HasIndex("EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial")
                        .IsUnique();

                    b.ToTable("EventosFiscais", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Amounts and the ISS rate are 64-bit integers rather than decimals, so SQL
                    // sums and comparisons stay exact. The scale is not recorded in the schema,
                    // and every reader and writer has to apply the same one. Nullable columns such
                    // as AliquotaIss, ValorIbs and ValorCbs keep "no value" apart from zero, and
                    // SQL SUM skips their NULLs.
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

                    // DateOnly is stored as yyyy-MM-dd text, which sorts in date order. Range
                    // filters on Competencia can therefore use the index on EmpresaId, Competencia
                    // and Situacao.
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

                    // Width 14 matches Empresa.Documento, and TomadorDocumento's 40 matches
                    // Tomador.Documento, so a value that fits the source column fits here.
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

                    // ServicoFavoritoId and TomadorId have no foreign key. Deleting the favorite
                    // or the client leaves its id here, and the note keeps its own
                    // TomadorDocumento and TomadorNome columns.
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

                    // This index serves lookups by key across companies. The composite index below
                    // leads with EmpresaId and cannot serve a search on ChaveAcesso alone.
                    b.HasIndex("ChaveAcesso");

                    // IdDps is nullable, and any number of NULLs can share a unique index in
                    // SQLite, so only rows that carry an IdDps must differ. This uniqueness spans
                    // all companies, not one.
                    b.HasIndex("IdDps")
                        .IsUnique();

                    // ChaveAcesso is nullable, so rows still without a key never collide here. Two
                    // rows of the same company with the same key fail on save with a unique
                    // constraint error.
                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    // This index serves finding a company's notes by the time they were sent to
                    // the accountant. SQLite indexes NULLs, so an IS NULL filter on the second
                    // column can use it too.
                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    b.HasIndex("EmpresaId", "StatusTransmissao");

                    b.HasIndex("EmpresaId", "TomadorDocumento");

                    // Through its leading columns this index also serves queries on EmpresaId and
                    // Competencia alone. Situacao narrows the seek only when the first two columns
                    // are fixed by equality.
                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasEmitidas", (string)null);
                });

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

                    // Nsu is required here, unlike on NotaEmitida, so every received note row must
                    // carry one.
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

                    // This index serves per-period queries split by whether ISS was withheld.
                    b.HasIndex("EmpresaId", "Competencia", "IssRetido");

                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasTomadas", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.RegistroAuditoria", b =>
                {
                    // A long key generated on add maps to an INTEGER PRIMARY KEY, which SQLite
                    // uses as the rowid and assigns on insert.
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

                    // EmpresaId has no foreign key here. Audit rows outlive the company they
                    // describe and can point to one that is gone.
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

                    // This index serves per-company audit listings in time order.
                    b.HasIndex("EmpresaId", "MomentoUtc");

                    b.ToTable("Auditoria", (string)null);
                });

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

                    b.Property<long>("UltimoNumero")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // A series name is unique within a company, and two companies can use the same
                    // Serie.
                    b.HasIndex("EmpresaId", "Serie")
                        .IsUnique();

                    b.ToTable("SeriesDps", (string)null);
                });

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

                    b.Property<string>("HashDeduplicacao")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("Ordem")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RegraTributariaJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequerRevisaoIbsCbs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("VersaoRegraTributaria")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Saving a favorite whose HashDeduplicacao already exists in the same company
                    // fails with a unique constraint error, so the database rejects the duplicate
                    // too.
                    b.HasIndex("EmpresaId", "HashDeduplicacao")
                        .IsUnique();

                    b.ToTable("ServicosFavoritos", (string)null);
                });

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

                    // Documento is nullable, so a company can hold many clients without a
                    // document. Only equal non-null documents within one company conflict.
                    b.HasIndex("EmpresaId", "Documento")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "Nome");

                    b.ToTable("Tomadores", (string)null);
                });

            // Every company-owned table below cascades on delete. Removing an Empresa also removes
            // its queue items, certificates, NSU controls, fiscal events, issued and received
            // notes, series, favorites and clients. Auditoria and ConfiguracaoInstalacao have no
            // relationship to Empresa and keep their rows.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    // WithMany() has no navigation here. Empresa exposes no collection of queue
                    // items, so they are reached only by querying this table.
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This relationship is not marked required, matching the nullable EmpresaId. The
            // cascade reaches only rows that have a company.
            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CanalEntregaConfig", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.CertificadoDigital", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Certificados")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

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
                    // Endereco is an owned type stored in the Empresas table itself. Its key
                    // EmpresaId is the Empresa primary key, its properties become the End*
                    // columns, and no separate address table exists.
                    b.OwnsOne("EmissorNFSe.Domain.ValueObjects.Endereco", "Endereco", b1 =>
                        {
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

                            b1.HasKey("EmpresaId");

                            b1.ToTable("Empresas");

                            b1.WithOwner()
                                .HasForeignKey("EmpresaId");
                        });

                    // The address is required, so an Empresa always loads with an Endereco
                    // instance, even when every End* column is null.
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

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Tomadores")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // This mapping uses the same End* column names as the Empresa one. Renaming a
                    // column in one mapping alone leaves the two tables with different layouts.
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

                    // Here the address is optional. When every End* column of a Tomador row is
                    // null, EF loads Endereco as null, and callers must handle a missing address.
                    b.Navigation("Endereco");
                });

            // Empresa exposes only these five collections. The other company-owned tables are
            // linked by foreign key alone.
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
