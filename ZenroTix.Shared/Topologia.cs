/*
 * Bloco and unidade records implementing ISincronizavel, each carrying AtualizadoEm and an
 * Excluido flag that defaults to false.
 */
namespace ZenroTix.Shared;

public record BlocoDto(
    Guid Id,
    string Nome,
    DateTime AtualizadoEm,
    bool Excluido = false,
    string? CodigoControladora = null) : ISincronizavel;

/// <summary>
/// BlocoId links each unidade to its BlocoDto.
/// </summary>
public record UnidadeDto(
    Guid Id,
    Guid BlocoId,
    string Numero,
    string? Interfone,
    string? Proprietario,
    string? Email,
    string? Garagem,
    string? Observacao,
    bool Ativa,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
