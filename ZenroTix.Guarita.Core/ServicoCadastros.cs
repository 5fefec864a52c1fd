/*
 * Manages the guard post's local registry of blocks, units, residents, vehicles, household workers
 * and access devices (remotes and TAGs). Each save or delete validates and normalizes its input
 * first, then passes the record to Gravar. Gravar checks the current user's profile, writes the
 * record to the local store, queues it and wakes the synchronizer. Deletes never remove rows: they
 * set Excluido and go through the same queue, so removals sync like edits. The DispositivosMudaram
 * event tells listeners that device-related data changed. Text ordering pads with PadLeft(6,'0'),
 * so "2" sorts before "10".
 */
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>Cadastros locais da guarita. Salva primeiro no SQLite e depois envia para o Jalbero.Web.</summary>
public class ServicoCadastros
{
    private readonly BancoLocal _banco;
    private readonly Sincronizador _sync;
    /// <summary>
    /// Called on every permission check, so a change of logged-in user takes effect without
    /// rebuilding this service.
    /// </summary>
    private readonly Func<UsuarioDto?> _usuario;

    /// <summary>Disparado depois que bloco, unidade, morador, veículo, controle ou TAG mudam.</summary>
    public event Action? DispositivosMudaram;

    public ServicoCadastros(BancoLocal banco, Sincronizador sync, Func<UsuarioDto?> usuario)
    {
        _banco = banco;
        _sync = sync;
        _usuario = usuario;
    }

    /// <summary>Administrador, supervisor e síndico podem cadastrar.</summary>
    public static bool PodeCadastrar(Perfil? p) => p is Perfil.Administrador or Perfil.Supervisor or Perfil.Sindico;

    public bool Permitido => PodeCadastrar(_usuario()?.Perfil);

    /// <summary>
    /// Timestamps come from the synchronizer's clock rather than the machine's, so AtualizadoEm
    /// values share one time base.
    /// </summary>
    private DateTime Agora => _sync.Agora;

    /// <summary>
    /// Every write path ends here. Callers validate before calling, so bad input is reported even
    /// to a user who may not save. The store write comes before queueing and waking the
    /// synchronizer, so the sync work always finds the record already saved.
    /// </summary>
    private T Gravar<T>(T dto) where T : ISincronizavel
    {
        if (!Permitido)
            throw new InvalidOperationException("Seu perfil não pode alterar cadastros.");

        _banco.Salvar(dto);
        _banco.Enfileirar(dto);
        _sync.Acordar();

        // Household workers and access devices are not in this list. SalvarDispositivo and
        // ExcluirDispositivo raise the event themselves.
        if (dto is BlocoDto or UnidadeDto or MoradorDto or VeiculoDto)
            DispositivosMudaram?.Invoke();
        return dto;
    }

    /// <summary>
    /// Returns the trimmed value. Null, empty or blank input throws, with the field name in the
    /// message.
    /// </summary>
    private static string Obrigatorio(string valor, string campo)
        => string.IsNullOrWhiteSpace(valor) ? throw new ArgumentException($"Preencha: {campo}.") : valor.Trim();

