/*
 * Builds the first SQLite schema and removes it again. Up creates Empresas first, then the
 * per-company tables, whose EmpresaId foreign keys cascade on delete. It adds the indexes only
 * after every table exists. Auditoria and ConfiguracaoInstalacao stand apart with no foreign key.
 * Down drops the same tables. Throughout, Guid, DateTime and DateOnly values are stored as TEXT,
 * bool and int values as INTEGER, byte arrays as BLOB, and every amount and rate as a 64-bit
 * INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Audit rows use a 64-bit key marked AUTOINCREMENT, which makes SQLite hand out
            // strictly increasing ids and never reuse the id of a deleted row, so ids follow
            // insertion order.
            migrationBuilder.CreateTable(
                name: "Auditoria",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Acao = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Categoria = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    DadosJson = table.Column<string>(type: "TEXT", nullable: true),
                    Descricao = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MomentoUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Referencia = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    UsuarioWindows = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // Only a primary key is declared. EmpresaId is nullable and has no foreign
                    // key, so the cascades below never reach this table, and a company's audit
                    // entries stay after the company row is deleted.
                    table.PrimaryKey("PK_Auditoria", x => x.Id);
                });

            // Installation-wide settings live in a Guid-keyed table. SenhaContadorHash and
            // SenhaContadorSalt may be null while SenhaContadorIteracoes is required, so a row
            // with no stored hash still carries an iteration number, and whether a password exists
            // has to be judged from the hash column.
            migrationBuilder.CreateTable(
                name: "ConfiguracaoInstalacao",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmpresaSelecionadaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IdentificadorMaquina = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    IntervaloSincronizacaoAdnMinutos = table.Column<int>(type: "INTEGER", nullable: false),
                    Modo = table.Column<int>(type: "INTEGER", nullable: false),
                    SenhaContadorHash = table.Column<byte[]>(type: "BLOB", nullable: true),
                    SenhaContadorIteracoes = table.Column<int>(type: "INTEGER", nullable: false),
                    SenhaContadorSalt = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TravaFiscalAtiva = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint, so the schema does not limit this
                    // table to one row, and EmpresaSelecionadaId is not checked against Empresas.
                    table.PrimaryKey("PK_ConfiguracaoInstalacao", x => x.Id);
                });

            // Empresas is the parent of every foreign key in this schema and is created before the
            // tables that point to it. Limits such as 14 characters for Documento or 2 for EndUf
            // are declared, but SQLite stores TEXT of any length without error, so the database
            // itself accepts a longer value.
            migrationBuilder.CreateTable(
                name: "Empresas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Ambiente = table.Column<int>(type: "INTEGER", nullable: false),
                    Ativa = table.Column<bool>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CodigoMunicipioEmissor = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Documento = table.Column<string>(type: "TEXT", maxLength: 14, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 254, nullable: true),
                    InscricaoMunicipal = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    NomeFantasia = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    OpcaoSimplesNacional = table.Column<int>(type: "INTEGER", nullable: false),
                    RazaoSocial = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    RegimeApuracaoSimples = table.Column<int>(type: "INTEGER", nullable: true),
                    RegimeEspecial = table.Column<int>(type: "INTEGER", nullable: false),
                    Telefone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    TipoDocumento = table.Column<int>(type: "INTEGER", nullable: false),
                    TokenWebhookProtegido = table.Column<byte[]>(type: "BLOB", nullable: true),
                    EndBairro = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    EndCep = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    EndCodigoMunicipio = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    EndComplemento = table.Column<string>(type: "TEXT", maxLength: 156, nullable: true),
                    EndLogradouro = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    EndMunicipio = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    EndNumero = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    EndUf = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true)
                },
                constraints: table =>
                {
                    // Uniqueness of Documento comes from IX_Empresas_Documento, created later in
                    // Up, not from a table constraint. The End* address columns are all nullable,
                    // so a company can be stored with no address at all.
                    table.PrimaryKey("PK_Empresas", x => x.Id);
                });

            // A per-company queue of work items. Each row has a status, a Tentativas counter, a
            // required ProximaTentativaUtc, an optional BloqueadoAteUtc, the last error and an
            // optional ComprovanteEntrega text. Arquivos is a single required TEXT value, so any
            // list it holds is packed into one string.
            migrationBuilder.CreateTable(
                name: "AccountingSyncQueue",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Arquivos = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BloqueadoAteUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Canal = table.Column<int>(type: "INTEGER", nullable: false),
                    ChaveAcesso = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    ChaveIdempotencia = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Competencia = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ComprovanteEntrega = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnviadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MetadadosJson = table.Column<string>(type: "TEXT", nullable: true),
                    ProximaTentativaUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReferenciaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Tentativas = table.Column<int>(type: "INTEGER", nullable: false),
                    TipoItem = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimoErro = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    // ProximaTentativaUtc and Tentativas are required with no database default, so
                    // every insert has to supply them.
                    table.PrimaryKey("PK_AccountingSyncQueue", x => x.Id);
                    // SQLite carries out ON DELETE CASCADE only on connections where foreign key
                    // enforcement is switched on. Without it, deleting a company leaves its queue
                    // rows behind, and the same holds for every cascade below.
                    table.ForeignKey(
                        name: "FK_AccountingSyncQueue_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Channel settings hold plain ConfiguracaoJson text next to an optional
            // ConfiguracaoProtegida blob. Unlike the other child tables, EmpresaId is nullable
            // here, so a row may belong to no company.
            migrationBuilder.CreateTable(
                name: "CanaisEntrega",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Canal = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfiguracaoJson = table.Column<string>(type: "TEXT", nullable: false),
                    ConfiguracaoProtegida = table.Column<byte[]>(type: "BLOB", nullable: true),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Habilitado = table.Column<bool>(type: "INTEGER", nullable: false),
                    ModoEmail = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CanaisEntrega", x => x.Id);
                    // For a row with a null EmpresaId, SQLite does not check the key at all, and a
                    // company delete never removes that row; rows that do have a company are
                    // deleted with it.
                    table.ForeignKey(
                        name: "FK_CanaisEntrega_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Certificates require a company, a Thumbprint, a Titular and both validity bounds.
            // PfxProtegido and SenhaProtegida are nullable BLOBs, so a row can describe a
            // certificate without holding its file or password.
            migrationBuilder.CreateTable(
                name: "Certificados",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DocumentoTitular = table.Column<string>(type: "TEXT", maxLength: 14, nullable: true),
                    Emissor = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    NumeroSerie = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    PfxProtegido = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Principal = table.Column<bool>(type: "INTEGER", nullable: false),
                    SenhaProtegida = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Thumbprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Tipo = table.Column<int>(type: "INTEGER", nullable: false),
                    Titular = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    ValidoAteUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ValidoDeUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificados", x => x.Id);
                    // Deleting a company deletes its certificate rows, including any protected PFX
                    // and password blobs stored in them.
                    table.ForeignKey(
                        name: "FK_Certificados_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row keeps one distribution cursor: the required 64-bit UltimoNsu, a running
            // DocumentosRecebidosTotal, FalhasConsecutivas, the last status and error, and
            // ProximaConsultaPermitidaUtc.
            migrationBuilder.CreateTable(
                name: "ControleNsu",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Ambiente = table.Column<int>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DocumentoConsultado = table.Column<string>(type: "TEXT", maxLength: 14, nullable: false),
                    DocumentosRecebidosTotal = table.Column<int>(type: "INTEGER", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FalhasConsecutivas = table.Column<int>(type: "INTEGER", nullable: false),
                    ProximaConsultaPermitidaUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UltimaConsultaUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UltimoErro = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    UltimoNsu = table.Column<long>(type: "INTEGER", nullable: false),
                    UltimoStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimoSucessoUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Versao = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // UltimoNsu has no database default, so a new cursor row must be inserted with
                    // its starting NSU.
                    table.PrimaryKey("PK_ControleNsu", x => x.Id);
                    // A company delete also removes its cursors, so a company added again with the
                    // same Documento starts with no stored NSU.
                    table.ForeignKey(
                        name: "FK_ControleNsu_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Event rows require ChaveAcesso, NumeroSequencial, Tipo and Origem. Nsu, IdEvento,
            // DataHoraEventoUtc and the XML path and hash are optional, so rows lacking them are
            // valid.
            migrationBuilder.CreateTable(
                name: "EventosFiscais",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CaminhoXml = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    ChaveAcesso = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DataHoraEventoUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnviadoEscritorioEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HashXmlSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    IdEvento = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    Motivo = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Nsu = table.Column<long>(type: "INTEGER", nullable: true),
                    NumeroSequencial = table.Column<int>(type: "INTEGER", nullable: false),
                    Origem = table.Column<int>(type: "INTEGER", nullable: false),
                    Tipo = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Events link to notes only through the ChaveAcesso text. With no foreign key
                    // to NotasEmitidas or NotasTomadas, an event can be stored for a key that
                    // matches no note row.
                    table.PrimaryKey("PK_EventosFiscais", x => x.Id);
                    // Events are deleted together with their company, independently of any note
                    // that shares their key.
                    table.ForeignKey(
                        name: "FK_EventosFiscais_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Amounts, retained taxes and AliquotaIss are 64-bit integers. AliquotaIss, ValorIbs
            // and ValorCbs may be null while the other amounts are required, so SQL SUM over those
            // three skips null rows instead of counting them as zero.
            migrationBuilder.CreateTable(
                name: "NotasEmitidas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AliquotaIss = table.Column<long>(type: "INTEGER", nullable: true),
                    Ambiente = table.Column<int>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CaminhoPdf = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    CaminhoXml = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    ChaveAcesso = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    ChaveSubstituida = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    ClassificacaoTributariaIbsCbs = table.Column<string>(type: "TEXT", maxLength: 6, nullable: true),
                    CodigoMunicipioIncidencia = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    CodigoTributacaoNacional = table.Column<string>(type: "TEXT", maxLength: 6, nullable: true),
                    Competencia = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CstIbsCbs = table.Column<string>(type: "TEXT", maxLength: 3, nullable: true),
                    DataEmissaoUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DescricaoServico = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnviadoEscritorioEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EventosVerificadosEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HashXmlSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    IdDps = table.Column<string>(type: "TEXT", maxLength: 45, nullable: true),
                    IntermediarioDocumento = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    IntermediarioNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IssRetido = table.Column<bool>(type: "INTEGER", nullable: false),
                    LoteId = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Nsu = table.Column<long>(type: "INTEGER", nullable: true),
                    NumeroDps = table.Column<long>(type: "INTEGER", nullable: true),
                    NumeroNFSe = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Origem = table.Column<int>(type: "INTEGER", nullable: false),
                    PrestadorDocumento = table.Column<string>(type: "TEXT", maxLength: 14, nullable: false),
                    PrestadorNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    ProcessoEmissao = table.Column<int>(type: "INTEGER", nullable: true),
                    SerieDps = table.Column<string>(type: "TEXT", maxLength: 5, nullable: true),
                    ServicoFavoritoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Situacao = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusTransmissao = table.Column<int>(type: "INTEGER", nullable: false),
                    TomadorDocumento = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    TomadorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TomadorNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    UltimaMensagemRejeicao = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    UltimoCodigoRejeicao = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    ValorCbs = table.Column<long>(type: "INTEGER", nullable: true),
                    ValorCofinsRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorCsllRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorDeducoes = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorDescontos = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIbs = table.Column<long>(type: "INTEGER", nullable: true),
                    ValorInssRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIrrfRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIss = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIssRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorLiquido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorPisRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorServico = table.Column<long>(type: "INTEGER", nullable: false),
                    VersaoLayout = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false)
                },
                constraints: table =>
                {
                    // IdDps, ChaveAcesso, NumeroDps and NumeroNFSe are all nullable, so a note row
                    // can exist before any of them is set. TomadorId and ServicoFavoritoId carry
                    // no foreign key, so the database does not tie a note to a Tomadores or
                    // ServicosFavoritos row.
                    table.PrimaryKey("PK_NotasEmitidas", x => x.Id);
                    // Deleting a company deletes its issued notes. CaminhoXml and CaminhoPdf are
                    // only text, so the files they name are left on disk.
                    table.ForeignKey(
                        name: "FK_NotasEmitidas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Received notes share most columns with NotasEmitidas but differ in a few places. Nsu
            // is required here, and there are no DPS, series or rejection columns. The row adds
            // Manifestacao, ManifestadaEmUtc, Papel, Observacao and ConferidaPeloContador.
            migrationBuilder.CreateTable(
                name: "NotasTomadas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AliquotaIss = table.Column<long>(type: "INTEGER", nullable: true),
                    Ambiente = table.Column<int>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CaminhoPdf = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    CaminhoXml = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    ChaveAcesso = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    ClassificacaoTributariaIbsCbs = table.Column<string>(type: "TEXT", maxLength: 6, nullable: true),
                    CodigoMunicipioIncidencia = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    CodigoTributacaoNacional = table.Column<string>(type: "TEXT", maxLength: 6, nullable: true),
                    Competencia = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ConferidaPeloContador = table.Column<bool>(type: "INTEGER", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CstIbsCbs = table.Column<string>(type: "TEXT", maxLength: 3, nullable: true),
                    DataEmissaoUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DescricaoServico = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnviadoEscritorioEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EventosVerificadosEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HashXmlSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    IntermediarioDocumento = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    IntermediarioNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    IssRetido = table.Column<bool>(type: "INTEGER", nullable: false),
                    Manifestacao = table.Column<int>(type: "INTEGER", nullable: false),
                    ManifestadaEmUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Nsu = table.Column<long>(type: "INTEGER", nullable: false),
                    NumeroNFSe = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Observacao = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Origem = table.Column<int>(type: "INTEGER", nullable: false),
                    Papel = table.Column<int>(type: "INTEGER", nullable: false),
                    PrestadorDocumento = table.Column<string>(type: "TEXT", maxLength: 14, nullable: false),
                    PrestadorNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Situacao = table.Column<int>(type: "INTEGER", nullable: false),
                    TomadorDocumento = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    TomadorNome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    ValorCbs = table.Column<long>(type: "INTEGER", nullable: true),
                    ValorCofinsRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorCsllRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorDeducoes = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorDescontos = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIbs = table.Column<long>(type: "INTEGER", nullable: true),
                    ValorInssRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIrrfRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIss = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorIssRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorLiquido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorPisRetido = table.Column<long>(type: "INTEGER", nullable: false),
                    ValorServico = table.Column<long>(type: "INTEGER", nullable: false),
                    VersaoLayout = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false)
                },
                constraints: table =>
                {
                    // Papel, Origem, Situacao and Manifestacao are plain integers with no check
                    // constraint, so the database accepts any int value in them.
                    table.PrimaryKey("PK_NotasTomadas", x => x.Id);
                    // Received notes are deleted with their company, like issued notes.
                    table.ForeignKey(
                        name: "FK_NotasTomadas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A per-company series counter. Serie has the same 5-character limit as
            // NotasEmitidas.SerieDps, and UltimoNumero is 64-bit like NotasEmitidas.NumeroDps,
            // though no foreign key links the two tables.
            migrationBuilder.CreateTable(
                name: "SeriesDps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Ativa = table.Column<bool>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Observacao = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Serie = table.Column<string>(type: "TEXT", maxLength: 5, nullable: false),
                    UltimoNumero = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // UltimoNumero is required with no default, so a new series row is inserted
                    // with its starting number.
                    table.PrimaryKey("PK_SeriesDps", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SeriesDps_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Favourite services require a CodigoTributacaoNacional, a DescricaoModelo, a
            // RegraTributariaJson text and its integer VersaoRegraTributaria. HashDeduplicacao is
            // required and, through the unique index created later, can appear once per company.
            migrationBuilder.CreateTable(
                name: "ServicosFavoritos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Apelido = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Ativo = table.Column<bool>(type: "INTEGER", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CodigoLocalPrestacao = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    CodigoNbs = table.Column<string>(type: "TEXT", maxLength: 9, nullable: true),
                    CodigoTributacaoMunicipal = table.Column<string>(type: "TEXT", maxLength: 3, nullable: true),
                    CodigoTributacaoNacional = table.Column<string>(type: "TEXT", maxLength: 6, nullable: false),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DescricaoModelo = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    HashDeduplicacao = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Ordem = table.Column<int>(type: "INTEGER", nullable: false),
                    RegraTributariaJson = table.Column<string>(type: "TEXT", nullable: false),
                    RequerRevisaoIbsCbs = table.Column<bool>(type: "INTEGER", nullable: false),
                    VersaoRegraTributaria = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Ordem and RequerRevisaoIbsCbs are required with no database default, so
                    // inserts have to set them.
                    table.PrimaryKey("PK_ServicosFavoritos", x => x.Id);
                    // Deleting one favourite leaves Tomadores.ServicoFavoritoPadraoId and
                    // NotasEmitidas.ServicoFavoritoId unchanged, since neither column has a
                    // foreign key. A company delete removes the favourites themselves.
                    table.ForeignKey(
                        name: "FK_ServicosFavoritos_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only EmpresaId, Nome and TipoIdentificacao are required. Documento allows 40
            // characters here against 14 in Empresas, and the contact and End* address columns are
            // all optional.
            migrationBuilder.CreateTable(
                name: "Tomadores",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtualizadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CodigoPais = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    CriadoEmUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Documento = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 254, nullable: true),
                    EmpresaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InscricaoMunicipal = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    Nome = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    ServicoFavoritoPadraoId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Telefone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    TipoIdentificacao = table.Column<int>(type: "INTEGER", nullable: false),
                    UltimaEmissaoUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WhatsApp = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    EndBairro = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    EndCep = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    EndCodigoMunicipio = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    EndComplemento = table.Column<string>(type: "TEXT", maxLength: 156, nullable: true),
                    EndLogradouro = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    EndMunicipio = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    EndNumero = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    EndUf = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true)
                },
                constraints: table =>
                {
                    // UltimaEmissaoUtc and ServicoFavoritoPadraoId are plain nullable columns that
                    // the database does not keep in step with NotasEmitidas or ServicosFavoritos.
                    table.PrimaryKey("PK_Tomadores", x => x.Id);
                    // A company delete removes its tomadores, and nothing else follows from that,
                    // since no table holds a foreign key to Tomadores.
                    table.ForeignKey(
                        name: "FK_Tomadores_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes follow all CreateTable calls because each CREATE INDEX needs its table to
            // exist. This one makes a second queue row with the same ChaveIdempotencia fail on
            // insert, so the same item cannot be queued twice.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingSyncQueue_ChaveIdempotencia",
                table: "AccountingSyncQueue",
                column: "ChaveIdempotencia",
                unique: true);

            // EmpresaId leads this index, so it serves per-company status lookups and also plain
            // lookups by EmpresaId, such as those the cascade delete makes.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingSyncQueue_EmpresaId_Status",
                table: "AccountingSyncQueue",
                columns: new[] { "EmpresaId", "Status" });

            // Status comes first, then ProximaTentativaUtc. Rows of one status sit together in the
            // index, ordered by the stored text of the next attempt time, so a query for due items
            // in a status reads one index range.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingSyncQueue_Status_ProximaTentativaUtc",
                table: "AccountingSyncQueue",
                columns: new[] { "Status", "ProximaTentativaUtc" });

            // Reads a company's audit entries in time order. Rows with a null EmpresaId are
            // indexed too and sort before every company id.
            migrationBuilder.CreateIndex(
                name: "IX_Auditoria_EmpresaId_MomentoUtc",
                table: "Auditoria",
                columns: new[] { "EmpresaId", "MomentoUtc" });

            // SQLite treats NULLs as distinct in a unique index, so only rows with a company are
            // limited to one per Canal. Example: two rows (A, 1) fail, while two rows (null, 1)
            // both succeed.
            migrationBuilder.CreateIndex(
                name: "IX_CanaisEntrega_EmpresaId_Canal",
                table: "CanaisEntrega",
                columns: new[] { "EmpresaId", "Canal" },
                unique: true);

            // A thumbprint can be stored once per company but under several companies, so adding
            // the same certificate twice for one company fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Certificados_EmpresaId_Thumbprint",
                table: "Certificados",
                columns: new[] { "EmpresaId", "Thumbprint" },
                unique: true);

            // Serves lookups ordered or filtered by ValidoAteUtc across all companies.
            migrationBuilder.CreateIndex(
                name: "IX_Certificados_ValidoAteUtc",
                table: "Certificados",
                column: "ValidoAteUtc");

            // One cursor per company, queried document and environment. Example: (A, X, e1) and
            // (A, X, e2) coexist, while a second (A, X, e1) fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_ControleNsu_EmpresaId_DocumentoConsultado_Ambiente",
                table: "ControleNsu",
                columns: new[] { "EmpresaId", "DocumentoConsultado", "Ambiente" },
                unique: true);

            // Lets a query find rows whose ProximaConsultaPermitidaUtc has passed without scanning
            // the table; null values are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_ControleNsu_ProximaConsultaPermitidaUtc",
                table: "ControleNsu",
                column: "ProximaConsultaPermitidaUtc");

            // Two companies cannot share a Documento. SQLite compares the stored text exactly, so
            // the same document written with and without punctuation would count as two different
            // values.
            migrationBuilder.CreateIndex(
                name: "IX_Empresas_Documento",
                table: "Empresas",
                column: "Documento",
                unique: true);

            // Events are unique by company, key, type and sequence. Example: for one key and type,
            // sequences 1 and 2 can both be stored, but inserting sequence 1 again fails.
            migrationBuilder.CreateIndex(
                name: "IX_EventosFiscais_EmpresaId_ChaveAcesso_Tipo_NumeroSequencial",
                table: "EventosFiscais",
                columns: new[] { "EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial" },
                unique: true);

            // A non-unique lookup by access key across companies, so the same key may appear under
            // two companies.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_ChaveAcesso",
                table: "NotasEmitidas",
                column: "ChaveAcesso");

            // Within one company a non-null ChaveAcesso appears only once. Rows with a null key
            // are not limited, since each NULL counts as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_EmpresaId_ChaveAcesso",
                table: "NotasEmitidas",
                columns: new[] { "EmpresaId", "ChaveAcesso" },
                unique: true);

            // Serves per-company lists by Competencia and Situacao. Competencia is stored as TEXT,
            // so ranges of months follow its text order.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_EmpresaId_Competencia_Situacao",
                table: "NotasEmitidas",
                columns: new[] { "EmpresaId", "Competencia", "Situacao" });

            // Finds a company's notes by EnviadoEscritorioEmUtc, including those where it is still
            // null.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_EmpresaId_EnviadoEscritorioEmUtc",
                table: "NotasEmitidas",
                columns: new[] { "EmpresaId", "EnviadoEscritorioEmUtc" });

            // Groups and filters a company's notes by StatusTransmissao.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_EmpresaId_StatusTransmissao",
                table: "NotasEmitidas",
                columns: new[] { "EmpresaId", "StatusTransmissao" });

            // Finds a company's notes for one tomador by the TomadorDocumento text, not by
            // TomadorId.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_EmpresaId_TomadorDocumento",
                table: "NotasEmitidas",
                columns: new[] { "EmpresaId", "TomadorDocumento" });

            // Unique across the whole table, not per company, so a given IdDps can exist in one
            // row only. Rows with a null IdDps are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_NotasEmitidas_IdDps",
                table: "NotasEmitidas",
                column: "IdDps",
                unique: true);

            // The same pair of access-key indexes as NotasEmitidas: this one is non-unique and
            // spans companies.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_ChaveAcesso",
                table: "NotasTomadas",
                column: "ChaveAcesso");

            // A company may hold a non-null ChaveAcesso only once among its received notes.
            // Nothing stops the same key from appearing both as an issued and as a received note.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_ChaveAcesso",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "ChaveAcesso" },
                unique: true);

            // Putting IssRetido after Competencia lets a company's notes for one month be split by
            // retained ISS from a single index range.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_Competencia_IssRetido",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "Competencia", "IssRetido" });

            // Same shape as the issued-note index on competence and situation.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_Competencia_Situacao",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "Competencia", "Situacao" });

            // Finds a company's received notes by EnviadoEscritorioEmUtc, nulls included.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_EnviadoEscritorioEmUtc",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "EnviadoEscritorioEmUtc" });

            // Lists a company's received notes by their Manifestacao value.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_Manifestacao",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "Manifestacao" });

            // Finds a company's received notes by the prestador's document text.
            migrationBuilder.CreateIndex(
                name: "IX_NotasTomadas_EmpresaId_PrestadorDocumento",
                table: "NotasTomadas",
                columns: new[] { "EmpresaId", "PrestadorDocumento" });

            // Each Serie appears once per company; another company may use the same Serie.
            migrationBuilder.CreateIndex(
                name: "IX_SeriesDps_EmpresaId_Serie",
                table: "SeriesDps",
                columns: new[] { "EmpresaId", "Serie" },
                unique: true);

            // A favourite whose HashDeduplicacao already exists for the company fails on insert;
            // different companies may hold the same hash.
            migrationBuilder.CreateIndex(
                name: "IX_ServicosFavoritos_EmpresaId_HashDeduplicacao",
                table: "ServicosFavoritos",
                columns: new[] { "EmpresaId", "HashDeduplicacao" },
                unique: true);

            // A Documento appears once per company. Tomadores without a document are not limited,
            // because each NULL counts as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_Tomadores_EmpresaId_Documento",
                table: "Tomadores",
                columns: new[] { "EmpresaId", "Documento" },
                unique: true);

            // Non-unique, so two tomadores of one company may share a name; it serves listings
            // ordered by name within a company.
            migrationBuilder.CreateIndex(
                name: "IX_Tomadores_EmpresaId_Nome",
                table: "Tomadores",
                columns: new[] { "EmpresaId", "Nome" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops every table the initial setup created, so all stored data is
            // lost.
            migrationBuilder.DropTable(
                name: "AccountingSyncQueue");

            // Auditoria and ConfiguracaoInstalacao have no foreign key in either direction, so
            // their place in this sequence does not matter.
            migrationBuilder.DropTable(
                name: "Auditoria");

            // SQLite drops a table's indexes with it, so none of the indexes from Up is dropped
            // separately.
            migrationBuilder.DropTable(
                name: "CanaisEntrega");

            migrationBuilder.DropTable(
                name: "Certificados");

            migrationBuilder.DropTable(
                name: "ConfiguracaoInstalacao");

            // The child tables reference only Empresas, never each other, so they can be dropped
            // in any order among themselves.
            migrationBuilder.DropTable(
                name: "ControleNsu");

            migrationBuilder.DropTable(
                name: "EventosFiscais");

            migrationBuilder.DropTable(
                name: "NotasEmitidas");

            migrationBuilder.DropTable(
                name: "NotasTomadas");

            migrationBuilder.DropTable(
                name: "SeriesDps");

            migrationBuilder.DropTable(
                name: "ServicosFavoritos");

            migrationBuilder.DropTable(
                name: "Tomadores");

            // Empresas stays last. Any table that refers to it must be dropped above this line,
            // because SQLite with foreign keys on checks child rows when a parent table is
            // dropped.
            migrationBuilder.DropTable(
                name: "Empresas");
        }
    }
}
