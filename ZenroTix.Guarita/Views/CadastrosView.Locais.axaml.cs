/*
 * Constructs the user control, loading its markup-defined layout on creation.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class CadastrosView : UserControl
{
    public CadastrosView()
    {
        // Loads the XAML; named controls stay null until this runs.
        InitializeComponent();
    }
}
