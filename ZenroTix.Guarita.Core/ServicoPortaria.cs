/*
 * Every write goes through Gravar, which saves the record in BancoLocal, queues it for upload and
 * wakes the Sincronizador. Reads load whole lists from BancoLocal and filter and sort them in
 * memory. Unit names come from ServicoCadastros and are joined by unit id. Timestamps come from
 * the synchronizer's clock, and the operator id comes from the current-user delegate.
 */
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>O dia a dia da portaria: visitantes, correspondências, moradores e os números do painel.
/// Grava primeiro no SQLite e a sincronização leva ao servidor.</summary>
public class ServicoPortaria
{
    private readonly BancoLocal _banco;
    private readonly Sincronizador _sync;
    private readonly ServicoCadastros _cadastros;
    /// <summary>
    /// This delegate is read on each write, so a user who logs in after construction is seen. When
    /// it returns null, Operador is null.
    /// </summary>
    private readonly Func<UsuarioDto?> _usuario;

    public ServicoPortaria(BancoLocal banco, Sincronizador sync, ServicoCadastros cadastros, Func<UsuarioDto?> usuario)
    {
        _banco = banco;
        _sync = sync;
        _cadastros = cadastros;
        _usuario = usuario;
    }

    /// <summary>
    /// All timestamps written here come from the synchronizer's clock, not from DateTime.Now.
    /// </summary>
    private DateTime Agora => _sync.Agora;
    private Guid? Operador => _usuario()?.Id;

    /// <summary>
    /// Saves the record locally, queues it for upload, then wakes the sync loop. The same instance
    /// is returned so callers can keep using it.
    /// </summary>
    private T Gravar<T>(T dto) where T : ISincronizavel
    {
        _banco.Salvar(dto);
        _banco.Enfileirar(dto);
        _sync.Acordar();
        return dto;
    }

