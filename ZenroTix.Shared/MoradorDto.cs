/*
 * Resident of a unit, synced as ISincronizavel; Excluido is false when omitted.
 */
namespace ZenroTix.Shared;

public record MoradorDto(
    Guid Id,
    Guid UnidadeId,
    string Nome,
    string? Parentesco,
    string? Rg,
    string? Cpf,
    string? Telefone,
    string? Email,
    string? FotoUrl,
    string? Tag,
    bool Ativo,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
