/*
 * Builds a dependency-injection container at startup that holds the core services, the view model
 * and the main window as singletons, then resolves and shows that window from it and disposes the
 * container when the application exits.
 */
using System.Windows;
using ExpressVolumeAnalyzer.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ExpressVolumeAnalyzer.App;

public partial class App : Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var collection = new ServiceCollection()
            .AddSingleton<ReportParser>()
            .AddSingleton<ReportAnalyzer>()
            .AddSingleton<WorkbookExporter>()
            .AddSingleton<SettingsStore>()
            .AddSingleton<PrivacyLog>()
            .AddSingleton<MainViewModel>()
            .AddSingleton<MainWindow>();
        _services = collection.BuildServiceProvider();
        _services.GetRequiredService<MainWindow>().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The provider is still null if startup never reached BuildServiceProvider, and disposing
        // it releases any disposable singletons it created.
        _services?.Dispose();
        base.OnExit(e);
    }
}
