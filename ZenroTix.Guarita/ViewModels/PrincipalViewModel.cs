using CommunityToolkit.Mvvm.ComponentModel;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>
/// Raiz da janela da guarita: alterna entre a tela de Login e o Shell (após autenticar).
/// </summary>
public partial class PrincipalViewModel : ObservableObject
{
    private readonly string _pasta;
    private readonly ICamera _camera;
    private Sessao? _sessao;

    [ObservableProperty] private ObservableObject _tela;

    public PrincipalViewModel(string pasta, ICamera camera)
    {
        _pasta = pasta;
        _camera = camera;
        _tela = NovoLogin();
    }

    private LoginViewModel NovoLogin() => new(_pasta, AoEntrar);

    private void AoEntrar(Sessao s)
    {
        _sessao = s;
        s.Iniciar();
        Tela = new ShellViewModel(s, _camera, Sair);
    }

    /// <summary>
    /// This is async void, so no caller awaits it. The login screen appears only after the shutdown
    /// finishes.
    /// </summary>
    private async void Sair()
    {
        await EncerrarAsync();
        Tela = NovoLogin();
    }

    /// <summary>Encerra tudo (câmera e sessão).</summary>
    public async Task EncerrarAsync()
    {
        // This works when no session is open: the shell and session steps are skipped.
        _camera.Desligar();
        if (Tela is ShellViewModel shell) shell.Parar();
        if (_sessao is not null) await _sessao.DisposeAsync();
        // Cleared so a second call does not dispose the same session again.
        _sessao = null;
    }
}
