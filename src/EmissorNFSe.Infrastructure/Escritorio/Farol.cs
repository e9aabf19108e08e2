/*
 * Three-level indicator where only Verde is numbered explicitly, so Amarelo becomes 2 and Vermelho
 * 3.
 */
using System.Security.Cryptography;
using EmissorNFSe.Domain.Entities;
using EmissorNFSe.Infrastructure.Malote;
using EmissorNFSe.Infrastructure.Seguranca;
using EmissorNFSe.Domain.Enums;
using EmissorNFSe.Infrastructure.Persistence;

namespace EmissorNFSe.Infrastructure.Escritorio;

public enum Farol
{
    Verde = 1,
    Amarelo,
    Vermelho
}
