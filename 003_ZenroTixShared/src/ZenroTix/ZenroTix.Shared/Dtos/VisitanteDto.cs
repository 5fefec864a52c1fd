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
    string? Tag,
    bool Bloqueado,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
