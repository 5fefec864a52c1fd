/*
 * Avalonia user control that does nothing beyond initializing its declared layout on construction.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class ControladoraView : UserControl
{
    public ControladoraView() => InitializeComponent();
}