    /// <summary>
    /// A null field never matches. Matching is a case-insensitive substring test, so "sil" matches
    /// "SILVA".
    /// </summary>
    private static bool Contem(string? campo, string texto) =>
        campo is not null && campo.Contains(texto, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The map includes inactive units, so records of an inactive unit still resolve a name.
    /// ToDictionary throws if two units share an id.
    /// </summary>
    private Dictionary<Guid, string> NomesUnidades() =>
        _cadastros.TodasUnidades().ToDictionary(u => u.Unidade.Id, u => u.Nome);

    // --- Unidades e moradores --------------------------------------------

    public List<UnidadeResumo> Unidades() => _cadastros.TodasUnidades().Where(u => u.Unidade.Ativa).ToList();

    public List<MoradorDto> MoradoresDaUnidade(Guid unidadeId) => _cadastros.MoradoresDaUnidade(unidadeId);

    /// <summary>Moradores pelo nome, unidade, telefone ou documento; sem texto, todos.</summary>
    public List<MoradorResumo> BuscarMoradores(string? texto, int maximo)
    {
        // Null and whitespace-only text both become empty, which matches every resident;
        // BuscarVisitantes returns nothing in that case. A resident whose unit is unknown gets ""
        // as the unit name and sorts first. The list is cut at maximo.
        var t = (texto ?? "").Trim();
        var unidades = NomesUnidades();
        return _banco.Listar<MoradorDto>()
            .Select(m => new MoradorResumo(m, unidades.GetValueOrDefault(m.UnidadeId, "")))
            .Where(r => t.Length == 0 || Contem(r.Morador.Nome, t) || Contem(r.Unidade, t)
                        || Contem(r.Morador.Telefone, t) || Contem(r.Morador.Rg, t) || Contem(r.Morador.Cpf, t))
            .OrderBy(r => r.Unidade).ThenBy(r => r.Morador.Nome)
            .Take(maximo).ToList();
    }

    /// <summary>Descreve o dono de um controle, TAG ou cartão: unidade, morador e veículo; nulo se não está nos cadastros.</summary>
    public string? DescreverDispositivo(TipoDispositivoAcesso tipo, string serial)
    {
        // Both the type and the normalized serial must match, and the first match wins. Any other
        // result returns null, which callers read as "not registered".
        var s = ServicoCadastros.NormalizarSerial(serial);
        var d = _banco.Listar<DispositivoAcessoDto>().FirstOrDefault(x => x.Tipo == tipo && x.Serial == s);
        if (d is null) return null;
        // An absent MoradorId or VeiculoId, or an id with no local record, gives null, and that
        // part is dropped below.
        var morador = d.MoradorId is { } m ? _banco.Obter<MoradorDto>(m) : null;
        var veiculo = d.VeiculoId is { } v ? _banco.Obter<VeiculoDto>(v) : null;
        // Blank parts are removed and repeated texts appear once, joined with " • ". An unknown
        // unit shows as "Unidade ?". A vehicle with blank plate and model trims to "" and is
        // dropped. An example result is "Unidade 101 • <morador> • ABC1D23 Gol • <rótulo>".
        return string.Join(" • ", new[]
        {
            "Unidade " + NomesUnidades().GetValueOrDefault(d.UnidadeId, "?"),
            morador?.Nome, veiculo is null ? null : $"{veiculo.Placa} {veiculo.Modelo}".Trim(), d.Rotulo
        }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
    }

    // --- Visitantes -------------------------------------------------------

    /// <summary>Visitantes pelo nome, documento ou empresa; sem texto, nenhum.</summary>
    public List<VisitanteDto> BuscarVisitantes(string? texto, int maximo)
    {
        var t = (texto ?? "").Trim();
        // Empty search text returns an empty list without reading the table.
        if (t.Length == 0) return new();
        return _banco.Listar<VisitanteDto>()
            .Where(v => Contem(v.Nome, t) || Contem(v.Rg, t) || Contem(v.Empresa, t))
            .OrderBy(v => v.Nome).Take(maximo).ToList();
    }

    public List<VisitantePresente> VisitantesPresentes()
    {
        var unidades = NomesUnidades();
        // Visitors are indexed by Id to join each open access with its visitor. This assumes ids
        // are unique.
        var visitantes = _banco.Listar<VisitanteDto>().ToDictionary(v => v.Id);
        // An access with no Saida counts as present. The newest entries come first.
        return _banco.Listar<AcessoVisitanteDto>().Where(a => a.Saida is null)
            .OrderByDescending(a => a.Entrada)
            .Select(a => new VisitantePresente(a, visitantes.GetValueOrDefault(a.VisitanteId)!,
                unidades.GetValueOrDefault(a.UnidadeId, "")))
            .ToList();
    }

    /// <summary>Grava (ou atualiza) o visitante e registra a entrada dele na unidade.</summary>
    public AcessoVisitanteDto RegistrarEntrada(VisitanteDto visitante, Guid unidadeId, string? autorizadoPor,
        string? veiculo, string? observacao)
    {
        // Both checks run before any write, so invalid input stores nothing.
        if (string.IsNullOrWhiteSpace(visitante.Nome)) throw new ArgumentException("Preencha: nome do visitante.");
        if (_banco.Obter<UnidadeDto>(unidadeId) is null) throw new ArgumentException("Escolha a unidade de destino.");
        var guardado = visitante.Id == Guid.Empty ? null : _banco.Obter<VisitanteDto>(visitante.Id);
        // The block flag is read from the stored record, not from the incoming one.
        if (guardado is { Bloqueado: true })
            throw new InvalidOperationException($"{guardado.Nome} está BLOQUEADO. Não libere a entrada; fale com a administração.");

        // The incoming Tag and Bloqueado are ignored. Tag comes from the stored record (null for a
        // new visitor) and Bloqueado is always false. The name is trimmed.
        var v = Gravar(visitante with
        {
            Id = guardado?.Id ?? Guid.NewGuid(),
            Nome = visitante.Nome.Trim(),
            Tag = guardado?.Tag,
            Bloqueado = false,
            AtualizadoEm = Agora
        });
        // Two separate writes: the visitor is queued first, then the open access with entry time
        // now, no exit and the operator as the entry user. A null autorizadoPor is stored as "".
        return Gravar(new AcessoVisitanteDto(Guid.NewGuid(), v.Id, unidadeId, autorizadoPor ?? "", Agora, null,
            Operador, null, veiculo, observacao, Agora));
    }

    public void RegistrarSaida(Guid acessoId)
    {
        // An unknown id throws. A second exit throws with the first exit time in local time, as
        // dd/MM HH:mm.
        var a = _banco.Obter<AcessoVisitanteDto>(acessoId) ?? throw new InvalidOperationException("Entrada não encontrada.");
        if (a.Saida is { } saida)
            throw new InvalidOperationException($"Este visitante já saiu ({saida.ToLocalTime():dd/MM HH:mm}).");
        // Only the exit fields and AtualizadoEm change. After this, the access no longer appears
        // in VisitantesPresentes or in the open count.
        Gravar(a with { Saida = Agora, UsuarioSaidaId = Operador, AtualizadoEm = Agora });
    }

    // --- Painel -----------------------------------------------------------

    public Contadores Contar() => new(
        _banco.Listar<AcessoVisitanteDto>().Count(a => a.Saida is null),
        _banco.Listar<AcessoDomesticoDto>().Count(a => a.Saida is null),
        _banco.Listar<CorrespondenciaDto>().Count(c => c.EntregueEm is null));

    // --- Correspondências -------------------------------------------------

    public List<CorrespondenciaResumo> CorrespondenciasPendentes()
    {
        // Undelivered items are listed oldest first. A missing unit name becomes "".
        var unidades = NomesUnidades();
        return _banco.Listar<CorrespondenciaDto>().Where(c => c.EntregueEm is null)
            .OrderBy(c => c.RecebidaEm)
            .Select(c => new CorrespondenciaResumo(c, unidades.GetValueOrDefault(c.UnidadeId, "")))
            .ToList();
    }

    public CorrespondenciaDto ReceberCorrespondencia(Guid unidadeId, string? destinatario, string tipo, string? detalhe)
    {
        // The unit must exist locally. Null destinatario and detalhe are stored as "". The item
        // stays pending until EntregueEm is set.
        if (_banco.Obter<UnidadeDto>(unidadeId) is null) throw new ArgumentException("Escolha a unidade.");
        return Gravar(new CorrespondenciaDto(Guid.NewGuid(), unidadeId, destinatario ?? "", tipo, detalhe ?? "",
            Agora, null, null, Operador, null, Agora));
    }

    public void EntregarCorrespondencia(Guid id, string? retiradoPor)
    {
        // The name of who picked it up is checked before the lookup and stored trimmed.
        if (string.IsNullOrWhiteSpace(retiradoPor)) throw new ArgumentException("Preencha quem retirou.");
        var c = _banco.Obter<CorrespondenciaDto>(id) ?? throw new InvalidOperationException("Correspondência não encontrada.");
        // A second delivery throws and names who already received the item.
        if (c.EntregueEm is not null) throw new InvalidOperationException($"Esta correspondência já foi entregue para {c.EntreguePara}.");
        Gravar(c with { EntregueEm = Agora, EntreguePara = retiradoPor.Trim(), UsuarioEntregouId = Operador, AtualizadoEm = Agora });
    }
}
