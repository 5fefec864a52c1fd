/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class MoradoresView : UserControl
{
    public MoradoresView()
    {
        InitializeComponent();
    }
}
