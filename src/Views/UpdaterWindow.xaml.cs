using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using GarteRo.Services;

namespace GarteRo.Views
{
    public partial class UpdaterWindow : Window
    {
        public UpdaterWindow()
        {
            InitializeComponent();
            Loaded += UpdaterWindow_Loaded;
        }

        private async void UpdaterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await Task.Delay(800); // Show animation for a moment

            bool updated = false;
            try
            {
                updated = await GitUpdateService.TryUpdateAndRebuildAsync();
            }
            catch (Exception ex)
            {
                // Ignore update errors and just start normally
                Console.WriteLine($"Update failed: {ex.Message}");
            }

            // MainWindow may be unset, so showing it is skipped.
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Show();
            }

            if (updated)
            {
                // After an update the process ends outright, even though the main window was just
                // shown.
                Environment.Exit(0);
            }
            else if (DataContext is ViewModels.UpdaterViewModel vm)
            {
                // The launcher check ends in ShowDashboard, which opens the dashboard and closes
                // this window.
                await vm.InitializeLauncherAsync();
            }
        }
    }
}
