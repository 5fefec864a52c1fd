/*
 * Avalonia user control that only loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class CorrespondenciasView : UserControl
{
    public CorrespondenciasView()
    {
        InitializeComponent();
    }
}
