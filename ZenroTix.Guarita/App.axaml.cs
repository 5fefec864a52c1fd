/*
 * Starts the Avalonia desktop app by loading its XAML, then building the main window around a view
 * model given the default folder and an OpenCV camera.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZenroTix.Guarita.ViewModels;
using ZenroTix.Guarita.Views;

using ZenroTix.Guarita.Core;

namespace ZenroTix.Guarita;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window; any other lifetime starts with none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new PrincipalViewModel(Configuracao.PastaPadrao, new CameraOpenCv());
            desktop.MainWindow = new JanelaPrincipal { DataContext = vm };
            // Runs the view model's asynchronous shutdown when the desktop lifetime requests
            // shutdown.
            desktop.ShutdownRequested += async (_, _) => await vm.EncerrarAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
