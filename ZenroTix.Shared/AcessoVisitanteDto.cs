/*
 * Immutable record of one visitor's entry into a unit, with an optional exit time, vehicle, note,
 * update timestamp and deletion flag.
 */
namespace ZenroTix.Shared;

public record AcessoVisitanteDto(
    Guid Id,
    Guid VisitanteId,
    Guid UnidadeId,
    string AutorizadoPor,
    DateTime Entrada,
    DateTime? Saida,
    Guid? UsuarioEntradaId,
    Guid? UsuarioSaidaId,
    string? Veiculo,
    string? Observacao,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
