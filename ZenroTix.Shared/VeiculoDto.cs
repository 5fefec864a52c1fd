/*
 * Vehicle of a unit, synced as ISincronizavel; Excluido defaults to false.
 */
namespace ZenroTix.Shared;

public record VeiculoDto(
    Guid Id,
    Guid UnidadeId,
    string Placa,
    string? Marca,
    string? Modelo,
    string? Cor,
    string? Tag,
    bool Ativo,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
