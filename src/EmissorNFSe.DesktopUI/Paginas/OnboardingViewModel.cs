/*
 * Drives a first-run setup wizard for a company. First it picks a signing certificate, either from
 * the Windows store or from an imported A1 file. Then it analyses previously issued NFS-e, taken
 * from chosen XML/ZIP files, a folder, or an ADN query. Mostrar copies the analysis into the bound
 * collections and editable fields, and AplicarAsync checks the license, series, number and counter
 * password before handing the confirmation to the onboarding service. The certificate is built
 * with an empty company id and is only stored once AplicarAsync learns the real company id. After
 * that, the shared AppState is reloaded and the company edit fields are refreshed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Domain.ValueObjects;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;
using Microsoft.EntityFrameworkCore;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>
/// Wizard de primeira execução: dados da empresa, certificado, bootstrap em lote dos
/// XMLs e revisão da análise (serviços com checkbox, contagem de DPS, alertas).
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
  /// <summary>
  /// Produces the analysis, from files or from the ADN, and later applies the confirmed choices.
  /// </summary>
  private readonly IXmlOnboardingService onboarding;
  private readonly ICertificadoService certificados;
  /// <summary>
  /// Each method opens its own short-lived context and disposes it with await using, so no context
  /// outlives a call.
  /// </summary>
  private readonly IDbContextFactory<EmissorDbContext> fabrica;
  private readonly Dialogos dialogos;
  /// <summary>
  /// Read only in AplicarAsync, to restrict client licenses.
  /// </summary>
  private readonly LicencaService licenca;

  public OnboardingViewModel(
      AppState estado,
      IXmlOnboardingService onboarding,
      ICertificadoService certificados,
      IDbContextFactory<EmissorDbContext> fabrica,
      Dialogos dialogos,
      LicencaService licenca)
  {
    this.onboarding = onboarding;
    this.certificados = certificados;
    this.fabrica = fabrica;
    this.dialogos = dialogos;
    this.licenca = licenca;
    Estado = estado;
  }

  /// <summary>
  /// Shared application state: the current company, the configuration lock flags and the company
  /// list that RecarregarAsync refreshes.
  /// </summary>
  public AppState Estado { get; }

  /// <summary>
  /// Rebuilt by Mostrar; the checkbox state of each item decides which service hashes AplicarAsync
  /// sends.
  /// </summary>
  public ObservableCollection<ServicoSelecionavel> Servicos { get; } = [];
  public ObservableCollection<OnboardingAlerta> Alertas { get; } = [];
  public ObservableCollection<CertificadoInfo> CertificadosWindows { get; } = [];

  /// <summary>
  /// Holds a certificate whose company id is Guid.Empty until AplicarAsync assigns the created
  /// company.
  /// </summary>
  [ObservableProperty]
  public partial CertificadoDigital? Certificado { get; set; }

  [ObservableProperty]
  public partial string CertificadoResumo { get; set; } = "Nenhum certificado selecionado.";

  [ObservableProperty]
  public partial CertificadoInfo? CertificadoWindowsSelecionado { get; set; }

  /// <summary>
  /// Raising TemAnalise here keeps bindings on it in step; Mostrar sets it and a successful apply
  /// clears it.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(TemAnalise))]
  public partial OnboardingAnalise? Analise { get; set; }

  [ObservableProperty]
  public partial string Progresso { get; set; } = string.Empty;

  [ObservableProperty]
  public partial bool Ocupado { get; set; }

  /// <summary>
  /// Sent both to the analysis options and to the final confirmation.
  /// </summary>
  [ObservableProperty]
  public partial bool ImportarTomadores { get; set; } = true;

  /// <summary>
  /// Kept as text for editing; Mostrar fills it and AplicarAsync validates it.
  /// </summary>
  [ObservableProperty]
  public partial string Serie { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string ProximoNumero { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string SugestaoTexto { get; set; } = string.Empty;

  /// <summary>
  /// Mostrar overwrites it with the detected environment; it also picks the environment for the ADN
  /// query and for applying.
  /// </summary>
  [ObservableProperty]
  public partial bool Producao { get; set; }

  [ObservableProperty]
  public partial bool ModoEscritorio { get; set; }

  [ObservableProperty]
  public partial string EmpresaResumo { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string ArquivosResumo { get; set; } = string.Empty;

  public bool TemAnalise => Analise is not null;

  [ObservableProperty]
  public partial string EmpresaCadastroTitulo { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string EditInscricaoMunicipal { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string EditNomeFantasia { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string EditTelefone { get; set; } = string.Empty;

  [ObservableProperty]
  public partial string EditEmail { get; set; } = string.Empty;

  /// <summary>
  /// Reads a fresh, untracked copy of the current company. If there is no current company or no
  /// matching row, it returns and leaves the fields as they were.
  /// </summary>
  public async Task CarregarEmpresaAtualAsync()
  {
    var atual = Estado.EmpresaAtual;
    if (atual is null) return;

    await using var db = await fabrica.CreateDbContextAsync();
    var e = await db.Empresas.AsNoTracking().FirstOrDefaultAsync(x => x.Id == atual.Id);
    if (e is null) return;

    EmpresaCadastroTitulo = $"{e.RazaoSocial} · {e.DocumentoFederal.Formatado()}";
    // Null columns become empty strings so the text boxes always have a value.
    EditInscricaoMunicipal = e.InscricaoMunicipal ?? string.Empty;
    EditNomeFantasia = e.NomeFantasia ?? string.Empty;
    EditTelefone = e.Telefone ?? string.Empty;
    EditEmail = e.Email ?? string.Empty;
  }

  /// <summary>
  /// Corrige os dados cadastrais da empresa na base (inscrição municipal, nome fantasia,
  /// telefone e e-mail). Notas já rejeitadas seguem pelo fluxo "Corrigir e reenviar";
  /// aqui fica o cadastro.
  /// </summary>
  [RelayCommand]
  private async Task SalvarEmpresaAsync()
  {
    var atual = Estado.EmpresaAtual;
    if (atual is null) return;

    // The counter's lock blocks this edit before any input is examined.
    if (!Estado.PodeConfigurar)
    {
      await dialogos.AlertaAsync("Configuração bloqueada",
          "A trava fiscal do contador está ativa. Desbloqueie com a senha do contador para alterar os dados da empresa.");
      return;
    }

    // Removes whitespace anywhere in the text, not only at the ends, so " 12 345 " becomes
    // "12345", and the 20-character limit applies after removal.
    var im = new string(EditInscricaoMunicipal.Where(c => !char.IsWhiteSpace(c)).ToArray());
    if (im.Length > 20)
    {
      await dialogos.AlertaAsync("Inscrição municipal inválida",
          "A inscrição municipal pode ter no máximo 20 caracteres.");
      return;
    }

    await using var db = await fabrica.CreateDbContextAsync();
    // Tracked query, unlike the read method, so SaveChangesAsync writes the edits.
    var e = await db.Empresas.FirstOrDefaultAsync(x => x.Id == atual.Id);
    if (e is null) return;

    // An empty registration number is stored as null, which is the case the first message below
    // warns about.
    e.InscricaoMunicipal = im.Length == 0 ? null : im;
    e.NomeFantasia = NuloSeVazio(EditNomeFantasia);
    e.Telefone = NuloSeVazio(EditTelefone);
    e.Email = NuloSeVazio(EditEmail);
    await db.SaveChangesAsync();

    // Reloads shared state, then the edit fields, so the form shows the normalised values that
    // were saved.
    await Estado.RecarregarAsync();
    await CarregarEmpresaAtualAsync();
    await dialogos.AlertaAsync("Dados salvos",
        im.Length == 0
            ? "Dados da empresa atualizados. As próximas notas sairão SEM inscrição municipal. Para a nota rejeitada, use \"Corrigir e reenviar\" em Minhas Notas Emitidas."
            : "Dados da empresa atualizados. Para uma nota rejeitada, use \"Corrigir e reenviar\" em Minhas Notas Emitidas.");
  }

  /// <summary>Lista os certificados do Windows dentro da validade.</summary>
  public void ListarCertificadosWindows()
  {
    CertificadosWindows.Clear();
    // Drops expired certificates by comparing the UTC expiry with the current UTC time.
    foreach (var c in certificados.ListarRepositorioWindows().Where(c => c.ValidoAteUtc > DateTime.UtcNow))
    {
      CertificadosWindows.Add(c);
    }
  }

  /// <summary>
  /// Generated change hook. A null selection is ignored, so clearing the list keeps the previous
  /// certificate.
  /// </summary>
  partial void OnCertificadoWindowsSelecionadoChanged(CertificadoInfo? value)
  {
    if (value is null) return;
    // Guid.Empty because no company exists yet at this step.
    Certificado = certificados.VincularRepositorio(Guid.Empty, value.Thumbprint);
    AtualizarResumoCertificado();
  }

  [RelayCommand]
  private async Task ImportarPfxAsync()
  {
    var dlg = new Microsoft.Win32.OpenFileDialog
    {
      Filter = "Certificado A1 (*.pfx;*.p12)|*.pfx;*.p12",
      Title = "Selecione o certificado A1"
    };

    if (dlg.ShowDialog() != true)
    {
      return;
    }
    var senha = await dialogos.PedirTextoAsync(
        "Senha do certificado",
        "Digite a senha do arquivo .pfx",
        true);

    // Null means the prompt was cancelled; an empty password is still passed on.
    if (senha is null) return;

    try
    {
      Certificado = certificados.ImportarA1(Guid.Empty, await File.ReadAllBytesAsync(dlg.FileName), senha);
      AtualizarResumoCertificado();
    }
    catch (InvalidOperationException ex)
    {
      await dialogos.AlertaAsync("Certificado não importado", ex.Message);
    }
  }

  private void AtualizarResumoCertificado()
  {
    // Only A1Importado is labelled "A1"; every other type shows as "A3/Windows". The expiry is
    // shown in local time.
    CertificadoResumo = Certificado is null
        ? "Nenhum certificado selecionado."
        : $"{(Certificado.Tipo == TipoCertificado.A1Importado ? "A1" : "A3/Windows")} · {Certificado.Titular} · válido até {Certificado.ValidoAteUtc.ToLocalTime():dd/MM/yyyy}";
  }

  public async Task AnalisarArquivosAsync(IReadOnlyCollection<string> caminhos)
  {
    // An empty selection returns before the busy flag is touched.
    if (caminhos.Count == 0) return;
    Ocupado = true;

    try
    {
      // Progress<T> posts reports to the context it was created on, so Progresso is updated there.
      var progresso = new Progress<OnboardingProgresso>(p => Progresso = $"Lendo {p.Processados} de {p.Total}…");

      var analise = await onboarding.AnalisarAsync(
          caminhos,
          new OnboardingOpcoes { ImportarTomadores = ImportarTomadores },
          progresso);

      Mostrar(analise);
    }
    finally
    {
      Ocupado = false;
      Progresso = string.Empty;
    }
  }

  [RelayCommand]
  private async Task SelecionarArquivosAsync()
  {
    var dlg = new Microsoft.Win32.OpenFileDialog
    {
      Filter = "XML ou ZIP de NFS-e|*.xml;*.zip",
      Multiselect = true,
      Title = "Selecione XMLs de notas já emitidas"
    };
    if (dlg.ShowDialog() == true) await AnalisarArquivosAsync(dlg.FileNames);
  }

  [RelayCommand]
  private async Task SelecionarPastaAsync()
  {
    var dlg = new Microsoft.Win32.OpenFolderDialog
    {
      Title = "Selecione a pasta com os XMLs"
    };
    if (dlg.ShowDialog() == true) await AnalisarArquivosAsync([dlg.FolderName]);
  }

  /// <summary>Busca as NFS-e da empresa no ADN usando o certificado já selecionado.</summary>
  [RelayCommand]
  private async Task BuscarNoAdnAsync()
  {
    // The ADN query needs the certificate, so the check comes first.
    if (Certificado is null)
    {
      await dialogos.AlertaAsync("Certificado necessário",
          "Selecione o certificado digital da empresa (passo 1) para buscar as notas no Ambiente Nacional.");
      return;
    }

    Ocupado = true;
    Progresso = "Consultando o Ambiente Nacional…";

    try
    {
      var analise = await onboarding.AnalisarPeloAdnAsync(
          Certificado,
          Producao ? AmbienteFiscal.Producao : AmbienteFiscal.Homologacao,
          50);

      Mostrar(analise);
    }
    finally
    {
      Ocupado = false;
      Progresso = string.Empty;
    }
  }

  /// <summary>
  /// Replaces the alerts and services wholesale, so a second analysis never mixes with the first.
  /// </summary>
  private void Mostrar(OnboardingAnalise analise)
  {
    Analise = analise;
    Alertas.Clear();

    foreach (var a in analise.Alertas)
    {
      Alertas.Add(a);
    }

    Servicos.Clear();

    foreach (var s in analise.Servicos)
    {
      Servicos.Add(new ServicoSelecionavel(s));
    }

    // With no suggestion, the defaults are series "900" and number 1. The number is formatted with
    // the invariant culture to match the parse in AplicarAsync.
    Serie = analise.SugestaoSerie?.Serie ?? "900";
    ProximoNumero = (analise.SugestaoSerie?.ProximoNumero ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    SugestaoTexto = analise.SugestaoSerie?.Justificativa ?? string.Empty;
    // Production only when the detected environment is production; a missing company yields
    // homologação.
    Producao = analise.Empresa?.AmbienteDetectado == AmbienteFiscal.Producao;

    var e = analise.Empresa;
    EmpresaResumo = e is null
        ? "Empresa não identificada."
        : $"{e.RazaoSocial}\n{e.Documento.Formatado()} · IM {e.InscricaoMunicipal ?? "—"} · {(e.OpcaoSimplesNacional == OpcaoSimplesNacional.Mei ? "MEI" : e.OpcaoSimplesNacional == OpcaoSimplesNacional.MeEpp ? "Simples Nacional" : "Regime Normal")}\n{e.Endereco.Logradouro}, {e.Endereco.Numero} — {e.Endereco.Bairro} — IBGE {e.CodigoMunicipioEmissor}";

    // Four statuses are counted together as ignored. Example: 7 Importado, 2 Duplicado and 1
    // Inválido give "7 aceito(s) · 2 duplicado(s) · 1 ignorado(s)".
    ArquivosResumo = $"{analise.Arquivos.Count(x => x.Status == StatusArquivoOnboarding.Importado)} aceito(s) · " +
        $"{analise.Arquivos.Count(x => x.Status == StatusArquivoOnboarding.Duplicado)} duplicado(s) · " +
        $"{analise.Arquivos.Count(x => x.Status is StatusArquivoOnboarding.Inválido or StatusArquivoOnboarding.OutroEmitente or StatusArquivoOnboarding.NaoReconhecido
        or StatusArquivoOnboarding.Ignorado)} ignorado(s) · " +
        $"{analise.Tomadores.Count} cliente(s) encontrado(s)";
  }

  [RelayCommand]
  private async Task AplicarAsync()
  {
    var analise = Analise;
    // Blocks applying when there is no analysis or the analysis reports it cannot be applied.
    if (analise is null || !analise.PodeAplicar)
    {
      await dialogos.AlertaAsync("Não é possível concluir", "Resolva os alertas em vermelho antes de concluir.");
      return;
    }

    // Matches only when a license is loaded and it is not an office license; with no license, both
    // checks are skipped.
    if (licenca.Atual is { Escritorio: false } licencaCliente)
    {
      if (ModoEscritorio)
      {
        await dialogos.AlertaAsync("Licença de cliente",
            "O Modo Escritório (várias empresas) exige uma licença de escritório. Fale com o escritório de contabilidade.");
        return;
      }

      // A licença de cliente é do CNPJ que a contratou: notas de outro CNPJ
      // significam uso errado da licença.
      var documentoRecebido = analise.Empresa?.Documento.Valor;
      // Skipped when the analysis found no company; the comparison ignores case.
      if (documentoRecebido is not null && !string.Equals(documentoRecebido, licencaCliente.Documento, StringComparison.OrdinalIgnoreCase))
      {
        await dialogos.AlertaAsync("Empresa fora da licença",
            $"Este computador está licenciado para {licencaCliente.RazaoSocial} ({licencaCliente.Documento}). " +
            $"As notas importadas são de outro CNPJ ({documentoRecebido}). Fale com o escritório de contabilidade.");
        return;
      }
    }

    // NumberStyles.None rejects signs, spaces and separators: "0012" parses to 12, while " 12",
    // "-1" and "1,000" fail. The series must be 1 to 5 ASCII digits, so "900" passes and "A1"
    // fails.
    if (!long.TryParse(ProximoNumero, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var proximoNumero)
        || proximoNumero < 1
        || Serie.Length is 0 or > 5
        || !Serie.All(char.IsAsciiDigit))
    {
      await dialogos.AlertaAsync("Série/número inválidos", "A série deve ter até 5 dígitos e o próximo número deve ser 1 ou maior.");
      return;
    }

    var senhaContador = await dialogos.PedirTextoAsync(
        "Trava fiscal do contador (opcional)",
        "Senha do contador para bloquear configurações (deixe vazio para não travar)",
        true);

    // Cancelling the prompt aborts the whole apply, while an empty answer means no lock.
    if (senhaContador is null) return;

    // Rejects only non-empty passwords shorter than the hasher's minimum.
    if (senhaContador is not null
        && senhaContador.Length is > 0 and < SenhaContadorHasher.TamanhoMinimoSenha)
    {
      await dialogos.AlertaAsync("Senha curta", "A senha do contador precisa ter pelo menos 6 caracteres.");
      return;
    }

    // O Modo Escritório só é ativado com a trava do contador: senha nova ou trava já ativa.
    if (ModoEscritorio && senhaContador is { Length: 0 } && !Estado.TravaAtiva)
    {
      await dialogos.AlertaAsync("Senha do contador obrigatória",
          "O Modo Escritório é exclusivo do escritório de contabilidade: defina a senha do contador para ativá-lo.");
      return;
    }

    Ocupado = true;

    try
    {
      var resultado = await onboarding.AplicarAsync(
          analise,
          new OnboardingConfirmacao
          {
            ServicosSelecionados = new HashSet<string>(Servicos.Where(s => s.Selecionado).Select(s => s.Servico.HashDeduplicacao)),
            ImportarTomadores = ImportarTomadores,
            Serie = Serie,
            ProximoNumeroDps = proximoNumero,
            Ambiente = Producao ? AmbienteFiscal.Producao : AmbienteFiscal.Homologacao,
            Modo = ModoEscritorio ? ModoOperacao.Escritorio : ModoOperacao.Cliente,
            SenhaContador = string.IsNullOrEmpty(senhaContador) ? null : senhaContador
          });

      // The certificate is stored only after applying, because the company id comes from the
      // result.
      if (Certificado is not null)
      {
        await using (var db = await fabrica.CreateDbContextAsync())
        {
          // If this thumbprint is already linked to the company, nothing is written and the
          // existing Principal flags stay as they are.
          var existente = await db.Certificados
              .AnyAsync(c => c.EmpresaId == resultado.EmpresaId && c.Thumbprint == Certificado.Thumbprint);

          if (!existente)
          {
            // Runs directly in the database and clears Principal on every existing certificate of
            // the company before the new one is added.
            await db.Certificados
                .Where(c => c.EmpresaId == resultado.EmpresaId)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.Principal, false));

            Certificado.EmpresaId = resultado.EmpresaId;
            // A fresh id replaces whatever id the certificate was created with.
            Certificado.Id = EmissorNFSe.Domain.Entities.Entidade.NovoId();
            db.Certificados.Add(Certificado);
            await db.SaveChangesAsync();
          }
        }
      }

      await Estado.RecarregarAsync();
      // Makes the configured company current; this is null if the reloaded list lacks it.
      Estado.EmpresaAtual = Estado.Empresas.FirstOrDefault(e => e.Id == resultado.EmpresaId);
      await CarregarEmpresaAtualAsync();

      await dialogos.AlertaAsync(
          "Empresa configurada",
          $"{resultado.ServicosCriados} serviço(s) favorito(s), {resultado.TomadoresCriados} cliente(s) novo(s).\n" +
          $"Série {resultado.Serie}, próxima DPS nº {resultado.ProximoNumeroDps}.\n" +
          (Certificado is null ? "⚠ Falta o certificado digital para emitir." : "Certificado vinculado.") +
          (resultado.TravaFiscalAtivada ? "\nTrava fiscal do contador ativada." : string.Empty));

      // Clearing Analise turns TemAnalise off; the alert and service collections keep their items.
      Analise = null;
    }
    finally
    {
      // Only the busy flag is reset here; a failure in applying propagates after it.
      Ocupado = false;
    }
  }

  /// <summary>
  /// Whitespace-only text becomes null, and anything else is trimmed, so "  Loja  " becomes "Loja".
  /// </summary>
  internal static string? NuloSeVazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
