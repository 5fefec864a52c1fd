/*
 * Avalonia user control code-behind; the constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        // Builds the markup's controls; they exist only after this call.
        InitializeComponent();
    }
}
