namespace EmissorNFSe.Domain.Onboarding;

/// <summary>Um alerta <see cref="Erro"/> impede aplicar a análise.</summary>
public enum SeveridadeAlerta { Informativo, Aviso, Erro }
