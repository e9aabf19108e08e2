using System;
using EmissorNFSe.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.Json;

#nullable disable

namespace EmissorNFSe.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(EmissorDbContext))]
    [Migration("20261129192828_SenhaAcesso")]
    partial class SenhaAcesso
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Arquivos")
                        .IsRequired()
                        .HasMaxLength(4000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtualizadoEmUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BloqueadoAteUtc")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("ChaveIdempotencia")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "Status");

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

                    b.Property<Guid?>("EmpresaId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Habilitado")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ModoEmail")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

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

                    b.Property<string>("EmailRecuperacaoSenha")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("EmpresaSelecionadaId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdentificadorMaquina")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<int>("IntervaloSincronizacaoAdnMinutos")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Modo")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("SenhaAcessoHash")
                        .HasColumnType("BLOB");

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

                    b.Property<bool>("TravaFiscalAtiva")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("ConfiguracaoInstalacao", (string)null);
                });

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

                    b.Property<long>("Valor")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ServicoFavoritoId");

                    b.HasIndex("TomadorId");

                    b.HasIndex("EmpresaId", "Ativo");

                    b.ToTable("ContratosRecorrentes", (string)null);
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

                    b.Property<Guid>("Versao")
                        .IsConcurrencyToken()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ProximaConsultaPermitidaUtc");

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

                    b.HasIndex("EmpresaId", "ChaveAcesso", "Tipo", "NumeroSequencial")
                        .IsUnique();

                    b.ToTable("EventosFiscais", (string)null);
                });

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

                    b.ToTable("LoteEmissao", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.NotaEmitida", b =>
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

                    b.HasIndex("IdDps")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "ChaveAcesso")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "EnviadoEscritorioEmUtc");

                    b.HasIndex("EmpresaId", "StatusTransmissao");

                    b.HasIndex("EmpresaId", "TomadorDocumento");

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

                    b.HasIndex("EmpresaId", "Competencia", "IssRetido");

                    b.HasIndex("EmpresaId", "Competencia", "Situacao");

                    b.ToTable("NotasTomadas", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.RegistroAuditoria", b =>
                {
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

                    b.HasIndex("EmpresaId", "Documento")
                        .IsUnique();

                    b.HasIndex("EmpresaId", "Nome");

                    b.ToTable("Tomadores", (string)null);
                });

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.AccountingSyncQueueItem", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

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

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.ContratoRecorrente", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany()
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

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

            modelBuilder.Entity("EmissorNFSe.Domain.Entities.Tomador", b =>
                {
                    b.HasOne("EmissorNFSe.Domain.Entities.Empresa", null)
                        .WithMany("Tomadores")
                        .HasForeignKey("EmpresaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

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

                    b.Navigation("Endereco");
                });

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
