/*
 * Declares a synchronizable record of access devices tied to a unit, and a request that carries an
 * optional exit time.
 */
namespace ZenroTix.Shared
{
    public record DispositivoAcessoDto(
    Guid Id,
    Guid UnidadeId,
    Guid? MoradorId,
    Guid? VeiculoId,
    TipoDispositivoAcesso Tipo,
    string Serial,
    int Contador,
    string Rotulo,
    int Receptores,
    bool Ativo,
    DateTime AtualizadoEm,
    bool Excluido = false) : ISincronizavel;
    public record RegistrarSaidaRequest(DateTime? Saida);
}
