/*
 * Declares the data carried for mail items kept per unit: a request to record a handover, and a
 * synchronizable record of each item.
 */
namespace ZenroTix.Shared
{
    public record EntregarCorrespondenciaRequest(string EntreguePara, DateTime? EntregueEm);
    /// <summary>
    /// Excluido defaults to false when the caller omits it.
    /// </summary>
    public record CorrespondenciaDto(
    Guid Id,
    Guid UnidadeId,
    string Destinatario,
    string Tipo,
    string Detalhe,
    DateTime RecebidaEm,
    DateTime? EntregueEm,
    string? EntreguePara,
    Guid? UsuarioRecebeuId,
    Guid? UsuarioEntregouId,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
}
