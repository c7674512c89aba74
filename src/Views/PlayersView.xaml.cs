/*
 * Turns Kick and Ban button clicks into calls on the dashboard view model, using the player id
 * stored in each button's Tag.
 */
using System.Windows;
using System.Windows.Controls;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class PlayersView : UserControl
{
    public PlayersView()
    {
        InitializeComponent();
    }

    private void KickPlayer_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless Tag holds an int id.
        if (sender is Button btn && btn.Tag is int playerId)
        {
            // Пытаемся найти ViewModel через parent window
            if (System.Windows.Window.GetWindow(this)?.DataContext is MainDashboardViewModel vm)
            {
                vm.KickPlayer(playerId);
            }
        }
    }

    private void BanPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is int playerId)
        {
            // Пытаемся найти ViewModel через parent window
            if (System.Windows.Window.GetWindow(this)?.DataContext is MainDashboardViewModel vm)
            {
                vm.BanPlayer(playerId);
            }
        }
    }
}
