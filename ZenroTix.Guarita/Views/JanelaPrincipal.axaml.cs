/*
 * Code-behind for an Avalonia window whose layout lives in markup.
 */
using Avalonia.Controls;

namespace ZenroTix.Guarita.Views;

public partial class JanelaPrincipal : Window
{
    /// <summary>
    /// InitializeComponent loads that markup; controls exist only afterwards.
    /// </summary>
    public JanelaPrincipal() => InitializeComponent();
}
