/*
 * Onboarding runs in two steps, and either analysis method can start it. One takes a certificate
 * and environment through the ADN, capped at 50 notes by default. The other takes file paths with
 * options and optional progress reports. Both return an OnboardingAnalise, which AplicarAsync then
 * applies together with an OnboardingConfirmacao.
 */
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Domain.Enums;

namespace EmissorNFSe.Domain.Onboarding;

/// <summary>Configura uma empresa a partir das NFS-e que ela já emitiu.</summary>
public interface IXmlOnboardingService
{
    Task<OnboardingAnalise> AnalisarPeloAdnAsync(CertificadoDigital certificado, AmbienteFiscal ambiente,
        int quantidadeMaximaNotas = 50, CancellationToken cancellationToken = default);
    Task<OnboardingAnalise> AnalisarAsync(IReadOnlyCollection<string> caminhos, OnboardingOpcoes opcoes,
        IProgress<OnboardingProgresso>? progresso = null, CancellationToken cancellationToken = default);
    Task<OnboardingResultado> AplicarAsync(OnboardingAnalise analise, OnboardingConfirmacao confirmacao,
        CancellationToken cancellationToken = default);
}
