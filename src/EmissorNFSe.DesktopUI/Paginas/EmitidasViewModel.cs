using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Fiscal;
using EmissorNFSe.Infrastructure.Armazenamento;
using EmissorNFSe.Infrastructure.Emissao;
using EmissorNFSe.Infrastructure.Persistence;
using Wpf.Ui.Controls;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>Vida da nota depois de emitida: reimprimir, cancelar e reenviar e-mail.</summary>
public sealed partial class EmitidasViewModel : NotasViewModelBase
{
	private readonly EventosService _eventos;
	private readonly EmissaoService _emissao;
	private readonly EmitirViewModel _emitir;
	private readonly AcoesNota _acoes;

	public EmitidasViewModel(AppState estado, IDbContextFactory<EmissorDbContext> fabrica, Dialogos dialogos,
		ArmazenamentoDocumentos armazenamento, EventosService eventos, EmissaoService emissao, EmitirViewModel emitir, AcoesNota acoes)
		: base(estado, fabrica, dialogos, armazenamento)
	{
		_eventos = eventos;
		_emissao = emissao;
		_emitir = emitir;
		_acoes = acoes;
	}

	// ---- Imprimir, e-mail e WhatsApp ----

	private bool PodeEnviar()
	{
		NotaFiscalBase? nota = Selecionada?.Nota;
		// A note with no access key, such as a pending attempt, cannot be printed or sent.
		return nota is NotaEmitida && nota.ChaveAcesso is not null;
	}

	[RelayCommand(CanExecute = nameof(PodeEnviar))]
	private Task ImprimirAsync() => _acoes.ImprimirAsync(Selecionada!.Nota);

	[RelayCommand(CanExecute = nameof(PodeEnviar))]
	private async Task EnviarEmailAsync()
	{
		// The cast relies on PodeEnviar having admitted only a NotaEmitida.
		NotaEmitida nota = (NotaEmitida)Selecionada!.Nota;
		Tomador? t = await TomadorAsync(nota);
		await _acoes.EmailAsync(nota, t?.Email);
	}

	[RelayCommand(CanExecute = nameof(PodeEnviar))]
	private async Task EnviarWhatsAppAsync()
	{
		NotaEmitida nota = (NotaEmitida)Selecionada!.Nota;
		Tomador? t = await TomadorAsync(nota);
		// Falls back to Telefone only when WhatsApp is null, not when it is empty.
		await _acoes.WhatsAppAsync(nota, t?.WhatsApp ?? t?.Telefone);
	}

	/// <summary>O tomador da nota — de onde vêm o e-mail e o telefone usados para enviar o documento.</summary>
	private async Task<Tomador?> TomadorAsync(NotaEmitida nota)
	{
		// Each lookup uses its own short-lived context and reads without tracking.
		await using EmissorDbContext db = await Fabrica.CreateDbContextAsync();

		// A stored TomadorId takes priority. Otherwise the taker is matched by document within the
		// same company, taking the first if several match.
		if (nota.TomadorId is Guid id)
		{
			return await db.Tomadores.AsNoTracking().SingleOrDefaultAsync(t => t.Id == id);
		}

		string? doc = nota.TomadorDocumento;
		return doc is null
			? null
			: await db.Tomadores.AsNoTracking().FirstOrDefaultAsync(t => t.EmpresaId == nota.EmpresaId && t.Documento == doc);
	}

	// ---- Tentativa rejeitada: corrigir e reenviar, ou excluir ----
	//
	// Uma nota rejeitada nunca chegou a existir oficialmente. Por isso ela NÃO pode ser cancelada
	// (não há NFS-e para cancelar).
	//   Corrigir e reenviar → leva os dados para "Emitir Nota" e retira esta tentativa da lista.
	//   Excluir             → apaga a tentativa (auditada), para não poluir a lista.

	/// <summary>Pode-se editar a nota (antes de aprovada)?</summary>
	internal static bool EmEdicao(NotaFiscalBase? nota) => nota is NotaEmitida e
		&& e.StatusTransmissao == StatusTransmissao.Rejeitada
		&& e.ChaveAcesso is null
		&& e.NumeroNFSe is null
		&& e.Situacao is not (SituacaoNFSe.Cancelada or SituacaoNFSe.Substituida or SituacaoNFSe.Denegada);

