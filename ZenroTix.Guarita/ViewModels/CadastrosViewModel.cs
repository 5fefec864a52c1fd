/*
 * Manages the registry screen for blocks, units and each unit's residents, vehicles, domestic
 * staff and access devices, on top of the ServicoCadastros reached through the session. Each save
 * or delete command writes through the service and then reloads the affected lists, so the screen
 * shows what the service returned rather than the edited fields. The selected unit's id in
 * _unidadeId is the shared state: Abrir sets it, and CarregarFilhos reads it to fill the child
 * lists and the link options. Device reads from the controller arrive on another thread and are
 * posted to the UI thread, where they fill the device form only while a capture is pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Nice;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>
/// Cadastros: blocos -> unidades (nº, interfone) -> moradores -> veículos.
/// Lista ao vivo das unidades e seus filhos ficam na tela.
/// </summary>
public partial class CadastrosViewModel : PaginaViewModel
{
    private readonly ZenroTix.Guarita.Core.Sessao _s;
    public CadastrosViewModel(Sessao s)
    {
        _s = s;
        // The handler posts to the UI dispatcher because AoCapturar sets bound properties and the
        // event can fire off the UI thread.
        s.Controladora.DispositivoLido += d => Dispatcher.UIThread.Post(() => AoCapturar(d));
    }
    private ServicoCadastros C => _s.Cadastros;
    public override void Recarregar()
    {
        // The selected id is kept first so the child lists can be reloaded for the same unit after
        // the unit list is rebuilt.
        var sel = _unidadeId;
        Blocos = C.Blocos();
        // The block list is replaced by new objects, so the chosen block is matched again by Id;
        // otherwise the combo would hold an object no longer in Blocos.
        if (UBloco != null) UBloco = Blocos.FirstOrDefault(x => x.Id == UBloco.Id);
        CarregarUnidades();
        // Children are reloaded only when the previously open unit still appears in the refreshed
        // list.
        if (sel != Guid.Empty && Unidades.FirstOrDefault(u => u.Unidade.Id == sel) != null) CarregarFilhos();
    }
    public override string Titulo => "Cadastros";
    public override string Icone => "";
    public bool UsaControladora => _s.Config.UsarControladora;
    // ----- Blocos (pai, so a Admin cria) -----
    [ObservableProperty] private List<BlocoDto> _blocos = new();
    [ObservableProperty] private string _novoBloco = "";
    [ObservableProperty] private string _novoCodigo = "";      // codigo da controladora
    [ObservableProperty] private string _textoBotaoBloco = "Adicionar";
    /// <summary>
    /// The same form serves create and edit: EditarBloco sets this to the block's id, and
    /// AdicionarBloco resets it to Guid.Empty after every save.
    /// </summary>
    private Guid _blocoEditando = Guid.Empty;                  // Guid.Empty = criando; senao, editando
    [RelayCommand]
    private void AdicionarBloco() => Tentar(() =>
    {
        // Read before the reset below, so the message can still tell a new block from an edited
        // one.
        var criando = _blocoEditando == Guid.Empty;
        var b = C.SalvarBloco(_blocoEditando, NovoBloco, NovoCodigo);
        NovoBloco = NovoCodigo = "";
        _blocoEditando = Guid.Empty;
        TextoBotaoBloco = "Adicionar";
        // Units are reloaded too, because their display names can include the block name.
        Blocos = C.Blocos(); CarregarUnidades();
        Ok(criando ? $"Bloco {b.Nome} criado." : $"Bloco {b.Nome} salvo.");
    });
    [RelayCommand]
    private void EditarBloco(BlocoDto b)
    {
        _blocoEditando = b.Id;
        NovoBloco = b.Nome;
        NovoCodigo = b.CodigoControladora ?? "";
        TextoBotaoBloco = "Salvar";
    }
    [RelayCommand]
    private void ExcluirBloco(BlocoDto b) => Tentar(() => { C.ExcluirBloco(b.Id); Blocos = C.Blocos(); Ok($"Bloco {b.Nome} excluído."); });
    // ----- Unidades (ao vivo) -----
    public ObservableCollection<UnidadeResumo> Unidades { get; } = new();
    [ObservableProperty] private string _filtro = "";
    [ObservableProperty] private UnidadeResumo? _selecionada;
    partial void OnFiltroChanged(string value) => CarregarUnidades();
    /// <summary>
    /// A null selection is ignored, which lets NovaUnidade clear the selection without reopening a
    /// unit.
    /// </summary>
    partial void OnSelecionadaChanged(UnidadeResumo? value) { if (value != null) Abrir(value.Unidade); }
    private void CarregarUnidades()
    {
        // The filter is trimmed and lowered once, so "  Silva " matches "silva" in a unit name or
        // owner; an empty filter keeps every unit.
        var f = Filtro.Trim().ToLowerInvariant();
        Unidades.Clear();
        foreach (var u in C.TodasUnidades())
        {
            if (f.Length > 0 && !u.Nome.ToLowerInvariant().Contains(f)
                             && !(u.Unidade.Proprietario ?? "").ToLowerInvariant().Contains(f)) continue;
            Unidades.Add(u);
        }
    }
    [ObservableProperty] private bool _editando;
    [ObservableProperty] private string _tituloEdicao = "";
    private Guid _unidadeId;
    [ObservableProperty] private BlocoDto? _uBloco;
    [ObservableProperty] private string _uNumero = "";
    [ObservableProperty] private string _uInterfone = "";
    [ObservableProperty] private string _uProprietario = "";
    [ObservableProperty] private string _uEmail = "";
    [ObservableProperty] private string _uGaragem = "";
    [ObservableProperty] private string _uObservacao = "";
    [ObservableProperty] private bool _uAtiva = true;
    /// <summary>
    /// Computed from a plain field, so whoever changes _unidadeId must raise its change
    /// notification by hand, as Abrir and NovaUnidade do.
    /// </summary>
    public bool UnidadeSalva => _unidadeId != Guid.Empty;
    private void Abrir(UnidadeDto u)
    {
        _unidadeId = u.Id;
        // The block is looked up in the current list by BlocoId and stays null if it is not there;
        // the title then omits the block prefix, e.g. "Unidade 101" instead of "Unidade A - 101".
        UBloco = Blocos.FirstOrDefault(b => b.Id == u.BlocoId);
        UNumero = u.Numero; UInterfone = u.Interfone ?? ""; UProprietario = u.Proprietario ?? ""; UEmail = u.Email ?? "";
        UGaragem = u.Garagem ?? ""; UObservacao = u.Observacao ?? ""; UAtiva = u.Ativa;
        TituloEdicao = $"Unidade {(UBloco == null ? "" : UBloco.Nome + " - ")}{u.Numero}";
        // Any child form left open from the previous unit is closed so it cannot save against the
        // new unit id.
        Editando = true; FormVeiculo = FormMorador = FormDomestico = FormDispositivo = false;
        OnPropertyChanged(nameof(UnidadeSalva));
        CarregarFilhos();
    }
    [RelayCommand]
    private void NovaUnidade()
    {
        // The id is cleared before the selection, so CarregarFilhos below sees Guid.Empty and
        // leaves all child lists empty.
        _unidadeId = Guid.Empty; Selecionada = null;
        // Keeps the last chosen block when there is one; otherwise it takes the first block, or
        // null when none exist.
        UBloco ??= Blocos.FirstOrDefault();
        UNumero = UInterfone = UProprietario = UEmail = UGaragem = UObservacao = "";
        UAtiva = true; TituloEdicao = "Nova unidade"; Editando = true;
        FormMorador = FormVeiculo = FormDomestico = FormDispositivo = false;
        OnPropertyChanged(nameof(UnidadeSalva));
        CarregarFilhos();
        if (Blocos.Count == 0) Falha("Crie primeiro um bloco (ex.: A, B, Torre 1) no quadro \"Blocos\".");
    }
    [RelayCommand]
    private void SalvarUnidade() => Tentar(() =>
    {
        var dto = C.SalvarUnidade(new UnidadeDto(_unidadeId, UBloco?.Id ?? Guid.Empty, UNumero, UInterfone,
            UProprietario, UEmail, UGaragem, UObservacao, UAtiva, default, false));
        // This still reflects the id before saving, because Abrir below replaces _unidadeId with
        // the id of the returned dto.
        var nova = _unidadeId == Guid.Empty;
        // Reopening from the returned dto gives a new unit its id, so UnidadeSalva turns true and
        // children can be added.
        CarregarUnidades(); Abrir(dto);
        Ok(nova ? $"{TituloEdicao} criada. Agora cadastre os moradores e veículos." : $"{TituloEdicao} salva.");
    });
    [RelayCommand]
    private void ExcluirUnidade() => Tentar(() =>
    {
        if (_unidadeId == Guid.Empty) return;
        C.ExcluirUnidade(_unidadeId);
        // The title is copied before the form is cleared so the confirmation message can still
        // name the unit.
        var t = TituloEdicao; _unidadeId = Guid.Empty; Editando = false;
        CarregarUnidades(); Ok(t + " excluída.");
    });
    // ----- Moradores -----
    public ObservableCollection<MoradorDto> Moradores { get; } = new();
    public List<string> Parentescos { get; } = new() { "Titular", "Cônjuge", "Filho(a)", "Pai/Mãe", "Parente", "Inquilino", "Funcionário", "Outro" };
    [ObservableProperty] private bool _formMorador;
    private Guid _moradorId;
    [ObservableProperty] private string _mNome = "";
    [ObservableProperty] private string _mParentesco = "Titular";
    [ObservableProperty] private string _mRg = "";
    [ObservableProperty] private string _mCpf = "";
    [ObservableProperty] private string _mTelefone = "";
    [ObservableProperty] private string _mEmail = "";
    [ObservableProperty] private string _mTag = "";
    [RelayCommand]
    private void NovoMorador()
    {
        _moradorId = Guid.Empty; MNome = MRg = MCpf = MTelefone = MEmail = MTag = "";
        // The first resident of a unit defaults to "Titular" and any later one to "Cônjuge"; the
        // user can change either.
        MParentesco = Moradores.Count == 0 ? "Titular" : "Cônjuge";  // 1º titular, depois cônjuge
        FormMorador = true;
    }
    [RelayCommand]
    private void EditarMorador(MoradorDto m)
    {
        _moradorId = m.Id; MNome = m.Nome; MParentesco = m.Parentesco; MRg = m.Rg ?? ""; MCpf = m.Cpf ?? "";
        MTelefone = m.Telefone ?? ""; MEmail = m.Email ?? ""; MTag = m.Tag ?? ""; FormMorador = true;
    }
    [RelayCommand]
    private void SalvarMorador() => Tentar(() =>
    {
        // Preserva a foto (FotoUrl) já existente do morador.
        var fotoMor = _moradorId == Guid.Empty ? null
            : Moradores.FirstOrDefault(x => x.Id == _moradorId)?.FotoUrl;
        // The form has no photo field, so a new resident is sent a null photo and an edited one
        // keeps the photo from the loaded list.
        var dto = C.SalvarMorador(new MoradorDto(_moradorId, _unidadeId, MNome, MParentesco, MRg, MCpf,
            MTelefone, MEmail, fotoMor, MTag, true, default, false));
        FormMorador = false; CarregarFilhos(); Ok($"Morador {dto.Nome} salvo.");
    });
    [RelayCommand]
    private void ExcluirMorador(MoradorDto m) => Tentar(() => { C.ExcluirMorador(m.Id); CarregarFilhos(); Ok($"Morador {m.Nome} excluído."); });
    // ----- Veículos -----
    public ObservableCollection<VeiculoDto> Veiculos { get; } = new();
    [ObservableProperty] private bool _formVeiculo;
    private Guid _veiculoId;
    [ObservableProperty] private string _vPlaca = "";
    [ObservableProperty] private string _vMarca = "";
    [ObservableProperty] private string _vModelo = "";
    [ObservableProperty] private string _vCor = "";
    [ObservableProperty] private string _vTag = "";
    [RelayCommand]
    private void NovoVeiculo() { _veiculoId = Guid.Empty; VPlaca = VMarca = VModelo = VCor = VTag = ""; FormVeiculo = true; }
    [RelayCommand]
    private void EditarVeiculo(VeiculoDto v)
    {
        _veiculoId = v.Id; VPlaca = v.Placa; VMarca = v.Marca ?? ""; VModelo = v.Modelo ?? "";
        VCor = v.Cor ?? ""; VTag = v.Tag ?? ""; FormVeiculo = true;
    }
    [RelayCommand]
    private void SalvarVeiculo() => Tentar(() =>
    {
        var dto = C.SalvarVeiculo(new VeiculoDto(_veiculoId, _unidadeId, VPlaca, VMarca, VModelo, VCor, VTag, true, default, false));
        FormVeiculo = false; CarregarFilhos(); Ok($"Veículo {dto.Placa} salvo.");
    });
    [RelayCommand]
    private void ExcluirVeiculo(VeiculoDto v) => Tentar(() => { C.ExcluirVeiculo(v.Id); CarregarFilhos(); Ok($"Veículo {v.Placa} excluído."); });
    // ----- Domesticos -----
    public ObservableCollection<DomesticoDto> Domesticos { get; } = new();
    /// <summary>
    /// One entry per weekday from DiaMarcavel.Semana(); the checked entries are combined into the
    /// DiasSemana flags on save.
    /// </summary>
    public ObservableCollection<DiaMarcavel> DDias { get; } = new(DiaMarcavel.Semana());
    [ObservableProperty] private bool _formDomestico;
    private Guid _domesticoId;
    [ObservableProperty] private string _dNome = "";
    [ObservableProperty] private string _dFuncao = "";
    [ObservableProperty] private string _dDocumento = "";
    [ObservableProperty] private string _dResponsavel = "";
    [ObservableProperty] private bool _dSubirDireto;
    [RelayCommand]
    private void NovoDomestico()
    {
        _domesticoId = Guid.Empty; DNome = DFuncao = DDocumento = DResponsavel = "";
        DSubirDireto = false;
        // padrão: dias úteis marcados, fim de semana desmarcado (Admin ajusta)
        foreach (var x in DDias) x.Marcado = x.Dia != ZenroTix.Shared.DiasSemana.Sabado && x.Dia != ZenroTix.Shared.DiasSemana.Domingo;
        FormDomestico = true;
    }
    [RelayCommand]
    private void EditarDomestico(DomesticoDto d)
    {
        // One document field shows the RG, or the CPF when there is no RG.
        _domesticoId = d.Id; DNome = d.Nome; DFuncao = d.Funcao ?? ""; DDocumento = d.Rg ?? d.Cpf ?? "";
        DResponsavel = d.Responsavel ?? "";
        DSubirDireto = d.SubirDireto;
        // Each day is checked when its flag is set in the stored days mask.
        foreach (var x in DDias) x.Marcado = d.DiasPermitidos.HasFlag(x.Dia);
        FormDomestico = true;
    }
    [RelayCommand]
    private void SalvarDomestico() => Tentar(() =>
    {
        // Starting from Nenhum means that with no day checked the saved value is Nenhum; each
        // checked day ORs in its flag.
        var dias = DDias.Where(x => x.Marcado).Aggregate(ZenroTix.Shared.DiasSemana.Nenhum, (a, x) => a | x.Dia);
        // Preserva o CPF, a foto (FotoUrl) e a TAG já existentes do doméstico.
        var domExist = Domesticos.FirstOrDefault(x => x.Id == _domesticoId);
        var dto = C.SalvarDomestico(new DomesticoDto(_domesticoId, _unidadeId, DNome, DFuncao, DDocumento,
            domExist?.Cpf, DResponsavel, dias, DSubirDireto, domExist?.FotoUrl, domExist?.Tag, true, default, false));
        FormDomestico = false; CarregarFilhos(); Ok($"{dto.Nome} salvo(a).");
    });
    [RelayCommand]
    private void ExcluirDomestico(DomesticoDto d) => Tentar(() => { C.ExcluirDomestico(d.Id); CarregarFilhos(); Ok($"{d.Nome} excluído(a)."); });
    [RelayCommand]
    private void CancelarFormularios()
    {
        FormMorador = FormVeiculo = FormDomestico = FormDispositivo = false;
        // Closing the forms also ends a pending capture, so a later read from the controller is
        // ignored.
        Capturando = false;
    }
    // ----- Dispositivos (controles/TAG/cartão da unidade) -----
    public ObservableCollection<ItemDispositivo> Dispositivos { get; } = new();
    public List<OpcaoTipoDispositivo> TiposDispositivo => OpcaoTipoDispositivo.Todos;
    [ObservableProperty] private bool _formDispositivo;
    private Guid _dispositivoId;
    /// <summary>
    /// The type defaults to the first listed option, the same one NovoDispositivo restores.
    /// </summary>
    [ObservableProperty] private OpcaoTipoDispositivo _xTipo = OpcaoTipoDispositivo.Todos[0];
    [ObservableProperty] private string _xSerial = "";
    [ObservableProperty] private string _xContador = "0";
    [ObservableProperty] private string _xRotulo = "";
    [ObservableProperty] private List<OpcaoVinculo> _opcoesMorador = new();
    [ObservableProperty] private List<OpcaoVinculo> _opcoesVeiculo = new();
    [ObservableProperty] private OpcaoVinculo? _xMorador;
    [ObservableProperty] private OpcaoVinculo? _xVeiculo;
    [ObservableProperty] private bool _xAtivo = true;
    /// <summary>
    /// Receivers 1 to 8 map to bits 0 to 7 of the Receptores mask.
    /// </summary>
    public ObservableCollection<ReceptorMarcavel> XReceptores { get; } =
        new(Enumerable.Range(1, 8).Select(i => new ReceptorMarcavel(i)));
    public bool EhControle => XTipo.Tipo == ZenroTix.Shared.TipoDispositivoAcesso.ControleRemoto;
    /// <summary>
    /// EhControle is computed from XTipo, so it needs its own notification whenever the type
    /// changes.
    /// </summary>
    partial void OnXTipoChanged(OpcaoTipoDispositivo value) => OnPropertyChanged(nameof(EhControle));

    /// <summary>Recarrega moradores, veículos, domésticos e dispositivos da unidade e as opções de vínculo (+ "Nenhum").</summary>
    private void CarregarFilhos()
    {
        // Lists are cleared before the id check, so a new unit or a deleted one shows empty lists.
        Moradores.Clear(); Veiculos.Clear(); Domesticos.Clear(); Dispositivos.Clear();
        if (_unidadeId == Guid.Empty) return;
        // Id-to-label maps supply the names on each device row and the link options; a device
        // linked to an id missing from the map gets a null label.
        var nomesMor = C.MoradoresDaUnidade(_unidadeId).ToDictionary(m => m.Id, m => m.Nome);
        // Plate and model are joined and trimmed, so a null model gives just the plate, e.g.
        // "ABC1D23" and not "ABC1D23 ".
        var nomesVei = C.VeiculosDaUnidade(_unidadeId).ToDictionary(v => v.Id, v => (v.Placa + " " + v.Modelo).Trim());
        foreach (var d in C.DispositivosDaUnidade(_unidadeId))
            Dispositivos.Add(new ItemDispositivo(d,
                d.MoradorId.HasValue ? nomesMor.GetValueOrDefault(d.MoradorId.Value) : null,
                d.VeiculoId.HasValue ? nomesVei.GetValueOrDefault(d.VeiculoId.Value) : null));
        // "Nenhum" is always placed first, which lets the device form use the first option to mean
        // no link.
        OpcoesMorador = new[] { OpcaoVinculo.Nenhum }.Concat(nomesMor.Select(kv => new OpcaoVinculo(kv.Key, kv.Value))).ToList();
        OpcoesVeiculo = new[] { OpcaoVinculo.Nenhum }.Concat(nomesVei.Select(kv => new OpcaoVinculo(kv.Key, kv.Value))).ToList();
        foreach (var mo in C.MoradoresDaUnidade(_unidadeId)) Moradores.Add(mo);
        foreach (var v in C.VeiculosDaUnidade(_unidadeId)) Veiculos.Add(v);
        foreach (var d in C.DomesticosDaUnidade(_unidadeId)) Domesticos.Add(d);
    }
    [RelayCommand]
    private void NovoDispositivo()
    {
        _dispositivoId = Guid.Empty;
        XTipo = OpcaoTipoDispositivo.Todos[0];
        XSerial = XRotulo = ""; XContador = "0";
        // The first option is "Nenhum" as set up in CarregarFilhos, so a new device starts with no
        // resident or vehicle linked.
        XMorador = OpcoesMorador.FirstOrDefault();  // "Nenhum"
        XVeiculo = OpcoesVeiculo.FirstOrDefault();
        XAtivo = true;
        foreach (var r in XReceptores) r.Marcado = true;  // padrão: todos os receptores
        FormDispositivo = true;
    }
    [RelayCommand]
    private void EditarDispositivo(ItemDispositivo item)
    {
        var d = item.Dto;
        _dispositivoId = d.Id;
        XTipo = OpcaoTipoDispositivo.Todos.First(o => o.Tipo == d.Tipo);
        // The counter is shown in hex to match how SalvarDispositivo parses it, e.g. 6699 becomes
        // "1A2B".
        XSerial = d.Serial; XContador = d.Contador.ToString("X"); XRotulo = d.Rotulo ?? "";
        // When the stored link is not among the options, the form falls back to "Nenhum".
        XMorador = OpcoesMorador.FirstOrDefault(o => o.Id == d.MoradorId) ?? OpcoesMorador.FirstOrDefault();
        XVeiculo = OpcoesVeiculo.FirstOrDefault(o => o.Id == d.VeiculoId) ?? OpcoesVeiculo.FirstOrDefault();
        XAtivo = d.Ativo;
        // Receiver n is checked when bit n-1 of the mask is set, e.g. mask 5 (binary 101) checks
        // receivers 1 and 3.
        foreach (var r in XReceptores) r.Marcado = (d.Receptores & (1 << (r.Numero - 1))) != 0;
        FormDispositivo = true;
    }
    [RelayCommand]
    private void SalvarDispositivo() => Tentar(() =>
    {
        var serial = XSerial.Trim();
        // Aceita serial decimal de 8 dígitos, vírgula ("26,689") e prefixo W ("W26689") como Wiegand.
        if (XTipo.Tipo == ZenroTix.Shared.TipoDispositivoAcesso.Cartao
            && serial.Count(char.IsDigit) == 8 && (serial.Contains(' ') || serial.Contains(',') || serial.Contains('-') || serial.StartsWith("W", StringComparison.OrdinalIgnoreCase)))
            serial = Nice.Protocolo.WiegandParaSerial(serial).ToString("X");   // Wiegand -> serial em hex
        // The counter must be plain hex digits, e.g. "1A2B" parses to 6699; a "0x" prefix or a
        // non-hex character fails this parse.
        if (!int.TryParse(XContador.Trim(), System.Globalization.NumberStyles.HexNumber, null, out var contador))
            throw new ArgumentException("Contador inválido (use hexadecimal, ex.: 1A2B).");
        // Checked receivers are folded into a bitmask, e.g. receivers 1 and 3 give 1 | 4 = 5.
        var receptores = XReceptores.Where(r => r.Marcado).Aggregate(0, (a, r) => a | (1 << (r.Numero - 1)));
        // With no receiver checked the mask is 0, and the save stops here before anything is sent
        // to the service.
        if (receptores == 0) throw new ArgumentException("Marque pelo menos um receptor.");
        var dto = C.SalvarDispositivo(new DispositivoAcessoDto(_dispositivoId, _unidadeId, XMorador?.Id, XVeiculo?.Id,
            XTipo.Tipo, serial, contador, XRotulo, receptores, XAtivo, default, false));
        FormDispositivo = false; CarregarFilhos();
        // The extra note appears only when the configuration says a controller is in use.
        Ok($"{OpcaoTipoDispositivo.NomeDe(dto.Tipo)} {dto.Serial} salvo." +
           (UsaControladora ? " Ele será gravado na controladora em instantes." : ""));
    });
    [RelayCommand]
    private void ExcluirDispositivo(ItemDispositivo item) => Tentar(() =>
    {
        C.ExcluirDispositivo(item.Dto.Id); CarregarFilhos();
        Ok($"{item.Tipo} {item.Dto.Serial} excluído." + (UsaControladora ? " Ele será apagado da controladora." : ""));
    });
    [ObservableProperty] private bool _capturando;

    [RelayCommand]
    private void Capturar()
    {
        // A capture starts only while the controller reports a connection; otherwise the flag
        // stays false and reads are ignored.
        if (!_s.Controladora.Conectada) { Falha("Controladora desconectada."); return; }
        Capturando = true;
        Ok("No Guarita, entre em Menu > Cadastro Rápido e aperte o controle (ou passe o TAG/cartão). Aguardando...");
    }

    // Dispositivo lido pela controladora: preenche o formulário se estiver capturando.
    private void AoCapturar(DispositivoNaoCadastrado d)
    {
        // Reads are ignored unless a capture is pending and the device form is open, so unrelated
        // presses at the controller do not overwrite what is being edited.
        if (!Capturando || !FormDispositivo) return;
        // The flag is cleared at once, so each capture fills the form from a single read.
        Capturando = false;
        // The two type enums are compared by their integer values; a read whose value matches no
        // listed option is reported and leaves the form unchanged.
        var op = OpcaoTipoDispositivo.Todos.FirstOrDefault(o => (int)o.Tipo == (int)d.Tipo);
        if (op == null) { Falha($"Dispositivo do tipo {d.Tipo} não é suportado aqui."); return; }
        XTipo = op;
        // Serial and counter are written in hex, the same form the save path parses for the
        // counter.
        XSerial = d.Serial.ToString("X");
        XContador = d.Contador.ToString("X");
        Ok($"Lido: {op.Nome} {XSerial}. Confira e clique em Salvar.");
    }
}
