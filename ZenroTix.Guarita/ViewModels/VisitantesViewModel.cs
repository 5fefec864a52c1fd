using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>
/// Entrada de visitantes: cadastra (ou reaproveita) o visitante e registra que ele
/// entrou em uma unidade. A tela também lista e permite dar saída nos visitantes
/// que ainda estão dentro do condomínio.
/// </summary>
public partial class VisitantesViewModel : PaginaViewModel
{
    private readonly ZenroTix.Guarita.Core.Sessao _s;
    private readonly ICamera _camera;
    /// <summary>
    /// Ticks every 120 ms while the camera is on and refreshes the preview through AtualizarCamera;
    /// LigarCamera starts it and DesligarCamera stops it.
    /// </summary>
    private readonly DispatcherTimer _timerCamera;
    // Id + foto do visitante carregado para edição (Guid.Empty = novo).
    private Guid _visitanteId = Guid.Empty;
    /// <summary>
    /// JPEG captured in this session; when set, RegistrarEntrada saves it and uses it in place of
    /// _fotoUrlExistente.
    /// </summary>
    private byte[]? _fotoJpeg;
    /// <summary>
    /// Photo reference of the loaded record, reused on entry when no new photo was taken; null for
    /// a new visitor.
    /// </summary>
    private string? _fotoUrlExistente;

    public override string Titulo => "Visitantes";
    public override string Icone => "🧑";

    public VisitantesViewModel(ZenroTix.Guarita.Core.Sessao s, ICamera camera)
    {
        _s = s;
        _camera = camera;
        _timerCamera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _timerCamera.Tick += (_, _) => AtualizarCamera();
    }

    // ---------- unidades / busca / cadastro ----------
    [ObservableProperty] private List<UnidadeResumo> _unidades = new();
    [ObservableProperty] private UnidadeResumo? _unidade;
    [ObservableProperty] private List<string> _moradoresDaUnidade = new();

    [ObservableProperty] private string _busca = "";
    [ObservableProperty] private List<VisitanteDto> _sugestoes = new();

    [ObservableProperty] private bool _cadastroExistente;

    [ObservableProperty] private string _nome = "";
    [ObservableProperty] private string _tipo = "Visitante";
    [ObservableProperty] private string _documento = "";
    [ObservableProperty] private string _empresa = "";
    [ObservableProperty] private string _telefone = "";
    [ObservableProperty] private string _veiculo = "";
    [ObservableProperty] private string _autorizadoPor = "";
    [ObservableProperty] private string _observacao = "";

    public List<string> Tipos { get; } = new() { "Visitante", "Prestador de serviço", "Entregador", "Corretor", "Familiar", "Outro" };

    // ---------- câmera ----------
    [ObservableProperty] private Bitmap? _imagemCamera;
    /// <summary>
    /// Every camera tick assigns a new Bitmap, so the one being replaced is disposed here;
    /// assigning null also disposes the last one.
    /// </summary>
    partial void OnImagemCameraChanged(Bitmap? oldValue, Bitmap? newValue) => oldValue?.Dispose();
    [ObservableProperty] private bool _cameraLigada;
    [ObservableProperty] private bool _temFoto;

    // ---------- presentes ----------
    public ObservableCollection<ItemPresente> Presentes { get; } = new();
    [ObservableProperty] private string _filtroPresentes = "";
    public int TotalPresentes => Presentes.Count;

    public override void Recarregar()
    {
        // Unidades() returns new objects, so the selection is restored by id; if that unit no
        // longer exists, Unidade becomes null, which also empties MoradoresDaUnidade.
        var selecionada = Unidade?.Unidade.Id;
        Unidades = _s.Portaria.Unidades();
        if (selecionada is { } id)
            Unidade = Unidades.FirstOrDefault(u => u.Unidade.Id == id);
        CarregarPresentes();
    }

    private void CarregarPresentes()
    {
        // An empty filter keeps everyone; otherwise the match is a case-insensitive substring of
        // the visitor name or the unit, e.g. "ap 1" matches unit "Ap 12".
        var f = FiltroPresentes.Trim().ToLowerInvariant();
        Presentes.Clear();
        foreach (var p in _s.Portaria.VisitantesPresentes())
        {
            if (f.Length > 0 &&
                !(p.Visitante?.Nome ?? "").ToLowerInvariant().Contains(f) &&
                !p.Unidade.ToLowerInvariant().Contains(f))
                continue;
            // Each item gets a 96-pixel thumbnail (null while the file is not local) and
            // RegistrarSaida as the action it calls to register the exit.
            Presentes.Add(new ItemPresente(p, CarregarFoto(p.Visitante?.FotoUrl, 96), RegistrarSaida));
        }
        // TotalPresentes is computed, so the view must be told after the collection is rebuilt.
        OnPropertyChanged(nameof(TotalPresentes));
        // o snapshot pode trazer fotos que ainda não estão no disco
        BaixarFotosQueFaltam(Presentes.Select(i => i.Dados.Visitante?.FotoUrl));
    }

