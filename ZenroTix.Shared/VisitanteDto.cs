/*
 * Immutable record describing a visitor; if omitted, the tag is null, the visitor is unblocked,
 * the timestamp is default and the record is not marked deleted.
 */
namespace ZenroTix.Shared;

public record VisitanteDto(
    Guid Id,
    string Nome,
    string Tipo,
    string? Rg,
    string? Empresa,
    string? Telefone,
    string? Veiculo,
    string? FotoUrl,
    string? Tag = null,
    bool Bloqueado = false,
    DateTime AtualizadoEm = default,
    bool Excluido = false) : ISincronizavel;
