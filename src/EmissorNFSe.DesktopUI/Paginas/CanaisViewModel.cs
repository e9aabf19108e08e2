/*
 * Edits, per current company, how issued notes are delivered through three channels: a
 * cloud-synced folder, SMTP e-mail and a webhook. It also shows the state of the delivery queue.
 * CarregarAsync fills the form from the company's own channel rows, falling back to rows with no
 * company. SalvarAsync writes the form back into company-owned rows, the protected secrets and an
 * audit entry in one SaveChangesAsync, then has AccountingSyncService review pending items and
 * reloads. TentarNovamenteAsync puts items that failed for good back in the queue. Each operation
 * opens its own short-lived DbContext from the factory.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Abstractions;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>Para onde cada nota emitida é enviada automaticamente.</summary>
public sealed partial class CanaisViewModel(
    AppState estado,
    IDbContextFactory<EmissorDbContext> fabrica,
    ISecretProtector protetor,
    Dialogos dialogos,
    AccountingSyncService malote) : ObservableObject
{
    public AppState Estado { get; } = estado;
    public ObservableCollection<AccountingSyncQueueItem> Falhas { get; } = [];
    public IReadOnlyList<OpcaoModoEmail> ModosEmail { get; } = new List<OpcaoModoEmail>
    {
        new(ModoEnvioEmail.Imediato, "Imediato (um e-mail por nota)"),
        new(ModoEnvioEmail.EmailMaloteSemanal, "Malote semanal (.zip)"),
        new(ModoEnvioEmail.EmailMaloteMensal, "Malote mensal (.zip)"),
    };

    // Nuvem
    [ObservableProperty] private bool nuvemHabilitada;
    [ObservableProperty] private string pastaNuvem = string.Empty;

    // E-mail
    [ObservableProperty] private bool emailHabilitado;
    [ObservableProperty] private string smtpHost = string.Empty;
    [ObservableProperty] private string smtpPorta = "587";
    [ObservableProperty] private bool smtpSsl;
    [ObservableProperty] private string smtpUsuario = string.Empty;
    [ObservableProperty] private string smtpSenha = string.Empty;   // só preenche para trocar
    [ObservableProperty] private string remetente = string.Empty;
    [ObservableProperty] private string destinatarios = string.Empty;
    [ObservableProperty] private OpcaoModoEmail? modoEmail;

    // Webhook
    [ObservableProperty] private bool webhookHabilitado;
    [ObservableProperty] private string webhookUrl = "https://www.escritorio-contabil.example/malote/receber.php";
    [ObservableProperty] private string webhookToken = string.Empty;   // só preenche para trocar

    [ObservableProperty] private string tokenSituacao = string.Empty;
    [ObservableProperty] private string filaResumo = string.Empty;

    /// <summary>
    /// Returns without touching the form when no company is selected, so the fields keep whatever
    /// they held before.
    /// </summary>
    public async Task CarregarAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;

        await using var db = await fabrica.CreateDbContextAsync();
        await MaloteEnfileirador.CanaisAtivosAsync(db, empresa.Id, default);

        // Loads both this company's rows and the rows with no company in a single query. The
        // per-channel choice below is then made in memory.
        var todos = await db.CanaisEntrega.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id || c.EmpresaId == null)
            .ToListAsync();
        // Picks this company's own row first and falls back to the shared row. For example, with
        // only a shared Nuvem row, its folder is shown, and the first save then creates a company
        // copy.
        var nuvem = todos.Where(x => x.Canal == CanalEntrega.Nuvem).FirstOrDefault(x => x.EmpresaId == empresa.Id)
            ?? todos.FirstOrDefault(x => x.Canal == CanalEntrega.Nuvem);
        if (nuvem is not null)
        {
            NuvemHabilitada = nuvem.Habilitado;
            PastaNuvem = CanalConfigSerializer.Ler<ConfigPastaNuvem>(nuvem).PastaDestino;
        }

        // Starts at the first option, Imediato, so the picker has a value even when no e-mail row
        // exists.
        ModoEmail = ModosEmail[0];
        var e = todos.Where(x => x.Canal == CanalEntrega.Email).FirstOrDefault(x => x.EmpresaId == empresa.Id)
            ?? todos.FirstOrDefault(x => x.Canal == CanalEntrega.Email);
        if (e is not null)
        {
            var c = CanalConfigSerializer.Ler<ConfigEmail>(e);
            EmailHabilitado = e.Habilitado;
            SmtpHost = c.Host;
            SmtpPorta = c.Porta.ToString(CultureInfo.InvariantCulture);
            SmtpSsl = c.SslImplicito;
            SmtpUsuario = c.Usuario ?? string.Empty;
            Remetente = c.Remetente;
            Destinatarios = string.Join(", ", c.Destinatarios);
            // A stored mode that matches no listed option also falls back to the first option.
            ModoEmail = ModosEmail.FirstOrDefault(m => m.Valor == e.ModoEmail) ?? ModosEmail[0];
            // The stored password is never loaded into the form. An empty box means "keep the
            // current password" when saving.
            SmtpSenha = string.Empty;
        }

        var w = todos.Where(x => x.Canal == CanalEntrega.Webhook).FirstOrDefault(x => x.EmpresaId == empresa.Id)
            ?? todos.FirstOrDefault(x => x.Canal == CanalEntrega.Webhook);
        if (w is not null)
        {
            var c = CanalConfigSerializer.Ler<ConfigWebhook>(w);
            WebhookHabilitado = w.Habilitado;
            WebhookUrl = c.Url;
        }

        // Re-reads the company from the database rather than using the in-memory AppState copy, so
        // the token status reflects a token saved a moment ago. SingleAsync throws if the company
        // row is gone.
        var atualEmpresa = await db.Empresas.AsNoTracking().SingleAsync(x => x.Id == empresa.Id);
        TokenSituacao = atualEmpresa.TokenWebhookProtegido is null
            ? "Token não configurado"
            : "Token configurado (oculto). Preencha só para trocar.";
        WebhookToken = string.Empty;

        await AtualizarFilaAsync(db, empresa.Id);
    }

    /// <summary>
    /// Counts the company's queue items per status in one grouped query. It then rebuilds Falhas
    /// from scratch.
    /// </summary>
    private async Task AtualizarFilaAsync(EmissorDbContext db, Guid empresaId)
    {
        var porStatus = await db.AccountingSyncQueue
            .Where(i => i.EmpresaId == empresaId)
            .GroupBy(i => i.Status)
            .Select(g => new { Status = g.Key, N = g.Count() })
            .ToListAsync();

        // A status with no rows counts as 0. "Na fila" adds Pendente and Processando.
        int Cont(StatusFila s) => porStatus.FirstOrDefault(x => x.Status == s)?.N ?? 0;
        // A status group with no rows shows as 0.
        FilaResumo = $"Enviados: {Cont(StatusFila.Enviado)} · Na fila: {Cont(StatusFila.Pendente) + Cont(StatusFila.Processando)} · Tentando de novo: {Cont(StatusFila.FalhaTemporaria)} · Precisam de ação: {Cont(StatusFila.FalhaDefinitiva)}";

        Falhas.Clear();
        // Holds at most the 50 most recently updated FalhaDefinitiva items, newest first.
        var erros = await db.AccountingSyncQueue.AsNoTracking()
            .Where(i => i.EmpresaId == empresaId && i.Status == StatusFila.FalhaDefinitiva)
            .OrderByDescending(i => i.AtualizadoEmUtc)
            .Take(50)
            .ToListAsync();
        foreach (var erro in erros) Falhas.Add(erro);
    }

    [RelayCommand]
    private void EscolherPasta()
    {
        var dialogo = new Microsoft.Win32.OpenFolderDialog { Title = "Pasta sincronizada (Google Drive, OneDrive ou Dropbox)" };
        // ShowDialog returns a nullable bool, and only an explicit true means the user confirmed a
        // folder. Cancelling leaves PastaNuvem unchanged.
        if (dialogo.ShowDialog() == true)
            PastaNuvem = dialogo.FolderName;
    }

    [RelayCommand]
    private async Task SalvarAsync()
    {
        var empresa = Estado.EmpresaAtual;
        // Users without PodeConfigurar get no message; the command simply does nothing.
        if (empresa is null || !Estado.PodeConfigurar) return;

        // Checks the folder and the URL only for enabled channels, so a disabled channel can still
        // be saved with a missing folder or a non-https URL.
        if (NuvemHabilitada && !Directory.Exists(PastaNuvem))
        {
            dialogos.Aviso("Pasta inválida", "Escolha uma pasta existente para a nuvem.");
            return;
        }
        if (WebhookHabilitado && !WebhookUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            dialogos.Aviso("URL inválida", "A URL do escritório precisa começar com https://");
            return;
        }

        await using var db = await fabrica.CreateDbContextAsync();

        // All three channels are written on every save, whether enabled or not, so each one gets a
        // company-owned row.
        var nuvem = await ObterCanalAsync(db, empresa, CanalEntrega.Nuvem);
        nuvem.Habilitado = NuvemHabilitada;
        CanalConfigSerializer.Gravar(nuvem, new ConfigPastaNuvem { PastaDestino = PastaNuvem });

        var email = await ObterCanalAsync(db, empresa, CanalEntrega.Email);
        email.Habilitado = EmailHabilitado;
        // A null picker value is stored as Imediato.
        email.ModoEmail = ModoEmail?.Valor ?? ModoEnvioEmail.Imediato;
        CanalConfigSerializer.Gravar(email, new ConfigEmail
        {
            Host = SmtpHost.Trim(),
            Porta = int.TryParse(SmtpPorta, out var porta) ? porta : 587,
            SslImplicito = SmtpSsl,
            Usuario = string.IsNullOrWhiteSpace(SmtpUsuario) ? null : SmtpUsuario.Trim(),
            Remetente = Remetente.Trim(),
            Destinatarios = Destinatarios.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        });
        // The password is stored only when the user typed one. Otherwise the secrets already on
        // the row are kept.
        if (!string.IsNullOrEmpty(SmtpSenha))
            CanalConfigSerializer.GravarSegredos(email, new SegredosEmail { Senha = SmtpSenha }, protetor);

        var webhook = await ObterCanalAsync(db, empresa, CanalEntrega.Webhook);
        webhook.Habilitado = WebhookHabilitado;
        CanalConfigSerializer.Gravar(webhook, new ConfigWebhook { Url = WebhookUrl.Trim() });

        // Token: só é trocado quando o usuário digita um novo.
        if (!string.IsNullOrWhiteSpace(WebhookToken))
        {
            var empresaAtual = await db.Empresas.SingleAsync(x => x.Id == empresa.Id);
            // Trims the token, encodes it as UTF-8 and protects it with the "webhook.token"
            // purpose. The same purpose is needed to unprotect it.
            empresaAtual.TokenWebhookProtegido = protetor.Proteger(System.Text.Encoding.UTF8.GetBytes(WebhookToken.Trim()), "webhook.token");
        }

        // The audit text records only the on/off flags and the e-mail mode, never the password or
        // the token.
        db.Auditoria.Add(new RegistroAuditoria
        {
            EmpresaId = empresa.Id,
            Categoria = "Configuracao",
            Acao = "CanaisEntrega",
            Descricao = $"Canais: nuvem={NuvemHabilitada}, e-mail={EmailHabilitado} ({ModoEmail?.Texto}), webhook={WebhookHabilitado}",
            UsuarioWindows = Environment.UserName,
        });
        // One SaveChangesAsync commits the channel rows, the token and the audit entry together.
        await db.SaveChangesAsync();

        dialogos.Sucesso("Envio ao escritório salvo", "As notas que ainda não foram ao escritório e as próximas seguem por estes canais.");
        // Asks the sync service to review pending items so they go out through the new settings.
        // CarregarAsync then refreshes the form and the token status.
        malote.RevisarPendentes();
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task TentarNovamenteAsync()
    {
        var empresa = Estado.EmpresaAtual;
        if (empresa is null) return;

        await using var db = await fabrica.CreateDbContextAsync();
        // ExecuteUpdateAsync goes straight to the database without the change tracker. Only FalhaDefinitiva
        // items are reset. FalhaTemporaria items keep their own retry schedule.
        await db.AccountingSyncQueue
            .Where(i => i.EmpresaId == empresa.Id && i.Status == StatusFila.FalhaDefinitiva)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Status, StatusFila.Pendente)
                .SetProperty(i => i.Tentativas, 0)
                .SetProperty(i => i.ProximaTentativaUtc, DateTime.MinValue));

        // Notifies the service after the database update has finished, so it sees the reset items
        // as Pendente.
        malote.RevisarPendentes();
        dialogos.Sucesso("Reenvio agendado", "Os itens com falha voltaram para a fila.");
        await AtualizarFilaAsync(db, empresa.Id);
    }

    private static async Task<CanalEntregaConfig> ObterCanalAsync(EmissorDbContext db, Empresa empresa, CanalEntrega canal)
    {
        // Tracked query, so changes to the returned row are saved by the caller's
        // SaveChangesAsync. Only this company's row counts as found; a shared row never matches
        // here.
        var config = await db.CanaisEntrega.FirstOrDefaultAsync(x => x.EmpresaId == empresa.Id && x.Canal == canal);
        if (config is null)
        {
            // New rows always belong to the current company, so a shared row seen at load time
            // stays unchanged and this company's copy takes precedence from then on. The copy starts
            // with the shared row's password or token, which the form never shows.
            config = new CanalEntregaConfig
            {
                EmpresaId = empresa.Id, Canal = canal,
                ConfiguracaoProtegida = (await db.CanaisEntrega.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.EmpresaId == null && x.Canal == canal))?.ConfiguracaoProtegida,
            };
            // Add marks the new row for insert on the caller's SaveChangesAsync. Nothing is
            // written yet.
            db.CanaisEntrega.Add(config);
        }
        return config;
    }
}