    /// <summary>Baixa em segundo plano as fotos citadas que faltam, e repinta.</summary>
    private async void BaixarFotosQueFaltam(IEnumerable<string?> urls)
    {
        // Only non-null URLs that still need downloading, each once.
        var faltam = urls.Where(u => u is not null && _s.Fotos.PrecisaBaixar(u)).Distinct().ToList();
        // A call made while downloads are running returns at once; the flag is cleared before the
        // reload so the follow-up call from CarregarPresentes can start new downloads.
        if (faltam.Count == 0 || _baixandoFotos) return;
        _baixandoFotos = true;
        try
        {
            // Downloads run in parallel; the list is rebuilt only if at least one returned a
            // result, and the rebuilt list then shows the new files.
            var carregadas = await Task.WhenAll(faltam.Select(u => Task.Run(() => _s.Fotos.ObterAsync(u))));
            _baixandoFotos = false;
            if (carregadas.Any(c => c is not null))
                CarregarPresentes();
        }
        catch { /* fica sem foto */ } finally { _baixandoFotos = false; }
    }

    private bool _baixandoFotos;

    /// <summary>Decodifica a foto do disco; null se ainda não foi baixada ou não existe.</summary>
    private Bitmap? CarregarFoto(string? url, int largura)
    {
        // Caminho gives null when there is no local file, and then there is no image.
        var caminho = _s.Fotos.Caminho(url);
        if (caminho is null) return null;
        try
        {
            using var fs = File.OpenRead(caminho);
            // Decoding to the target width keeps memory small: 96 for list thumbnails, 320 for the
            // form preview.
            return Bitmap.DecodeToWidth(fs, largura);
        }
        catch { return null; }
    }

    partial void OnUnidadeChanged(UnidadeResumo? value) =>
        MoradoresDaUnidade = value is null
            ? new()
            : _s.Portaria.MoradoresDaUnidade(value.Unidade.Id).Select(m => m.Nome).ToList();

    /// <summary>
    /// Each change of the search text queries at most 30 matches.
    /// </summary>
    partial void OnBuscaChanged(string value) => Sugestoes = _s.Portaria.BuscarVisitantes(value, 30);
    partial void OnFiltroPresentesChanged(string value) => CarregarPresentes();

    [RelayCommand]
    private void UsarCadastro(VisitanteDto v)
    {
        // A blocked visitor is refused and the form keeps its current contents.
        if (v.Bloqueado)
        {
            Falha($"{v.Nome} está BLOQUEADO. Não libere a entrada; fale com a administração.");
            return;
        }
        _visitanteId = v.Id;
        Nome = v.Nome;
        Tipo = v.Tipo ?? "Visitante";
        Documento = v.Rg ?? "";
        Empresa = v.Empresa ?? "";
        Telefone = v.Telefone ?? "";
        Veiculo = v.Veiculo ?? "";
        _fotoUrlExistente = v.FotoUrl;
        // Drops any earlier capture so the entry reuses the stored photo.
        _fotoJpeg = null;
        ImagemCamera = CarregarFoto(v.FotoUrl, 320);
        TemFoto = ImagemCamera is not null;
        // foto cadastrada mas ainda não baixada neste PC: busca e troca quando chegar
        if (ImagemCamera is null && _s.Fotos.PrecisaBaixar(v.FotoUrl))
            _ = MostrarFotoDoServidor(v);
        CadastroExistente = true;
        Sugestoes = new();
        // If Busca was not already empty, this runs OnBuscaChanged, which replaces Sugestoes with
        // the result of a search for the empty text.
        Busca = "";
        Ok($"Cadastro de {v.Nome} carregado. Confira a unidade e registre a entrada.");
    }

