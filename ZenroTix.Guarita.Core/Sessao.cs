using ZenroTix.Shared;

namespace ZenroTix.Guarita.Core;

/// <summary>
/// Uma sessão de trabalho na guarita, do login ao "Sair": cria e liga o núcleo (banco local,
/// sincronização, fotos, cadastros, portaria e controladora) uma vez por login.
/// </summary>
public sealed class Sessao : IAsyncDisposable
{
    public Configuracao Config { get; }
    public string Pasta { get; }
    public ApiCliente Api { get; }
    public BancoLocal Banco { get; }
    public FotosLocais Fotos { get; }
    public Sincronizador Sync { get; }
    public ServicoCadastros Cadastros { get; }
    public ServicoPortaria Portaria { get; }
    public IntegracaoControladora Integracao { get; }
    public ServicoControladora Controladora { get; }

    public UsuarioDto? Usuario { get; private set; }
    public string? NomeCondominio { get; private set; }
    public bool EntrouSemInternet { get; private set; }

    public Sessao(Configuracao config, string pasta)
    {
        Config = config;
        Pasta = pasta;
        Api = ApiCliente.Criar(config.ServidorUrl);
        Banco = new BancoLocal(Path.Combine(pasta, "guarita.db"));
        Fotos = new FotosLocais(Path.Combine(pasta, "fotos"), Banco, Api);
        Sync = new Sincronizador(Banco, Api, Fotos);
        // The lambdas read Usuario at call time, so services built before login see the user set
        // by EntrarAsync.
        Cadastros = new ServicoCadastros(Banco, Sync, () => Usuario);
        Portaria = new ServicoPortaria(Banco, Sync, Cadastros, () => Usuario);
        Integracao = new IntegracaoControladora(Banco, Cadastros);
        Controladora = new ServicoControladora(config, Portaria, Integracao);
        // Any change to access devices in the register schedules the controller to reapply them.
        Cadastros.DispositivosMudaram += Controladora.AgendarAplicacao;
    }

    /// <summary>Entra pelo servidor e lembra o operador; sem servidor, só quem já entrou online
    /// neste computador. Uma recusa do servidor (senha, chave, licença) nunca cai no modo offline.</summary>
    public async Task EntrarAsync(string login, string senha)
    {
        try
        {
            // A blank guard-house key is sent as null.
            var chave = string.IsNullOrWhiteSpace(Config.ChaveGuarita) ? null : Config.ChaveGuarita;
            var r = await Api.EntrarAsync(new LoginRequest(Config.CodigoCondominio, login, senha, chave));
            Usuario = r.Usuario;
            NomeCondominio = r.CondominioNome;
            // The credentials are remembered only after the server accepts them, so offline login
            // works only for users who entered online on this computer.
            Banco.LembrarUsuario(r.Usuario, senha);
        }
        catch (SemConexao)
        {
            // Only SemConexao falls back to offline. A server refusal propagates to the caller.
            Usuario = Banco.ConferirUsuarioOffline(login, senha) ?? throw new InvalidOperationException(
                "sem conexão com o servidor, e este usuário nunca entrou online neste computador (ou a senha não confere).");
            EntrouSemInternet = true;
        }
    }

    public void Iniciar()
    {
        Sync.Iniciar(TimeSpan.FromSeconds(Config.SegundosEntreSincronizacoes));
        Controladora.Iniciar();
    }

    public async ValueTask DisposeAsync()
    {
        // The services that use the local database are stopped first, and the database is closed
        // last.
        await Sync.DisposeAsync();
        await Controladora.DisposeAsync();
        Banco.Dispose();
    }
}
