using System;
using Avalonia;
using Velopack;

namespace ZenroTix.Guarita;

/// <summary>
/// Ponto de entrada do Guarita: aplica atualizações via Velopack e inicia a
/// aplicação Avalonia com o ciclo de vida clássico de desktop.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must run first: Velopack install and update hooks may handle their event and exit here.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Avalonia's designer previewer also calls this, so keep it public.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .WithInterFont()
                     .LogToTrace();
}
