using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>
/// Levar as listas para a controladora e trazer a controladora para as listas.
///
/// O que já foi gravado na controladora fica registrado no banco local, por
/// dispositivo. O que está na controladora e não está nas listas fica
/// intacto: aplicar só mexe nos dispositivos das listas.
///
/// Ler só importa dispositivo novo.
/// </summary>
public class IntegracaoControladora
{
    private readonly BancoLocal _banco;
    private readonly ServicoCadastros _cadastros;
    /// <summary>
    /// State stored for a device erased from the controller. It never equals a hex image, since
    /// ToHexString yields only 0-9 and A-F.
    /// </summary>
    private const string Apagado = "-";

    public IntegracaoControladora(BancoLocal banco, ServicoCadastros cadastros)
    {
        _banco = banco;
        _cadastros = cadastros;
    }

    // ------------------------------------------------------------------
    // Conversões entre o mundo do Truth e o da controladora
    // ------------------------------------------------------------------

    public static TipoDispositivo ParaNice(TipoDispositivoAcesso t) => (TipoDispositivo)t;
    /// <summary>
    /// Both casts assume the two enums share numeric values.
    /// </summary>
    public static TipoDispositivoAcesso DaNice(TipoDispositivo t) => (TipoDispositivoAcesso)t;

    /// <summary>
    /// Key is "&lt;tipo as number&gt;:&lt;serial&gt;". The serial must be in NormalizarSerial form,
    /// or keys from the list and from the controller will not match.
    /// </summary>
    private static string Chave(TipoDispositivoAcesso tipo, string serial) => $"{(int)tipo}:{serial}";

    /// <summary>
    /// Consulta as listas do Truth de uma vez e monta os dicionários que os
    /// dois sentidos da sincronização usam para achar cada coisa pelo id.
    /// </summary>
    private Contexto CarregarContexto() => new(
        _banco.Listar<UnidadeDto>().ToDictionary(u => u.Id),
        _banco.Listar<BlocoDto>().ToDictionary(b => b.Id),
        _banco.Listar<MoradorDto>().ToDictionary(m => m.Id),
        _banco.Listar<VeiculoDto>().ToDictionary(v => v.Id));

    /// <summary>
    /// O dispositivo como a controladora precisa representá-lo, a partir do
    /// que a lista local manda. Se o dispositivo não deve estar lá (apagado,
    /// inativo) devolve nulo; se não dá para representá-lo, devolve o motivo.
    /// </summary>
    private (DispositivoMG3000? Dispositivo, string? Aviso) Desejado(DispositivoAcessoDto d, Contexto c)
    {
        // An inactive device or unit means erase, with no warning. A missing block, unusable block
        // code or non-numeric unit means skip with a warning, and the controller is left as it is.
        if (d.Excluido || !d.Ativo) return (null, null);
        if (!c.Unidades.TryGetValue(d.UnidadeId, out var unidade) || !unidade.Ativa) return (null, null);
        if (!c.Blocos.TryGetValue(unidade.BlocoId, out var bloco))
            return (null, $"{d.Serial}: bloco da unidade não encontrado.");
        var blocoTexto = ServicoCadastros.CodigoBloco(bloco);
        if (blocoTexto == null)
            return (null, $"Bloco \"{bloco.Nome}\" sem código na controladora (A a Z ou 1 a 230). Configure em Cadastros > Blocos.");
        // "101" passes; "101A" or "10000" gives a warning.
        if (!int.TryParse(unidade.Numero, out var numero) || numero is < 0 or > 9999)
            return (null, $"Unidade \"{unidade.Numero}\" não é um número de 0 a 9999; a controladora só aceita números.");

        VeiculoDto? veiculo = d.VeiculoId.HasValue ? c.Veiculos.GetValueOrDefault(d.VeiculoId.Value) : null;
        MoradorDto? morador = d.MoradorId.HasValue ? c.Moradores.GetValueOrDefault(d.MoradorId.Value) : null;
        // Label priority: device label, vehicle model, resident name, owner, then empty.
        var rotulo = d.Rotulo ?? veiculo?.Modelo ?? morador?.Nome ?? unidade.Proprietario ?? "";
        return (new DispositivoMG3000
        {
            Tipo = ParaNice(d.Tipo),
            Serial = uint.Parse(d.Serial, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
            Contador = (ushort)d.Contador,
            Unidade = numero,
            Bloco = Protocolo.BlocoDeTexto(blocoTexto),
            Receptores = (byte)d.Receptores,
            Rotulo = rotulo,
            Marca = veiculo == null ? MarcaVeiculo.SemVeiculo : MarcaDe(veiculo.Marca),
            Cor = veiculo == null ? CorVeiculo.Branco : CorDe(veiculo.Cor),
            Placa = veiculo?.Placa ?? "",
        }, null);
    }

    /// <summary>
    /// Drops accents and every non-letter: "Land Rover" becomes "LANDROVER" and "Citroën" becomes
    /// "CITROEN".
    /// </summary>
    private static string SemAcento(string s) => new string(
        (s ?? "").Normalize(System.Text.NormalizationForm.FormD)
         .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetter(c))
         .ToArray()
    ).ToUpperInvariant();

