using System.Windows.Controls;
using GarteRo.Services;
using System.Windows;
using GarteRo.ViewModels;

namespace GarteRo.Views
{
    public partial class MainDashboardView : UserControl
    {
    }
}