	/// <summary>A nota selecionada, se puder ser editada — senão, null.</summary>
	private NotaEmitida? Rejeitada() => EmEdicao(Selecionada?.Nota) ? (NotaEmitida)Selecionada!.Nota : null;

	private bool PodeEditar() => Rejeitada() is not null;

	// ---- Cancelar ----

	private bool PodeCancelar()
	{
		NotaFiscalBase? nota = Selecionada?.Nota;
		return nota is NotaEmitida { StatusTransmissao: StatusTransmissao.Autorizada }
			&& nota.Situacao == SituacaoNFSe.Autorizada && nota.ChaveAcesso is not null;
	}

	/// <summary>Comandos dependentes da seleção devem ser reavaliados quando ela mudar.</summary>
	protected override void AoMudarSelecao()
	{
		// Every CanExecute check reads Selecionada, so the buttons stay stale unless each command
		// is notified here.
		ExcluirRejeitadaCommand.NotifyCanExecuteChanged();
		CorrigirReenviarCommand.NotifyCanExecuteChanged();
		CancelarCommand.NotifyCanExecuteChanged();
		ImprimirCommand.NotifyCanExecuteChanged();
		EnviarEmailCommand.NotifyCanExecuteChanged();
		EnviarWhatsAppCommand.NotifyCanExecuteChanged();
	}

	[RelayCommand(CanExecute = nameof(PodeEditar))]
	private async Task ExcluirRejeitadaAsync()
	{
		// Checked again at run time, because the selection may have changed since CanExecute was
		// evaluated.
		NotaEmitida? nota = Rejeitada();
		if (nota is null)
		{
			Dialogos.Aviso("Excluir", "Selecione uma tentativa com situação \"Rejeitada\". Notas autorizadas só podem ser canceladas.");
			return;
		}

		if (!await Dialogos.ConfirmarAsync("Excluir tentativa rejeitada?", $"DPS série {nota.SerieDps} nº {nota.NumeroDps} — {nota.TomadorNome} — {nota.ValorServico.ToString("C", PtBr)}\nO governo recusou esta DPS, então nenhuma nota fiscal existe. O número fica sem uso (é permitido).", "Excluir"))
		{
			return;
		}

		if (await RemoverAsync(nota, "Tentativa rejeitada excluída"))
			Dialogos.Sucesso("Excluída", "A tentativa rejeitada foi removida da lista.");
		else
			Dialogos.Aviso("Excluir", MudouDeSituacao);
		await CarregarAsync();
	}

	[RelayCommand(CanExecute = nameof(PodeEditar))]
	private async Task CorrigirReenviarAsync()
	{
		NotaEmitida? nota = Rejeitada();
		if (nota is null)
		{
			Dialogos.Aviso("Corrigir e reenviar", "Selecione uma tentativa com situação \"Rejeitada\".");
			return;
		}

		// A tentativa sai desta lista e os dados vão para a tela de emissão (o lugar certo do
		// reenvio é a própria emissão); se ela não está mais rejeitada, nada é reaberto.
		if (!await RemoverAsync(nota, "Tentativa rejeitada reaberta para correção"))
		{
			Dialogos.Aviso("Corrigir e reenviar", MudouDeSituacao);
			await CarregarAsync();
			return;
		}
		await _emitir.PreencherDeAsync(nota);

		Estado.Navegar(typeof(EmitirPage));
		Dialogos.Sucesso("Corrija e emita", "Os dados da tentativa foram carregados em \"Emitir Nota\". Ajuste o que for preciso e clique em Emitir.");
	}

	private const string MudouDeSituacao = "Esta tentativa mudou de situação desde que a lista foi carregada (o governo pode tê-la autorizado). A lista foi atualizada.";

