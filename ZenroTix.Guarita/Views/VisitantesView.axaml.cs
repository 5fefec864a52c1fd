/*
 * Avalonia user control whose constructor only builds its interface from markup.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class VisitantesView : UserControl
{
    public VisitantesView()
    {
        // Named controls from the markup are reachable only after this call.
        InitializeComponent();
    }
}
