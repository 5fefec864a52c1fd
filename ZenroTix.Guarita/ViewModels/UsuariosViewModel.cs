/*
 * Fills two observable lists, users and guard posts, from the session's API, and drives one user
 * form that acts as create or edit depending on whether the stored user id is empty. The save,
 * create-post and revoke commands call the API, report the outcome through Ok or Falha, and then
 * reload both lists through CarregarAsync. During a load, a connection failure only sets
 * SemInternet, while during a command it becomes an error message. A new post's key stays in
 * ChaveGerada until FecharChave clears it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenroTix.Guarita.Core;
using ZenroTix.Shared;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Painel do admin: usuários (admin/porteiro no centro) e guaritas (uma chave cada).</summary>
public partial class UsuariosViewModel : PaginaViewModel
{
    private readonly Sessao _s;
    public override string Titulo => "Usuários e guaritas";
    public override string Icone => "";

    public List<Perfil> Perfis { get; } = [Perfil.Porteiro, Perfil.Supervisor, Perfil.Sindico, Perfil.Administrador];

    public ObservableCollection<ItemUsuario> Usuarios { get; } = [];
    public ObservableCollection<ItemGuarita> Guaritas { get; } = [];

    [ObservableProperty] private bool _carregando;
    [ObservableProperty] private bool _semInternet;

    // formulário de usuário
    private Guid _usuarioId = Guid.Empty;
    [ObservableProperty] private bool _formUsuario;
    [ObservableProperty] private string _tituloUsuario = "";
    [ObservableProperty] private string _nome = "", _login = "", _senha = "";
    [ObservableProperty] private Perfil _perfil = Perfil.Porteiro;
    [ObservableProperty] private bool _ativo = true;
    /// <summary>
    /// Novo is computed from _usuarioId and is not an observable property, so NovoUsuario and
    /// EditarUsuario raise its change notification by hand after setting the id.
    /// </summary>
    public bool Novo => _usuarioId == Guid.Empty;

    // formulário de guarita
    [ObservableProperty] private string _novaGuarita = "";
    [ObservableProperty] private string? _chaveGerada;       // a chave só existe nesse exato momento

    public UsuariosViewModel(Sessao s) => _s = s;

    public override void Recarregar() { }

    public async Task CarregarAsync()
    {
        Carregando = true;
        try
        {
            // Both lists are fetched before either collection is cleared, so if either call
            // throws, the previous contents stay on screen.
            var us = await _s.Api.ListarUsuariosAsync();
            var gs = await _s.Api.ListarGuaritasAsync();
            Usuarios.Clear();
            foreach (var u in us) Usuarios.Add(new ItemUsuario(u));
            Guaritas.Clear();
            foreach (var g in gs) Guaritas.Add(new ItemGuarita(g));
            // Runs only after both calls succeed, which clears an earlier offline flag.
            SemInternet = false;
        }
        catch (SemConexao) { SemInternet = true; }
        catch (ErroServidor e) { Falha(e.Message); }
        finally { Carregando = false; }
    }

    // ----- usuários -----

    [RelayCommand]
    private void NovoUsuario()
    {
        _usuarioId = Guid.Empty;
        Login = Senha = Nome = "";
        Perfil = Perfil.Porteiro;
        Ativo = true;
        TituloUsuario = "Novo usuário";
        FormUsuario = true;
        OnPropertyChanged(nameof(Novo));
    }

    [RelayCommand]
    private void EditarUsuario(ItemUsuario item)
    {
        var u = item.Dto;
        _usuarioId = u.Id;
        Nome = u.Nome;
        Login = u.Login;
        // The password field starts blank when editing, and SalvarUsuarioAsync treats a blank
        // password as no change.
        Senha = "";
        Perfil = u.Perfil;
        Ativo = u.Ativo;
        TituloUsuario = "Editar " + u.Login;
        FormUsuario = true;
        OnPropertyChanged(nameof(Novo));
    }

    [RelayCommand]
    private async Task SalvarUsuarioAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Nome)) throw new ArgumentException("Preencha o nome.");
            if (Novo)
            {
                // Login is required only when creating, because an edit never sends a login.
                if (string.IsNullOrWhiteSpace(Login)) throw new ArgumentException("Preencha o login.");
                await _s.Api.CriarUsuarioAsync(new NovoUsuarioRequest(Nome.Trim(), Login.Trim(), Senha, Perfil));
                // The message shows the trimmed, lowercased login, so " Ana.Silva " is shown as
                // "ana.silva".
                Ok("Usuário " + Login.Trim().ToLowerInvariant() + " criado.");
            }
            else
            {
                // An empty Senha is sent as null, so saving an edit with a blank password field
                // sends no new password.
                await _s.Api.AlterarUsuarioAsync(_usuarioId, new AlterarUsuarioRequest(
                    Nome.Trim(), Perfil, Ativo, string.IsNullOrEmpty(Senha) ? null : Senha));
                Ok("Usuário " + Login + " alterado.");
            }
            // The form closes only after the API call succeeds, so on a validation or server error
            // it stays open with the user's input intact.
            FormUsuario = false;
            await CarregarAsync();
        }
        catch (ArgumentException a) { Falha(a.Message); }
        catch (ErroServidor e) { Falha(e.Message); }
        catch (SemConexao) { Falha("Sem internet. Usuários só podem ser alterados online."); }
    }

    // ----- guaritas -----

    [RelayCommand]
    private async Task CriarGuaritaAsync()
    {
        try
        {
            var r = await _s.Api.CriarGuaritaAsync(NovaGuarita.Trim());
            ChaveGerada = r.Chave;               // mostra uma única vez
            // The name box is cleared only on success, so a failed creation keeps the typed name
            // for a retry.
            NovaGuarita = "";
            Ok(r.Guarita.Nome + " criada. Copie a chave agora: ela não aparece de novo.");
            await CarregarAsync();
        }
        catch (ErroServidor e) { Falha(e.Message); }
        catch (SemConexao) { Falha("Sem internet. Guaritas só podem ser criadas online."); }
    }

    [RelayCommand]
    private async Task RevogarGuaritaAsync(ItemGuarita item)
    {
        var g = item.Dto;
        try
        {
            await _s.Api.RevogarGuaritaAsync(g.Id);
            Ok(g.Nome + " desativada. A chave dela não funciona mais.");
            await CarregarAsync();
        }
        catch (ErroServidor e) { Falha(e.Message); }
        catch (SemConexao) { Falha("Sem internet."); }
    }

    [RelayCommand] private void FecharChave() => ChaveGerada = null;
    /// <summary>
    /// Cancelling only hides the form, and the fields keep their values until NovoUsuario or
    /// EditarUsuario overwrites them.
    /// </summary>
    [RelayCommand] private void CancelarUsuario() => FormUsuario = false;
}
