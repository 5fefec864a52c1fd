/*
 * Deletes the list entry bound to a clicked button through `_admin` and reports any failure on the
 * page's view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ZenroTix.Guarita.ViewModels;
using ZenroTix.Shared.Database;
using ZenroTix.Shared.Models;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;

namespace ZenroTix.Guarita.Views
{
    public partial class CadastrosView : UserControl
    {
        private async void RemoverListaBranca_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing unless the sender is a Button bound to a ListaBrancaEntry whose Id
                // is nonzero.
                if (sender is Button { DataContext: ListaBrancaEntry entrada } && entrada.Id != 0)
                    await _admin.DeletarListaBrancaAsync(entrada.Id);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Cadastros] {ex.Message}");
                // The message is shown only when the view's DataContext is a PaginaViewModel;
                // otherwise the failure reaches only the debug output.
                if (DataContext is PaginaViewModel pagina)
                    (pagina.MensagemErro, pagina.Mensagem) = (true, $"Não foi possível excluir da lista branca: {ex.Message}");
            }
        }
    }
}
