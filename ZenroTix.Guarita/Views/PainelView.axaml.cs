/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class PainelView : UserControl
{
    public PainelView()
    {
        InitializeComponent();
    }
}