	/// <summary>
	/// Remove a tentativa — só se continuar rejeitada e sem nota. O filtro entra na consulta para
	/// que nunca seja apagada uma nota autorizada (defesa em profundidade). Grava auditoria e
	/// devolve true só quando apagou.
	/// </summary>
	private async Task<bool> RemoverAsync(NotaEmitida nota, string acao)
	{
		await using EmissorDbContext db = await Fabrica.CreateDbContextAsync();
		// ExecuteDeleteAsync runs at once in the database, outside SaveChanges. The filter repeats
		// the editable-state rules against the stored row, so a note authorised since the list was
		// loaded matches nothing, is left in place and is neither audited nor reported as removed.
		if (await db.NotasEmitidas
			.Where(x => x.Id == nota.Id
				&& x.StatusTransmissao == StatusTransmissao.Rejeitada
				&& x.ChaveAcesso == null && x.NumeroNFSe == null
				&& x.Situacao != SituacaoNFSe.Cancelada && x.Situacao != SituacaoNFSe.Substituida)
			.ExecuteDeleteAsync() == 0)
			return false;

		// The audit record is saved separately after the delete.
		db.Auditoria.Add(new RegistroAuditoria
		{
			EmpresaId = nota.EmpresaId,
			Categoria = "Emissao",
			Acao = "ExcluirRejeitada",
			Descricao = $"{acao}: DPS {nota.SerieDps}/{nota.NumeroDps} — {nota.TomadorNome} — {nota.ValorServico.ToString("C", PtBr)} — motivo: {nota.UltimaMensagemRejeicao}",
			Referencia = nota.IdDps,
			UsuarioWindows = Environment.UserName
		});
		await db.SaveChangesAsync();
		return true;
	}

	// ---- Carga e transmissão ----

	protected override string NomeLista => "Emitidas";

	protected override async Task<List<NotaFiscalBase>> ConsultarAsync(EmissorDbContext db, Guid empresaId, DateOnly competencia)
	{
		List<NotaEmitida> emitidas = await db.NotasEmitidas.AsNoTracking()
			.Where(n => n.EmpresaId == empresaId && n.Competencia == competencia)
			.ToListAsync();
		// The items are copied because List<NotaEmitida> cannot be returned as
		// List<NotaFiscalBase>.
		var resultado = new List<NotaFiscalBase>(emitidas.Count);
		foreach (NotaEmitida n in emitidas)
		{
			resultado.Add(n);
		}
		return resultado;
	}

	[RelayCommand(CanExecute = nameof(PodeCancelar))]
	private async Task CancelarAsync()
	{
		NotaFiscalBase? nota = Selecionada?.Nota;
		// Re-checked when the command runs, because the selection may have changed since
		// CanExecute was last evaluated.
		if (nota is not NotaEmitida e || nota.Situacao != SituacaoNFSe.Autorizada || e.StatusTransmissao != StatusTransmissao.Autorizada)
		{
			Dialogos.Aviso("Cancelamento", "Selecione uma nota autorizada.");
			return;
		}

		string? motivo = await Dialogos.PedirTextoAsync($"Cancelar NFS-e nº {e.NumeroNFSe}?", "Motivo do cancelamento (mín. 15 caracteres)", false);
		// Null means the user dismissed the prompt. The 15-character minimum appears only in the
		// prompt text and is not checked here.
		if (motivo is null)
		{
			return;
		}

		// A null message means the cancellation succeeded; anything else is shown as a fiscal
		// error.
		MensagemAmigavel? msg = await _eventos.CancelarAsync(e.Id, "1", motivo);
		if (msg is null)
		{
			Dialogos.Sucesso("Nota cancelada", $"O cancelamento da nota nº {e.NumeroNFSe} foi registrado e enviado ao escritório.");
			await CarregarAsync();
		}
		else
		{
			await Dialogos.ErroFiscalAsync(msg);
		}
	}

	/// <summary>Confirma, com o governo, as notas cuja resposta se perdeu numa queda de rede.</summary>
	[RelayCommand]
	private async Task VerificarPendentesAsync()
	{
		Empresa? empresa = Estado.EmpresaAtual;
		// With no company selected, nothing is checked and no message is shown.
		if (empresa is null)
		{
			return;
		}

		int resolvidas = await _emissao.ResolverPendentesAsync(empresa.Id);
		Dialogos.Sucesso("Verificação concluída", resolvidas > 0 ? $"{resolvidas} nota(s) pendente(s) confirmada(s) pelo governo." : "Nenhuma pendência resolvida agora.");
		await CarregarAsync();
	}
}
