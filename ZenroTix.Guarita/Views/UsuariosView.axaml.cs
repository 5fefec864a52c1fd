/*
 * Avalonia code-behind that only loads this control's XAML.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class UsuariosView : UserControl
{
    public UsuariosView() => InitializeComponent();
}
