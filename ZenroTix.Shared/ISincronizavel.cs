namespace ZenroTix.Shared;

/// <summary>
/// Marca uma entidade de negócio que participa da sincronização Servidor <-> Tablet.
/// 'AtualizadoEm' é o relógio de marcação (UTC); 'Excluido' vira tombstone no SQLite.
/// </summary>
public interface ISincronizavel
{
    Guid Id { get; }
    DateTime AtualizadoEm { get; }
    /// <summary>
    /// A deleted entity keeps its row with this flag set, as the tombstone.
    /// </summary>
    bool Excluido { get; }
}
