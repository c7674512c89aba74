/*
 * Code-behind that only loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarteRo.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
