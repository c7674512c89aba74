using System.Windows;
using GarteRo.Models;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class FileEditorWindow : Window
{
    public FileEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The file load starts without being awaited, so ShowDialog opens at once. It blocks until
    /// CloseRequested or the user closes the window.
    /// </summary>
    public void OpenFile(FileItem fileItem, FileEditorViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (s, e) => Close();

        // Запускаем асинхронную загрузку — UI на мгновение покажет окно сразу
        viewModel.LoadFileAsync(fileItem);
        ShowDialog();
    }
}
