/*
 * Starts the WPF application with an updater window as its first window and builds a
 * dependency-injection container when the application starts. The updater view model can later
 * raise ReadyToLaunch or a show-dashboard request, and the app then swaps the main window for a
 * dashboard window and closes the previous one. On exit, the app asks the dashboard view model to
 * stop the server before it disposes the container. Errors while the updater is set up end the
 * process with exit code -1. Errors while the dashboard is swapped in are only shown in a message
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace GarteRo;

public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup and disposed in OnExit. It is null before startup.
    /// </summary>
    private IServiceProvider? _serviceProvider;
    /// <summary>
    /// Set to the updater window by LaunchUpdater.
    /// </summary>
    private Window? _activeWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Runs when Application.Run raises Startup, so the container exists only once Main has
        // called Run.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
    }

    private void LaunchUpdater()
    {
        try
        {
            var updater = new Views.UpdaterWindow();
            var vm = new ViewModels.UpdaterViewModel(updater);
            updater.DataContext = vm;
            
            // The dashboard is made MainWindow and shown before the updater closes, so the
            // application keeps an open main window throughout the switch.
            vm.ReadyToLaunch += (s, ev) => {
                // Updater finished. Initialize and show the REAL dashboard.
                Dispatcher.Invoke(() => {
                    var dashboard = new Views.MainDashboardWindow();
                    // Pass null or a dummy config since we're in 'installed' mode now
                    dashboard.DataContext = new ViewModels.MainDashboardViewModel(null);
                    
                    this.MainWindow = dashboard;
                    dashboard.Show();
                    
                    // Close the updater after the dashboard is shown
                    try { updater.Close(); } catch { }
                });
            };

            _activeWindow = updater;
            updater.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Critical Updater Initialization Crash:\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Updater Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code -1 tells the caller that startup failed.
            this.Shutdown(-1);
        }
    }

    private void App_OnRequestShowDashboard(Models.ServerInstallationConfig config)
    {
        // A null config is ignored and no window changes.
        if (config == null) return;

        Dispatcher.Invoke(() =>
        {
            try
            {
                // If a dashboard is already the main window it only gets focus, so a second
                // request opens no duplicate.
                if (MainWindow is Views.MainDashboardWindow existing)
                {
                    existing.Focus(); return;
                }

                var dashboardWindow = new Views.MainDashboardWindow();
                var dashboardViewModel = new ViewModels.MainDashboardViewModel(config.InstallationPath);
                dashboardWindow.DataContext = dashboardViewModel;

                // The old window is kept so it can be closed only after the new dashboard is shown
                // and set as MainWindow.
                var oldWindow = MainWindow;
                MainWindow = dashboardWindow;

                dashboardWindow.Show();

                if (oldWindow != null && oldWindow != dashboardWindow)
                {
                    try { oldWindow.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Dashboard Transition Failed:\n" + ex.Message, "Runtime Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        });
    }

    /// <summary>
    /// Singletons give one shared instance per provider. The dashboard window is transient, so each
    /// resolve builds a new window.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Register services, viewmodels, etc.
        services.AddSingleton<Models.ServerInstallationConfig>();
        services.AddSingleton<Services.LocalInstallationService>();
        services.AddSingleton<Services.ServerProcessManager>();
        services.AddTransient<Views.MainDashboardWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Errors while the server stops are swallowed, so disposal and base.OnExit still run.
        try
        {
            // If the active window is the dashboard, ensure the server stops when exiting
            var dash = MainWindow?.DataContext as ViewModels.MainDashboardViewModel;
            dash?.ShutdownServerOnExit();
        }
        catch { }

        // Disposing the provider also disposes any disposable singletons it created.
        if (_serviceProvider is IDisposable disposable)
        {
            disposable.Dispose();
        }
        base.OnExit(e);
    }
}

public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        // Loads the application-level XAML, such as resources, before any window is built.
        app.InitializeComponent();

        var updater = new Views.UpdaterWindow();
        var vm = new ViewModels.UpdaterViewModel(updater);
        updater.DataContext = vm;

        // Shows the updater as the main window and runs the dispatcher loop until the application
        // shuts down.
        app.Run(updater);
    }
}
