/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class AjustesView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the matching AXAML file.
    /// </summary>
    public AjustesView() => InitializeComponent();
}