    private async Task MostrarFotoDoServidor(VisitanteDto v)
    {
        try
        {
            var caminho = await Task.Run(() => _s.Fotos.ObterAsync(v.FotoUrl));
            if (caminho is null) return;
            // só aplica se o cadastro carregado continua sendo o mesmo
            if (_visitanteId != v.Id || _fotoJpeg is not null || CameraLigada) return;
            ImagemCamera = CarregarFoto(v.FotoUrl, 320);
            TemFoto = ImagemCamera is not null;
        }
        catch { /* mantém as iniciais no lugar */ }
    }

    // ---------- ações ----------
    [RelayCommand]
    private void LigarCamera()
    {
        if (CameraLigada)
        {
            DesligarCamera();
            return;
        }
        // Index 0 is the first camera.
        if (!_camera.Ligar(0))
        {
            Falha("Nenhuma câmera encontrada. Confira se a webcam está conectada.");
            return;
        }
        CameraLigada = true;
        // Turning the camera on discards the previous capture; TemFoto stays false until TirarFoto
        // succeeds.
        TemFoto = false;
        _fotoJpeg = null;
        _timerCamera.Start();
    }

    private void DesligarCamera()
    {
        _timerCamera.Stop();
        _camera.Desligar();
        CameraLigada = false;
    }

    private void AtualizarCamera()
    {
        // Quality 70 for the live preview; TirarFoto uses 88 for the photo that is kept.
        var jpeg = _camera.CapturarJpeg(70);
        if (jpeg is null) return;
        using var ms = new MemoryStream(jpeg);
        ImagemCamera = new Bitmap(ms);
    }

    [RelayCommand]
    private void TirarFoto()
    {
        // The first press only turns the camera on; the next one captures.
        if (!CameraLigada)
        {
            LigarCamera();
            return;
        }
        var jpeg = _camera.CapturarJpeg(88);
        if (jpeg is null)
        {
            Falha("Não foi possível capturar a imagem.");
            return;
        }
        _fotoJpeg = jpeg;
        // The camera is stopped before the captured frame is shown, so no timer tick replaces it.
        DesligarCamera();
        using var ms = new MemoryStream(jpeg);
        ImagemCamera = new Bitmap(ms);
        TemFoto = true;
    }

    [RelayCommand]
    private void Limpar()
    {
        DesligarCamera();
        _visitanteId = Guid.Empty;
        _fotoJpeg = null;
        _fotoUrlExistente = null;
        Nome = Documento = Empresa = Telefone = Veiculo = AutorizadoPor = Observacao = Busca = "";
        Tipo = "Visitante";
        // Setting Unidade to null clears the residents list through OnUnidadeChanged.
        Unidade = null;
        // Setting ImagemCamera to null disposes the current bitmap.
        ImagemCamera = null;
        TemFoto = false;
        CadastroExistente = false;
        Sugestoes = new();
    }

    [RelayCommand]
    private void RegistrarEntrada() => Tentar(() =>
    {
        // Thrown before any photo is saved or entry is registered.
        if (Unidade is null) throw new ArgumentException("Escolha a unidade de destino.");
        // A new capture is saved and the returned reference is used; otherwise the existing URL,
        // which may be null.
        var foto = _fotoJpeg is not null ? _s.Fotos.Salvar(_fotoJpeg) : _fotoUrlExistente;
        // Guid.Empty creates a new visitor record; otherwise the loaded one is reused. Veiculo
        // goes both on the record and on the access.
        var v = new VisitanteDto(_visitanteId, Nome, Tipo, Vazio(Documento), Vazio(Empresa),
                                 Vazio(Telefone), Vazio(Veiculo), foto);
        _s.Portaria.RegistrarEntrada(v, Unidade.Unidade.Id, Vazio(AutorizadoPor), Vazio(Veiculo), Vazio(Observacao));
        // Name and unit are copied before Limpar clears them and sets Unidade to null.
        var s = Nome.Trim(); var u = Unidade.Nome;
        Limpar();
        CarregarPresentes();
        Ok($"Entrada de {s} registrada para a unidade {u}.");
    });

    private void RegistrarSaida(ItemPresente item) => Tentar(() =>
    {
        // The exit is registered by the access id, not the visitor.
        _s.Portaria.RegistrarSaida(item.Dados.Acesso.Id);
        CarregarPresentes();
        Ok($"Saída de {item.Nome} registrada.");
    });

    /// <summary>
    /// Blank text becomes null and other text is trimmed: "  " gives null, " 123 " gives "123".
    /// </summary>
    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Leaving the page stops the timer and releases the camera.
    /// </summary>
    public override void AoSair() => DesligarCamera();
}
