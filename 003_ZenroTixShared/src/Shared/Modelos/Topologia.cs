namespace ZenroTix.Shared;

public record BlocoDto(
    Guid Id,
    string Nome,
    DateTime AtualizadoEm,
    bool Excluido = false,
    string? CodigoControladora = null) : ISincronizavel;
