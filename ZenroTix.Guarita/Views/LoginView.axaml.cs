/*
 * Login control code-behind; once loaded, it puts keyboard focus on the login field.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZenroTix.Guarita.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Set here, not in the constructor, so the field is already in the visual tree.
        CampoLogin?.Focus();
    }
}
