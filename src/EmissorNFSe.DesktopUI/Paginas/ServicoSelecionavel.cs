using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmissorNFSe.DesktopUI.Paginas;
using EmissorNFSe.DesktopUI.Servicos;
using EmissorNFSe.Domain.Onboarding;
using EmissorNFSe.Infrastructure.Emissao;
using Microsoft.EntityFrameworkCore;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.DesktopUI.Paginas;

/// <summary>Um serviço favorito proposto na etapa final do onboarding, com a caixa de marcar. Resumo com o uso e o último valor.</summary>
public sealed partial class ServicoSelecionavel : ObservableObject
{
    /// <summary>
    /// Each proposal starts checked, so finishing without touching the list keeps every service.
    /// </summary>
    public ServicoSelecionavel(ServicoFavoritoProposto servico) { Servico = servico; Selecionado = true; }
    public ServicoFavoritoProposto Servico { get; }
    [ObservableProperty] private bool selecionado;

    public string Resumo
    {
        get
        {
            // pt-BR is fixed so the amount reads the same on any machine: 3 uses at 150 show
            // "usado 3x · último R$ 150,00".
            var usado = $"{Servico.CodigoTributacaoNacional} · usado {Servico.Ocorrencias}x · último {Servico.UltimoValor.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}";
            // Services without IBS/CBS get a review warning appended.
            return Servico.PossuiIbsCbs ? usado : usado + " · ⚠ revisar IBS/CBS";
        }
    }
}
