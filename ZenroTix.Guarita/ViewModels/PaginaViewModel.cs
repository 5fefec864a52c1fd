using CommunityToolkit.Mvvm.ComponentModel;
using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita.ViewModels;

/// <summary>Base das telas internas do programa.</summary>
public abstract partial class PaginaViewModel : ObservableObject
{
    public abstract string Titulo { get; }
    public abstract string Icone { get; }

    [ObservableProperty] private string? _mensagem;
    [ObservableProperty] private bool _mensagemErro;
    [ObservableProperty] private bool _ativa;

    /// <summary>Chamado a cada vez que a página passa a ser exibida.</summary>
    public virtual void Recarregar() { }

    public virtual void AoSair() { }

    protected void Ok(string texto)
    {
        // The flag is set before the text so anything reacting to the Mensagem change sees the
        // matching flag.
        MensagemErro = false;
        Mensagem = texto;
    }

    protected void Falha(string texto)
    {
        MensagemErro = true;
        Mensagem = texto;
    }

    /// <summary>Executa a ação mostrando o erro na página em vez de quebrar a tela
    /// inteira.</summary>
    protected void Tentar(Action acao)
    {
        // Only argument and invalid-operation errors become a page message. Any other exception
        // still propagates.
        try { acao(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Falha(ex.Message);
        }
    }
}