    public static MarcaVeiculo MarcaDe(string marca)
    {
        var m = SemAcento(marca);
        // An empty brand maps to the generic Veiculo value.
        if (m.Length == 0) return MarcaVeiculo.Veiculo;
        if (m == "VW") return MarcaVeiculo.Volkswagen;
        if (m is "CHEVROLET" or "GM") return MarcaVeiculo.Chevrolet;
        foreach (MarcaVeiculo v in Enum.GetValues<MarcaVeiculo>())
            if (SemAcento(v.ToString()) == m) return v;
        return MarcaVeiculo.Veiculo;
    }

    public static CorVeiculo CorDe(string cor)
    {
        var c = SemAcento(cor);
        // Unrecognised colours fall back to Fantasia after the synonyms.
        foreach (CorVeiculo v in Enum.GetValues<CorVeiculo>())
            if (SemAcento(v.ToString()) == c) return v;
        // A app aceita sinônimos comuns por cima dos nomes da controladora.
        return c switch
        {
            "GRENA" or "VINHO" => CorVeiculo.Vermelho,
            "CHUMBO" or "GRAFITE" => CorVeiculo.Cinza,
            _ => CorVeiculo.Fantasia,
        };
    }

    // A forma inversa, para devolver o veículo para a lista local naturalmente.
    private static string NomeMarca(MarcaVeiculo m) => m switch
    {
        MarcaVeiculo.Bmw => "BMW",
        MarcaVeiculo.Gm => "GM",
        MarcaVeiculo.LandRover => "Land Rover",
        MarcaVeiculo.Veiculo or MarcaVeiculo.SemVeiculo => "",
        _ => m.ToString(),
    };

    /// <summary>
    /// CorDe lists GRENA among the synonyms for Vermelho.
    /// </summary>
    private static string NomeCor(CorVeiculo c) => c == CorVeiculo.Vermelho ? "Grená" : c.ToString();

    // ------------------------------------------------------------------
    // Aplicar: lista -> controladora
    // ------------------------------------------------------------------

    /// <summary>Quantos dispositivos diferem do que a controladora sabe delas.</summary>
    public int Pendentes()
    {
        var ctx = CarregarContexto();
        var estado = _banco.EstadoControladora();
        return _banco.ListarTodos<DispositivoAcessoDto>().Count(d =>
        {
            var (disp, aviso) = Desejado(d, ctx);
            if (aviso != null) return false;
            // Same test as AplicarAsync, so the count matches what it would send. Devices with a
            // warning are not counted.
            var alvo = disp == null ? Apagado : Convert.ToHexString(disp.ParaBytes());
            var atual = estado.GetValueOrDefault(Chave(d.Tipo, d.Serial));
            // No state and nothing wanted means the controller never had it, so there is nothing
            // to do.
            return atual != alvo && !(atual == null && alvo == Apagado);
        });
    }

