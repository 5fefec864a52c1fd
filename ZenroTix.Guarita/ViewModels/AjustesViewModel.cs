/*
 * Settings page model that shows read-only session configuration, edits the gate button list and
 * reports synchronization state. The buttons are copied into BotoesEditaveis once, in the
 * constructor, from the configuration in the data folder, and SalvarBotoes writes them back there.
 * SincronizarAsync calls Recarregar after each manual sync, then reports success or failure.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

public partial class AjustesViewModel : PaginaViewModel
{
    private readonly Sessao _s;
    private readonly Action _sair;
    public override string Titulo => "Ajustes";
    public override string Icone => "⚙";

    public string Servidor => _s.Config.ServidorUrl;
    public string Condominio => _s.Config.CodigoCondominio;
    /// <summary>
    /// Only whether a key exists is shown, never the key itself.
    /// </summary>
    public string Guarita => !string.IsNullOrWhiteSpace(_s.Config.ChaveGuarita) ? "Registrada" : "Sem chave (computador não registrado como guarita)";
    /// <summary>
    /// The firmware suffix is added only when the controller has reported a version.
    /// </summary>
    public string Controladora => _s.Config.UsarControladora
        ? $"{_s.Config.IpControladora}:{_s.Config.PortaControladora}" + (_s.Controladora.Versao is { } v ? $" • firmware {v}" : "")
        : "Desativada";
    public string PastaDados => _s.Pasta;

    public ObservableCollection<BotaoEditavel> BotoesEditaveis { get; } = new();
    [ObservableProperty] private string _ultimaSincronizacao = "";
    [ObservableProperty] private string _erros = "";

    public AjustesViewModel(Sessao s, Action sair)
    {
        _s = s;
        _sair = sair;
        // A stored receptor type that is not in OpcaoReceptor.Todas falls back to its first entry,
        // the remote control.
        foreach (var b in Configuracao.Carregar(s.Pasta).Botoes)
            BotoesEditaveis.Add(new BotaoEditavel
            {
                Nome = b.Nome,
                Receptor = b.Receptor,
                Saida = b.Saida,
                ReceptorTipo = OpcaoReceptor.Todas.FirstOrDefault(o => o.Tipo == b.TipoReceptor) ?? OpcaoReceptor.Todas[0],
            });
    }

    [RelayCommand]
    private void AdicionarBotao() => BotoesEditaveis.Add(new BotaoEditavel { Nome = $"Portão {BotoesEditaveis.Count + 1}" });

    [RelayCommand]
    private void RemoverBotao(BotaoEditavel b) => BotoesEditaveis.Remove(b);

    [RelayCommand]
    private void SalvarBotoes()
    {
        // Buttons with blank names are dropped, and the remaining names are trimmed.
        var lista = BotoesEditaveis.Where(b => !string.IsNullOrWhiteSpace(b.Nome))
            .Select(b => new BotaoPortao(b.Nome.Trim(), b.ReceptorTipo.Tipo, b.Receptor, b.Saida)).ToList();
        // The file is loaded again and only Botoes is replaced, so the other settings are written
        // back as they were loaded.
        var cfg = Configuracao.Carregar(_s.Pasta) with { Botoes = lista };
        cfg.Salvar(_s.Pasta);
        Ok("Botões salvos. Eles aparecem no Painel no próximo login (use \"Sair\" e entre de novo).");
    }

    public override void Recarregar()
    {
        var st = _s.Sync.Status;
        UltimaSincronizacao = st.UltimaSincronizacao is { } u
            ? $"{u:dd/MM HH:mm:ss} • {st.Pendentes} pendente(s)"
            : "Ainda não sincronizou";
        // Only the last ten errors are shown, one per line.
        lock (_s.Sync.ErrosRecentes)
            Erros = _s.Sync.ErrosRecentes.Count == 0 ? "Nenhum" : string.Join("\n", _s.Sync.ErrosRecentes.TakeLast(10));
        OnPropertyChanged(nameof(Controladora));
    }

    [RelayCommand]
    private async Task SincronizarAsync()
    {
        await _s.Sync.SincronizarAgoraAsync();
        Recarregar();
        // Success is judged by the Online status left after the sync, with a generic message when
        // none is given.
        if (_s.Sync.Status.Online) Ok("Sincronizado."); else Falha(_s.Sync.Status.Mensagem ?? "Sem conexão.");
    }

    [RelayCommand]
    private void Sair() => _sair();
}
