namespace ZenroTix.Shared;

/// <summary>
/// Pacote usado tanto em DOWNLOAD (Server -> Tablet) do PC central quanto em UPLOAD
/// (Tablet -> Server) durante a sincronização. As listas podem vir vazias.
/// </summary>
public record PacoteSync
{
    /// <summary>
    /// Every list starts empty, so a JSON package that omits one still gives an empty list, not
    /// null. Being a record, a copy made with 'with' shares these same list instances.
    /// </summary>
    public List<BlocoDto> Blocos { get; init; } = new();
    public List<UnidadeDto> Unidades { get; init; } = new();
    public List<MoradorDto> Moradores { get; init; } = new();
    public List<VeiculoDto> Veiculos { get; init; } = new();
    public List<VisitanteDto> Visitantes { get; init; } = new();
    public List<AcessoVisitanteDto> AcessosVisitantes { get; init; } = new();
    public List<DomesticoDto> Domesticos { get; init; } = new();
    public List<AcessoDomesticoDto> AcessosDomesticos { get; init; } = new();
    public List<CorrespondenciaDto> Correspondencias { get; init; } = new();
    public List<DispositivoAcessoDto> Dispositivos { get; init; } = new();
}

/// <summary>Resposta do Server após aplicar um pacote de Upload do tablet.</summary>
public record RespostaSyncUpload(int Aplicados, int IgnoradosMaisAntigos, List<string> Erros);

/// <summary>Resposta enviada ao tablet ao pedir Download (o que mudou desde o 'Cursor' anterior).</summary>
public record RespostaSyncDownload(PacoteSync Alteracoes, DateTime Cursor);
