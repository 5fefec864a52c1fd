/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZenroTix.Guarita.Views;

public partial class CadastrosView : UserControl
{
    public CadastrosView()
    {
        // Must run in the constructor, or the control shows none of its declared content.
        AvaloniaXamlLoader.Load(this);
    }
}
