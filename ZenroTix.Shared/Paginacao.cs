/*
 * Generic record holding one page of items plus the total count and page position.
 */
namespace ZenroTix.Shared;

public record Pagina<T>(
    IReadOnlyList<T> Itens,
    int Total,
    int NumeroPagina,
    int TamanhoPagina);