    /// <summary>
    /// Blank input becomes null, so an emptied field is stored as absent instead of as whitespace.
    /// </summary>
    private static string? Opcional(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// An empty Guid marks a new record and gets a fresh id. Any other id overwrites that record.
    /// </summary>
    private static Guid NovoSeVazio(Guid id) => id == Guid.Empty ? Guid.NewGuid() : id;

    // --- Blocos ------------------------------------------------------------

    public List<BlocoDto> Blocos() => _banco.Listar<BlocoDto>().OrderBy(b => b.Nome.PadLeft(6, '0')).ToList();

    public BlocoDto SalvarBloco(Guid id, string nome, string? codigoControladora = null)
    {
        var n = Obrigatorio(nome, "nome do bloco");
        // The name must be unique regardless of case ("Torre a" clashes with "TORRE A"). Excluding
        // the record's own Id lets an existing block be saved again unchanged.
        if (Blocos().Any(b => b.Id != id && string.Equals(b.Nome, n, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Já existe o bloco \"{n}\".");
        var codigo = Opcional(codigoControladora)?.ToUpperInvariant();
        if (codigo is not null && !CodigoBlocoValido(codigo))
            throw new ArgumentException("Código na controladora deve ser uma letra (A a Z) ou um número de 1 a 230.");
        // Compares against each block's effective code, including codes implied by names. A block
        // named "B" with no explicit code therefore blocks another block from taking code "B".
        if (codigo is not null && Blocos().Any(b => b.Id != id && CodigoBloco(b) == codigo))
            throw new ArgumentException($"Outro bloco já usa o código {codigo} na controladora.");
        return Gravar(new BlocoDto(NovoSeVazio(id), n, Agora, CodigoControladora: codigo));
    }

    /// <summary>Letra única (A a Z) ou número de 1 a 230.</summary>
    public static bool CodigoBlocoValido(string? c)
    {
        // Only uppercase letters pass, so callers uppercase first. "a" is false here, while "A" is
        // true.
        if (c is not null && c.Length == 1 && c[0] is >= 'A' and <= 'Z') return true;
        // null fails TryParse. "230" passes, while "0" and "231" do not.
        return int.TryParse(c, out var n) && n is >= 1 and <= 230;
    }

    /// <summary>Código do bloco na controladora: o informado ou, falhando, o próprio nome quando válido.</summary>
    public static string? CodigoBloco(BlocoDto b)
    {
        if (!string.IsNullOrWhiteSpace(b.CodigoControladora))
            return b.CodigoControladora.Trim().ToUpperInvariant();
        // Falls back to the block's name. A block named "c" yields "C", and one named "Torre 1"
        // yields null, meaning no code.
        var abrev = b.Nome.Trim().ToUpperInvariant();
        return CodigoBlocoValido(abrev) ? abrev : null;
    }

    // --- Dispositivos de acesso (controles + TAGs) -------------------------

    /// <summary>Controles e TAGs de uma unidade, ordenados por tipo e serial.</summary>
    public List<DispositivoAcessoDto> DispositivosDaUnidade(Guid unidadeId) =>
        _banco.Listar<DispositivoAcessoDto>()
            .Where(d => d.UnidadeId == unidadeId)
            .OrderBy(d => d.Tipo).ThenBy(d => d.Serial)
            .ToList();

    /// <summary>Normaliza o serial: maiúsculo, sem espaços nem "0x", sem zeros à esquerda.</summary>
    public static string NormalizarSerial(string? serial)
    {
        // Example: " 0x00fe2e7" becomes "0X00FE2E7", then "00FE2E7", then "FE2E7". Null or blank
        // input ends as "0".
        var s = (serial ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (s.StartsWith("0X")) s = s[2..];
        s = s.TrimStart('0');
        return s.Length == 0 ? "0" : s;
    }

    public DispositivoAcessoDto SalvarDispositivo(DispositivoAcessoDto d)
    {
        if (_banco.Obter<UnidadeDto>(d.UnidadeId) is null)
            throw new ArgumentException("Unidade não encontrada.");

        var serial = NormalizarSerial(d.Serial);
        // "0" covers empty or all-zero input. Seven hex digits is the largest serial accepted.
        if (serial == "0" || serial.Length > 7 || !serial.All(Uri.IsHexDigit))
            throw new ArgumentException("Serial inválido. Use o número em hexadecimal (ex.: 20FE2E7) ou o código W do cartão.");

        if (d.Tipo == TipoDispositivoAcesso.ControleRemoto)
        {
            // The counter range applies only to remotes. For a TAG it is not checked.
            if (d.Contador is < 0 or > 65535)
                throw new ArgumentException("Contador do controle deve ser de 0 a FFFF.");
        }

        // Uniqueness is per type and compares the normalized serial. The same serial can therefore
        // exist once as a remote and once as a TAG.
        var ja = _banco.Listar<DispositivoAcessoDto>()
            .FirstOrDefault(x => x.Id != d.Id && x.Tipo == d.Tipo && x.Serial == serial);
        if (ja is not null)
        {
            var unidade = _banco.Obter<UnidadeDto>(ja.UnidadeId);
            throw new ArgumentException($"Este dispositivo já está cadastrado na unidade {unidade?.Numero}.");
        }

        var salvo = Gravar(d with
        {
            Id = NovoSeVazio(d.Id),
            Serial = serial,
            Rotulo = Opcional(d.Rotulo),
            Receptores = d.Receptores is < 1 or > 255 ? 255 : d.Receptores,
            AtualizadoEm = Agora
        });
        DispositivosMudaram?.Invoke();
        return salvo;
    }

    public void ExcluirDispositivo(Guid id)
    {
        var d = _banco.Obter<DispositivoAcessoDto>(id) ?? throw new InvalidOperationException("Dispositivo não encontrado.");
        // Soft delete, so the removal is queued for sync like any other change.
        Gravar(d with { Excluido = true, AtualizadoEm = Agora });
        DispositivosMudaram?.Invoke();
    }

    /// <summary>Exclui um bloco. Só é possível quando ele não tem unidades.</summary>
    public void ExcluirBloco(Guid id)
    {
        var b = _banco.Obter<BlocoDto>(id) ?? throw new InvalidOperationException("Bloco não encontrado.");
        // Any unit referencing the block prevents its deletion.
        if (_banco.Listar<UnidadeDto>().Any(u => u.BlocoId == id))
            throw new InvalidOperationException($"O bloco {b.Nome} tem unidades. Exclua ou mude as unidades antes.");
        Gravar(b with { Excluido = true, AtualizadoEm = Agora });
    }

    // --- Unidades ----------------------------------------------------------

    public UnidadeDto SalvarUnidade(UnidadeDto u)
    {
        if (u.BlocoId == Guid.Empty || _banco.Obter<BlocoDto>(u.BlocoId) is null)
            throw new ArgumentException("Escolha o bloco.");
        var numero = Obrigatorio(u.Numero, "número da unidade");
        // Numbers are compared trimmed and regardless of case, and only within the same block.
        // Unit "101" may therefore exist in several blocks.
        if (_banco.Listar<UnidadeDto>().Any(x => x.Id != u.Id && x.BlocoId == u.BlocoId
                                              && string.Equals(x.Numero.Trim(), numero, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"A unidade {numero} já existe neste bloco.");
        // The only e-mail rule is that a non-empty value contains '@'.
        if (u.Email is { Length: > 0 } e && !e.Contains('@')) throw new ArgumentException("E-mail inválido.");
        return Gravar(u with
        {
            Id = NovoSeVazio(u.Id),
            Numero = numero,
            Interfone = Opcional(u.Interfone),
            Proprietario = Opcional(u.Proprietario),
            Email = Opcional(u.Email),
            Garagem = Opcional(u.Garagem),
            Observacao = Opcional(u.Observacao),
            AtualizadoEm = Agora
        });
    }

    public void ExcluirUnidade(Guid id)
    {
        var u = _banco.Obter<UnidadeDto>(id) ?? throw new InvalidOperationException("Unidade não encontrada.");
        // Counts every dependent kind. Any single one blocks deletion, and the message reports all
        // four counts.
        var m = _banco.Listar<MoradorDto>().Count(x => x.UnidadeId == id);
        var v = _banco.Listar<VeiculoDto>().Count(x => x.UnidadeId == id);
        var d = _banco.Listar<DispositivoAcessoDto>().Count(x => x.UnidadeId == id);
        var dom = _banco.Listar<DomesticoDto>().Count(x => x.UnidadeId == id);
        if (m + v + d + dom > 0)
            throw new InvalidOperationException($"A unidade tem {m} morador(es), {v} veículo(s), {dom} doméstico(s) e {d} controle(s)/TAG(s). Exclua-os antes, ou desmarque \"Ativa\".");
        Gravar(u with { Excluido = true, AtualizadoEm = Agora });
    }

    // --- Moradores ---------------------------------------------------------

    public MoradorDto SalvarMorador(MoradorDto m)
    {
        if (_banco.Obter<UnidadeDto>(m.UnidadeId) is null) throw new ArgumentException("Unidade não encontrada.");
        // "123.456.789-09" becomes "12345678909", which has 11 digits. A value with no digits
        // becomes null and is accepted as an absent CPF.
        var cpf = SoDigitos(m.Cpf);
        if (cpf is not null && cpf.Length != 11) throw new ArgumentException("CPF deve ter 11 dígitos.");
        if (m.Email is { Length: > 0 } e && !e.Contains('@')) throw new ArgumentException("E-mail inválido.");
        var tag = Opcional(m.Tag)?.ToUpperInvariant();
        if (tag is not null)
        {
            // Tag uniqueness is checked only among residents, after uppercasing, so "ab12" and
            // "AB12" clash.
            var outro = _banco.Listar<MoradorDto>().FirstOrDefault(x => x.Id != m.Id && x.Tag == tag);
            if (outro is not null) throw new ArgumentException($"A TAG/cartão {tag} já está com {outro.Nome}.");
        }
        return Gravar(m with
        {
            Id = NovoSeVazio(m.Id),
            Nome = Obrigatorio(m.Nome, "nome do morador"),
            Parentesco = Opcional(m.Parentesco),
            Rg = Opcional(m.Rg),
            Cpf = cpf,
            Telefone = Opcional(m.Telefone),
            Email = Opcional(m.Email),
            Tag = tag,
            AtualizadoEm = Agora
        });
    }

    public void ExcluirMorador(Guid id)
    {
        var m = _banco.Obter<MoradorDto>(id) ?? throw new InvalidOperationException("Morador não encontrado.");
        Gravar(m with { Excluido = true, AtualizadoEm = Agora });
    }

    // --- Veículos ----------------------------------------------------------

    public VeiculoDto SalvarVeiculo(VeiculoDto v)
    {
        if (_banco.Obter<UnidadeDto>(v.UnidadeId) is null) throw new ArgumentException("Unidade não encontrada.");
        // Separators are dropped before the length check, so "abc-1d23" becomes "ABC1D23". That is
        // 7 characters, so it passes.
        var placa = new string(Obrigatorio(v.Placa, "placa").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (placa.Length != 7) throw new ArgumentException("Placa deve ter 7 letras/números (ex.: ABC1D23).");
        // Plates must be unique across all units, not only within the same unit.
        if (_banco.Listar<VeiculoDto>().Any(x => x.Id != v.Id && x.Placa == placa))
            throw new ArgumentException($"A placa {placa} já está cadastrada.");
        return Gravar(v with
        {
            Id = NovoSeVazio(v.Id),
            Placa = placa,
            Marca = Opcional(v.Marca),
            Modelo = Opcional(v.Modelo),
            Cor = Opcional(v.Cor),
            Tag = Opcional(v.Tag)?.ToUpperInvariant(),
            AtualizadoEm = Agora
        });
    }

    public void ExcluirVeiculo(Guid id)
    {
        var v = _banco.Obter<VeiculoDto>(id) ?? throw new InvalidOperationException("Veículo não encontrado.");
        Gravar(v with { Excluido = true, AtualizadoEm = Agora });
    }

    // --- Domésticos --------------------------------------------------------

    /// <summary>Domésticos de uma unidade (ativos e inativos).</summary>
    public List<DomesticoDto> DomesticosDaUnidade(Guid unidadeId) =>
        _banco.Listar<DomesticoDto>().Where(d => d.UnidadeId == unidadeId).OrderBy(d => d.Nome).ToList();

    public DomesticoDto SalvarDomestico(DomesticoDto d)
    {
        if (_banco.Obter<UnidadeDto>(d.UnidadeId) is null) throw new ArgumentException("Unidade não encontrada.");
        // A worker must have at least one allowed day. An empty set of days is rejected.
        if (d.DiasPermitidos == DiasSemana.Nenhum)
            throw new ArgumentException("Marque pelo menos um dia permitido.");
        return Gravar(d with
        {
            Id = NovoSeVazio(d.Id),
            Nome = Obrigatorio(d.Nome, "nome"),
            Funcao = Opcional(d.Funcao),
            Rg = Opcional(d.Rg),
            Cpf = SoDigitos(d.Cpf),
            Responsavel = Opcional(d.Responsavel),
            AtualizadoEm = Agora
        });
    }

    public void ExcluirDomestico(Guid id)
    {
        var d = _banco.Obter<DomesticoDto>(id) ?? throw new InvalidOperationException("Doméstico não encontrado.");
        Gravar(d with { Excluido = true, AtualizadoEm = Agora });
    }

    // --- Listagens já ordenadas para ligar nas telas -----------------------

    /// <summary>Todas as unidades com o nome do bloco, ordenadas por bloco e número.</summary>
    public List<UnidadeResumo> TodasUnidades()
    {
        // ToDictionary throws if two blocks share an Id.
        var blocos = _banco.Listar<BlocoDto>().ToDictionary(b => b.Id, b => b.Nome);
        // A unit whose block is not found gets an empty block name, which pads to "000000" and
        // sorts first. Unit numbers are padded the same way, so "2" comes before "10".
        return _banco.Listar<UnidadeDto>()
            .Select(u => new UnidadeResumo(u, blocos.GetValueOrDefault(u.BlocoId, "")))
            .OrderBy(u => u.Bloco.PadLeft(6, '0')).ThenBy(u => u.Unidade.Numero.PadLeft(6, '0'))
            .ToList();
    }

    public List<MoradorDto> MoradoresDaUnidade(Guid unidadeId)
        => _banco.Listar<MoradorDto>().Where(m => m.UnidadeId == unidadeId).OrderBy(m => m.Nome).ToList();

    public List<VeiculoDto> VeiculosDaUnidade(Guid unidadeId)
        => _banco.Listar<VeiculoDto>().Where(v => v.UnidadeId == unidadeId).OrderBy(v => v.Placa).ToList();

    /// <summary>
    /// Returns null when no digits remain, so a field with no digits is cleared instead of stored
    /// as an empty string.
    /// </summary>
    private static string? SoDigitos(string? s)
    {
        var d = new string((s ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 0 ? null : d;
    }
}
