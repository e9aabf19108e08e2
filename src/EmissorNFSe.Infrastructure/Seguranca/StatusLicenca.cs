/*
 * Lists six license states numbered 0 to 5, with NaoAtivada at zero as the enum's default value.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Persistence;
using EmissorNFSe.Infrastructure.Seguranca;

namespace EmissorNFSe.Infrastructure.Seguranca;

public enum StatusLicenca
{
    NaoAtivada = 0,
    /// <summary>
    /// Numbering from here on is implicit, so inserting a member renumbers the ones after it.
    /// </summary>
    Ativa,
    AtivaSemConexao,
    SemConexaoPrazoVencido,
    Bloqueada,
    Revogada
}