    /// <returns>
    /// Quantos foram gravados, apagados e recusados, com os avisos; conferir o
    /// que ainda falta é em <see cref="Pendentes"/>.
    /// </returns>
    public async Task<ResultadoAplicacao> AplicarAsync(ConexaoMG3000 mg, CancellationToken ct = default)
    {
        var ctx = CarregarContexto();
        var estado = _banco.EstadoControladora();
        var gravados = 0;
        var apagados = 0;
        var falhas = 0;
        var avisos = new List<string>();

        foreach (var d in _banco.ListarTodos<DispositivoAcessoDto>())
        {
            // Cancelling throws out of the method. State already recorded for earlier devices
            // stays, and receivers are not refreshed.
            ct.ThrowIfCancellationRequested();
            var chave = Chave(d.Tipo, d.Serial);
            var (disp, aviso) = Desejado(d, ctx);
            if (aviso != null) { avisos.Add(aviso); continue; }

            // The target is the full byte image, so any field change (label, colour, plate) makes
            // the device pending again.
            var alvo = disp == null ? Apagado : Convert.ToHexString(disp.ParaBytes());
            var atual = estado.GetValueOrDefault(chave);
            if (atual == alvo || (atual == null && alvo == Apagado)) continue;

            try
            {
                if (disp == null)
                {
                    var r = await mg.ApagarAsync(new DispositivoMG3000
                    {
                        Tipo = ParaNice(d.Tipo),
                        Serial = uint.Parse(d.Serial, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                    }, ct);
                    // NaoEncontrado: a controladora nunca teve isso, já está como queremos.
                    if (r is RespostaDispositivo.Ok or RespostaDispositivo.NaoEncontrado)
                    {
                        apagados++;
                        // State is recorded only after the controller confirms, so a refused or
                        // failed item stays pending for the next run.
                        _banco.GravarEstadoControladora(chave, Apagado);
                    }
                    else { falhas++; avisos.Add($"{d.Serial}: a controladora recusou apagar ({r})."); }
                }
                else
                {
                    var r = await mg.GravarAsync(disp, ct);
                    if (r == RespostaDispositivo.Ok) { gravados++; _banco.GravarEstadoControladora(chave, alvo); }
                    else { falhas++; avisos.Add(r == RespostaDispositivo.MemoriaCheia ? "Memória da controladora cheia." : $"{d.Serial}: a controladora recusou gravar ({r})."); }
                }
            }
            catch (ErroMG3000 ex)
            {
                // The loop stops here. The remaining devices keep their old state and stay
                // pending.
                falhas++;
                avisos.Add($"{d.Serial}: {ex.Message}");
                break; // o aparelho caiu: as próximas tentativas vão falhar iguais
            }
        }

        // Só atualiza os receptores quando algo mudou na controladora.
        if (gravados + apagados > 0)
        {
            try { await mg.AtualizarReceptoresAsync(ct); }
            catch (ErroMG3000 ex) { avisos.Add("Receptores não atualizados: " + ex.Message); }
        }

        // Distinct collapses repeated messages such as the full-memory notice.
        return new(gravados, apagados, falhas, avisos.Distinct().ToList());
    }

    // ------------------------------------------------------------------
    // Ler: controladora -> lista
    // ------------------------------------------------------------------

    /// <param name="criarUnidades">
    /// Se uma tag na controladora aponta para uma unidade que não existe na
    /// lista. <c>false</c> (o padrão) deixa para conferir depois; <c>true</c>
    /// cria a unidade e o bloco, para importar a controladora de uma portaria
    /// que nunca usou este aplicativo.
    /// </param>
    public async Task<ResultadoImportacaoControladora> ImportarAsync(ConexaoMG3000 mg, bool criarUnidades = false, CancellationToken ct = default)
    {
        var lidos = await mg.LerTodosDispositivosAsync(ct);
        var ctx = CarregarContexto();
        // Only non-deleted devices count as already existing.
        var existentes = _banco.Listar<DispositivoAcessoDto>().Select(d => Chave(d.Tipo, d.Serial)).ToHashSet();
        // Units are keyed by block code and numeric number. When two units parse to the same key,
        // such as "01" and "1", the first one wins.
        var unidadesPorLocal = ctx.Unidades.Values
            .Where(u => ctx.Blocos.ContainsKey(u.BlocoId))
            .Select(u => (Unidade: u, Bloco: ServicoCadastros.CodigoBloco(ctx.Blocos[u.BlocoId])))
            .Where(x => x.Bloco != null && int.TryParse(x.Unidade.Numero, out _))
            .GroupBy(x => (x.Bloco, int.Parse(x.Unidade.Numero)))
            .ToDictionary(g => g.Key, g => g.First().Unidade);

        int importados = 0, jaEra = 0, veiculosCriados = 0, unidadesCriadas = 0, blocosCriados = 0;
        var semUnidade = new List<string>();
        foreach (var c in lidos)
        {
            // Controller types with no matching TipoDispositivoAcesso value are skipped and not
            // counted.
            if (!Enum.IsDefined(typeof(TipoDispositivoAcesso), (int)c.Tipo)) continue;
            var tipo = DaNice(c.Tipo);
            // Formatted as hex and normalized so the key matches the stored keys.
            var serial = ServicoCadastros.NormalizarSerial(c.Serial.ToString("X"));
            if (existentes.Contains(Chave(tipo, serial))) { jaEra++; continue; }

            var blocoTexto = Protocolo.BlocoParaTexto(c.Bloco);
            if (!unidadesPorLocal.TryGetValue((blocoTexto, c.Unidade), out var un)
                && criarUnidades)
            {
                // A created block takes blocoTexto as both its name and its code.
                var bloco = _banco.Listar<BlocoDto>().FirstOrDefault(b => ServicoCadastros.CodigoBloco(b) == blocoTexto);
                if (bloco == null) { bloco = _cadastros.SalvarBloco(Guid.Empty, blocoTexto, blocoTexto); blocosCriados++; }
                un = _cadastros.SalvarUnidade(new UnidadeDto(Guid.Empty, bloco.Id, c.Unidade.ToString(), null, null, null, null, null, true, default, false));
                unidadesPorLocal[(blocoTexto, c.Unidade)] = un; unidadesCriadas++;
            }
            // Reached when no unit matches and creation is off; the device is reported, not
            // imported.
            if (un == null) { semUnidade.Add($"{c.Tipo} {serial}: bloco {blocoTexto}, unidade {c.Unidade} ({c.Rotulo})"); continue; }

            Guid? veiculoId = null;
            // Only 7-character plates create or link a vehicle, the length SalvarVeiculo requires.
            if (c.Placa.Length == 7)
            {
                // An existing vehicle with the same plate is reused, even if it belongs to another
                // unit.
                var ja = _banco.Listar<VeiculoDto>().FirstOrDefault(x => x.Placa == c.Placa);
                var v = ja ?? _cadastros.SalvarVeiculo(new(Guid.Empty, un.Id, c.Placa, NomeMarca(c.Marca),
                    string.IsNullOrWhiteSpace(c.Rotulo) ? null : System.Globalization.CultureInfo.GetCultureInfo("pt-BR").TextInfo.ToTitleCase(c.Rotulo.ToLowerInvariant()), NomeCor(c.Cor), null, true, default, false));
                if (ja == null) veiculosCriados++;
                veiculoId = v.Id;
            }

            var dispositivo = _cadastros.SalvarDispositivo(new(Guid.Empty, un.Id, null, veiculoId,
                tipo, serial, c.Contador, string.IsNullOrWhiteSpace(c.Rotulo) ? null : c.Rotulo,
                c.Receptores != 0 ? c.Receptores : 255, true, default, false));
            importados++;

            // Já ficou sincronizado: gravar de novo na controladora não muda nada.
            var (recriado, _) = Desejado(dispositivo, CarregarContexto());
            // The context is reloaded because the unit, block or vehicle may have just been
            // created. Recording this image keeps AplicarAsync from writing the device again.
            if (recriado != null) _banco.GravarEstadoControladora(Chave(tipo, serial), Convert.ToHexString(recriado.ParaBytes()));
        }

        return new(lidos.Count, importados, jaEra, veiculosCriados, semUnidade, unidadesCriadas, blocosCriados);
    }

    private record Contexto(
        Dictionary<Guid, UnidadeDto> Unidades,
        Dictionary<Guid, BlocoDto> Blocos,
        Dictionary<Guid, MoradorDto> Moradores,
        Dictionary<Guid, VeiculoDto> Veiculos);
}
