using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRo.Models;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class FileManagerView : UserControl
{
    public FileManagerView()
    {
        InitializeComponent();
    }

    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // On a double-click, the row's FileItem goes to OpenItemCommand, but only if CanExecute
        // allows that item.
        if (sender is ListViewItem item && item.DataContext is FileItem fileItem)
        {
            if (DataContext is FileManagerViewModel vm && vm.OpenItemCommand?.CanExecute(fileItem) == true)
            {
                vm.OpenItemCommand.Execute(fileItem);
            }
        }
    }
}
