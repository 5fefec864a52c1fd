/*
 * Runs the login screen: the constructor loads the saved configuration into editable fields, and
 * the login command checks them, saves the merged configuration, opens a session and signs in. On
 * success the session is handed to the callback given to the constructor; on failure it is
 * disposed and the error is shown. Ocupado stays true while the sign-in is in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Primeira tela: o porteiro digita seu usuário e sua senha.</summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly string _pasta;
    private readonly Action<Sessao> _aoEntrar;

    public string Versao => "Versão " + typeof(LoginViewModel).Assembly.GetName().Version?.ToString(3);

    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _senha = "";
    [ObservableProperty] private string? _erro;
    [ObservableProperty] private bool _ocupado;

    // Configuração técnica (servidor, condomínio e chave) começa recolhida — o porteiro
    // só precisa desses campos na primeira vez. Abre sozinha se ainda faltar algo.
    [ObservableProperty] private bool _mostrarConfiguracao;

    /// <summary>Configuração gravada antes de a tela abrir — preserva o que a tela não
    /// mostra.</summary>
    private readonly Configuracao _cfgOriginal;

    public LoginViewModel(string pasta, Action<Sessao> aoEntrar)
    {
        _pasta = pasta;
        _aoEntrar = aoEntrar;

        _cfgOriginal = Configuracao.Carregar(pasta);
        _servidorUrl = _cfgOriginal.ServidorUrl;
        _codigoCondominio = _cfgOriginal.CodigoCondominio;
        _chaveGuarita = _cfgOriginal.ChaveGuarita;
        _usarControladora = _cfgOriginal.UsarControladora;
        _ipControladora = _cfgOriginal.IpControladora;
        _portaControladora = _cfgOriginal.PortaControladora.ToString();
        // The configuration panel opens on its own when the loaded configuration is not complete.
        _mostrarConfiguracao = !_cfgOriginal.Completa;
    }

    [ObservableProperty] private string _servidorUrl;
    [ObservableProperty] private string _codigoCondominio;
    [ObservableProperty] private string _chaveGuarita;
    [ObservableProperty] private bool _usarControladora;
    [ObservableProperty] private string _ipControladora;
    [ObservableProperty] private string _portaControladora;

    [RelayCommand]
    private void AlternarConfiguracao() => MostrarConfiguracao = !MostrarConfiguracao;

    [RelayCommand]
    private async Task EntrarAsync()
    {
        Erro = null;
        // Server and condominium are checked before the credentials, and the panel is forced open
        // so those fields can be seen.
        if (string.IsNullOrWhiteSpace(CodigoCondominio) || string.IsNullOrWhiteSpace(ServidorUrl))
        {
            MostrarConfiguracao = true;
            Erro = "Preencha o endereço do servidor e o código do condomínio.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Senha))
        {
            Erro = "Digite seu usuário e senha.";
            return;
        }

        // The copy keeps every stored value this screen does not edit. The condominium code is
        // lowercased, and a port that does not parse, such as "abc", becomes 9000.
        var configuracao = _cfgOriginal with
        {
            ServidorUrl = ServidorUrl.Trim(),
            CodigoCondominio = CodigoCondominio.Trim().ToLowerInvariant(),
            ChaveGuarita = ChaveGuarita.Trim(),
            UsarControladora = UsarControladora,
            IpControladora = IpControladora.Trim(),
            PortaControladora = int.TryParse(PortaControladora, out var p) ? p : 9000
        };
        // The configuration is saved before the sign-in, so typed settings persist even if the
        // login fails.
        configuracao.Salvar(_pasta);

        Ocupado = true;
        Sessao? sessao = null;
        try
        {
            sessao = new Sessao(configuracao, _pasta);
            await sessao.EntrarAsync(Login.Trim(), Senha);
            // The password is cleared only on success; after a failure it stays in the field.
            Senha = ""; // a senha não fica guardada em memória
            _aoEntrar(sessao);
        }
        catch (Exception ex)
        {
            // The session is null only if its constructor threw. Otherwise it is disposed here,
            // because it never reached the callback.
            if (sessao is not null)
                await sessao.DisposeAsync();
            // Messages from ErroServidor and SemConexao are shown as they are; any other error
            // gets a generic prefix.
            Erro = ex is ErroServidor or SemConexao ? ex.Message
                : "Não foi possível entrar: " + ex.Message;
        }
        finally
        {
            Ocupado = false;
        }
    }
}
