/*
 * Code-behind for the main dashboard. It keeps the console list scrolled to its newest line and
 * runs console commands on Enter. It passes file tree selection and file-open requests on to the
 * view model and handles a custom title bar. Handlers on the view model's collections and events
 * follow DataContextChanged, which detaches them from the old view model and attaches them to the
 * new one. Closing the window asks the view model to stop the server.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteRo.ViewModels;

namespace GarteRo.Views;

/// <summary>
/// Главное окно Dashboard приложения
/// Содержит навигацию и основные модули управления MTA сервером
/// </summary>
public partial class MainDashboardWindow : Window
{
    public MainDashboardWindow()
    {
        InitializeComponent();
        Loaded += MainDashboardWindow_Loaded;
        DataContextChanged += MainDashboardWindow_DataContextChanged;
    }

    private void MainDashboardWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainDashboardViewModel oldVm)
        {
            oldVm.ConsoleLines.CollectionChanged -= ConsoleLines_CollectionChanged;
            // FileManagerViewModel may be null, and then no file-open handler is attached or
            // removed.
            if (oldVm.FileManagerViewModel != null)
            {
                oldVm.FileManagerViewModel.FileOpenRequested -= FileManagerViewModel_FileOpenRequested;
            }
        }
        if (e.NewValue is MainDashboardViewModel newVm)
        {
            newVm.ConsoleLines.CollectionChanged += ConsoleLines_CollectionChanged;
            if (newVm.FileManagerViewModel != null)
            {
                newVm.FileManagerViewModel.FileOpenRequested += FileManagerViewModel_FileOpenRequested;
            }
        }
    }

    private void MainDashboardWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Подписка на события коллекции после загрузки
        // DataContextChanged may already have subscribed, so the handler is removed first and
        // stays single.
        if (DataContext is MainDashboardViewModel vm)
        {
            vm.ConsoleLines.CollectionChanged -= ConsoleLines_CollectionChanged;
            vm.ConsoleLines.CollectionChanged += ConsoleLines_CollectionChanged;
        }
    }

    private void ConsoleLines_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ScrollConsoleToBottom();
    }

    public void ScrollConsoleToBottom()
    {
        // Ищем консольный ListBox через рекурсивный поиск
        var consoleListBox = FindVisualChild<ListBox>(this);
        // Uses the first ListBox found in the visual tree. An empty list does nothing, which
        // avoids an out-of-range index.
        if (consoleListBox != null && consoleListBox.Items.Count > 0)
        {
            consoleListBox.ScrollIntoView(consoleListBox.Items[consoleListBox.Items.Count - 1]);
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree; returns the first element of type T, or null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // A match is returned without searching inside it, and a child is searched fully
            // before its next sibling.
            if (child is T match) return match;
            var descendant = FindVisualChild<T>(child);
            if (descendant != null) return descendant;
        }
        return null;
    }

    // Title Bar Events
    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Limited to the left button because DragMove throws unless the left mouse button is
        // pressed.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and normal.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Обработка Enter в поле ввода консоли
    /// </summary>
    private void ConsoleInputTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            if (DataContext is MainDashboardViewModel vm)
            {
                if (vm.SendCommandCommand?.CanExecute(null) == true)
                {
                    vm.SendCommandCommand.Execute(null);
                    // Enter is marked handled only when a command actually runs, so otherwise the
                    // key passes on.
                    e.Handled = true;
                }
            }
        }
    }

    private void FileTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selections that are not file nodes are ignored and leave the previous SelectedFileNode
        // in place.
        if (e.NewValue is GarteRo.ViewModels.FileManagerViewModel.FileNodeViewModel selectedNode)
        {
            if (DataContext is GarteRo.ViewModels.MainDashboardViewModel mainVm)
            {
                mainVm.FileManagerViewModel.SelectedFileNode = selectedNode;
            }
        }
    }

    private void FileManagerViewModel_FileOpenRequested(object? sender, GarteRo.Models.FileItem fileItem)
    {
        if (DataContext is GarteRo.ViewModels.MainDashboardViewModel mainVm)
        {
            // Any open request switches the dashboard to the "FileEditor" view.
            mainVm.Navigate("FileEditor");
        }
    }

    /// <summary>
    /// Завершить server на закрытии dashboard
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The server is stopped before base.OnClosing, and closing is never cancelled here.
        if (DataContext is MainDashboardViewModel vm)
        {
            vm.ShutdownServerOnExit();
        }

        base.OnClosing(e);
    }
}
