using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class ConsoleView : UserControl
{
    // The collection subscribed at Loaded, so Unloaded can let go of it.
    private System.Collections.ObjectModel.ObservableCollection<string>? _consoleLines;

    public ConsoleView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The handlers are attached to the DataContext present at Loaded and removed at Unloaded. A
    /// DataContext assigned later is not followed.
    /// </summary>
    private void ConsoleView_Loaded(object sender, RoutedEventArgs e)
    {
        // Автоскролл при добавлении новых строк
        _consoleLines = (DataContext as MainDashboardViewModel)?.ConsoleLines;
        if (_consoleLines != null)
        {
            _consoleLines.CollectionChanged += ConsoleLines_CollectionChanged;
        }

        // Обработчик Enter в TextBox
        if (this.FindName("CommandTextBox") is TextBox cmdTextBox)
        {
            cmdTextBox.KeyDown += CommandTextBox_KeyDown;
        }
    }

    private void ConsoleView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_consoleLines != null)
        {
            _consoleLines.CollectionChanged -= ConsoleLines_CollectionChanged;
        }
        if (this.FindName("CommandTextBox") is TextBox cmdTextBox)
        {
            cmdTextBox.KeyDown -= CommandTextBox_KeyDown;
        }
    }

    private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is MainDashboardViewModel vm && vm.SendCommandCommand?.CanExecute(null) == true)
            {
                vm.SendCommandCommand.Execute(null);
            }
            // Enter is marked handled even when the command can't run, so the TextBox never
            // receives it.
            e.Handled = true;
        }
    }

    private void ConsoleLines_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The ListBox is looked up by name. If it is missing or empty, nothing scrolls.
        if (this.FindName("ConsoleListBox") is ListBox consoleListBox && consoleListBox.Items.Count > 0)
        {
            consoleListBox.ScrollIntoView(consoleListBox.Items[consoleListBox.Items.Count - 1]);
        }
    }
}
